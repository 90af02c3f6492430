namespace Nordenex.UI
{
	/// <summary>
	/// The parts of a popup dialog.
	/// </summary>
	public enum BXDialogSectionType
	{
		Undefined,
		Title,
		Description,
		Content,
		ButtonPanel,
		Frames
	}
}
