namespace Nordenex.DataLayer
{
	/// <summary>
	/// Logical operator that joins the items of a filter.
	/// </summary>
	public enum BXFilterExpressionCombiningLogic
	{
		And,
		Or
	}
}
