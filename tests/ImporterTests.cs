using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.Dynamics.BusinessConnectorNet;
using Xunit;

namespace Selletec.ErpLink.DynamicsAx.Tests
{
	/// <summary>
	/// Each kind of order document element through DynamicsImporter over the stand-in; rows are
	/// read back through the Business Connector, with keys no other test uses.
	/// </summary>
	public class ImporterTests
	{
		[Fact]
		public void ObjectElementRunsThroughItsMethods()
		{
			var salesId = Import( @"<Root>
				<SomeClass IsObject=""true""><Set><parmName>T11-ORDER</parmName></Set><Get><parmName Result=""Name"" /></Get></SomeClass>
				<SalesTable><Set><SalesId valueOf=""Name"" /></Set></SalesTable>
			</Root>" );

			Assert.Equal( "T11-ORDER", salesId );
		}

		[Fact]
		public void StylesheetAsksWhetherProductExists()
		{
			Import( "<Root><InventTable><Set><ItemId>T12-ITEM</ItemId></Set></InventTable></Root>" );
			var transform = new XslCompiledTransform();
			transform.Load( XmlReader.Create( new StringReader( @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:ax=""urn:dynamics-ax"">
				<xsl:output method=""text"" />
				<xsl:template match=""/""><xsl:for-each select=""Items/Item""><xsl:value-of select=""ax:ProductExists(string(.))"" /> </xsl:for-each></xsl:template>
			</xsl:stylesheet>" ) ) );
			var result = new StringWriter();

			var importer = new DynamicsImporter( new ConnectionInfo() );
			importer.Open();
			try
			{
				var arguments = new XsltArgumentList();
				importer.AddXsltExtensions( arguments );
				transform.Transform( Document( "<Items><Item>T12-ITEM</Item><Item>T12-NONE</Item></Items>" ), arguments, result );
			}
			finally
			{
				importer.Close();
			}

			Assert.Equal( "truefalse", result.ToString() );
		}

		private static string Import(string xml)
		{
			var importer = new DynamicsImporter( new ConnectionInfo() );
			importer.Open();
			try
			{
				return importer.Import( Document( xml ) );
			}
			finally
			{
				importer.Close();
			}
		}

		private static XmlDocument Document(string xml)
		{
			var document = new XmlDocument();
			document.LoadXml( xml );
			return document;
		}

		private static AxaptaRecord Find(string tableName, params object[] keys)
		{
			return (AxaptaRecord) new Axapta().CallStaticRecordMethod( tableName, "find", keys );
		}
	}
}
