namespace Nordenex.UI
{
	/// <summary>
	/// The button layouts of a <see cref="BXPageAsDialogButtonSet"/>. None is the initial state of
	/// a button set, so that setting any other layout builds its buttons.
	/// </summary>
	public enum BXPageAsDialogButtonSetLayout
	{
		None,
		SaveCancel,
		YesNo,
		PreviousNextDoneCancel,
		Continue
	}
}
