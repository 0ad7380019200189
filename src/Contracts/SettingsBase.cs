namespace Selletec.ErpLink.Contracts
{
	/// <summary>
	/// Settings every import program reads; Transformation is the path of an XSLT stylesheet that
	/// turns each input file into the order document, empty for none.
	/// </summary>
	public abstract class SettingsBase
	{
		private string _transformation = string.Empty;

		public string Transformation
		{
			get { return _transformation; }
			set
			{
				_transformation = value;
			}
		}
	}
}
