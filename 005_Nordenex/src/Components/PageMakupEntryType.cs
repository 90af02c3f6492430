namespace Nordenex.Components
{
	/// <summary>
	/// Kinds of page markup the parser can locate.
	/// </summary>
	public enum PageMakupEntryType
	{
		Comment,
		Directive,
		ScriptRunat,
		AspCode,
		Tag,
		EndTag,
		Text
	}
}
