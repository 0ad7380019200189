using System.Xml.Xsl;

namespace Selletec.ErpLink.Xml
{
	/// <summary>
	/// An importer that hands extension objects to the stylesheet transforming its input.
	/// </summary>
	public interface IExtensionProvider
	{
		void AddXsltExtensions(XsltArgumentList argumentList);
	}
}
