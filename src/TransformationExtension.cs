/*
 * Object exposed to XSLT stylesheets under the urn:dynamics-ax namespace; it shares the importer's
 * open session, so transforms can ask whether an InventTable item exists before the import runs.
 */
using System;
using Microsoft.Dynamics.BusinessConnectorNet;
using log4net;

namespace Selletec.ErpLink.DynamicsAx
{
	public class TransformationExtension
	{
		private static readonly ILog _log = LogManager.GetLogger( typeof( TransformationExtension ) );
		private readonly Axapta _axapta;

		public TransformationExtension(Axapta axapta)
		{
			if (axapta == null)
			{
				throw new ArgumentNullException( "axapta" );
			}
			_axapta = axapta;
		}

		public bool ProductExists(string itemId)
		{
			_log.DebugFormat( "ProductExists( {0} )", itemId );
			var result = (AxaptaRecord) _axapta.CallStaticRecordMethod( "InventTable", "find", itemId );
			_log.Debug( "Result: " + result.Found );
			return result.Found;
		}
	}
}
