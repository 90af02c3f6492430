namespace Nordenex
{
	/// <summary>
	/// Whether a custom field is offered in list filters (b_Custom_Field.ShowInFilter).
	/// </summary>
	public enum BXCustomFieldFilterVisibility
	{
		Hidden = 0,
		Visible = 1
	}
}
