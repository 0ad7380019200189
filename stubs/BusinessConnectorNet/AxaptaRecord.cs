// A plain in-memory stand-in for the Business Connector with no server behind it: a table row
// as a set of named fields, kept in the store of Axapta.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
	public class AxaptaRecord
	{
		private readonly Axapta _axapta;
		private readonly string _tableName;
		private readonly Dictionary<string, object> _fields = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );
		private bool _found;

		internal AxaptaRecord(Axapta axapta, string tableName)
		{
			_axapta = axapta;
			_tableName = tableName;
		}

		public bool Found
		{
			get { return _found; }
		}

		internal string TableName
		{
			get { return _tableName; }
		}

		public object get_Field(string fieldName)
		{
			object value;
			return _fields.TryGetValue( fieldName, out value ) ? value : null;
		}

		public void set_Field(string fieldName, object value)
		{
			_fields[ fieldName ] = value;
		}

		public void Insert()
		{
			var recId = _axapta.Insert( this );
			_fields[ "RecId" ] = recId;
			_found = true;
			Write( "insert" );
		}

		public void Update()
		{
			_axapta.Update( this );
			_found = true;
			Write( "update" );
		}

		public object Call(string methodName, params object[] arguments)
		{
			switch (methodName.ToLowerInvariant())
			{
				case "insert":
					Insert();
					break;
				case "update":
					Update();
					break;
				case "clear":
					_fields.Clear();
					break;
			}
			return null;
		}

		/// <summary>
		/// True when the value is among this row's field values; a record value, when all of its
		/// field values are.
		/// </summary>
		internal bool Holds(object value)
		{
			var record = value as AxaptaRecord;
			if (record != null)
			{
				return record._fields.Values.All( Holds );
			}
			return _fields.Values.Contains( value );
		}

		private void Write(string operation)
		{
			Console.Error.WriteLine( "{0} {1}: {2}", operation, _tableName, string.Join( ", ", _fields.Select( field => field.Key + "=" + field.Value ) ) );
		}
	}
}
