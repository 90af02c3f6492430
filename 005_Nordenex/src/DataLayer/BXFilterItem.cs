/*
 * Turns one field–operator–value condition into a SQL WHERE fragment, its SqlParameter list, the
 * tables it needs and a cache key. The constructor fixes a numbered parameter name and, for
 * multi-valued custom fields, points the condition at a value column inside a subquery.
 * GetRawFilterString and FilterParameter build the same parameter names from that name, so the two
 * must change together. Calculated fields take both SQL and parameters from the field's own custom
 * filter method instead. BuildCustomString applies the same operator handling to an arbitrary SQL
 * expression and adds its parameters to a caller's collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using Nordenex.Services.Text;
using Nordenex.DataLayer;

using Nordenex.IO;

namespace Nordenex.DataLayer
{
	[Serializable]
	public class BXFilterItem : IBXFilterItem
	{
		/// <summary>
		/// Field that will be used in comparison
		/// </summary>
		public BXSchemeFieldBase filterField;

		/// <summary>
		/// Operator to use in comparison
		/// </summary>
		public BXSqlFilterOperators filterOperator;

		/// <summary>
		/// Value to be compared to
		/// </summary>
		public object filterValue;

		#region Cached or set for internal use
		/// <summary>
		/// Cache for filter request
		/// </summary>
		private string filterString;

		/// <summary>
		/// Cache for filter parameter
		/// </summary>
		private SqlParameter[] filterParameter;

		/// <summary>
		/// Cached unique key for filter
		/// </summary>
		private string filterKey;

		/// <summary>
		/// Internal query name of this filterField (usually Table.Column)
		/// </summary>
		private string filterName;

		/// <summary>
		/// Cache for filter parameter name to use for SQL query in stored procedure while querying the DB
		/// </summary>
		private string filterParameterName;

		/// <summary>
		/// If not null - custom attribute used as filter
		/// </summary>
		private BXCustomField customField;

		/// <summary>
		/// Cached filterString for calculated fields with custom query provided, so that we don't have to querry the method again.
		/// </summary>
		private string customFilterString;

		/// <summary>
		/// The same thing as customFilterString but with parameters.
		/// </summary>
		private SqlParameter[] customFilterParameter;

		/// <summary>
		/// Used to generate unique parameter names for queries.
		/// </summary>
		private static uint filterNameInc = 0;
		#endregion

		/// <summary>
		/// Built-in constructor
		/// </summary>
		public BXFilterItem(BXSchemeFieldBase filterField, BXSqlFilterOperators filterOperator, object filterValue)
		{
			this.filterField = filterField;
			this.filterOperator = filterOperator;
			this.filterValue = filterValue;

			//Static non-threadsafe increment so as to ensure unique names for queries parameters
			uint currentInc = filterNameInc++;
			// The counter wraps to 0 after passing 100000; e.g. ParameterName "Price" with counter
			// 7 gives "Price_7".
			if (filterNameInc > 100000) { filterNameInc = 0; }

			//0. Set query names
			filterName = this.filterField.QueryName;
			filterParameterName = this.filterField.ParameterName + "_" + currentInc.ToString();

			//1. Forces cache purge
			filterString = null;
			filterParameter = null;

			//2. If filter by custom fields, override filter name
			customField = null;
			// Only a custom field defined as Multiple is redirected; the last matching definition
			// wins, and the column follows the custom type's DbType, e.g. Int gives ValueInt. If
			// the custom type is not found the name stays "ccctm.".
			BXSchemeCustomField scf = this.filterField as BXSchemeCustomField;
			if (scf != null)
			{
				BXCustomFieldCollection customFields = BXCustomEntityManager.GetFields(scf.CustomFieldKey);
				foreach (BXCustomField field in customFields)
				{
					if (field.Name.Equals(scf.Name) && field.Multiple)
					{
						customField = field;

						filterName = "ccctm.";
						BXCustomType ct = BXCustomTypeManager.GetCustomType(field.CustomTypeId);
						if (ct != null)
						{
							switch (ct.DbType)
							{
								case SqlDbType.Int:
									filterName = "ValueInt";
									break;
								case SqlDbType.Float:
									filterName = "ValueDouble";
									break;
								case SqlDbType.DateTime:
									filterName = "ValueDate";
									break;
								default:
									filterName = "Value";
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Calls the calculated field's custom filter method and caches both its SQL and
		/// parameters, so either getter fills both caches. A null SQL string leaves this cache
		/// empty and the method runs again on the next read.
		/// </summary>
		private string CustomFilterString
		{
			get
			{
				if (customFilterString == null)
				{
					BXCalculatedField field = this.filterField as BXCalculatedField;
					if (field != null && field.CustomFilterMethod != null)
					{
						KeyValuePair<string, SqlParameter[]> filter = field.CustomFilterMethod(filterOperator, filterValue);
						customFilterString = filter.Key;
						customFilterParameter = filter.Value;
					}
				}

				return customFilterString;
			}
		}

		/// <summary>
		/// Same as CustomFilterString, but checks the parameter cache.
		/// </summary>
		private SqlParameter[] CustomFilterParameter
		{
			get
			{
				if (customFilterParameter == null)
				{
					BXCalculatedField field = this.filterField as BXCalculatedField;
					if (field != null && field.CustomFilterMethod != null)
					{
						KeyValuePair<string, SqlParameter[]> filter = field.CustomFilterMethod(filterOperator, filterValue);
						customFilterString = filter.Key;
						customFilterParameter = filter.Value;
					}
				}

				return customFilterParameter;
			}
		}

		/// <summary>
		/// The key is the tables of assignments marked SeparateQuery joined with dots, e.g. tables
		/// A and B give "A.B", or an empty string when none; the value is the cached raw SQL.
		/// FilterTables builds the same key, so callers can pair the two.
		/// </summary>
		public Dictionary<string, string> FilterString
		{
			get
			{
				if (filterString == null)
				{
					filterString = GetRawFilterString();
				}

				Dictionary<string, string> d = new Dictionary<string, string>();

				StringBuilder from = new StringBuilder();
				foreach (BXSchemeFieldBase.BXAssignField fld in filterField.AssignTo)
				{
					if (fld.SeparateQuery)
					{
						from.AppendFormat(
							"{0}{1}",
							(from.Length > 0) ? "." : "",
							fld.AssignTo.Table
						);
					}
				}

				d.Add(from.ToString(), filterString);

				return d;
			}
		}

		/// <summary>
		/// Returns real filter string which is to be compiled to SQL query. THIS CAN BE
		/// CHANGED BY AN ASSIGNMENT FIELD!
		/// </summary>
		/// <returns>Filter SQL string</returns>
		public string GetRawFilterString()
		{
			// A field not usable in WHERE adds nothing, and FilterParameter then returns no
			// parameters either.
			if (!filterField.IsUsableInWhere)
			{
				return string.Empty;
			}

			string rawFilter = string.Empty;

			//Building filter request
			if (filterField is BXCalculatedField)
			{
				// A calculated field without a custom filter method yields an empty string.
				if (CustomFilterString != null)
				{
					rawFilter = CustomFilterString;
				}
			}
			else
			{
				// Each branch uses @ plus filterParameterName, the name FilterParameter gives its
				// parameter.
				switch (filterOperator)
				{
					case BXSqlFilterOperators.Greater:
						rawFilter = filterName + " > @" + filterParameterName;
						break;

					case BXSqlFilterOperators.Less:
						rawFilter = filterName + " < @" + filterParameterName;
						break;

					case BXSqlFilterOperators.Equal:
						// A null value becomes IS NULL, for which FilterParameter creates no
						// parameter.
						if (filterValue == null)
						{
							rawFilter = filterName + " IS NULL";
						}
						else
						{
							rawFilter = filterName + " = @" + filterParameterName;
						}
						break;

					case BXSqlFilterOperators.LessOrEqual:
						rawFilter = filterName + " <= @" + filterParameterName;
						break;

					case BXSqlFilterOperators.GreaterOrEqual:
						rawFilter = filterName + " >= @" + filterParameterName;
						break;

					case BXSqlFilterOperators.NotEqual:
						if (filterValue == null)
						{
							rawFilter = filterName + " IS NOT NULL";
						}
						else
						{
							// The OR IS NULL makes rows holding NULL count as not equal, which a
							// plain <> would not return, e.g. "(T.Id <> @Id_7 OR T.Id IS NULL)".
							rawFilter = string.Format("({0} <> @{1} OR {0} IS NULL)", filterName, filterParameterName);
						}
						break;

					// All three LIKE forms share this SQL; FilterParameter places the wildcards in
					// the parameter value.
					case BXSqlFilterOperators.StartsLike:
						rawFilter = filterName + " LIKE @" + filterParameterName;
						break;

					case BXSqlFilterOperators.EndsLike:
						rawFilter = filterName + " LIKE @" + filterParameterName;
						break;

					case BXSqlFilterOperators.Like:
						rawFilter = filterName + " LIKE @" + filterParameterName;
						break;

					case BXSqlFilterOperators.NotLike:
						rawFilter = filterName + " NOT LIKE @" + filterParameterName;
						break;

					case BXSqlFilterOperators.In:
						// A null, non-collection or empty value gives "1 = 2", which matches no
						// row; otherwise each item gets its own parameter, e.g. three items with
						// name "Id_7" give "T.Id IN (@Id_7_0, @Id_7_1, @Id_7_2)".
						ICollection coll = filterValue as ICollection;
						int collCount = coll != null ? coll.Count : 0;
						if (collCount == 0)
						{
							rawFilter = "1 = 2";
						}
						else
						{
							StringBuilder colParams = new StringBuilder();
							for (int i = 0; i < collCount; i++)
							{
								if (i > 0)
								{
									colParams.Append(", ");
								}

								colParams.Append("@" + filterParameterName + "_" + i.ToString());
							}

							rawFilter = filterName + " IN (" + colParams.ToString() + ")";
						}
						break;

					default:
						// Any other operator is rejected here and in FilterParameter.
						throw new Exception("This operator type is not supported");
				}

				// For a multi-valued custom field the condition moves into a subquery over that
				// field's b_ctm_ table, matched on the join field and limited by FieldId through
				// the @...X parameter that FilterParameter adds with the field's Id.
				if (customField != null)
				{
					rawFilter = string.Format(
						"{0} IN (SELECT ccctm.[ValueId] FROM [b_ctm_{1}] ccctm WHERE ccctm.FieldId = @{2}X AND {3})",
						(filterField as BXSchemeCustomField).JoinField.QueryName,
						(filterField as BXSchemeCustomField).CustomFieldKey,
						filterParameterName,
						rawFilter
					);
				}
			}

			return rawFilter;
		}

		public Dictionary<string, List<BXFrom>> FilterTables
		{
			get
			{
				List<BXFrom> tables;

				StringBuilder from = new StringBuilder();
				foreach (BXSchemeFieldBase.BXAssignField fld in filterField.AssignTo)
				{
					if (fld.SeparateQuery)
					{
						from.AppendFormat(
							"{0}{1}",
							(from.Length > 0) ? "." : "",
							fld.AssignTo.Table
						);
					}
				}

				// Tables come from BXFrom only when the field is usable in WHERE and has at least
				// one assignment; otherwise the list is empty.
				if (filterField.IsUsableInWhere && filterField.AssignTo.Count > 0)
				{
					tables = BXFrom.GetFrom(filterField);
				}
				else
				{
					tables = new List<BXFrom>();
				}

				return new Dictionary<string, List<BXFrom>>
					{
						{ from.ToString(), tables }
					};
			}
		}

		/// <summary>
		/// Returns array of all SqlParameters required by GetRawFilterString() method. Only intended for use by compilers.
		/// </summary>
		public SqlParameter[] FilterParameter
		{
			get
			{
				// Computed once and cached; the names built here match the ones in
				// GetRawFilterString.
				if (filterParameter == null)
				{
					if (filterField.IsUsableInWhere)
					{
						if (filterField is BXCalculatedField)
						{
							// A calculated field whose custom method gives no parameters gets an
							// empty array.
							if (CustomFilterParameter != null)
							{
								filterParameter = CustomFilterParameter;
							}
							else
							{
								filterParameter = new SqlParameter[0];
							}
						}
						else
						{
							if (filterOperator == BXSqlFilterOperators.Equal || filterOperator == BXSqlFilterOperators.NotEqual)
							{
								// IS NULL and IS NOT NULL take no parameter, so an empty array is
								// cached and returned at once.
								if (filterValue == null)
								{
									filterParameter = new SqlParameter[0];
									return filterParameter;
								}
							}

							List<SqlParameter> sqlParams = new List<SqlParameter>();

							//Setting params
							if (
								filterOperator == BXSqlFilterOperators.Greater ||
								filterOperator == BXSqlFilterOperators.Less ||
								filterOperator == BXSqlFilterOperators.Equal ||
								filterOperator == BXSqlFilterOperators.LessOrEqual ||
								filterOperator == BXSqlFilterOperators.GreaterOrEqual ||
								filterOperator == BXSqlFilterOperators.NotEqual
							)
							{
								SqlParameter p = new SqlParameter();
								p.ParameterName = "@" + filterParameterName;
								// SqlDbType is set only when the field declares a type; a null
								// value, which reaches here for the ordering operators, is sent as
								// DBNull.
								if (filterField.Type.HasValue)
								{
									p.SqlDbType = filterField.Type.Value;
								}
								if (filterValue == null)
								{
									p.IsNullable = true;
									p.Value = DBNull.Value;
								}
								else
								{
									p.Value = filterValue;
								}

								sqlParams.Add(p);
							}
							else if (filterOperator == BXSqlFilterOperators.In)
							{
								// Items become @name_0, @name_1 and so on in enumeration order,
								// matching the IN list; a non-collection value adds none.
								ICollection filterValueCollection = filterValue as ICollection;
								if (filterValueCollection != null)
								{
									int n = 0;
									foreach (object o in filterValueCollection)
									{
										SqlParameter p = new SqlParameter("@" + filterParameterName + "_" + (n++).ToString(), filterField.Type);
										p.Value = o;
										sqlParams.Add(p);
									}
								}
							}
							else
							{
								SqlParameter p = new SqlParameter("@" + filterParameterName, filterField.Type);

								// The value must be a string or null, and null is treated as
								// empty; e.g. "abc" becomes "abc%" for StartsLike, "%abc" for
								// EndsLike and "%abc%" for Like and NotLike.
								string value = (string)filterValue;
								if (string.IsNullOrEmpty(value)) { value = String.Empty; }

								switch (filterOperator)
								{
									case BXSqlFilterOperators.StartsLike:
										p.Value = value + "%";
										break;

									case BXSqlFilterOperators.EndsLike:
										p.Value = "%" + value;
										break;

									case BXSqlFilterOperators.Like:
										p.Value = "%" + value + "%";
										break;

									case BXSqlFilterOperators.NotLike:
										p.Value = "%" + value + "%";
										break;

									default:
										throw new Exception("This operator type is not supported");
								}

								sqlParams.Add(p);
							}


							if (customField != null)
							{
								// Supplies the @...X FieldId used by the custom field subquery.
								SqlParameter p = new SqlParameter("@" + filterParameterName + "X", SqlDbType.Int);
								p.Value = customField.Id;

								sqlParams.Add(p);
							}

							filterParameter = sqlParams.ToArray();
						}
					}
					else
					{
						filterParameter = new SqlParameter[0];
					}
				}

				return filterParameter;
			}
		}

		public string FilterKey
		{
			get
			{
				// The key is cached on first read. It always holds the field's query name and the
				// operator; a collection value is written as "[v1,v2,...]", e.g. "[1,NULL,3]".
				if (string.IsNullOrEmpty(filterKey))
				{
					// A null value is written as NULL, e.g. "T.Id,Equal,NULL".
					if (filterValue == null)
					{
						filterKey = string.Format("{0},{1},{2}", filterName, filterOperator, "NULL");
					}
					else
					{
						ICollection filterValueCollection = filterValue as ICollection;
						if (filterValueCollection == null)
						{
							filterKey = string.Format("{0},{1},{2}", filterName, filterOperator, filterValue.ToString());
						}
						else
						{
							StringBuilder sb = new StringBuilder();
							foreach (object o in filterValueCollection)
							{
								// A collection may hold only value types, strings and nulls; any
								// other item type throws.
								if (o != null && !o.GetType().IsValueType && o.GetType() != typeof(string))
								{
									throw new InvalidOperationException(string.Format("'{0}' is not supported in current context!", o.GetType().ToString()));
								}

								if (sb.Length > 0)
								{
									sb.Append(",");
								}
								sb.Append(o != null ? o.ToString() : "NULL");
							}
							sb.Insert(0, string.Format("{0},{1},[", filterName, filterOperator));
							sb.Append("]");

							filterKey = sb.ToString();
						}
					}
				}

				return filterKey;
			}
		}

		/// <summary>
		/// Returns operator and value if passed field is in filter, otherwise null; used primarily by joins to determine whether or not they have to be left only
		/// </summary>
		public KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field)
		{
			// Table and field name are compared ignoring case.
			if (filterField.Table.Equals(field.Table, StringComparison.InvariantCultureIgnoreCase) &&
				filterField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase))
			{
				return new KeyValuePair<BXSqlFilterOperators, object>(filterOperator, filterValue);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Treats the expression as not nullable.
		/// </summary>
		public static string BuildCustomString(string customSql, SqlDbType type, BXSqlFilterOperators op, object value, string paramPrefix, ICollection<SqlParameter> paramStorage)
		{
			return BuildCustomString(customSql, type, false, op, value, paramPrefix, paramStorage);
		}

		/// <summary>
		/// Sets ignoreNullValues to false.
		/// </summary>
		public static string BuildCustomString(string customSql, SqlDbType type, bool isNullable, BXSqlFilterOperators op, object value, string paramPrefix, ICollection<SqlParameter> paramStorage)
		{
			return BuildCustomString(customSql, type, isNullable, false, op, value, paramPrefix, paramStorage);
		}

		public static string BuildCustomString(string customSql, SqlDbType type, bool isNullable, bool ignoreNullValues, BXSqlFilterOperators op, object value, string paramPrefix, ICollection<SqlParameter> paramStorage)
		{
			string newParamName = GenerateParameterName(paramPrefix);

			SqlParameter[] customFilterParameter;

			// A null Equal or NotEqual becomes IS NULL or IS NOT NULL, so no parameter is made.
			if ((op == BXSqlFilterOperators.Equal || op == BXSqlFilterOperators.NotEqual) && value == null)
			{
				customFilterParameter = null;
			}
			else
			{
				switch (op)
				{
					case BXSqlFilterOperators.Greater:
					case BXSqlFilterOperators.Less:
					case BXSqlFilterOperators.Equal:
					case BXSqlFilterOperators.LessOrEqual:
					case BXSqlFilterOperators.GreaterOrEqual:
					case BXSqlFilterOperators.NotEqual:
						SqlParameter p = new SqlParameter(newParamName, type);
						if (value == null)
						{
							p.IsNullable = true;
							p.Value = DBNull.Value;
						}
						else
						{
							p.Value = value;
						}

						customFilterParameter = new SqlParameter[] { p };
						break;

					case BXSqlFilterOperators.In:
						// Each item gets the shared name plus _index; a non-collection value gives
						// no parameters and later "1 = 2".
						ICollection filterValueCollection = value as ICollection;
						if (filterValueCollection != null)
						{
							customFilterParameter = new SqlParameter[filterValueCollection.Count];
							int n = 0;
							foreach (object o in filterValueCollection)
							{
								customFilterParameter[n] = new SqlParameter(newParamName + "_" + (n).ToString(), type);
								customFilterParameter[n].Value = o;
								n++;
							}
						}
						else
						{
							customFilterParameter = null;
						}
						break;

					default:
						SqlParameter p2 = new SqlParameter(newParamName, type);

						// A non-string value fails this cast; null is treated as empty, so
						// StartsLike then becomes "%".
						string pvalue = (string)value;
						if (string.IsNullOrEmpty(pvalue)) { pvalue = String.Empty; }

						switch (op)
						{
							case BXSqlFilterOperators.StartsLike:
								p2.Value = pvalue + "%";
								break;

							case BXSqlFilterOperators.EndsLike:
								p2.Value = "%" + pvalue;
								break;

							case BXSqlFilterOperators.Like:
								p2.Value = "%" + pvalue + "%";
								break;

							case BXSqlFilterOperators.NotLike:
								p2.Value = "%" + pvalue + "%";
								break;

							default:
								throw new Exception("This operator type is not supported");
						}

						customFilterParameter = new SqlParameter[] { p2 };
						break;
				}
			}


			if (customFilterParameter != null)
			{
				foreach (SqlParameter p in customFilterParameter)
				{
					paramStorage.Add(p);
				}
			}

			{
				string currentLink = "(" + customSql + ")";

				switch (op)
				{
					case BXSqlFilterOperators.Greater:
					case BXSqlFilterOperators.Less:
						string rawCmpString = currentLink + ((op == BXSqlFilterOperators.Greater) ? " > " : " < ") + customFilterParameter[0].ParameterName;
						if (isNullable)
						{
							if (ignoreNullValues)
							{
								rawCmpString = rawCmpString + " OR " + currentLink + " IS NULL";
							}
						}

						return "(" + rawCmpString + ")";

					case BXSqlFilterOperators.Equal:
					case BXSqlFilterOperators.NotEqual:
						if (value == null)
						{
							return "(" + currentLink + ((op == BXSqlFilterOperators.Equal) ? " IS NULL" : " IS NOT NULL") + ")";
						}
						else
						{
							string rawCmpString2 = currentLink + ((op == BXSqlFilterOperators.Equal) ? " = " : " <> ") + customFilterParameter[0].ParameterName;
							if (isNullable)
							{
								if (op == BXSqlFilterOperators.NotEqual || ignoreNullValues)
								{
									rawCmpString2 = rawCmpString2 + " OR " + currentLink + " IS NULL";
								}
							}

							return "(" + rawCmpString2 + ")";
						}

					case BXSqlFilterOperators.GreaterOrEqual:
					case BXSqlFilterOperators.LessOrEqual:
						string rawCmpString3 = currentLink + ((op == BXSqlFilterOperators.LessOrEqual) ? " <= " : " >= ") + customFilterParameter[0].ParameterName;
						if (isNullable)
						{
							if (ignoreNullValues)
							{
								rawCmpString3 = rawCmpString3 + " OR " + currentLink + " IS NULL";
							}
						}

						return "(" + rawCmpString3 + ")";

					case BXSqlFilterOperators.StartsLike:
					case BXSqlFilterOperators.EndsLike:
					case BXSqlFilterOperators.Like:
					case BXSqlFilterOperators.NotLike:
						string rawCmpString4 = currentLink + ((op != BXSqlFilterOperators.NotLike) ? " LIKE " : " NOT LIKE ") + customFilterParameter[0].ParameterName;
						if (isNullable)
						{
							if (ignoreNullValues)
							{
								rawCmpString4 = rawCmpString4 + " OR " + currentLink + " IS NULL";
							}
						}

						return "(" + rawCmpString4 + ")";

					case BXSqlFilterOperators.In:
						if (customFilterParameter == null || customFilterParameter.Length == 0)
						{
							// An empty or missing collection adds no parameters and yields a
							// condition that matches no row.
							return "1 = 2";
						}

						StringBuilder colParams = new StringBuilder();
						// Appending a SqlParameter writes its ParameterName, since
						// SqlParameter.ToString returns it; e.g. two items give "((A.X) IN
						// (@p_5_0, @p_5_1))".
						colParams.Append(customFilterParameter[0]);
						for (int i = 1; i < customFilterParameter.Length; i++)
						{
							colParams.Append(", ").Append(customFilterParameter[i]);
						}

						colParams.Insert(0, " IN (").Append(")").Insert(0, currentLink);

						if (isNullable)
						{
							if (ignoreNullValues)
							{
								colParams.Append(" OR ").Append(currentLink).Append(" IS NULL");
							}
						}

						return "(" + colParams.ToString() + ")";

					default:
						throw new Exception("This operator type is not supported");
				}
			}
		}

		internal static string GenerateParameterName(string paramPrefix)
		{
			return "@" + paramPrefix + "_" + (filterNameInc++);
		}
	}
}
