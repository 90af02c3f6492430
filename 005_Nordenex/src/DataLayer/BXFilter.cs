using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// AND filter collection item
	/// </summary>
	[Serializable]
	public class BXFilter : BXFilterBase
	{
		public BXFilter()
		{
		}

		public BXFilter(IBXFilterItem filterLeft, IBXFilterItem filterRight)
			: base(filterLeft, filterRight)
		{ }

		public BXFilter(params IBXFilterItem[] items) : base(items) { }

		public BXFilter(BXFilterCollection filter)
			: base(filter)
		{
		}

		public BXFilter(BXFormFilter filter, BXSchemeBase scheme)
			: base(filter, scheme)
		{
		}

		/// <summary>
		/// Tells the base filter to join its items with AND.
		/// </summary>
		public override BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic()
		{
			return BXFilterExpressionCombiningLogic.And;
		}
	}
}
