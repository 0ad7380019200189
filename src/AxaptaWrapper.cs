/*
 * Base for a uniform view over one table record or one class object, which the importer reads,
 * writes and saves alike without knowing which it holds.
 */
using System;

namespace Selletec.ErpLink.DynamicsAx
{
	internal abstract class AxaptaWrapper
	{
		private readonly string _name;
		private bool _isNew;
		private bool _changed;

		public bool IsNew
		{
			get { return _isNew; }
		}

		public abstract object Record { get; }

		public string Name
		{
			get { return _name; }
		}

		public bool Changed
		{
			get { return _changed; }
		}

		public abstract object Get(string fieldName);

		protected AxaptaWrapper(bool isNew, string name)
		{
			if (string.IsNullOrEmpty( name ))
			{
				throw new ArgumentException( "is null or empty", "name" );
			}

			_isNew = isNew;
			_name = name;
		}

		public virtual void Set(string fieldName, object value)
		{
			_changed = true;
		}

		public virtual void Invoke(string methodName, object[] args)
		{
			_changed = true;
		}

		/// <summary>
		/// Subclasses persist first and call this last, so a failed write leaves IsNew and Changed
		/// as they were.
		/// </summary>
		public virtual void Save()
		{
			_changed = false;
			_isNew = false;
		}
	}
}
