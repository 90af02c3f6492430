using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;

namespace Nordenex.Search
{
	/// <summary>
	/// Filters joined with AND or OR, written in parentheses.
	/// </summary>
	public class BXSearchContentGroupFilter : BXSearchContentFilter
	{
		private BXFilterExpressionCombiningLogic logic;
		private List<BXSearchContentFilter> filters = new List<BXSearchContentFilter>();

		public BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic logic)
		{
			this.logic = logic;
		}

		public void Add(BXSearchContentFilter filter)
		{
			filters.Add(filter);
		}

		/// <summary>
		/// A group is empty when none of its filters adds a condition.
		/// </summary>
		public override bool CheckEmpty()
		{
			foreach (BXSearchContentFilter filter in filters)
				if (!filter.CheckEmpty())
					return false;
			return true;
		}

		/// <summary>
		/// Empty members are skipped, so no dangling AND or OR is written.
		/// </summary>
		public override void MakeWhere(StringBuilder sql, SqlParameterCollection parameters)
		{
			bool first = true;
			sql.Append('(');
			foreach (BXSearchContentFilter filter in filters)
			{
				if (filter.CheckEmpty())
					continue;
				if (!first)
					sql.Append(logic == BXFilterExpressionCombiningLogic.Or ? " OR " : " AND ");
				filter.MakeWhere(sql, parameters);
				first = false;
			}
			sql.Append(')');
		}
	}
}
