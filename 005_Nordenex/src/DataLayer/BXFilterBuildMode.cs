namespace Nordenex.DataLayer
{
	/// <summary>
	/// How a filter writes its condition: inline, or through a common table expression that
	/// selects the primary keys (discrete paging, one-to-many and many-to-many links).
	/// </summary>
	public enum BXFilterBuildMode
	{
		Normal,
		CTE
	}
}
