namespace Nordenex.Components.Editor
{
	/// <summary>
	/// Whether a participant is shown with friendly URLs on (Sef) or off (NonSef).
	/// </summary>
	public enum ParamClientSideActionShowSefRelatedParticipantType
	{
		Sef,
		NonSef
	}
}
