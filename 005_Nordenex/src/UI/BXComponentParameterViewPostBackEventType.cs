namespace Nordenex.UI
{
	/// <summary>
	/// Client events of a parameter view that can post the page back.
	/// </summary>
	public enum BXComponentParameterViewPostBackEventType
	{
		ValueChanged
	}
}
