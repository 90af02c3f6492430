using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;

namespace Nordenex.Search
{
	/// <summary>
	/// Condition over the columns of b_Search_Content (table alias <c>content</c>) for a WHERE clause.
	/// </summary>
	public abstract class BXSearchContentFilter
	{
		/// <summary>
		/// True when the filter adds no condition, so no WHERE text must be written for it.
		/// </summary>
		public abstract bool CheckEmpty();

		/// <summary>
		/// Appends the condition to <paramref name="sql"/> and its values to <paramref name="parameters"/>.
		/// </summary>
		public abstract void MakeWhere(StringBuilder sql, SqlParameterCollection parameters);

		/// <summary>
		/// The items of a form filter joined with AND; a null filter gives an empty group.
		/// </summary>
		public static explicit operator BXSearchContentFilter(BXFormFilter filter)
		{
			BXSearchContentGroupFilter group = new BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic.And);
			if (filter != null)
				foreach (BXFormFilterItem item in filter)
					group.Add(new BXSearchContentFilterItem(item.filterName, item.filterOperator, item.filterValue));
			return group;
		}
	}
}
