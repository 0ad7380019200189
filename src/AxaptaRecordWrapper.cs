/*
 * Wraps a named record, tracking whether it is new and has unsaved changes: Set and Invoke mark it
 * changed, and Save clears both flags.
 */
using System;

namespace Selletec.ErpLink.DynamicsAx
{
    internal abstract class AxaptaRecordWrapper
    {
        private readonly string _name;
        private bool _isNew;

        protected AxaptaRecordWrapper(bool isNew, string name)
        {
            // Null and empty names both throw, so Name is never empty.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("is null or empty", "name");
            _isNew = isNew;
            _name = name;
        }

        public bool IsNew { get { return _isNew; } }
        public string Name { get { return _name; } }

        private bool _changed;
        public bool Changed { get { return _changed; } }

        public abstract object Record { get; }
        public abstract object Get(string fieldName);

        public virtual void Set(string fieldName, object value)
        {
            _changed = true;
        }

        public virtual void Invoke(string methodName, object[] args)
        {
            _changed = true;
        }

        public virtual void Save()
        {
            // Only Save clears these flags; overrides that skip the base call keep them.
            _changed = false;
            _isNew = false;
        }
    }
}
