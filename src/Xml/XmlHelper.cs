/*
 * Throws an XmlException naming the missing attribute or element whenever a caller marks it
 * required; otherwise a missing value comes back as null or the given default.
 */
using System.Xml;

namespace Selletec.ErpLink.Xml
{
	/// <summary>
	/// Reads attributes and child elements of the order document; a required one that is missing
	/// throws an exception naming it and its element.
	/// </summary>
	public static class XmlHelper
	{
		/// <summary>
		/// Not an extension method, unlike the rest. An attribute that is present but empty returns
		/// an empty string, not the default.
		/// </summary>
		public static string GetAttribute(XmlElement element, string name, string defaultValue)
		{
			return element.HasAttribute( name ) ? element.GetAttribute( name ) : defaultValue;
		}

		/// <summary>
		/// When required is false, a missing attribute gives null.
		/// </summary>
		public static string GetAttribute(this XmlElement element, string name, bool required)
		{
			if (required && ! element.HasAttribute( name ))
			{
				throw new XmlException( string.Format( "Attribute '{0}' is missing in element '{1}'", name, element.Name ) );
			}
			return GetAttribute( element, name, null );
		}

		public static bool GetBoolAttribute(this XmlElement element, string name, bool defaultValue)
		{
			// bool.Parse accepts only "true" or "false" in any case; other text such as "1" throws
			// FormatException.
			return element.HasAttribute( name ) ? bool.Parse( element.GetAttribute( name ) ) : defaultValue;
		}

		public static XmlElement GetChildElement(this XmlElement element, string xpath, bool required = false)
		{
			// The XPath is relative to element; a match that is not an element, such as an
			// attribute, counts as missing.
			var child = element.SelectSingleNode( xpath ) as XmlElement;
			if (required && child == null)
			{
				throw new XmlException( string.Format( "Element '{0}' is missing in element '{1}'", xpath, element.Name ) );
			}
			return child;
		}

		public static string GetChildText(this XmlElement element, string xpath, bool required)
		{
			var child = GetChildElement( element, xpath, required );
			// InnerText joins the text of all descendants.
			return child != null ? child.InnerText : null;
		}
	}
}
