using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;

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

		/// <summary>
		/// The search scopes the modules offer through Nordenex.Search.ProvideFilter: each answer
		/// {name, systemName, moduleId, itemGroup, param1} gives a form filter on the columns it names.
		/// </summary>
		public static List<BXSearchContentFilterInfo> GetFilters()
		{
			BXCommand command = new BXCommand("Nordenex.Search.ProvideFilter");
			command.Send();
			List<BXSearchContentFilterInfo> filters = new List<BXSearchContentFilterInfo>();
			foreach (BXCommandResult result in command.CommandResultDictionary.Values)
			{
				BXParamsBag<string> answer = result.Result as BXParamsBag<string>;
				if (result.CommandResult != BXCommandResultType.Ok || answer == null)
					continue;
				BXSearchContentFilterInfo info = new BXSearchContentFilterInfo();
				info.name = answer.GetString("name");
				info.systemName = answer.GetString("systemName");
				info.formFilter = new BXFormFilter();
				foreach (string column in new string[] { "moduleId", "itemGroup", "param1" })
					if (answer.ContainsKey(column))
						info.formFilter.Add(new BXFormFilterItem(column, answer[column], BXSqlFilterOperators.Equal));
				filters.Add(info);
			}
			return filters;
		}
	}
}
