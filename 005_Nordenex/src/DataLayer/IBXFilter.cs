namespace Nordenex.DataLayer
{
	/// <summary>
	/// A filter: a group of filter items joined by AND or OR.
	/// </summary>
	public interface IBXFilter : IBXFilterItem
	{
		BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic();

		void SetCustomConditionBuilder(BXFilterCustomConditionBuilder builder);
	}
}
