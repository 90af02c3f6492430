namespace Nordenex.UI
{
	/// <summary>
	/// The options of a popup dialog's size.
	/// </summary>
	public enum BXDialogSettingsParameter
	{
		MinWidth,
		MinHeight,
		Width,
		Height,
		Resizeable
	}
}
