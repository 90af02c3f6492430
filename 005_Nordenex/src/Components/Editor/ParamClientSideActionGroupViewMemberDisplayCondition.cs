namespace Nordenex.Components.Editor
{
	/// <summary>
	/// Whether a group view member is shown when any (Or) or all (And) of its groups are shown.
	/// </summary>
	public enum ParamClientSideActionGroupViewMemberDisplayCondition
	{
		Or,
		And
	}
}
