using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex
{
	/// <summary>
	/// The parts of an SQL query over the custom property values of an entity: the table
	/// b_cts_{entity} under the alias "Properties" (one row per object, ValueId = object id, one
	/// column per field). Columns, filter items and sort keys are named "Properties.{FIELD}" (or
	/// "Properties.ValueId"); a filter on a multiple field looks into the values table
	/// b_ctm_{entity}.
	/// </summary>
	public class BXCustomPropertyQuery
	{
		private static readonly Regex identifierValidation = new Regex("^[A-Za-z0-9_]+$", RegexOptions.Compiled);
		private const string ValueIdColumn = "ValueId";

		private string table;
		private string select;
		private string from;
		private string where;
		private string order;
		private SqlParameter[] sqlParameters;

		/// <param name="columns">The columns to select; null or empty selects every field. Names
		/// that are neither "Properties.{name}" nor a field of the entity are left out.</param>
		/// <param name="filter">Only the items named "Properties.{name}" are used.</param>
		/// <param name="order">Only the keys named "Properties.{name}" are used; may be null.</param>
		public BXCustomPropertyQuery(string entityId, string[] columns, BXFormFilter filter, BXOrderBy_old order)
		{
			table = BXConfigurationUtility.Constants.CtsTablePrefix + CheckIdentifier(entityId);
			from = string.Format("[{0}] {1}", table, BXConfigurationUtility.Constants.CustomTableAlias);

			BXCustomFieldCollection fields = BXCustomEntityManager.GetFields(entityId);
			select = BuildSelect(fields, columns);
			BuildWhere(entityId, fields, filter);
			this.order = BuildOrder(fields, order);
		}

		/// <summary>
		/// The select list, e.g. "Properties.[COLOR], Properties.[SIZE]".
		/// </summary>
		public string Select
		{
			get { return select; }
		}

		/// <summary>
		/// The values table with its alias, for a query over the values alone.
		/// </summary>
		public string From
		{
			get { return from; }
		}

		/// <summary>
		/// The conditions joined by AND; empty when there are none.
		/// </summary>
		public string Where
		{
			get { return where; }
		}

		/// <summary>
		/// The sort list; empty when there is none.
		/// </summary>
		public string Order
		{
			get { return order; }
		}

		/// <summary>
		/// The parameters of <see cref="Where"/>.
		/// </summary>
		public SqlParameter[] SqlParameters
		{
			get { return sqlParameters; }
		}

		/// <summary>
		/// The values table joined to a query over the objects, e.g. Join("e.ID").
		/// </summary>
		public string Join(string idColumn)
		{
			return string.Format("LEFT JOIN {0} ON {1}.[{2}] = {3}", from, BXConfigurationUtility.Constants.CustomTableAlias, ValueIdColumn, idColumn);
		}

		private static string CheckIdentifier(string name)
		{
			if (string.IsNullOrEmpty(name) || !identifierValidation.IsMatch(name))
				throw new ArgumentException(string.Format("'{0}' is not a valid custom property name.", name));
			return name;
		}

		/// <summary>
		/// The field or column named by "Properties.{name}", or null for any other name.
		/// </summary>
		private static string GetPropertyName(string name)
		{
			string prefix = BXConfigurationUtility.Constants.CustomTableAlias + ".";
			if (name == null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return null;
			return name.Substring(prefix.Length);
		}

		private static string GetColumn(string name)
		{
			return string.Format("{0}.[{1}]", BXConfigurationUtility.Constants.CustomTableAlias, CheckIdentifier(name));
		}

		private static SqlDbType GetDbType(BXCustomField field)
		{
			BXCustomType type = BXCustomTypeManager.GetCustomType(field.CustomTypeId);
			return type != null ? type.DbType : SqlDbType.NVarChar;
		}

		private static string BuildSelect(BXCustomFieldCollection fields, string[] columns)
		{
			List<string> list = new List<string>();
			if (columns == null || columns.Length == 0)
			{
				foreach (BXCustomField field in fields)
					list.Add(GetColumn(field.Name));
			}
			else
			{
				foreach (string column in columns)
				{
					string name = GetPropertyName(column) ?? column;
					if (string.Equals(name, ValueIdColumn, StringComparison.OrdinalIgnoreCase))
						list.Add(GetColumn(ValueIdColumn));
					else if (fields[name] != null)
						list.Add(GetColumn(fields[name].Name));
				}
			}
			return string.Join(", ", list.ToArray());
		}

		private void BuildWhere(string entityId, BXCustomFieldCollection fields, BXFormFilter filter)
		{
			List<string> conditions = new List<string>();
			List<SqlParameter> parameters = new List<SqlParameter>();

			if (filter != null)
			{
				foreach (BXFormFilterItem item in filter)
				{
					string name = GetPropertyName(item.filterName);
					if (name == null)
						continue;

					IBXSqlFilter condition;
					if (string.Equals(name, ValueIdColumn, StringComparison.OrdinalIgnoreCase))
						condition = new BXSqlFilter(BXConfigurationUtility.Constants.CustomTableAlias + "." + ValueIdColumn, item.filterOperator, item.filterValue, SqlDbType.Int);
					else
					{
						BXCustomField field = fields[name];
						if (field == null)
							continue;

						SqlDbType dbType = GetDbType(field);
						if (!field.Multiple)
							condition = new BXSqlFilter(BXConfigurationUtility.Constants.CustomTableAlias + "." + CheckIdentifier(field.Name), item.filterOperator, item.filterValue, dbType);
						else
						{
							// A multiple field is matched by any one of its values.
							string valueColumn;
							switch (dbType)
							{
								case SqlDbType.Int:
									valueColumn = "ctm.ValueInt";
									break;
								case SqlDbType.Float:
									valueColumn = "ctm.ValueDouble";
									break;
								case SqlDbType.DateTime:
									valueColumn = "ctm.ValueDate";
									break;
								default:
									valueColumn = "ctm.Value";
									break;
							}
							BXSqlFilter fieldCondition = new BXSqlFilter("ctm.FieldId", BXSqlFilterOperators.Equal, field.Id, SqlDbType.Int);
							BXSqlFilter valueCondition = new BXSqlFilter(valueColumn, item.filterOperator, item.filterValue, dbType);
							conditions.Add(string.Format("{0}.[{1}] IN (SELECT ctm.[ValueId] FROM [{2}] ctm WHERE {3} AND {4})",
								BXConfigurationUtility.Constants.CustomTableAlias, ValueIdColumn,
								BXConfigurationUtility.Constants.CtmTablePrefix + CheckIdentifier(entityId),
								fieldCondition.FilterString, valueCondition.FilterString));
							parameters.AddRange(fieldCondition.FilterParameter);
							parameters.AddRange(valueCondition.FilterParameter);
							continue;
						}
					}

					conditions.Add(condition.FilterString);
					parameters.AddRange(condition.FilterParameter);
				}
			}

			where = string.Join(" AND ", conditions.ToArray());
			sqlParameters = parameters.ToArray();
		}

		private static string BuildOrder(BXCustomFieldCollection fields, BXOrderBy_old order)
		{
			if (order == null)
				return string.Empty;

			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in order)
			{
				string name = GetPropertyName(pair.Key);
				if (name == null)
					continue;
				if (!string.Equals(name, ValueIdColumn, StringComparison.OrdinalIgnoreCase))
				{
					BXCustomField field = fields[name];
					if (field == null)
						continue;
					name = field.Name;
				}

				if (sb.Length > 0)
					sb.Append(", ");
				sb.Append(GetColumn(name));
				sb.Append(string.Equals(pair.Value, "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC");
			}
			return sb.ToString();
		}
	}
}
