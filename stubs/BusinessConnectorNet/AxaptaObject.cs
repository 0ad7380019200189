// A plain in-memory stand-in for the Business Connector with no server behind it: a class object
// that keeps what its parm methods are handed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
	public class AxaptaObject
	{
		private static long _lastNumber;

		private readonly string _className;
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

		internal AxaptaObject(string className)
		{
			_className = className;
		}

		public object Call(string methodName, params object[] arguments)
		{
			if (_className == "NumberSeq" && methodName == "num")
			{
				return (++_lastNumber).ToString();
			}

			var record = arguments.OfType<AxaptaRecord>().FirstOrDefault();
			if (record != null)
			{
				if (! record.Found)
				{
					record.Insert();
				}
				return record;
			}

			if (arguments.Length == 1)
			{
				_values[ methodName ] = arguments[ 0 ];
				return arguments[ 0 ];
			}

			object value;
			return (arguments.Length == 0 && _values.TryGetValue( methodName, out value )) ? value : null;
		}
	}
}
