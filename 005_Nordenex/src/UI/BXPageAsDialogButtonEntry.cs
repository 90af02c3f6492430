namespace Nordenex.UI
{
	/// <summary>
	/// The standard buttons of a page shown as a dialog. The names are sent to the client as the
	/// button's entryId and back as the postback argument.
	/// </summary>
	public enum BXPageAsDialogButtonEntry
	{
		Save,
		Cancel,
		Yes,
		No,
		Previous,
		Next,
		Done,
		Continue
	}
}
