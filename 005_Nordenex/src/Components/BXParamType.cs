namespace Nordenex.Components
{
	/// <summary>
	/// The kind of editor a component parameter gets.
	/// </summary>
	public enum BXParamType
	{
		Text,
		MultilineText,
		SingleSelection,
		MultiSelection,
		SingleSelectionWithText,
		MultiSelectionWithText,
		YesNo,
		DoubleList,
		CustomFieldFilter
	}
}
