namespace Nordenex.Components.Editor
{
	/// <summary>
	/// The kind of a parameter's client-side action.
	/// </summary>
	public enum ParamClientSideActionType
	{
		ShowSefRelated,
		GroupViewSwitch,
		GroupViewSelector,
		GroupViewMember,
		Pack
	}
}
