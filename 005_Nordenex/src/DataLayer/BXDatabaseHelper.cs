/*
 * Converts between .NET values and SQL Server. It builds typed command parameters, reads reader
 * columns with defaults for NULL, renders values as inline SQL literal text, and turns sort
 * settings into ORDER BY text. ConvertOrderBy parses a "column direction" expression into a
 * BXOrderBy_old, which GetOrderBy then maps through a field dictionary to column names.
 * GetSqlString builds the literals and uses the private helpers for quoting and date text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	public class BXDatabaseHelper
	{
		public static SqlParameter CreateInputParam(string paramName, SqlDbType dbType, object objValue)
		{
			// A null value becomes DBNull.Value, because a parameter whose Value is null is not
			// sent as SQL NULL; any other value is assigned unchanged.
			SqlParameter retVal = new SqlParameter(paramName, dbType);
			if (objValue == null)
			{
				retVal.IsNullable = true;
				retVal.Value = DBNull.Value;
				return retVal;
			}

			retVal.Value = objValue;
			
			return retVal;
		}
		
		/// <summary>
		/// Get a string from column, checks DBNull
		/// </summary>
		/// <param name="reader">Reader object</param>
		/// <param name="col">Column index</param>
		/// <returns>String or null if value not conatins (Is Null)</returns>
		public static string GetNullableString(IDataReader reader, int col)
		{
			return reader.IsDBNull(col) ? null : reader.GetString(col);
		}

		/// <summary>
		/// Get a DateTime from column, checks DBNull
		/// </summary>
		/// <param name="reader">Reader object</param>
		/// <param name="col">Column index</param>
		/// <returns>DateTime or DateTime.MinValue if value not conatins (Is Null)</returns>
		public static DateTime GetNullableDateTime(SqlDataReader reader, int col)
		{
			return reader.IsDBNull(col) ? DateTime.MinValue : reader.GetDateTime(col);
		}

		/// <summary>
		/// Return 0 if comlumn value is null
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="col"></param>
		/// <returns>int or 0 if value not conatins (Is Null)</returns>
		public static int GetNullableInt(SqlDataReader reader, int col)
		{
			return reader.IsDBNull(col) ? 0 : reader.GetInt32(col);
		}

	
		public static string GetOrderBy(BXOrderBy_old sortOrder, Dictionary<string, BXFieldDescription> fields)
		{
			string retVal = "";

			if (sortOrder != null) 
			{
				bool bFirst = true;
				foreach (KeyValuePair<string, string> skv in sortOrder)
				{

					string currentKey = skv.Key.ToLowerInvariant();
					string currentValue = skv.Value.ToLowerInvariant();

					if (!"desc".Equals(currentValue, StringComparison.InvariantCultureIgnoreCase))
					{
						currentValue = "asc";
					}
					else
					{
						currentValue = "desc";
					}
					if (fields.ContainsKey(currentKey))
					{
						if (!bFirst)
						{
							retVal += ", ";
						}
						retVal += " " + fields[currentKey].fieldName + " " + currentValue;
						bFirst = false;
					}
				}
			}
			return retVal;
		}

		#region Protected Stuff

		/// <summary>
		/// SQL types for which GetSqlString writes an enum as its number instead of its quoted
		/// name.
		/// </summary>
		private static readonly SqlDbType[] integers = new SqlDbType[] { SqlDbType.Int, SqlDbType.Bit, SqlDbType.SmallInt, SqlDbType.BigInt };
		
		/// <summary>
		/// Builds year-month-day hour:minute:second text with no zero padding and no milliseconds,
		/// so month 3 is written as 3, not 03. GetSqlString wraps this text in convert with style
		/// 120.
		/// </summary>
		private static string GetSQLDate(DateTime date)
		{
			string sqlDate =
				date.Year.ToString() + "-" +
				date.Month.ToString() + "-" +
				date.Day.ToString() + " " +
				date.Hour.ToString() + ":" +
				date.Minute.ToString() + ":" +
				date.Second.ToString();
			return sqlDate;
		}

		/// <summary>
		/// Doubles each single quote so the text can sit inside a quoted SQL literal; O'Neil
		/// becomes O''Neil.
		/// </summary>
		private static string GetSQLCleanString(string str)
		{
			return str.Replace("'", "''");
		}

		#endregion

		#region Helper functions

		public static string GetSqlString(object value)
			{ return GetSqlString(value, null); }
		public static string GetSqlString(object value, SqlDbType? dbType)
		{
			// The type checks run in order, and the first match wins. Null and DBNull give NULL,
			// bools give 1 or 0, and a byte array gives lowercase hex, so {10, 255} becomes
			// 0x0aff.
			if (value == null || Convert.IsDBNull(value))
				return "NULL";

			if (value is string)
				return "'" + GetSQLCleanString((string)value) + "'";
			
			if (value is char)
				return "'" + GetSQLCleanString(new string((char)value, 1)) + "'";

			if (value is DateTime)
				return "convert(datetime,'" + GetSQLDate((DateTime)value) + "',120)";

			if (value is bool)
				return ((bool)value) ? "1" : "0";

			if (value is byte[])
			{
				byte[] arr = (byte[])value;
				StringBuilder retVal = new StringBuilder(arr.Length * 2 + 2);
				retVal.Append("0x");
				for (int i = 0; i < arr.Length; i++)
					retVal.Append(string.Format("{0:x2}", arr[i]));
				return retVal.ToString();
			}

			if (value is Enum)
			{
				if (dbType != null && Array.IndexOf(integers, dbType.Value) != -1)
					return ((int)value).ToString().Replace(',', '.');
			
				return "'" + value.ToString() + "'";
			}

			// Other values use current-culture ToString with commas swapped for dots, so 1,5 from
			// a comma-decimal culture becomes 1.5.
			return value.ToString().Replace(',', '.');
		}

		public static BXOrderBy_old ConvertOrderBy(string sortExpression)
		{
			BXOrderBy_old originalOrder = null;
			if (!String.IsNullOrEmpty(sortExpression))
			{
				// Splits on single spaces only. "Name DESC" gives (Name, DESC), and "Name" gives
				// (Name, ASC). Three or more tokens, such as from a double space, return null.
				string[] tokens = sortExpression.Split(' ');
				if (tokens.Length == 2)
				{
					originalOrder = new BXOrderBy_old();
					originalOrder.Add(tokens[0], tokens[1]);
				}
				else if (tokens.Length == 1)
				{
					originalOrder = new BXOrderBy_old();
					originalOrder.Add(tokens[0], "ASC");
				}
			}
			return originalOrder;
		}
		#endregion
	}
}
