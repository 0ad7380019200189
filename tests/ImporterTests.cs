/*
 * Each test imports an XML string through Import, which opens an importer, imports and closes it.
 * Find then reads the rows back through a "find" record call against the shared in-memory store.
 * Tests assert on field values, the returned order number, or thrown exception types.
 */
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
		/// <summary>
		/// The Set children are applied in order with typed values; a Get copies RecId into a
		/// variable, and Store keeps the record itself under a name.
		/// </summary>
		[Fact]
		public void TableElementSetsTypedValuesAndVariablesAndReturnsSalesId()
		{
			var salesId = Import( @"<Root>
				<InventTable>
					<Set>
						<Junk>cleared</Junk>
						<Invoke method=""clear"" />
						<ItemId>T1-ITEM</ItemId>
						<Price type=""decimal"">1.5</Price>
						<Qty type=""int"">3</Qty>
						<Weight type=""int64"">9000000000</Weight>
						<Blocked type=""bool"">true</Blocked>
						<Created type=""datetime"">2026-01-02</Created>
						<Dimension index=""2"">T1-DIM</Dimension>
					</Set>
					<Get><RecId Result=""ItemRecId"" /></Get>
					<Store Result=""Item"" />
				</InventTable>
				<SalesTable>
					<Set>
						<SalesId sequence=""SalesParameters::numRefSalesId"" />
						<ItemRecId valueOf=""ItemRecId"" />
						<Item valueOf=""Item"" />
						<InventDimId valueOf=""InventDim::inventDimIdBlank"" />
					</Set>
				</SalesTable>
			</Root>" );

			var item = Find( "InventTable", "T1-ITEM" );
			// Junk comes before the clear invoke, so it is expected to be gone.
			Assert.Null( item.get_Field( "Junk" ) );
			Assert.Equal( 1.5m, item.get_Field( "Price" ) );
			Assert.Equal( 3, item.get_Field( "Qty" ) );
			// 9000000000 is above Int32.MaxValue, so the int64 type must produce a long.
			Assert.Equal( 9000000000L, item.get_Field( "Weight" ) );
			Assert.Equal( true, item.get_Field( "Blocked" ) );
			Assert.Equal( new DateTime( 2026, 1, 2 ), item.get_Field( "Created" ) );
			// The index attribute is expected to address the field as "Dimension[2]".
			Assert.Equal( "T1-DIM", item.get_Field( "Dimension[2]" ) );

			// The sequence attribute is expected to yield an order number made only of digits, and
			// Import returns it.
			Assert.Matches( "^[0-9]+$", salesId );
			var order = Find( "SalesTable", salesId );
			Assert.Equal( item.get_Field( "RecId" ), order.get_Field( "ItemRecId" ) );
			// Same, not Equal: the variable is expected to hold the very record object.
			Assert.Same( item, order.get_Field( "Item" ) );
		}

		[Fact]
		public void TableElementChangesFoundRowOnlyOnUpdateAndCreatesOnlyWhenAllowed()
		{
			// The second element finds the group but has no update attribute, so its Set must not
			// change the row; the third has update and adds Memo.
			Import( @"<Root>
				<CustGroup><Set><GroupId>T2-GROUP</GroupId><Name>first</Name></Set></CustGroup>
				<CustGroup><Filter method=""find""><Arg>T2-GROUP</Arg></Filter><Set><Name>ignored</Name></Set></CustGroup>
				<CustGroup update=""true""><Filter><Arg>T2-GROUP</Arg></Filter><Set><Memo>updated</Memo></Set></CustGroup>
			</Root>" );

			var group = Find( "CustGroup", "T2-GROUP" );
			Assert.Equal( "first", group.get_Field( "Name" ) );
			Assert.Equal( "updated", group.get_Field( "Memo" ) );
			// Find returns an unfound empty row when no row holds the key, which proves "ignored"
			// was never written.
			Assert.False( Find( "CustGroup", "ignored" ).Found );
			Assert.Throws<InvalidOperationException>( () => Import( @"<Root><CustGroup allowCreate=""false""><Filter><Arg>T2-MISSING</Arg></Filter></CustGroup></Root>" ) );
		}

		[Fact]
		public void InventDimIsSavedOnceThroughFindOrCreate()
		{
			Import( @"<Root>
				<InventDim><Set><InventSiteId>T3-SITE</InventSiteId></Set><Get><RecId Result=""First"" /></Get></InventDim>
				<InventDim><Set><InventSiteId>T3-SITE</InventSiteId></Set><Get><RecId Result=""Second"" /></Get></InventDim>
				<SalesTable><Set><SalesId>T3-ORDER</SalesId><First valueOf=""First"" /><Second valueOf=""Second"" /></Set></SalesTable>
			</Root>" );

			var order = Find( "SalesTable", "T3-ORDER" );
			// NotNull guards the next check, since two nulls would also be equal.
			Assert.NotNull( order.get_Field( "First" ) );
			Assert.Equal( order.get_Field( "First" ), order.get_Field( "Second" ) );
		}

		[Fact]
		public void StaticInvokeReadsTheReturnedRow()
		{
			// StaticInvoke calls VendTable find with the Arg and reads Name from the returned row
			// into a variable.
			Import( @"<Root>
				<VendTable><Set><AccountNum>T4-VEND</AccountNum><Name>Vendor four</Name></Set></VendTable>
				<StaticInvoke table=""VendTable"" method=""find""><Arg>T4-VEND</Arg><Get><Name Result=""VendorName"" /></Get></StaticInvoke>
				<SalesTable><Set><SalesId>T4-ORDER</SalesId><VendorName valueOf=""VendorName"" /></Set></SalesTable>
			</Root>" );

			Assert.Equal( "Vendor four", Find( "SalesTable", "T4-ORDER" ).get_Field( "VendorName" ) );
		}

		[Fact]
		public void CustomerIsCreatedWithAddressAndContactsThenFound()
		{
			Import( @"<Root>
				<CustTable>
					<Set><AccountNum>T5-CUST</AccountNum></Set>
					<PartyType>Person</PartyType>
					<Name>Customer five</Name>
					<DirPartyPostalAddressView><Set><Street>T5 Street</Street></Set></DirPartyPostalAddressView>
					<Phone>T5-PHONE</Phone>
					<Email>t5@example.com</Email>
				</CustTable>
				<CustTable><Filter><Arg>T5-CUST</Arg></Filter><Get><RecId Result=""Customer"" /></Get></CustTable>
				<SalesTable><Set><SalesId>T5-ORDER</SalesId><Customer valueOf=""Customer"" /></Set></SalesTable>
			</Root>" );

			// The second CustTable element finds the created customer by account number, and its
			// RecId reaches the order.
			Assert.Equal( Find( "CustTable", "T5-CUST" ).get_Field( "RecId" ), Find( "SalesTable", "T5-ORDER" ).get_Field( "Customer" ) );
			Assert.True( Find( "DirPartyPostalAddressView", "T5 Street" ).Found );
			Assert.True( Find( "DirPartyContactInfoView", "T5-PHONE" ).Found );
			Assert.True( Find( "DirPartyContactInfoView", "t5@example.com" ).Found );
			// With allowCreate false and no matching row, InvalidOperationException is expected.
			Assert.Throws<InvalidOperationException>( () => Import( @"<Root><CustTable allowCreate=""false""><Filter><Arg>T5-UNKNOWN</Arg></Filter></CustTable></Root>" ) );
		}

		[Fact]
		public void ProductIsCreatedWithTranslationAndIdentifierOnce()
		{
			Import( @"<Root>
				<EcoResProduct><Number>T6-PROD</Number><Name>Product six</Name><LanguageId>en-us</LanguageId><Get><RecId Result=""First"" /></Get></EcoResProduct>
				<EcoResProduct><Number>T6-PROD</Number><Name>Product six</Name><LanguageId>en-us</LanguageId><Get><RecId Result=""Second"" /></Get></EcoResProduct>
				<SalesTable><Set><SalesId>T6-ORDER</SalesId><First valueOf=""First"" /><Second valueOf=""Second"" /></Set></SalesTable>
			</Root>" );

			var order = Find( "SalesTable", "T6-ORDER" );
			Assert.Equal( order.get_Field( "First" ), order.get_Field( "Second" ) );
			// Two keys: the translation row must hold both the product RecId and the name.
			Assert.True( Find( "EcoResProductTranslation", order.get_Field( "First" ), "Product six" ).Found );
			Assert.True( Find( "EcoResProductIdentifier", order.get_Field( "First" ), "T6-PROD" ).Found );
		}

		[Fact]
		public void ContactPersonIsCreatedWithNameAndContactsThenFound()
		{
			Import( @"<Root>
				<ContactPerson>
					<Party type=""int64"">7001</Party>
					<Name>Contact seven</Name>
					<Set><FirstName source=""DirPersonName"">T7-FIRST</FirstName><Invoke source=""DirPersonName"" method=""update"" /></Set>
					<Phone>T7-PHONE</Phone>
					<Email>t7@example.com</Email>
					<Get><RecId source=""ContactPerson"" Result=""First"" /></Get>
				</ContactPerson>
				<ContactPerson><Party type=""int64"">7001</Party><Name>Contact seven</Name><Phone>T7-NOT-ADDED</Phone><Get><RecId source=""ContactPerson"" Result=""Second"" /></Get></ContactPerson>
				<SalesTable><Set><SalesId>T7-ORDER</SalesId><First valueOf=""First"" /><Second valueOf=""Second"" /></Set></SalesTable>
			</Root>" );

			var order = Find( "SalesTable", "T7-ORDER" );
			Assert.NotNull( order.get_Field( "First" ) );
			Assert.Equal( order.get_Field( "First" ), order.get_Field( "Second" ) );
			Assert.True( Find( "DirPersonName", "T7-FIRST" ).Found );
			Assert.True( Find( "DirPartyContactInfoView", "T7-PHONE" ).Found );
			Assert.True( Find( "DirPartyContactInfoView", "t7@example.com" ).Found );
			Assert.False( Find( "DirPartyContactInfoView", "T7-NOT-ADDED" ).Found );
		}

		[Fact]
		public void PostalAddressTakesRoleTypeByNameOrNumber()
		{
			Import( @"<Root>
				<DirPartyPostalAddressView><Party type=""int64"">8001</Party><Set><Street>T8 Delivery</Street></Set><RoleType>Delivery</RoleType></DirPartyPostalAddressView>
				<DirPartyPostalAddressView><Party type=""int64"">8001</Party><Set><Street>T8 Numbered</Street></Set><RoleType>16</RoleType></DirPartyPostalAddressView>
			</Root>" );

			// The party key is passed as 8001L because rows are matched by object equality, and a
			// boxed int 8001 would not equal the stored long.
			Assert.True( Find( "DirPartyPostalAddressView", 8001L, "T8 Delivery" ).Found );
			Assert.True( Find( "DirPartyPostalAddressView", 8001L, "T8 Numbered" ).Found );
			// A role type that is neither a known name nor a number is expected to throw
			// FormatException.
			Assert.Throws<FormatException>( () => Import( @"<Root><DirPartyPostalAddressView><Party type=""int64"">8001</Party><RoleType>Nowhere</RoleType></DirPartyPostalAddressView></Root>" ) );
		}

		[Fact]
		public void FailureBeforeOrderNumberAbortsAndWithTransLeavesNoRows()
		{
			// The document, whose Get child has no Result, is expected to throw XmlException
			// before any order number exists, so the whole import fails.
			Assert.Throws<XmlException>( () => Import( @"<Root>
				<InventTable withTrans=""true""><Set><ItemId>T9-ROLLED-BACK</ItemId></Set><Get><ItemId /></Get></InventTable>
				<SalesTable><Set><SalesId>T9-NEVER</SalesId></Set></SalesTable>
			</Root>" ) );

			// An aborted transaction removes the rows inserted inside it, so the item is not
			// found.
			Assert.False( Find( "InventTable", "T9-ROLLED-BACK" ).Found );
			Assert.False( Find( "SalesTable", "T9-NEVER" ).Found );
		}

		[Fact]
		public void FailureAfterOrderNumberIsSkippedAndOrderReturned()
		{
			// The same failure after the order number is expected to be skipped: Import returns
			// the order, and the following InventTable element still runs.
			var salesId = Import( @"<Root>
				<SalesTable><Set><SalesId>T10-ORDER</SalesId></Set></SalesTable>
				<InventTable withTrans=""true""><Set><ItemId>T10-ROLLED-BACK</ItemId></Set><Get><ItemId /></Get></InventTable>
				<InventTable><Set><ItemId>T10-KEPT</ItemId></Set></InventTable>
			</Root>" );

			Assert.Equal( "T10-ORDER", salesId );
			Assert.False( Find( "InventTable", "T10-ROLLED-BACK" ).Found );
			Assert.True( Find( "InventTable", "T10-KEPT" ).Found );
		}

		[Fact]
		public void ObjectElementRunsThroughItsMethods()
		{
			// With IsObject, a one-argument call to parmName stores the value, and a no-argument
			// call returns it.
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
			// ProductExists comes from the importer's extension object in namespace
			// urn:dynamics-ax. The whitespace-only text after value-of is stripped, so the results
			// join with no separator.
			transform.Load( XmlReader.Create( new StringReader( @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:ax=""urn:dynamics-ax"">
				<xsl:output method=""text"" />
				<xsl:template match=""/""><xsl:for-each select=""Items/Item""><xsl:value-of select=""ax:ProductExists(string(.))"" /> </xsl:for-each></xsl:template>
			</xsl:stylesheet>" ) ) );
			var result = new StringWriter();

			var importer = new DynamicsImporter( new ConnectionInfo() );
			// The session stays open while the stylesheet calls into the importer.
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

			// T12-ITEM was imported above and T12-NONE never was, giving "true" then "false".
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

		/// <summary>
		/// The method name holds no "create", so a miss returns a new empty record with Found false
		/// instead of inserting one.
		/// </summary>
		private static AxaptaRecord Find(string tableName, params object[] keys)
		{
			return (AxaptaRecord) new Axapta().CallStaticRecordMethod( tableName, "find", keys );
		}
	}
}
