using System.Xml;

namespace Selletec.ErpLink.Xml
{
	/// <summary>
	/// Imports one order document and returns its order number.
	/// </summary>
	public interface IImporter
	{
		string Import(XmlDocument orderXml);
	}
}
