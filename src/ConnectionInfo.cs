/*
 * Holds the four values the importer passes, in this order, to the Business Connector Logon call
 * when it opens a session; none are checked here, so null or empty values reach Logon unchanged.
 */
namespace Selletec.ErpLink.DynamicsAx
{
	public class ConnectionInfo
	{
		private string _company;
		private string _language;
		private string _objectServer;
		private string _configuration;

		public string Company
		{
			get { return _company; }
			set
			{
				_company = value;
			}
		}

		public string Language
		{
			get { return _language; }
			set
			{
				_language = value;
			}
		}

		public string ObjectServer
		{
			get { return _objectServer; }
			set
			{
				_objectServer = value;
			}
		}

		public string Configuration
		{
			get { return _configuration; }
			set
			{
				_configuration = value;
			}
		}
	}
}
