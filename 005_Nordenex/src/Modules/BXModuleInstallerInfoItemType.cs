namespace Nordenex.Modules
{
	/// <summary>
	/// Kind of a message in the installer's log.
	/// </summary>
	public enum BXModuleInstallerInfoItemType
	{
		Info,
		Warning,
		Failure,
		Start,
		End
	}
}
