/*
 * Entry point that hands the arguments to the shared program runner and supplies a Dynamics
 * importer built from the settings' connection.
 */
using Selletec.ErpLink.Contracts;
using Selletec.ErpLink.Xml;


namespace Selletec.ErpLink.DynamicsAx
{
	public class Program : ProgramBase<Settings>
	{
		private static void Main(string[] args)
		{
			new Program().Start( ImportProgram.Dynamics, args, false );
		}

		protected override IImporter CreateImporter()
		{
			return new DynamicsImporter( Settings.Connection );
		}
	}
}
