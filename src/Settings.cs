/*
 * Settings type whose Connection holds the logon values the importer uses to open its session.
 */
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.DynamicsAx
{
	public class Settings : SettingsBase
	{
		private ConnectionInfo _connection;

		public ConnectionInfo Connection
		{
			get { return _connection; }
			set
			{
				_connection = value;
			}
		}
	}
}
