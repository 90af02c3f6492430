/*
 * Registers on a SQLite connection a CI collation and functions that imitate SQL Server built-ins.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// The T-SQL built-ins SQLite lacks or does differently, registered on every connection: the case-insensitive
	/// collation CI, LIKE with T-SQL patterns, Unicode lower/upper, conversions, dates, string functions and xml.
	/// </summary>
	public static class Functions
	{
		private static readonly CompareInfo compare = CultureInfo.InvariantCulture.CompareInfo;
		private const CompareOptions ignoreCase = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
		private static readonly ConcurrentDictionary<string, Regex> patterns = new ConcurrentDictionary<string, Regex>();

		/// <summary>Compares as a case-insensitive SQL Server collation does: no case, trailing spaces ignored.</summary>
		public static int CompareText(string a, string b)
		{
			return compare.Compare(a.TrimEnd(' '), b.TrimEnd(' '), ignoreCase);
		}

		public static void Register(SqliteConnection c)
		{
			c.CreateCollation("CI", CompareText);
			// Matching here always ignores case, while in SQL Server LIKE follows the operands'
			// collation and is case-sensitive under a CS collation.
			c.CreateFunction("like", (string pattern, string value) => Like(value, pattern, null));
			c.CreateFunction("like", (string pattern, string value, string escape) => Like(value, pattern, escape));
			c.CreateFunction("lower", (string s) => s?.ToLowerInvariant(), true);
			c.CreateFunction("upper", (string s) => s?.ToUpperInvariant(), true);
			c.CreateFunction("tsql_add", (object a, object b) => Add(a, b), true);
			c.CreateFunction("tsql_div", (object a, object b) => Divide(a, b), true);
			c.CreateFunction("tsql_dt", (object x) => IsNull(x) ? null : Values.ToText(Values.ToDateTime(x)), true);
			c.CreateFunction("tsql_date", (object x) => IsNull(x) ? null : Values.ToText(Values.ToDateTime(x).Date), true);
			c.CreateFunction("tsql_dtstr", (object x, long style) => IsNull(x) ? null : DateText(Values.ToDateTime(x), style), true);
			c.CreateFunction("tsql_bit", (object x) => IsNull(x) ? null : (object)(Values.ToBool(x) ? 1L : 0L), true);
			c.CreateFunction("tsql_int", (object x) => IsNull(x) ? null : (object)ToInteger(x), true);
			c.CreateFunction("tsql_str", (object x) => IsNull(x) ? null : Values.ToText(x), true);
			c.CreateFunction("tsql_charindex", (string needle, string hay) => CharIndex(needle, hay, 1), true);
			c.CreateFunction("tsql_charindex", (string needle, string hay, long start) => CharIndex(needle, hay, start), true);
			c.CreateFunction("tsql_replace", (string s, string a, string b) => s == null || a == null || b == null ? null : a == "" ? s : Regex.Replace(s, Regex.Escape(a), b.Replace("$", "$$"), RegexOptions.IgnoreCase), true);
			c.CreateFunction("tsql_dateadd", (string part, object n, object d) => IsNull(n) || IsNull(d) ? null : Values.ToText(DateAdd(part, Values.ToDouble(n), Values.ToDateTime(d))));
			c.CreateFunction("tsql_datepart", (string part, object d) => IsNull(d) ? null : (object)DatePart(part, Values.ToDateTime(d)));
			c.CreateFunction("tsql_objname", (string name) => ObjectName(name), true);
			c.CreateFunction("tsql_collength", (string declared) => ColumnLength(SqlType.Parse(declared)), true);
			c.CreateFunction("tsql_xml_row", (object[] args) => XmlFunctions.Row(args));
			c.CreateFunction("tsql_xml_wrap", (string tag, string inner) => XmlFunctions.Wrap(tag, inner), true);
			c.CreateFunction("tsql_xml_nodes", (string xml, string path, long node) => XmlFunctions.Nodes(xml, path, node != 0), true);
			c.CreateFunction("tsql_xml_value", (string xml, string path, string type, long node) => XmlFunctions.Value(xml, path, type, node != 0), true);
			c.CreateFunction("tsql_xml_exist", (string xml, string path, long node) => XmlFunctions.Exist(xml, path, node != 0), true);
			c.CreateFunction("tsql_xml_query", (string xml, string path, long node) => XmlFunctions.Query(xml, path, node != 0), true);
		}

		private static bool IsNull(object x)
		{
			return x == null || x is DBNull;
		}

		/// <summary>T-SQL LIKE: % _ [set] [^set], an optional escape character, case-insensitive.</summary>
		public static object Like(string value, string pattern, string escape)
		{
			if (value == null || pattern == null)
				return null;
			Regex regex = patterns.GetOrAdd(pattern + "\u0001" + escape, _ => new Regex("^" + PatternToRegex(pattern, escape) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant));
			if (patterns.Count > 5000)
				patterns.Clear();
			return regex.IsMatch(value) ? 1L : 0L;
		}

		private static string PatternToRegex(string pattern, string escape)
		{
			StringBuilder sb = new StringBuilder();
			char esc = string.IsNullOrEmpty(escape) ? '\0' : escape[0];
			for (int i = 0; i < pattern.Length; i++)
			{
				char ch = pattern[i];
				if (esc != '\0' && ch == esc && i + 1 < pattern.Length)
				{
					sb.Append(Regex.Escape(pattern[++i].ToString()));
					continue;
				}
				if (ch == '%')
					sb.Append(".*");
				else if (ch == '_')
					sb.Append('.');
				else if (ch == '[')
				{
					int end = pattern.IndexOf(']', i + 2);
					if (end < 0)
					{
						sb.Append("\\[");
						continue;
					}
					string set = pattern.Substring(i + 1, end - i - 1);
					bool negate = set.StartsWith("^");
					if (negate)
						set = set.Substring(1);
					StringBuilder cls = new StringBuilder(negate ? "[^" : "[");
					foreach (char x in set)
						cls.Append(x == '-' ? "-" : Regex.Escape(x.ToString()).Replace("]", "\\]"));
					sb.Append(cls).Append(']');
					i = end;
				}
				else
					sb.Append(Regex.Escape(ch.ToString()));
			}
			return sb.ToString();
		}

		private static object Add(object a, object b)
		{
			if (IsNull(a) || IsNull(b))
				return null;
			if (a is string sa && b is string sb)
				return sa + sb;
			if (a is long la && b is long lb)
				return la + lb;
			// A non-numeric string is concatenated with the other operand here, while SQL Server
			// converts it to the number's type and raises conversion error 245. A numeric string
			// plus a long also gives a double here, not an int.
			if (a is string || b is string)
			{
				string text = a as string ?? (string)b;
				if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
					return Values.ToText(a) + Values.ToText(b);
			}
			return Values.ToDouble(a) + Values.ToDouble(b);
		}

		private static object Divide(object a, object b)
		{
			if (IsNull(a) || IsNull(b))
				return null;
			if (Values.ToDouble(b) == 0)
				throw new SqlError(8134, "Divide by zero error encountered.");
			if (a is long la && b is long lb)
				return la / lb;
			return Values.ToDouble(a) / Values.ToDouble(b);
		}

		private static long ToInteger(object x)
		{
			try
			{
				return Values.ToLong(x);
			}
			catch (FormatException)
			{
				throw new SqlError(245, "Conversion failed when converting the varchar value '" + Values.ToText(x) + "' to data type int.");
			}
		}

		private static object CharIndex(string needle, string hay, long start)
		{
			if (needle == null || hay == null)
				return null;
			int from = (int)Math.Max(0, start - 1);
			if (from > hay.Length)
				return 0L;
			return compare.IndexOf(hay, needle, from, ignoreCase) + 1L;
		}

		private static string ObjectName(string name)
		{
			if (name == null)
				return null;
			string last = name.Split('.')[name.Split('.').Length - 1];
			return last.Trim().Trim('[', ']', '"');
		}

		/// <summary>COL_LENGTH of a column of the declared type: its size in bytes, -1 for max.</summary>
		private static long ColumnLength(SqlType type)
		{
			switch (type.Kind)
			{
				case SqlKind.Bit: case SqlKind.TinyInt: return 1;
				case SqlKind.SmallInt: return 2;
				case SqlKind.Int: case SqlKind.Real: return 4;
				case SqlKind.BigInt: case SqlKind.Float: case SqlKind.Money: case SqlKind.DateTime: return 8;
				case SqlKind.Date: return 3;
				case SqlKind.Decimal: return type.Precision <= 9 ? 5 : type.Precision <= 19 ? 9 : type.Precision <= 28 ? 13 : 17;
				case SqlKind.UniqueIdentifier: case SqlKind.Text: case SqlKind.NText: case SqlKind.Image: return 16;
				case SqlKind.NChar: case SqlKind.NVarChar: return type.Length < 0 ? -1 : type.Length * 2;
				case SqlKind.Xml: return -1;
				default: return type.Length;
			}
		}

		/// <summary>The canonical name of a date part and its abbreviations.</summary>
		private static string Part(string part)
		{
			switch (part.ToLowerInvariant())
			{
				case "year": case "yy": case "yyyy": return "year";
				case "quarter": case "qq": case "q": return "quarter";
				case "month": case "mm": case "m": return "month";
				case "dayofyear": case "dy": case "y": return "dayofyear";
				case "day": case "dd": case "d": return "day";
				case "week": case "wk": case "ww": return "week";
				case "weekday": case "dw": case "w": return "weekday";
				case "hour": case "hh": return "hour";
				case "minute": case "mi": case "n": return "minute";
				case "second": case "ss": case "s": return "second";
				case "millisecond": case "ms": return "millisecond";
				default: throw new SqlError(155, "'" + part + "' is not a recognized datepart option.", 15);
			}
		}

		public static DateTime DateAdd(string part, double n, DateTime d)
		{
			int i = (int)Math.Truncate(n);
			switch (Part(part))
			{
				case "year": return d.AddYears(i);
				case "quarter": return d.AddMonths(3 * i);
				case "month": return d.AddMonths(i);
				case "week": return d.AddDays(7 * i);
				case "hour": return d.AddHours(i);
				case "minute": return d.AddMinutes(i);
				case "second": return d.AddSeconds(i);
				case "millisecond": return d.AddMilliseconds(i);
				default: return d.AddDays(i);
			}
		}

		public static long DatePart(string part, DateTime d)
		{
			switch (Part(part))
			{
				case "year": return d.Year;
				case "quarter": return (d.Month - 1) / 3 + 1;
				case "month": return d.Month;
				case "dayofyear": return d.DayOfYear;
				// Week and weekday always count from Sunday here, while SQL Server counts from the
				// day set by SET DATEFIRST.
				case "week": return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
				case "weekday": return (int)d.DayOfWeek + 1;
				case "hour": return d.Hour;
				case "minute": return d.Minute;
				case "second": return d.Second;
				case "millisecond": return d.Millisecond;
				default: return d.Day;
			}
		}

		/// <summary>CONVERT(varchar, datetime, style) for the common styles.</summary>
		private static string DateText(DateTime d, long style)
		{
			CultureInfo c = CultureInfo.InvariantCulture;
			switch (style % 100)
			{
				case 1: return d.ToString(style >= 100 ? "MM/dd/yyyy" : "MM/dd/yy", c);
				case 2: return d.ToString(style >= 100 ? "yyyy.MM.dd" : "yy.MM.dd", c);
				case 3: return d.ToString(style >= 100 ? "dd/MM/yyyy" : "dd/MM/yy", c);
				case 4: return d.ToString(style >= 100 ? "dd.MM.yyyy" : "dd.MM.yy", c);
				case 8: return d.ToString("HH:mm:ss", c);
				case 12: return d.ToString(style >= 100 ? "yyyyMMdd" : "yyMMdd", c);
				case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", c);
				case 21: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", c);
				case 26: case 27: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", c);
				// Any style not listed, such as 5 or 110, gets this one layout here, while SQL
				// Server gives each of those styles its own layout.
				default: return d.ToString("MMM dd yyyy h:mmtt", c);
			}
		}
	}
}
