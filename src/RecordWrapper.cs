/*
 * Adapts a table record to the wrapper interface, reading and writing fields directly and choosing
 * at Save whether to insert, update or, for InventDim, find or create a matching row.
 */
using System;
using Microsoft.Dynamics.BusinessConnectorNet;

namespace Selletec.ErpLink.DynamicsAx
{
	internal class RecordWrapper : AxaptaWrapper
	{
		private readonly Axapta _axapta;
		private AxaptaRecord _axaptaRecord;

		public RecordWrapper(Axapta axapta, AxaptaRecord axaptaRecord, string tableName, bool isNew) : base( isNew, tableName )
		{
			if (axapta == null)
			{
				throw new ArgumentNullException( "axapta" );
			}
			if (axaptaRecord == null)
			{
				throw new ArgumentNullException( "axaptaRecord" );
			}

			_axaptaRecord = axaptaRecord;
			_axapta = axapta;
		}

		public override object Record
		{
			get { return _axaptaRecord; }
		}

		public override object Get(string fieldName)
		{
			return _axaptaRecord.get_Field( fieldName );
		}

		public override void Set(string fieldName, object value)
		{
			_axaptaRecord.set_Field( fieldName, value );
			base.Set( fieldName, value );
		}

		public override void Invoke(string methodName, object[] args)
		{
			if (args != null)
			{
				_axaptaRecord.Call( methodName, args );
			}
			else
			{
				_axaptaRecord.Call( methodName );
			}
			base.Invoke( methodName, args );
		}

		public override void Save()
		{
			if (Name.Equals( "InventDim" ))
			{
				// The buffer is swapped for the row findOrCreate returns instead of being inserted
				// or updated, so later reads through Record see that row.
				_axaptaRecord = (AxaptaRecord) _axapta.CallStaticRecordMethod( Name, "findOrCreate", _axaptaRecord );
			}
			else if (IsNew)
			{
				_axaptaRecord.Insert();
			}
			else
			{
				_axaptaRecord.Update();
			}
			base.Save();
		}
	}
}
