namespace Nordenex.DataLayer
{
	/// <summary>
	/// Comparison of a field with a value.
	/// </summary>
	public enum BXEntityQueryCriterionComparisonOperator
	{
		Equals,
		NotEqualTo,
		GreaterThan,
		GreaterThanOrEqualTo,
		LessThan,
		LessThanOrEqualTo
	}
}
