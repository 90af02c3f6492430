using System;
using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;

namespace Nordenex.Search
{
	/// <summary>
	/// One comparison of a b_Search_Content column with a value, e.g. <c>content.moduleId = @p</c>.
	/// </summary>
	public class BXSearchContentFilterItem : BXSearchContentFilter
	{
		private string column;
		private BXSqlFilterOperators filterOperator;
		private object value;

		/// <summary>
		/// The column must be one of the manager's schema, since its name is written into the SQL text.
		/// </summary>
		public BXSearchContentFilterItem(string column, BXSqlFilterOperators filterOperator, object value)
		{
			if (column == null || !BXSearchContentManager.schema.ContainsKey(column))
				throw new ArgumentException("Unknown search content column: " + column, "column");
			this.column = column;
			this.filterOperator = filterOperator;
			this.value = value;
		}

		public override bool CheckEmpty()
		{
			return false;
		}

		/// <summary>
		/// A null value with Equal or NotEqual gives IS NULL or IS NOT NULL; parameter names are unique per call.
		/// </summary>
		public override void MakeWhere(StringBuilder sql, SqlParameterCollection parameters)
		{
			BXSqlFilter filter = new BXSqlFilter("content." + column, filterOperator, value, BXSearchContentManager.schema[column]);
			sql.Append(filter.FilterString);
			parameters.AddRange(filter.FilterParameter);
		}
	}
}
