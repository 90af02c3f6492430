using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Nordenex.DataLayer
{
	/// <summary>Base class with description of SQL SELECT query field.</summary>
	[Obsolete("Use class BXSchemeField")]
	public class BXFieldDescription
	{
		/// <summary>Name of the field (DB column name).</summary>
		public string fieldName;
		/// <summary>Type of the field.</summary>
		public SqlDbType fieldType;
		/// <summary>Where we can get data to fill the filed - DB column name or string.</summary>
		public string fromString;

		/// <summary>Constructor of BXFieldDescription class.</summary>
		/// <param name="fieldName">Name of the field (DB column name).</param>
		/// <param name="fieldType">Type of the field.</param>
		public BXFieldDescription(string fieldName, SqlDbType fieldType)
		{
			// init variables
			this.fieldName = fieldName;
			this.fieldType = fieldType;
			this.fromString = null;
		}

		/// <summary>Constructor of BXFieldDescription class.</summary>
		/// <param name="fieldName">Name of the field (DB column name).</param>
		/// <param name="fieldType">Type of the field.</param>
		/// <param name="fromString">Where we can get data to fill the filed - DB column name or string.</param>
		public BXFieldDescription(string fieldName, SqlDbType fieldType, string fromString)
			: this(fieldName, fieldType)
		{
			// init variables
			this.fromString = fromString;
		}
	}


	/// <summary>This class represents SQL style filter: "fld = 150", "name LIKE %Dis%", etc.</summary>
	[Obsolete("Use class BXFilter")]
	[Serializable()]
	public class BXSqlFilter : IBXSqlFilter
	{
		/// <summary>Name of the field to search.</summary>
		private string filterName;
		/// <summary>Operator to use to find data.</summary>
		private BXSqlFilterOperators filterOperator;
		/// <summary>Value to search.</summary>
		private object filterValue;
		/// <summary>Type of the filter value.</summary>
		private SqlDbType filterValueType;
		/// <summary>Formatted name of this filter.</summary>
		private string filterNameFormated;
		/// <summary>String of this filter used in WHERE statement of SQL SELECT query.</summary>
		private string filterString;
		/// <summary>Parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		private SqlParameter[] filterParameter;
		/// <summary>Counter used to make parameter names unique.</summary>
		private static int filterNameInc;

		/// <summary>Regex to format names.</summary>
		private readonly Regex formatNameRegex = new Regex(@"[\.\(\)\*]+", RegexOptions.Compiled);
		/// <summary>Regex to check escape symbols in LIKE.</summary>
		private readonly Regex escapeLikeRegex = new Regex(@"[%_\[]", RegexOptions.Compiled);

		/// <summary>Initializes a new instance of the <b>BXSqlFilter</b> class.</summary>
		/// <param name="filterName">Name of the field to search.</param>
		/// <param name="filterOperator">Operator to use to find data.</param>
		/// <param name="filterValue">Value to search.</param>
		/// <param name="filterValueType">Type of the filter value.</param>
		public BXSqlFilter(string filterName, BXSqlFilterOperators filterOperator, object filterValue, SqlDbType filterValueType)
		{
			// save params
			this.filterName = filterName;
			this.filterOperator = filterOperator;
			this.filterValue = filterValue;
			this.filterValueType = filterValueType;

			// save current inc val of fiterName
			int filterNameCurrentInc = filterNameInc++;
			// The counter wraps after 100000, so parameter names repeat only between filters
			// created that far apart.
			if (filterNameInc > 100000)
				filterNameInc = 0;
			// format name
			filterNameFormated = this.formatNameRegex.Replace(filterName, @"_") + "_" + filterNameCurrentInc.ToString();

			// init string and parameter
			filterString = null;
			filterParameter = null;
		}

		/// <summary>This property contains string of this filter used in WHERE statement of SQL SELECT query.</summary>
		public string FilterString
		{
			get
			{
				// The text is built once and cached; changing the fields later does not rebuild
				// it.
				if (filterString == null)
				{
					// init property
					filterString = "";

					// check filter operator
					switch (this.filterOperator)
					{
						case BXSqlFilterOperators.Greater:	// >
							// make filter string
							this.filterString = filterName + " > @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.Less:	// <
							// make filter string
							this.filterString = filterName + " < @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.Equal:	// =
							// A null value with Equal or NotEqual becomes IS NULL or IS NOT NULL
							// with no parameter, matching the empty array from FilterParameter.
							if (this.filterValue == null)
							{
								this.filterString = filterName + " IS NULL";
								break;
							}
							// make filter string
							this.filterString = filterName + " = @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.LessOrEqual:	// <=
							// make filter string
							this.filterString = filterName + " <= @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.GreaterOrEqual:	// >=
							// make filter string
							this.filterString = filterName + " >= @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.NotEqual:	// <>
							if (this.filterValue == null)
							{
								this.filterString = filterName + " IS NOT NULL";
								break;
							}
							// make filter string
							this.filterString = filterName + " <> @" + filterNameFormated;
							break;
						// The LIKE cases differ only in the wildcards FilterParameter adds to the
						// value, not in this text.
						case BXSqlFilterOperators.StartsLike:	// LIKE - str%
							// make filter string
							this.filterString = filterName + " LIKE @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.EndsLike:	// LIKE - %str
							// make filter string
							this.filterString = filterName + " LIKE @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.Like:	// LIKE - %str%
							// make filter string
							this.filterString = filterName + " LIKE @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.NotLike:	// NOT LIKE - %str%
							// make filter string
							this.filterString = filterName + " NOT LIKE @" + filterNameFormated;
							break;
						case BXSqlFilterOperators.In:		// IN (x, y)
							// get values
							string strIn = "";
							int valuesCount = 0;
							// Only string, char, date and int arrays are counted; the other listed
							// types leave the count at zero.
							switch (this.filterValueType)
							{
								case SqlDbType.NVarChar:
								case SqlDbType.VarChar:
									// calculate value count
									valuesCount = ((string[])this.filterValue).Length;
									break;
								case SqlDbType.Char:
								case SqlDbType.NChar:
									// calculate value count
									valuesCount = ((char[])this.filterValue).Length;
									break;
								case SqlDbType.DateTime:
								case SqlDbType.SmallDateTime:
									// calculate value count
									valuesCount = ((DateTime[])this.filterValue).Length;
									break;
								case SqlDbType.Decimal:
									break;
								case SqlDbType.Float:
									break;
								case SqlDbType.Int:
								case SqlDbType.SmallInt:
								case SqlDbType.TinyInt:
									// calculate value count
									valuesCount = ((int[])this.filterValue).Length;
									break;
								case SqlDbType.Money:
									break;
								case SqlDbType.NText:
									break;
								case SqlDbType.Real:
									break;
								case SqlDbType.UniqueIdentifier:
									break;
								case SqlDbType.VarBinary:
									break;
							}
							// make filter string
							if (valuesCount > 0)
							{
								// make filter string
								int i;
								// Names follow the pattern used in FilterParameter; for example 3
								// values give "@x_5_0, @x_5_1, @x_5_2".
								for (i = 0; i < (valuesCount - 1); i++)
									strIn = strIn + "@" + filterNameFormated + "_" + i.ToString() + ", ";
								i = valuesCount - 1;
								strIn = strIn + "@" + filterNameFormated + "_" + i.ToString();
								this.filterString = filterName + " IN (" + strIn + ")";
							}
							else
							{
								// make fake filter string
								this.filterString = "1 = 2";
							}
							break;
						default:
							// exception
							throw (new Exception("This operator type is not supported"));
					}
				}
				return filterString;
			}
		}
		/// <summary>This property contains parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		public SqlParameter[] FilterParameter
		{
			get
			{
				// Parameters are built once and cached, like FilterString, and their names must
				// match the ones in that text.
				if (this.filterParameter == null)
				{
					// check simple filter (without parameters)
					if ((this.filterOperator == BXSqlFilterOperators.Equal ||
						 this.filterOperator == BXSqlFilterOperators.NotEqual) &&
						this.filterValue == null)
					{
						// make empty parameters array
						this.filterParameter = new SqlParameter[0];
						return this.filterParameter;
					}
					// create parameter list
					List<SqlParameter> paramList = new List<SqlParameter>();

					if (this.filterOperator == BXSqlFilterOperators.Greater ||
						this.filterOperator == BXSqlFilterOperators.Less ||
						this.filterOperator == BXSqlFilterOperators.Equal ||
						this.filterOperator == BXSqlFilterOperators.LessOrEqual ||
						this.filterOperator == BXSqlFilterOperators.GreaterOrEqual ||
						this.filterOperator == BXSqlFilterOperators.NotEqual)
					{
						// add param
						SqlParameter param = new SqlParameter("@" + filterNameFormated, this.filterValueType);
						if (this.filterValue == null)
						{
							// Only reached for the comparison operators other than Equal and
							// NotEqual; the value is sent as DBNull.
							param.IsNullable = true;
							param.Value = System.DBNull.Value;
						}
						else
						{
							param.Value = this.filterValue;
						}
						paramList.Add(param);
					}
					else
					{
						// check operator
						if (this.filterOperator == BXSqlFilterOperators.In)
						{
							// process set of values
							int valuesCount = 0;
							switch (this.filterValueType)
							{
								case SqlDbType.NVarChar:
								case SqlDbType.VarChar:
								{
									// get array
									string[] valueArray = (string[])this.filterValue;
									valuesCount = valueArray.Length;
									// create parameters array
									if (valuesCount <= 0)
										break;
									for (int i = 0; i < valuesCount; i++)
									{
										// make SqlParameter object
										SqlParameter param = new SqlParameter("@" + filterNameFormated + "_" + i.ToString(), this.filterValueType);
										// A null string inside an IN list is sent as DBNull; SQL
										// IN never matches NULL.
										if (valueArray[i] == null)
										{
											param.IsNullable = true;
											param.Value = System.DBNull.Value;
										}
										else
										{
											param.Value = valueArray[i];
										}
										paramList.Add(param);
									}
									break;
								}
								case SqlDbType.Char:
								case SqlDbType.NChar:
								{
									// get array
									char[] valueArray = (char[])this.filterValue;
									valuesCount = valueArray.Length;
									// create parameters array
									if (valuesCount <= 0)
										break;
									for (int i = 0; i < valuesCount; i++)
									{
										// make SqlParameter object
										SqlParameter param = new SqlParameter("@" + filterNameFormated + "_" + i.ToString(), this.filterValueType);
										param.Value = valueArray[i];
										paramList.Add(param);
									}
									break;
								}
								case SqlDbType.DateTime:
								case SqlDbType.SmallDateTime:
								{
									// get array
									DateTime[] valueArray = (DateTime[])this.filterValue;
									valuesCount = valueArray.Length;
									// create parameters array
									if (valuesCount <= 0)
										break;
									for (int i = 0; i < valuesCount; i++)
									{
										// make SqlParameter object
										SqlParameter param = new SqlParameter("@" + filterNameFormated + "_" + i.ToString(), this.filterValueType);
										param.Value = valueArray[i];
										paramList.Add(param);
									}
									break;
								}
								case SqlDbType.Decimal:
								{
									break;
								}
								case SqlDbType.Float:
								{
									break;
								}
								case SqlDbType.Int:
								case SqlDbType.SmallInt:
								case SqlDbType.TinyInt:
								{
									// get array
									int[] valueArray = (int[])this.filterValue;
									valuesCount = valueArray.Length;
									// create parameters array
									if (valuesCount <= 0)
										break;
									for (int i = 0; i < valuesCount; i++)
									{
										// make SqlParameter object
										SqlParameter param = new SqlParameter("@" + filterNameFormated + "_" + i.ToString(), this.filterValueType);
										param.Value = valueArray[i];
										paramList.Add(param);
									}
									break;
								}
								case SqlDbType.Money:
								{
									break;
								}
								case SqlDbType.NText:
								{
									break;
								}
								case SqlDbType.Real:
								{
									break;
								}
								case SqlDbType.UniqueIdentifier:
								{
									break;
								}
								case SqlDbType.VarBinary:
								{
									break;
								}
							}
						}
						else
						{
							// make SqlParameter object
							SqlParameter paramRight = new SqlParameter("@" + filterNameFormated, this.filterValueType);
							// replace special symbols
							string filterValueStr = (string)this.filterValue;
							// A null LIKE value is treated as empty, so "%" + "" + "%" matches
							// every non-null value.
							if (string.IsNullOrEmpty(filterValueStr))
								filterValueStr = string.Empty;
							// '%', '_' and '[' are bracketed so they match literally; for example
							// "50%" becomes "50[%]".
							filterValueStr = this.escapeLikeRegex.Replace(filterValueStr, "[$0]");
							// check operator
							switch(this.filterOperator)
							{
								case BXSqlFilterOperators.StartsLike:	// LIKE - str%
									paramRight.Value = filterValueStr + "%";
									break;
								case BXSqlFilterOperators.EndsLike:	// LIKE - %str
									paramRight.Value = "%" + filterValueStr;
									break;
								case BXSqlFilterOperators.Like:	// LIKE - %str%
									paramRight.Value = "%" + filterValueStr + "%";
									break;
								case BXSqlFilterOperators.NotLike:	// NOT LIKE - %str%
									// NotLike uses the same pattern as Like; the negation is in
									// FilterString.
									paramRight.Value = "%" + filterValueStr + "%";
									break;
								default:
									// exception
									throw (new Exception("This operator type is not supported"));
							}
							paramList.Add(paramRight);
						}
					}
					// convert list to array
					this.filterParameter = paramList.ToArray();
				}
				return filterParameter;
			}
		}
	}

	/// <summary>This class represents SQL style filter: "id in (156, 878, 19)".</summary>
	[Obsolete("Use class BXFilter")]
	[Serializable()]
	public class BXSqlFilterIn : IBXSqlFilter
	{
		/// <summary>Name of the field to search.</summary>
		private string filterName;
		/// <summary>
		/// Holds integers only, so they are written directly into the SQL text and no parameters
		/// are needed.
		/// </summary>
		private List<int> filterValue = new List<int>();
		/// <summary>String of this filter used in WHERE statement of SQL SELECT query.</summary>
		private string filterString;

		/// <summary>Initializes a new instance of the <b>BXSqlFilterIn</b> class.</summary>
		/// <param name="filterName">Name of the field to search.</param>
		/// <param name="filterValue">Value to search.</param>
		public BXSqlFilterIn(string filterName, List<int> filterValue)
		{
			// save params
			this.filterName = filterName;
			// Values are copied, so later changes to the caller's list do not affect this filter.
			this.filterValue.AddRange(filterValue);
		}

		/// <summary>Initializes a new instance of the <b>BXSqlFilterIn</b> class.</summary>
		/// <param name="filterName">Name of the field to search.</param>
		/// <param name="filterValue">Value to search.</param>
		public BXSqlFilterIn(string filterName, int[] filterValue)
		{
			// save params
			this.filterName = filterName;
			foreach (int i in filterValue)
				this.filterValue.Add(i);
		}

		/// <summary>This property contains string of this filter used in WHERE statement of SQL SELECT query.</summary>
		public string FilterString
		{
			get
			{
				if (this.filterString == null)
				{
					// init string
					this.filterString = "";
					// An empty list gives a condition that is always false.
					if (this.filterValue.Count > 0)
					{
						for (int i = 0; i < this.filterValue.Count - 1; i++)
						{
							// For example values 156, 878, 19 give "fld IN (156,878,19)".
							this.filterString = this.filterString + this.filterValue[i].ToString() + ",";
						}
						this.filterString = this.filterString + this.filterValue[this.filterValue.Count - 1].ToString();
						// make filter string
						this.filterString = filterName + " IN (" + this.filterString + ")";
					}
					else
					{
						// make fake filter string
						this.filterString = "1 = 2";
					}
				}
				return filterString;
			}
		}
		/// <summary>This property contains parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		public SqlParameter[] FilterParameter
		{
			get
			{
				return new SqlParameter[0];
			}
		}
	}

	/// <summary>This class represents 'And' logical operator used to make SQL SELECT query.</summary>
	[Obsolete("Use class BXFilter")]
	[Serializable()]
	public class BXSqlFilterAnd : IBXSqlFilter
	{
		/// <summary>String of this filter used in WHERE statement of SQL SELECT query.</summary>
		private string filterString;
		/// <summary>Parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		private SqlParameter[] filterParameter;
		/// <summary>Logical operator as filter collection.</summary>
		private BXSqlFilterCollection filter = new BXSqlFilterCollection();

		/// <summary>Initializes a new instance of the <b>BXSqlFilterAnd</b> class.</summary>
		public BXSqlFilterAnd()
		{
			// init string and parameter
			this.filterString = null;
			this.filterParameter = null;
		}

		/// <summary>Initializes a new instance of the <b>BXSqlFilterAnd</b> class.</summary>
		/// <param name="filterLeft">Left filter for 'And' operator.</param>
		/// <param name="filterRight">Right filter for 'And' operator.</param>
		public BXSqlFilterAnd(IBXSqlFilter filterLeft, IBXSqlFilter filterRight)
			: this()
		{
			// Each side is passed as a one-element array to pick the params overload.
			this.filter.Add(new IBXSqlFilter[] { filterLeft });
			this.filter.Add(new IBXSqlFilter[] { filterRight });
		}

		public BXSqlFilterAnd(params IBXSqlFilter[] items)
			: this()
		{
			this.filter.Add(items);
		}

		/// <summary>Initializes a new instance of the <b>BXSqlFilterAnd</b> class.</summary>
		/// <param name="filter">Collection of filters for 'And' operator.</param>
		public BXSqlFilterAnd(BXSqlFilterCollection filter)
			: this()
		{
			this.filter.Add(filter);
		}

		/// <summary>This property contains string of this filter used in WHERE statement of SQL SELECT query.</summary>
		public string FilterString
		{
			get
			{
				// Unlike BXSqlFilter, an empty cached result is rebuilt on each access, since
				// IsNullOrEmpty treats "" as not built.
				if (string.IsNullOrEmpty(this.filterString))
				{
					// init property
					this.filterString = "";

					// make string
					if (this.filter.Count > 0)
					{
						for (int i = 0; i < this.filter.Count - 1; i++)
						{
							// Child texts are joined as built, so a child with empty text leaves a
							// dangling AND; the whole is wrapped in parentheses for safe nesting.
							this.filterString = this.filterString + this.filter[i].FilterString + " AND ";
						}
						this.filterString = this.filterString + this.filter[this.filter.Count - 1].FilterString;
						// make filter string
						this.filterString = "(" + this.filterString + ")";
					}
				}
				return this.filterString;
			}
		}
		/// <summary>This property contains parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		public SqlParameter[] FilterParameter
		{
			get
			{
				// Parameters are gathered in child order and cached on first access; children
				// added afterwards are not included.
				if ((object)this.filterParameter == null)
				{
					// make parameter list
					List<SqlParameter> paramList = new List<SqlParameter>();

					// make parameters list
					if (this.filter.Count > 0)
					{
						for (int i = 0; i < this.filter.Count; i++)
						{
							SqlParameter[] paramCurrent = this.filter[i].FilterParameter;
							foreach (SqlParameter param in paramCurrent)
							{
								// add param
								paramList.Add(param);
							}
						}
					}
					// convert list to array
					filterParameter = paramList.ToArray();
				}
				return this.filterParameter;
			}
		}
	}

	/// <summary>This class represents 'Or' logical operator used to make SQL SELECT query.</summary>
	[Obsolete("Use class BXFilter")]
	[Serializable()]
	public class BXSqlFilterOr : IBXSqlFilter
	{
		/// <summary>String of this filter used in WHERE statement of SQL SELECT query.</summary>
		private string filterString;
		/// <summary>Parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		private SqlParameter[] filterParameter;
		/// <summary>Logical operator as filter collection.</summary>
		private BXSqlFilterCollection filter = new BXSqlFilterCollection();

		/// <summary>Initializes a new instance of the <b>BXSqlFilterOr</b> class.</summary>
		public BXSqlFilterOr()
		{
			// init string and parameter
			this.filterString = null;
			this.filterParameter = null;
		}

		/// <summary>Initializes a new instance of the <b>BXSqlFilterOr</b> class.</summary>
		/// <param name="filterLeft">Left filter for 'Or' operator.</param>
		/// <param name="filterRight">Right filter for 'Or' operator.</param>
		public BXSqlFilterOr(IBXSqlFilter filterLeft, IBXSqlFilter filterRight)
			: this()
		{
			this.filter.Add(new IBXSqlFilter[] { filterLeft });
			this.filter.Add(new IBXSqlFilter[] { filterRight });
		}

		public BXSqlFilterOr(params IBXSqlFilter[] items)
			: this()
		{
			this.filter.Add(items);
		}

		/// <summary>Initializes a new instance of the <b>BXSqlFilterOr</b> class.</summary>
		/// <param name="filter">Collection of filters for 'Or' operator.</param>
		public BXSqlFilterOr(BXSqlFilterCollection filter)
			: this()
		{
			this.filter.Add(filter);
		}

		/// <summary>This property contains string of this filter used in WHERE statement of SQL SELECT query.</summary>
		public string FilterString
		{
			get
			{
				// As in the And filter, an empty result is rebuilt on every access.
				if (string.IsNullOrEmpty(this.filterString))
				{
					// init property
					this.filterString = "";

					// make string
					if (this.filter.Count > 0)
					{
						for (int i = 0; i < this.filter.Count - 1; i++)
						{
							// Child texts are joined with OR; an empty child text leaves a
							// dangling OR.
							this.filterString = this.filterString + this.filter[i].FilterString + " OR ";
						}
						this.filterString = this.filterString + this.filter[this.filter.Count - 1].FilterString;
						// make filter string
						this.filterString = "(" + this.filterString + ")";
					}
				}
				return this.filterString;
			}
		}
		/// <summary>This property contains parameters of this filter used in WHERE statement of SQL SELECT query.</summary>
		public SqlParameter[] FilterParameter
		{
			get
			{
				// Parameters from all children are merged and cached; each child's parameter names
				// must stay distinct.
				if ((object)this.filterParameter == null)
				{
					// make parameter list
					List<SqlParameter> paramList = new List<SqlParameter>();

					// make parameters list
					if (this.filter.Count > 0)
					{
						for (int i = 0; i < this.filter.Count; i++)
						{
							SqlParameter[] paramCurrent = this.filter[i].FilterParameter;
							foreach (SqlParameter param in paramCurrent)
							{
								// add param
								paramList.Add(param);
							}
						}
					}
					// convert list to array
					filterParameter = paramList.ToArray();
				}
				return this.filterParameter;
			}
		}
	}

	/// <summary>Collection of objects of logical and filter operators.</summary>
	[Obsolete("Use class BXFilter")]
	public class BXSqlFilterCollection : List<IBXSqlFilter>
	{
		/// <summary>
		/// Each overload adds items one by one; null entries are stored as they are.
		/// </summary>
		public void Add(params IBXSqlFilter[] items)
		{
			for (int i = 0; i < items.Length; ++i)
				base.Add(items[i]);
		}

		public void Add(List<IBXSqlFilter> items)
		{
			foreach (IBXSqlFilter filter in items)
				this.Add(filter);
		}

		public void Add(BXSqlFilterCollection filter)
		{
			foreach (IBXSqlFilter filterInList in filter)
				this.Add(filterInList);
		}
	}
}
