// A plain in-memory stand-in for the Business Connector with no server behind it: a container
// that keeps what is added to it.
using System.Collections.Generic;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
	public class AxaptaContainer
	{
		private readonly List<object> _items = new List<object>();

		public void Add(object item)
		{
			_items.Add( item );
		}
	}
}
