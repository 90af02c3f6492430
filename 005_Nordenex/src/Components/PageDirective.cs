namespace Nordenex.Components
{
	/// <summary>
	/// Page directives the parser can locate.
	/// </summary>
	public enum PageDirective
	{
		Page
	}
}
