namespace Nordenex.UI
{
	/// <summary>
	/// A control whose script host other script hosts pass their scripts on to.
	/// </summary>
	public interface IControlScriptHost
	{
		BXClientScriptHost GetScriptManager();
	}
}
