namespace Nordenex
{
	/// <summary>
	/// Form of a URI: absolute, site-rooted ("/x"), application-relative ("~/x") or a query ("?x").
	/// </summary>
	public enum BXUriType
	{
		Undefined = 0,
		Absolute,
		Relative,
		AppRelative,
		Query
	}
}
