/*
 * Runs one import program over the files named on the command line. Start sets up logging, loads
 * the settings, and only then calls CreateImporter, so a subclass may read Settings while building
 * its importer. When the importer also implements ISession, it is opened before the first file and
 * closed in a finally block. Each file is loaded, passed through the optional stylesheet and
 * imported. Each failure is handled per file, so one bad file does not stop the rest.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Selletec.ErpLink.Xml;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;

namespace Selletec.ErpLink.Contracts
{
	/// <summary>
	/// Starts an import program: reads its settings from "&lt;program&gt;.settings.xml" beside it,
	/// imports each file named on the command line and prints "&lt;file&gt;: &lt;order number&gt;".
	/// A file that fails is logged and sets the exit code to 1; the next file still runs.
	/// </summary>
	public abstract class ProgramBase<TSettings> where TSettings : SettingsBase
	{
		/// <summary>
		/// Keyed on the open generic type, so every TSettings shares one logger name.
		/// </summary>
		private static readonly ILog _log = LogManager.GetLogger( typeof( ProgramBase<> ) );

		/// <summary>
		/// Null until Start deserializes the settings file.
		/// </summary>
		private TSettings _settings;

		protected TSettings Settings
		{
			get { return _settings; }
		}

		/// <summary>
		/// Called once per Start, after _settings is set.
		/// </summary>
		protected abstract IImporter CreateImporter();

		public void Start(ImportProgram program, string[] args, bool waitForKey)
		{
			// Logging goes to stderr, so stdout carries only the "file: order number" lines; the
			// Info threshold drops Debug messages.
			var appender = new ConsoleAppender { Target = ConsoleAppender.ConsoleError, Threshold = Level.Info, Layout = new PatternLayout( "%level %logger - %message%newline" ) };
			BasicConfigurator.Configure( LogManager.GetRepository( typeof( ProgramBase<TSettings> ).Assembly ), appender );

			// The settings file and the stylesheet are found beside the program, while file
			// arguments are loaded relative to the working directory.
			var directory = AppContext.BaseDirectory;
			// This runs outside the per-file try, so a missing or unreadable settings file throws
			// out of Start before any session is opened.
			using (var stream = File.OpenRead( Path.Combine( directory, program + ".settings.xml" ) ))
			{
				_settings = (TSettings) new XmlSerializer( typeof( TSettings ) ).Deserialize( stream );
			}

			var importer = CreateImporter();
			var session = importer as ISession;
			try
			{
				if (session != null)
				{
					// If Open throws, the finally block still calls Close, and the exception
					// leaves Start without importing any file.
					session.Open();
				}
				// With no arguments, nothing is imported and the exit code is left unchanged.
				foreach (var file in args)
				{
					try
					{
						var document = new XmlDocument();
						document.Load( file );
						if (! string.IsNullOrEmpty( _settings.Transformation ))
						{
							// The stylesheet is loaded and compiled again for every file.
							document = Transform( document, Path.Combine( directory, _settings.Transformation ), importer );
						}
						Console.WriteLine( "{0}: {1}", file, importer.Import( document ) );
					}
					catch (Exception error)
					{
						_log.Error( string.Format( "Import of '{0}' failed", file ), error );
						// Nothing here resets the exit code, so one failure keeps it at 1 even
						// when later files succeed.
						Environment.ExitCode = 1;
					}
				}
			}
			finally
			{
				if (session != null)
				{
					session.Close();
				}
			}

			if (waitForKey)
			{
				// Blocks until a line is entered, keeping a console window open.
				Console.ReadLine();
			}
		}

		/// <summary>
		/// Any extension objects come from the importer itself, and the output is written straight
		/// into a new XmlDocument.
		/// </summary>
		private static XmlDocument Transform(XmlDocument document, string stylesheet, IImporter importer)
		{
			var transform = new XslCompiledTransform();
			transform.Load( stylesheet );

			var arguments = new XsltArgumentList();
			var extensionProvider = importer as IExtensionProvider;
			if (extensionProvider != null)
			{
				extensionProvider.AddXsltExtensions( arguments );
			}

			var result = new XmlDocument();
			// The writer must be disposed before result is returned, so the nodes it appended are
			// committed to the document.
			using (var writer = result.CreateNavigator().AppendChild())
			{
				transform.Transform( document, arguments, writer );
			}
			return result;
		}
	}
}
