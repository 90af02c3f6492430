/*
 * OR node of the filter tree: the constructors pass their items to BXFilterBase, and the override
 * reports Or as the combining logic.
 */
using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// OR filter collection item
	/// </summary>
	[Serializable]
	public class BXFilterOr : BXFilterBase
	{
		public BXFilterOr()
		{
		}

		public BXFilterOr(IBXFilterItem filterLeft, IBXFilterItem filterRight)
			: base(filterLeft, filterRight)
		{ }

		public BXFilterOr(params IBXFilterItem[] items) : base(items) { }

		public BXFilterOr(BXFilterCollection filter)
			: base(filter)
		{
		}
	
		public override BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic()
		{
 			return BXFilterExpressionCombiningLogic.Or;
		}
	}
}
