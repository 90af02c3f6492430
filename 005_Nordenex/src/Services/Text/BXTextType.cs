namespace Nordenex.Services.Text
{
	/// <summary>
	/// Kind of a text value: plain text or HTML.
	/// </summary>
	public enum BXTextType
	{
		Text,
		Html,
		HTML = Html
	}
}
