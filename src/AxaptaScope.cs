/*
 * Wraps one Business Connector transaction: the constructor begins it, Commit commits it, and
 * disposing without a prior Commit aborts it, so a using block rolls back whenever its body
 * throws.
 */
using System;
using Microsoft.Dynamics.BusinessConnectorNet;
using log4net;

namespace Selletec.ErpLink.DynamicsAx
{
	public class AxaptaScope : IDisposable
	{
		private static readonly ILog _log = LogManager.GetLogger( typeof( AxaptaScope ) );

		private readonly Axapta _axapta;
		private bool _commit;

		public AxaptaScope(Axapta axapta)
		{
			if (axapta == null)
			{
				throw new ArgumentNullException( "axapta" );
			}

			_log.Debug( "TTSBegin" );
			_axapta = axapta;
			_axapta.TTSBegin();
		}

		public void Commit()
		{
			_log.Debug( "TTSCommit" );
			_axapta.TTSCommit();
			_commit = true;
		}

		public void Dispose()
		{
			if (! _commit)
			{
				_axapta.TTSAbort();
			}
		}
	}
}
