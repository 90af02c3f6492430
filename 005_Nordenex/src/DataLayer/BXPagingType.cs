namespace Nordenex.DataLayer
{
	/// <summary>
	/// How a page of rows is picked.
	/// </summary>
	public enum BXPagingType
	{
		/// <summary>The entity decides; a list query turns it into Discrete.</summary>
		Automatic,
		/// <summary>TOP (start + count) rows are read and the first start rows are skipped while reading.</summary>
		Continuous,
		/// <summary>The filter ranks the records in a common table expression and selects the page's ranks.</summary>
		Discrete
	}
}
