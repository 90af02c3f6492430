namespace Nordenex.UI
{
	/// <summary>
	/// Navigation command of a dialog wizard.
	/// </summary>
	public enum BXPageAsDialogWizardCommandType
	{
		GoToPrevious,
		GoToNext,
		Complete,
		Cancel
	}
}
