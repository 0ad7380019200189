/*
 * Adapts a class object to the wrapper interface: reading a field calls the method of that name
 * with no arguments, setting calls it with the value, and Save calls the object's save method.
 */
using System;
using Microsoft.Dynamics.BusinessConnectorNet;

namespace Selletec.ErpLink.DynamicsAx
{
	internal class ObjectWrapper : AxaptaWrapper
	{
		private readonly AxaptaObject _axaptaObject;

		/// <summary>
		/// A class object always counts as new, so the importer applies its Set values and calls
		/// Save on every import.
		/// </summary>
		public ObjectWrapper(AxaptaObject axaptaObject, string objectName) : base( true, objectName )
		{
			if (axaptaObject == null)
			{
				throw new ArgumentNullException( "axaptaObject" );
			}
			_axaptaObject = axaptaObject;
		}

		public override object Record
		{
			get { return _axaptaObject; }
		}

		public override object Get(string fieldName)
		{
			return _axaptaObject.Call( fieldName );
		}

		public override void Set(string fieldName, object value)
		{
			_axaptaObject.Call( fieldName, value );
			base.Set( fieldName, value );
		}

		public override void Invoke(string methodName, object[] args)
		{
			_axaptaObject.Call( methodName, args );
			base.Invoke( methodName, args );
		}

		public override void Save()
		{
			_axaptaObject.Call( "save" );
			base.Save();
		}
	}
}
