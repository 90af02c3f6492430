using System.Collections.Generic;

namespace Nordenex.Services
{
	/// <summary>
	/// A list of URL rewriting rules.
	/// </summary>
	public class BXSefUrlRuleCollection : List<BXSefUrlRule>
	{
		public BXSefUrlRuleCollection()
		{
		}

		public BXSefUrlRuleCollection(int capacity)
			: base(capacity)
		{
		}
	}
}
