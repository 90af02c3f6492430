using System.Collections.Generic;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// One item of a filter: a condition or a group of conditions.
	/// </summary>
	public interface IBXFilterItem
	{
		/// <summary>
		/// Condition text by key: the empty key holds the plain condition, any other key a custom
		/// condition group.
		/// </summary>
		Dictionary<string, string> FilterString { get; }

		/// <summary>
		/// Joins the condition needs, by the same keys.
		/// </summary>
		Dictionary<string, List<BXFrom>> FilterTables { get; }

		SqlParameter[] FilterParameter { get; }

		/// <summary>
		/// Key that tells filters apart, e.g. for caching.
		/// </summary>
		string FilterKey { get; }

		/// <summary>
		/// Operator and value of the condition on the field, or null when there is none.
		/// </summary>
		KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field);

		string GetRawFilterString();
	}
}
