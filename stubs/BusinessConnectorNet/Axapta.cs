// A plain in-memory stand-in for the Business Connector with no server behind it: one store of
// rows for the whole process, as one server would be. It is no rebuild of the ERP.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
	public class Axapta
	{
		private static readonly Dictionary<string, List<AxaptaRecord>> _tables = new Dictionary<string, List<AxaptaRecord>>( StringComparer.OrdinalIgnoreCase );
		private static long _lastRecId;

		private readonly List<AxaptaRecord> _insertedInTransaction = new List<AxaptaRecord>();
		private int _transactionLevel;

		/// <summary>
		/// The store starts with a location role of each role type the importer names, as a server
		/// holds them.
		/// </summary>
		static Axapta()
		{
			var axapta = new Axapta();
			foreach (var type in new[] { 1, 2, 5, 6, 7, 9, 16 })
			{
				var role = axapta.CreateAxaptaRecord( "LogisticsLocationRole" );
				role.set_Field( "Type", type );
				role.Insert();
			}
		}

		public void Logon(string company, string language, string objectServer, string configuration)
		{
		}

		public void Logoff()
		{
		}

		public void TTSBegin()
		{
			_transactionLevel++;
		}

		public void TTSCommit()
		{
			if (--_transactionLevel == 0)
			{
				_insertedInTransaction.Clear();
			}
		}

		public void TTSAbort()
		{
			foreach (var record in _insertedInTransaction)
			{
				foreach (var rows in _tables.Values)
				{
					rows.Remove( record );
				}
			}
			_insertedInTransaction.Clear();
			_transactionLevel = 0;
		}

		public AxaptaRecord CreateAxaptaRecord(string tableName)
		{
			return new AxaptaRecord( this, tableName );
		}

		public AxaptaContainer CreateAxaptaContainer()
		{
			return new AxaptaContainer();
		}

		public AxaptaObject CreateAxaptaObject(string className)
		{
			return new AxaptaObject( className );
		}

		public object CallStaticClassMethod(string className, string methodName, params object[] arguments)
		{
			return new AxaptaObject( className );
		}

		/// <summary>
		/// The first row holding every argument among its field values; when none does, a "create"
		/// method inserts one and any other method gives an empty row.
		/// </summary>
		public object CallStaticRecordMethod(string tableName, string methodName, params object[] arguments)
		{
			var found = Rows( tableName ).FirstOrDefault( row => arguments.Length > 0 && arguments.All( row.Holds ) );
			if (found != null)
			{
				return found;
			}
			if (methodName.IndexOf( "create", StringComparison.OrdinalIgnoreCase ) < 0)
			{
				return CreateAxaptaRecord( tableName );
			}

			var created = arguments.OfType<AxaptaRecord>().FirstOrDefault();
			if (created == null)
			{
				created = CreateAxaptaRecord( tableName );
				for (var i = 0; i < arguments.Length; i++)
				{
					created.set_Field( "Arg" + (i + 1), arguments[ i ] );
				}
			}
			created.Insert();
			return created;
		}

		internal long Insert(AxaptaRecord record)
		{
			Rows( record.TableName ).Add( record );
			// A distinct product is also a row of EcoResProduct, the table it derives from.
			if (record.TableName == "EcoResDistinctProduct")
			{
				Rows( "EcoResProduct" ).Add( record );
			}
			if (_transactionLevel > 0)
			{
				_insertedInTransaction.Add( record );
			}
			return ++_lastRecId;
		}

		internal void Update(AxaptaRecord record)
		{
			if (! Rows( record.TableName ).Contains( record ))
			{
				Rows( record.TableName ).Add( record );
			}
		}

		private static List<AxaptaRecord> Rows(string tableName)
		{
			List<AxaptaRecord> rows;
			if (! _tables.TryGetValue( tableName, out rows ))
			{
				rows = new List<AxaptaRecord>();
				_tables.Add( tableName, rows );
			}
			return rows;
		}
	}
}
