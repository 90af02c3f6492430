namespace Nordenex.UI
{
	/// <summary>
	/// How a nested component takes the parameters of the component it sits in: not at all, only
	/// those it lacks, or all of them.
	/// </summary>
	public enum BXOverrideMode
	{
		None,
		OverrideDefinedOnly,
		All
	}
}
