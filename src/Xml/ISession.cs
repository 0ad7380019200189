namespace Selletec.ErpLink.Xml
{
	/// <summary>
	/// An importer holding a connection, opened before the first file and closed after the last.
	/// </summary>
	public interface ISession
	{
		void Open();

		void Close();
	}
}
