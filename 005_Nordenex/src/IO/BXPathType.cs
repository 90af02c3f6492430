namespace Nordenex.IO
{
	/// <summary>
	/// Form of a path: physical, virtual absolute ("/app/dir") or virtual app-relative ("~/dir").
	/// </summary>
	public enum BXPathType
	{
		Undefined,
		Physical,
		VirtualAbsolute,
		VirtualRelative
	}
}
