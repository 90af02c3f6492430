namespace Nordenex.Components.Editor
{
	/// <summary>
	/// A parameter editor control that names the DOM element client-side actions attach to.
	/// </summary>
	public interface IParamClientSideActionParticipantControl
	{
		string GetClientID();
	}
}
