namespace Nordenex.DataLayer
{
	/// <summary>
	/// Logical operator that joins criteria.
	/// </summary>
	public enum BXEntityQueryCriterionCombinationOperator
	{
		And,
		Or
	}
}
