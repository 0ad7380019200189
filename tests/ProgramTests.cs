/*
 * Runs the Dynamics program on a missing file, then on a valid one, capturing stdout and the
 * process exit code.
 */
using System;
using System.IO;
using Selletec.ErpLink.Contracts;
using Xunit;

// The stand-in's store and the console belong to the whole process.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Selletec.ErpLink.DynamicsAx.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void StartPrintsOrderNumberAndGoesOnAfterAFailingFile()
		{
			var file = Path.GetTempFileName();
			File.WriteAllText( file, "<Root><SalesTable><Set><SalesId>P-ORDER</SalesId></Set></SalesTable></Root>" );
			var output = new StringWriter();
			var console = Console.Out;
			int exitCode;
			Console.SetOut( output );
			try
			{
				// The missing file fails first, yet the next file must still be imported and
				// printed.
				new Program().Start( ImportProgram.Dynamics, new[] { "missing-order.xml", file }, false );
			}
			finally
			{
				Console.SetOut( console );
				File.Delete( file );
				// The exit code is global to the process, so it is read and then reset to keep it
				// from leaking into later tests.
				exitCode = Environment.ExitCode;
				Environment.ExitCode = 0;
			}

			Assert.Equal( file + ": P-ORDER" + Environment.NewLine, output.ToString() );
			Assert.Equal( 1, exitCode );
		}
	}
}
