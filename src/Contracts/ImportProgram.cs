namespace Selletec.ErpLink.Contracts
{
	/// <summary>
	/// The import programs; the name also names the program's settings file.
	/// </summary>
	public enum ImportProgram
	{
		Dynamics
	}
}
