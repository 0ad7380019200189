/*
 * Imports one XML document into Dynamics AX through the Business Connector: Open logs on, Import
 * walks the root's child elements in order and dispatches each by element name to a handler, and
 * Close logs off. Handlers look up or create records, set fields from Set children and copy
 * results from Get children into a per-import variable table. Later elements read those values by
 * naming them in a valueOf attribute, so element order decides what is available. The sales order
 * number taken from a SalesTable element is what Import returns, and once it is known, later
 * element failures are logged instead of thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Selletec.ErpLink.Xml;
using Microsoft.Dynamics.BusinessConnectorNet;
using log4net;

namespace Selletec.ErpLink.DynamicsAx
{
	internal class DynamicsImporter : IImporter, IExtensionProvider, ISession
	{
		/// <summary>
		/// Used only in the error message; the root element's own name is never checked.
		/// </summary>
		private const string ROOT_ELEMENT = "Root";
		/// <summary>
		/// Attribute that makes an argument or field value come from the variable table instead of
		/// the element's text.
		/// </summary>
		private const string VALUE_OF_ATTRIBUTE = "valueOf";

		/// <summary>
		/// Type codes written to DirPartyContactInfoView.Type for phone and email contacts.
		/// </summary>
		private const int ELECTRONIC_ADDRESS_METHOD_PHONE = 1;
		private const int ELECTRONIC_ADDRESS_METHOD_EMAIL = 2;

		/// <summary>
		/// Passed as integers for the IsPrimary field and for the second argument of
		/// LogisticsLocation::create.
		/// </summary>
		private const int NO = 0;
		private const int YES = 1;


		private static readonly ILog _log = LogManager.GetLogger( typeof( DynamicsImporter ) );

		private readonly ConnectionInfo _connection;
		/// <summary>
		/// Variables for the current Import only: cleared before and after each call, filled by
		/// Get, Store and the blank InventDim id, and read through valueOf.
		/// </summary>
		private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

		/// <summary>
		/// Null until Open succeeds and again after Close; Import and AddXsltExtensions refuse to
		/// run without it.
		/// </summary>
		private Axapta _axapta;

		/// <summary>
		/// Backed by the "SalesOrderNumber" variable, so a Get element with that Result also sets
		/// the value Import returns; null until then.
		/// </summary>
		private string OrderNumber
		{
			get
			{
				if (! _variables.ContainsKey( "SalesOrderNumber" ))
				{
					return null;
				}

				return (string) _variables[ "SalesOrderNumber" ];
			}
			set
			{
				_variables[ "SalesOrderNumber" ] = value;
			}
		}

		public DynamicsImporter(ConnectionInfo connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException( "connection" );
			}
			_connection = connection;
		}

		public void Open()
		{
			try
			{
				_axapta = new Axapta();
				_axapta.Logon( _connection.Company, _connection.Language, _connection.ObjectServer, _connection.Configuration );
			}
			catch
			{
				// A failed logon leaves no half-open session behind, so a later Import still
				// reports that the importer is not open.
				_axapta = null;
				throw;
			}
		}

		public string Import(XmlDocument orderXml)
		{
			if (orderXml == null)
			{
				throw new ArgumentNullException( "orderXml" );
			}
			if (_axapta == null)
			{
				throw new InvalidOperationException( "Importer does not opened" );
			}

			// Must be empty before InitializeBlankInventDim, whose Dictionary.Add would throw on a
			// key left over from before.
			_variables.Clear();
			try
			{
				InitializeBlankInventDim();

				if (orderXml.DocumentElement == null)
				{
					throw new ApplicationException( string.Format( "Could not find root element '{0}'", ROOT_ELEMENT ) );
				}
				
				// Only element children are processed; text and comments between them are skipped.
				Process( orderXml.DocumentElement.ChildNodes.OfType<XmlElement>() );

				// Null when no SalesTable element or SalesOrderNumber variable was produced.
				return OrderNumber;
			}
			finally
			{
				// Cleared in finally as well, so values and records stored for this document never
				// carry over into the next one, even when the import throws.
				_variables.Clear();
			}
		}

		public void AddXsltExtensions(XsltArgumentList argumentList)
		{
			if (argumentList == null)
			{
				throw new ArgumentNullException( "argumentList" );
			}
			if (_axapta == null)
			{
				throw new ApplicationException( "Connection to Axapta is closed" );
			}

			// The extension holds this same session object, so it can only be added after Open.
			argumentList.AddExtensionObject( "urn:dynamics-ax", new TransformationExtension( _axapta ) );
		}

		public void Close()
		{
			if (_axapta == null)
			{
				return;
			}

			_axapta.Logoff();
			_axapta = null;
		}

		/// <summary>
		/// Errors before an order number exists abort the whole import; once it exists, each
		/// failing element is logged and the remaining elements still run.
		/// </summary>
		private void Process(IEnumerable<XmlElement> elements)
		{
			foreach (var element in elements)
			{
				try
				{
					Process( element );
				}
				catch (Exception error)
				{
					if (string.IsNullOrEmpty( OrderNumber ))
					{
						throw;
					}

					_log.Error( error );
				}
			}
		}

		private void Process(XmlElement element)
		{
			// withTrans defaults to false; when true, the element's work runs in one transaction
			// that is aborted if it throws, before the error reaches the loop above.
			if (! element.GetBoolAttribute( "withTrans", false ))
			{
				ProcessImp( element );
			}
			else
			{
				using (var scope = CreateScope())
				{
					ProcessImp( element );
					scope.Commit();
				}
			}
		}

		private void ProcessImp(XmlElement element)
		{
			_log.InfoFormat( "Importing '{0}'", element.Name );

			// Names with no special handler are treated as a table name and handled generically by
			// ProcessRecord.
			switch (element.Name)
			{
				case "StaticInvoke":
					ProcessStaticInvoke( element );
					break;
				case "CustTable":
					ProcessCustomer( element );
					break;
				case "EcoResProduct":
					ProcessEcoResProduct( element );
					break;
				case "ContactPerson":
					ProcessContactPerson( element );
					break;
				case "DirPartyPostalAddressView":
					ProcessPostalAddressView( element );
					break;
				default:
					ProcessRecord( element );
					break;
			}
		}

		/// <summary>
		/// Looks a product up by number and, if it is absent, creates the distinct product with its
		/// translation and identifier in one transaction, so a failure leaves none of the three.
		/// </summary>
		private void ProcessEcoResProduct(XmlElement element)
		{
			var productNumber = element.GetChildText( "Number", true );
			var productName = element.GetChildText( "Name", true );
			var productLanguageId = element.GetChildText( "LanguageId", true );

			var recordProduct = CallStaticRecordMethod( "EcoResProduct", "findByProductNumber", productNumber );

			if (! recordProduct.Found)
			{
				using (var scope = CreateScope())
				{
					recordProduct = CreateRecord( "EcoResDistinctProduct" );

					CallMethod( recordProduct, "clear" );
					CallMethod( recordProduct, "initValue" );
					SetFieldValue( recordProduct, "DisplayProductNumber", productNumber );
					SetFieldValue( recordProduct, "ProductType", 1 );
					SetFieldValue( recordProduct, "SearchName", productName );
					CallMethod( recordProduct, "insert" );

					var recordProductTranslation = CreateRecord( "EcoResProductTranslation" );
					// The translation and identifier link to the product by its RecId, which is
					// read only after the insert call above.
					SetFieldValue( recordProductTranslation, "Product", recordProduct.get_Field( "RecId" ) );
					SetFieldValue( recordProductTranslation, "Name", productName );
					SetFieldValue( recordProductTranslation, "Description", productName);
					SetFieldValue( recordProductTranslation, "LanguageId", productLanguageId );
					CallMethod( recordProductTranslation, "insert" );

					var recordProductIdentifier = CreateRecord( "EcoResProductIdentifier" );
					SetFieldValue( recordProductIdentifier, "Product", recordProduct.get_Field( "RecId" ) );
					SetFieldValue( recordProductIdentifier, "ProductNumber", productNumber );
					CallMethod( recordProductIdentifier, "insert" );

					scope.Commit();
				}
			}

			// Store and Get run for found and newly created products alike; element["Store"] is
			// null without a Store child, and Store then does nothing.
			Store( recordProduct, element[ "Store" ] );
			GetFields( recordProduct, element, "Get/*" );
		}

		private AxaptaRecord CreateRecord(string tableName)
		{
			_log.InfoFormat( "New '{0}'", tableName );
			return _axapta.CreateAxaptaRecord( tableName );
		}

		/// <summary>
		/// Generic path: find or create through CreateWrapper, write Set values only when the
		/// record is new or update="true", save, then copy Get values and the Store reference into
		/// variables.
		/// </summary>
		private void ProcessRecord(XmlElement element)
		{
			var axaptaWrapper = CreateWrapper( element );
			// A class object (IsObject="true") is no record: its values go through the wrapper.
			var axaptaRecord = axaptaWrapper.Record as AxaptaRecord;
			
			// Only the exact string "true" enables updating a found record; "True" does not.
			if (axaptaWrapper.IsNew || element.GetAttribute( "update" ) == "true")
			{
				if (axaptaRecord != null)
				{
					SetFields( axaptaRecord, element, "Set/*" );
				}
				else
				{
					foreach (XmlElement setElement in element.SelectNodes( "Set/*" ))
					{
						// A sequence attribute wins over the element's own text or valueOf.
						axaptaWrapper.Set( GetFieldName( setElement ), GetNumberFromSequence( setElement ) ?? EvaluateArgument( setElement ) );
					}
				}
				axaptaWrapper.Save();
			}

			if (axaptaRecord != null)
			{
				// Read from the wrapper: saving an InventDim swaps in the row findOrCreate returned.
				GetFields( (AxaptaRecord) axaptaWrapper.Record, element, "Get/*" );
			}
			else
			{
				foreach (XmlElement getElement in element.SelectNodes( "Get/*" ))
				{
					_variables[ getElement.GetAttribute( "Result", true ) ] = axaptaWrapper.Get( GetFieldName( getElement ) );
				}
			}
			// Stores the wrapper's current Record, which for InventDim is the row returned by
			// findOrCreate.
			Store( axaptaWrapper.Record, element[ "Store" ] );

			// A SalesTable element sets the order number even if no Get asked for it; this is what
			// switches Process to logging later failures.
			if (axaptaWrapper.Name == "SalesTable")
			{
				OrderNumber = axaptaWrapper.Get( "salesID" ).ToString();
			}
		}

		/// <summary>
		/// Finds a customer by the Filter/Arg account number, or starts a new buffer when none is
		/// given; a found customer only yields Get values, while a missing one is created with its
		/// party, primary address, phone and email in one transaction.
		/// </summary>
		private void ProcessCustomer(XmlElement element)
		{
			var accountNum = element.GetChildText( "Filter/Arg", false );

			// A buffer from CreateRecord is not Found, so without an account number the code
			// always goes on to create.
			var recordCustomer = ! string.IsNullOrEmpty( accountNum ) ? CallStaticRecordMethod( "CustTable", "find", accountNum ) : CreateRecord( "CustTable" );

			if (recordCustomer.Found)
			{
				GetFields( recordCustomer, element, "Get/*" );
				return;
			}

			// allowCreate defaults to true; false turns a missing customer into an error.
			if (! element.GetBoolAttribute( "allowCreate", true ))
			{
				throw new InvalidOperationException( string.Format( "CustTable record not found. [AccountNum: \"{0}\"]", accountNum ) );
			}

			using (var scope = CreateScope())
			{
				CallMethod( recordCustomer, "clear" );
				CallMethod( recordCustomer, "initValue" );
				SetFields( recordCustomer, element, "Set/*" );
				// Party is read only after this insert, which receives the party type and name
				// evaluated from the required PartyType and Name children.
				CallMethod( recordCustomer, "insert", EvaluateArgument( element.GetChildElement( "PartyType", true ) ), EvaluateArgument( element.GetChildElement( "Name", true ) ) );

				var partyRecId = GetFieldValue( recordCustomer, "Party" );

				// With isPrimary true the address reuses the party's primary location; a missing
				// DirPartyPostalAddressView child skips it.
				CreatePostalAddress( element.GetChildElement( "DirPartyPostalAddressView" ), partyRecId, true );
				CreatePhoneContact( element.GetChildText( "Phone", false ), partyRecId );
				CreateEmailContact( element.GetChildText( "Email", false ), partyRecId );

				scope.Commit();
			}

			GetFields( recordCustomer, element, "Get/*" );
		}

		/// <summary>
		/// Finds a contact person by party and name; if absent, findOrCreateNameParty makes it,
		/// then the person's name record gets the Set values tagged source="DirPersonName" and the
		/// phone and email are added, all in one transaction.
		/// </summary>
		private void ProcessContactPerson(XmlElement element)
		{
			var partyRecId = EvaluateArgument( (XmlElement) element.SelectSingleNode( "Party" ) );
			var name = EvaluateArgument( (XmlElement) element.SelectSingleNode( "Name" ) );

			var recordContact = CallStaticRecordMethod( "ContactPerson", "findNameParty", partyRecId, name );
			if (recordContact.Found)
			{
				// Only Get children tagged source="ContactPerson" are read; other Get children are
				// ignored here.
				GetFields( recordContact, element, "Get/*[@source='ContactPerson']" );
				return;
			}

			using (var scope = CreateScope())
			{
				recordContact = CallStaticRecordMethod( "ContactPerson", "findOrCreateNameParty", partyRecId, name );
				var personPartyRecId = recordContact.get_Field( "Party" );

				var recordPersonName = CallStaticRecordMethod( "DirPersonName", "find", personPartyRecId );
				SetFields( recordPersonName, element, "Set/*[@source='DirPersonName']" );

				CreatePhoneContact( element.GetChildText( "Phone", false ), personPartyRecId );
				CreateEmailContact( element.GetChildText( "Email", false ), personPartyRecId );

				scope.Commit();
			}

			GetFields( recordContact, element, "Get/*[@source='ContactPerson']" );
		}

		/// <summary>
		/// Creates an address for the party named by the required Party child in a transaction of
		/// its own, then reads Get values from the record createOrUpdatePostalAddress returned.
		/// </summary>
		private void ProcessPostalAddressView(XmlElement element)
		{
			AxaptaRecord recordPostalAddress;
			using (var scope = CreateScope())
			{
				var partyRecId = EvaluateArgument( element.GetChildElement( "Party", true ) );

				recordPostalAddress = CreatePostalAddress( element, partyRecId, false );

				scope.Commit();
			}

			GetFields( recordPostalAddress, element );
		}

		/// <summary>
		/// Builds a DirPartyPostalAddressView buffer and hands it, with an optional role list, to
		/// the party's createOrUpdatePostalAddress; the returned record replaces the local buffer.
		/// Returns null when there is no address element.
		/// </summary>
		private AxaptaRecord CreatePostalAddress(XmlElement element, object partyRecId, bool isPrimary)
		{
			if (element == null)
			{
				return null;
			}

			// A primary address takes the location already marked primary for the party; otherwise
			// LogisticsLocation::create makes a new location and its RecId is used.
			var location = isPrimary
				? CallStaticRecordMethod( "DirPartyLocation", "findPrimaryPartyLocation", partyRecId ).get_Field( "Location" )
				: CallStaticRecordMethod( "LogisticsLocation", "create", partyRecId, "Created_InPlace" ).get_Field( "RecId" );

			var recordPostalAddress = CreateRecord( "DirPartyPostalAddressView" );
			SetFieldValue( recordPostalAddress, "Party", partyRecId );
			SetFieldValue( recordPostalAddress, "Location", location );
			SetFields( recordPostalAddress, element, "Set/*" );

			var partyClass = CallStaticClassMethod( "DirParty", "constructFromPartyRecId", partyRecId );
			var roleTypeName = element.GetChildText( "RoleType", false );

			// An empty container assigns no role; at most one role is added, from the RoleType
			// child.
			var roleTypes = _axapta.CreateAxaptaContainer();
			if (! string.IsNullOrEmpty( roleTypeName ))
			{
				// The name is mapped to a number first, so RoleType "Delivery" looks up
				// findByType(2).
				var recordRole = CallStaticRecordMethod( "LogisticsLocationRole", "findByType", ParseRoleTypeValue( roleTypeName ) );
				if (! recordRole.Found)
				{
					throw new InvalidOperationException( string.Format( "Role was not found. [RoleType: \"{0}\"]", roleTypeName ) );
				}
				roleTypes.Add( recordRole.get_Field( "RecId" ) );
			}

			recordPostalAddress = (AxaptaRecord) partyClass.Call( "createOrUpdatePostalAddress", recordPostalAddress, roleTypes );

			return recordPostalAddress;
		}

		/// <summary>
		/// Adds a primary phone contact to the party; an empty or missing number does nothing.
		/// </summary>
		private void CreatePhoneContact(string phone, object partyRecId)
		{
			if (string.IsNullOrEmpty( phone ))
			{
				return;
			}

			CallStaticRecordMethod( "LogisticsLocation", "create", "Phone", NO );

			var recordContact = CreateRecord( "DirPartyContactInfoView" );
			SetFieldValue( recordContact, "LocationName", "Phone" );
			SetFieldValue( recordContact, "Locator", phone );
			SetFieldValue( recordContact, "Type", ELECTRONIC_ADDRESS_METHOD_PHONE );
			SetFieldValue( recordContact, "Party", partyRecId );
			SetFieldValue( recordContact, "IsPrimary", YES );

			CallStaticClassMethod( "DirParty", "constructFromPartyRecId", partyRecId ).Call( "createOrUpdateContactInfo", recordContact );
		}

		/// <summary>
		/// Same steps as CreatePhoneContact, with the email type code and location name.
		/// </summary>
		private void CreateEmailContact(string email, object partyRecId)
		{
			if (string.IsNullOrEmpty( email ))
			{
				return;
			}

			CallStaticRecordMethod( "LogisticsLocation", "create", "Email", NO );

			var recordContact = CreateRecord( "DirPartyContactInfoView" );
			SetFieldValue( recordContact, "LocationName", "Email" );
			SetFieldValue( recordContact, "Locator", email );
			SetFieldValue( recordContact, "Type", ELECTRONIC_ADDRESS_METHOD_EMAIL );
			SetFieldValue( recordContact, "Party", partyRecId );
			SetFieldValue( recordContact, "IsPrimary", YES );

			CallStaticClassMethod( "DirParty", "constructFromPartyRecId", partyRecId ).Call( "createOrUpdateContactInfo", recordContact );
		}

		/// <summary>
		/// Each call begins a transaction at once; the caller must dispose it in a using block and
		/// call Commit, or disposal aborts it.
		/// </summary>
		private AxaptaScope CreateScope()
		{
			return new AxaptaScope( _axapta );
		}

		/// <summary>
		/// Fetches the blank dimension id once per import and stores it under
		/// "InventDim::inventDimIdBlank" for valueOf references.
		/// </summary>
		private void InitializeBlankInventDim()
		{
			var recordIdBlank = _axapta.CallStaticRecordMethod( "InventDim", "inventDimIdBlank" );
			_log.InfoFormat( "CallStaticRecordMethod( {0}, {1} ) = {2}", "InventDim", "inventDimIdBlank", recordIdBlank );
			_variables.Add( "InventDim::inventDimIdBlank", recordIdBlank );
		}

		/// <summary>
		/// Builds the wrapper for a generic element: IsObject="true" creates a new class object
		/// named like the element; otherwise the table's static method from the Filter (default
		/// find) is called with its Arg values, falling back to a new buffer when no record comes
		/// back.
		/// </summary>
		private AxaptaWrapper CreateWrapper(XmlElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException( "element" );
			}

			var tableName = element.Name;
			var isObject = element.GetBoolAttribute( "IsObject", false );
			var allowCreate = element.GetBoolAttribute( "allowCreate", true );

			if (isObject)
			{
				var objectName = element.Name;
				_log.Debug( string.Format( "CreateAxaptaObject( '{0}' )", objectName ) );
				return new ObjectWrapper( _axapta.CreateAxaptaObject( objectName ), objectName );
			}

			// descendant:: finds a Filter at any depth, not only a direct child; with no Filter
			// the method is find with no arguments.
			var filterNode = (XmlElement) element.SelectSingleNode( "descendant::Filter" );

			var arguments = EvaluateArguments( filterNode ).ToArray();
			var method = (filterNode != null && filterNode.HasAttribute( "method" )) ? filterNode.GetAttribute( "method" ) : "find";

			var axaptaRecord = CallStaticRecordMethod( tableName, method, arguments ) ?? _axapta.CreateAxaptaRecord( tableName );

			if (! axaptaRecord.Found && ! allowCreate)
			{
				throw new InvalidOperationException( string.Format( "{0} record was not found [Args: {1}]", element.Name, GetArgumentsString( arguments ) ) );
			}

			// A record that was not found counts as new, so ProcessRecord will set its fields and
			// insert it.
			return new RecordWrapper( _axapta, axaptaRecord, tableName, !axaptaRecord.Found );
		}

		/// <summary>
		/// Returns null for an empty method name or when the call yields something other than a
		/// record.
		/// </summary>
		private AxaptaRecord CallStaticRecordMethod(string tableName, string methodName, params object[] arguments)
		{
			if (string.IsNullOrEmpty( methodName ))
			{
				return null;
			}

			_log.Debug( string.Format( "CallStaticRecordMethod( '{0}', '{1}', {2} )", tableName, methodName, GetArgumentsString( arguments ) ) );
			return _axapta.CallStaticRecordMethod( tableName, methodName, arguments ) as AxaptaRecord;
		}

		private AxaptaObject CallStaticClassMethod(string className, string methodName, params object[] arguments)
		{
			if (string.IsNullOrEmpty( methodName ))
			{
				return null;
			}

			_log.Debug( string.Format( "CallStaticClassMethod( '{0}', '{1}', {2} )", className, methodName, GetArgumentsString( arguments ) ) );
			// Unlike the record variant, a result of another type throws on this cast.
			return (AxaptaObject) _axapta.CallStaticClassMethod( className, methodName, arguments );
		}

		/// <summary>
		/// Formats arguments for the log, quoting strings: ("A", 5) becomes "A", 5.
		/// </summary>
		private static string GetArgumentsString(IEnumerable<object> values)
		{
			if (values == null)
			{
				return null;
			}

			var sb = new StringBuilder();
			foreach (var value in values)
			{
				if (sb.Length > 0)
				{
					sb.Append( ", " );
				}
				sb.AppendFormat( (value is string) ? "\"{0}\"" : "{0}", value );
			}
			return sb.ToString();
		}

		/// <summary>
		/// Collects the values of all Arg elements under the node at any depth, in document order;
		/// a null node gives an empty list.
		/// </summary>
		private ArrayList EvaluateArguments(XmlNode parentElement)
		{
			var arguments = new ArrayList();

			if (parentElement == null)
			{
				return arguments;
			}

			var argumentElements = parentElement.SelectNodes( "descendant::Arg" );
			if (argumentElements == null)
			{
				return arguments;
			}

			foreach (XmlElement argumentElement in argumentElements)
			{
				arguments.Add( EvaluateArgument( argumentElement ) );
			}
			return arguments;
		}

		/// <summary>
		/// valueOf names a variable set earlier, and a name not yet set throws
		/// KeyNotFoundException; without valueOf, the element's text is converted by its type
		/// attribute.
		/// </summary>
		private object EvaluateArgument(XmlElement element)
		{
			var valueOf = element.GetAttribute( VALUE_OF_ATTRIBUTE, false );
			if (! string.IsNullOrEmpty( valueOf ))
			{
				return _variables[ valueOf ];
			}
			return GetElementValue( element );
		}

		/// <summary>
		/// Applies one Set child: an Invoke element calls a record method instead of writing a
		/// field.
		/// </summary>
		private void Set(AxaptaRecord record, XmlElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			if (element.Name == "Invoke")
			{
				Invoke( record, element );
				return;
			}

			var value = GetNumberFromSequence( element ) ?? EvaluateArgument( element );
			var fieldName = GetFieldName( element );

			SetFieldValue( record, fieldName, value );
		}

		private static void SetFieldValue(AxaptaRecord record, string fieldName, object value)
		{
			_log.DebugFormat( "Set( '{0}', {1} )", fieldName, value );
			record.set_Field( fieldName, value );
		}

		/// <summary>
		/// An index attribute addresses an array field: element Dimension with index="2" gives
		/// "Dimension[2]".
		/// </summary>
		private static string GetFieldName(XmlElement element)
		{
			if (! element.HasAttribute( "index" ))
			{
				return element.Name;
			}

			return string.Format( "{0}[{1}]", element.Name, element.GetAttribute( "index" ) );
		}

		/// <summary>
		/// Draws the next number when the element has sequence="Table::method": that static
		/// method's record goes to NumberSeq::newGetNum and num() returns the value. Returns null
		/// without the attribute, so callers fall back to EvaluateArgument.
		/// </summary>
		private object GetNumberFromSequence(XmlElement element)
		{
			if (! element.HasAttribute( "sequence" ))
			{
				return null;
			}

			// RemoveEmptyEntries drops empty parts, so "A::::b" still yields two parts, while
			// "A::b::c" or "A" fails the count check below.
			var arguments = element.GetAttribute( "sequence" ).Split( new[] { "::" }, StringSplitOptions.RemoveEmptyEntries );
			// The value must be "true" in any case; a missing attribute gives an empty string and
			// false.
			var withTrans = element.GetAttribute( "withTrans" ).Equals( bool.TrueString, StringComparison.OrdinalIgnoreCase );

			if (arguments.Length != 2)
			{
				throw new InvalidOperationException( "Invalid format of sequence method call." );
			}
			// A withTrans number is taken in a transaction of its own, aborted if the call throws.
			using (var scope = withTrans ? CreateScope() : null)
			{
				var numberSequence = CallStaticClassMethod( "NumberSeq", "newGetNum", CallStaticRecordMethod( arguments[0], arguments[1] ) );
				var number = numberSequence.Call( "num" );

				if (scope != null)
				{
					scope.Commit();
				}
				return number;
			}
		}

		/// <summary>
		/// Calls the record method named by the method attribute with the element's Arg values and
		/// returns its result, which Get stores as a variable.
		/// </summary>
		private object Invoke(AxaptaRecord record, XmlElement element)
		{
			var method = element.GetAttribute( "method" );
			var arguments = EvaluateArguments( element ).ToArray();

			return CallMethod( record, method, arguments );
		}

		private static object CallMethod(AxaptaRecord record, string methodName, params object[] arguments)
		{
			_log.DebugFormat( "Invoke( '{0}', {1} )", methodName, GetArgumentsString( arguments ) );
			return record.Call( methodName, arguments );
		}

		/// <summary>
		/// Calls a static table method given by the table and method attributes and reads Get
		/// values from the returned record; an empty method attribute yields a null record, which
		/// Get rejects when any Get child exists.
		/// </summary>
		private void ProcessStaticInvoke(XmlElement element)
		{
			var method = element.GetAttribute( "method" );
			var tableName = element.GetAttribute( "table" );
			var arguments = EvaluateArguments( element ).ToArray();

			var record = CallStaticRecordMethod( tableName, method, arguments );
			GetFields( record, element, "Get/*" );
		}

		private void GetFields(AxaptaRecord record, XmlElement element, string xpath = "Get/*")
		{
			var nodes = element.SelectNodes(xpath);
			if (nodes == null) return;
			foreach (var xmlElement in nodes.OfType<XmlElement>().ToList())
				Get(record, xmlElement);
		}

		private void SetFields(AxaptaRecord record, XmlElement element, string xpath = "Set/*")
		{
			var nodes = element.SelectNodes(xpath);
			if (nodes == null) return;
			foreach (var xmlElement in nodes.OfType<XmlElement>().ToList())
				Set(record, xmlElement);
		}

		private void Get(AxaptaRecord record, XmlElement element)
		{
			if (record == null)
			{
				throw new ArgumentNullException( "record" );
			}

			// Invoke elements store a method's return value; other elements store a field value.
			var value = (element.Name == "Invoke") ? Invoke( record, element ) : GetFieldValue( record, GetFieldName( element ) );
			// The Result attribute names the variable; a later Get or Store with the same name
			// overwrites it.
			var name = element.GetAttribute( "Result", true );

			_variables[ name ] = value;
		}

		private static object GetFieldValue(AxaptaRecord record, string fieldName)
		{
			_log.Debug( string.Format( "Get( '{0}' )", fieldName ) );
			return record.get_Field(fieldName);
		}

		/// <summary>
		/// Stores the object itself, not a field, so later valueOf arguments can pass the whole
		/// record to a method.
		/// </summary>
		private void Store(object record, XmlElement element)
		{
			if (element == null)
			{
				return;
			}

			var name = element.GetAttribute( "Result", true );

			_log.Debug( string.Format( "Store( '{0}' )", name ) );
			_variables[ name ] = record;
		}

		/// <summary>
		/// Converts the text by the type attribute, default string, matched in any case, using the
		/// invariant culture: type="decimal" with "1.5" gives 1.5m in any locale. Unknown types
		/// throw.
		/// </summary>
		private static object GetElementValue(XmlElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException( "element" );
			}

			var typeName = XmlHelper.GetAttribute( element, "type", "string" ).ToLower();

			switch (typeName)
			{
				case "string":
					return element.InnerText;
				case "decimal":
					return Convert.ToDecimal( element.InnerText, CultureInfo.InvariantCulture );
				case "int":
					return Convert.ToInt32( element.InnerText, CultureInfo.InvariantCulture );
				case "int64":
					return Convert.ToInt64( element.InnerText, CultureInfo.InvariantCulture );
				case "bool":
					return Convert.ToBoolean( element.InnerText, CultureInfo.InvariantCulture );
				case "datetime":
					return Convert.ToDateTime( element.InnerText, CultureInfo.InvariantCulture );
			}

			throw new InvalidOperationException( string.Format( "Unknown type '{0}'", typeName ) );
		}

		/// <summary>
		/// Maps a role name to the number passed to LogisticsLocationRole::findByType; any other
		/// text must be an integer, so "3" gives 3 and an unknown name throws FormatException.
		/// </summary>
		private static int ParseRoleTypeValue(string value)
		{
			switch (value)
			{
				case null:
				case "":
				case "None":
					return 0;
				case "Invoice":
					return 1;
				case "Delivery":
					return 2;
				case "Payment":
					return 5;
				case "Service":
					return 6;
				case "Home":
					return 7;
				case "Business":
					return 9;
				case "OneTime":
					return 16;
			}
			return int.Parse( value );
		}
	}
}
