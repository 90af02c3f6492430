/*
 * Converts values between three forms: CLR values bound into SQLite statements, the values SQLite
 * returns, and the CLR type the client expects for each SQL type. ToClr and Coerce route through
 * the To* helpers, and a failed format, overflow or cast becomes SQL error 245.
 */
using System;
using System.Globalization;
using System.Text;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// Conversions between the values SQLite stores (long, double, string, byte[], null), the CLR values the client
	/// gets for each SQL Server type, and the values bound into SQLite statements. Datetimes are stored as
	/// "yyyy-MM-dd HH:mm:ss.fff" text, which sorts and compares as time does.
	/// </summary>
	public static class Values
	{
		public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

		private static readonly string[] dateFormats =
		{
			"yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
			"yyyyMMdd HH:mm:ss.FFF", "yyyyMMdd HH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
		};

		/// <summary>A value ready to bind into a SQLite statement.</summary>
		public static object ToSqlite(object value)
		{
			switch (value)
			{
				case null: return DBNull.Value;
				case DBNull _: return DBNull.Value;
				case bool b: return b ? 1L : 0L;
				// Datetimes keep whole milliseconds here, unlike SQL Server's datetime, which
				// rounds to .000, .003 or .007 seconds.
				case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
				// Decimals are bound as double, so only about 15 to 17 significant digits survive,
				// unlike SQL Server's exact decimal of up to 38 digits.
				case decimal m: return (double)m;
				case Guid g: return g.ToString("D").ToUpperInvariant();
				case byte x: return (long)x;
				case short x: return (long)x;
				case int x: return (long)x;
				case float x: return (double)x;
				default: return value;
			}
		}

		/// <summary>Converts a value to the CLR type the client expects for the SQL type; null for NULL.</summary>
		public static object ToClr(object value, SqlType type)
		{
			if (value == null || value is DBNull)
				return null;
			try
			{
				switch (type.Kind)
				{
					case SqlKind.Bit: return ToBool(value);
					case SqlKind.TinyInt: return (byte)ToLong(value);
					case SqlKind.SmallInt: return (short)ToLong(value);
					case SqlKind.Int: return checked((int)ToLong(value));
					case SqlKind.BigInt: return ToLong(value);
					case SqlKind.Decimal: case SqlKind.Money: return Math.Round(ToDecimal(value), type.Scale == 0 && type.Kind == SqlKind.Decimal ? 0 : type.Kind == SqlKind.Money ? 4 : type.Scale);
					case SqlKind.Float: return ToDouble(value);
					case SqlKind.Real: return (float)ToDouble(value);
					case SqlKind.DateTime: return ToDateTime(value);
					case SqlKind.Date: return ToDateTime(value).Date;
					case SqlKind.UniqueIdentifier: return value is Guid ? value : System.Guid.Parse(ToText(value));
					case SqlKind.Binary: case SqlKind.VarBinary: case SqlKind.Image:
						// Text becomes binary as UTF-8 bytes here, whereas SQL Server converts
						// varchar by its code page and nvarchar as UTF-16 bytes.
						return value as byte[] ?? Encoding.UTF8.GetBytes(ToText(value));
					case SqlKind.Char: case SqlKind.NChar:
						string s = ToText(value);
						return type.Length > 0 && s.Length < type.Length ? s.PadRight(type.Length) : s;
					case SqlKind.Unknown: return value is DateTime || value is Guid ? value : Natural(value);
					default: return ToText(value);
				}
			}
			catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
			{
				throw new SqlError(245, "Conversion failed when converting the value '" + ToText(value) + "' to data type " + type + ".");
			}
		}

		/// <summary>A SQLite value without a declared type: integers as int where they fit.</summary>
		private static object Natural(object value)
		{
			if (value is long l)
				return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
			return value;
		}

		/// <summary>The SQL type that best fits a CLR value whose type nothing declared.</summary>
		public static SqlType TypeOf(object value)
		{
			switch (value)
			{
				case bool _: return SqlType.Bit;
				case byte _: return SqlType.TinyInt;
				case short _: return SqlType.SmallInt;
				case int _: return SqlType.Int;
				case long l: return l >= int.MinValue && l <= int.MaxValue ? SqlType.Int : SqlType.BigInt;
				case decimal _: return new SqlType(SqlKind.Decimal, 0, 38, 10);
				case double _: case float _: return SqlType.Float;
				case DateTime _: return SqlType.DateTime;
				case Guid _: return SqlType.Guid;
				case byte[] _: return SqlType.VarBinaryMax;
				case string _: return SqlType.NVarCharMax;
				default: return SqlType.Unknown;
			}
		}

		public static bool ToBool(object value)
		{
			switch (value)
			{
				case bool b: return b;
				case string s:
					if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
						return true;
					if (s.Equals("false", StringComparison.OrdinalIgnoreCase))
						return false;
					return ToDouble(s) != 0;
				default: return ToDouble(value) != 0;
			}
		}

		public static long ToLong(object value)
		{
			switch (value)
			{
				case long l: return l;
				case int i: return i;
				case bool b: return b ? 1 : 0;
				case double d: return (long)Math.Truncate(d);
				case decimal m: return (long)Math.Truncate(m);
				case string s:
					long r;
					if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r))
						return r;
					return (long)Math.Truncate(decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
				default: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
			}
		}

		public static double ToDouble(object value)
		{
			if (value is string s)
				return double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
			if (value is bool b)
				return b ? 1 : 0;
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		public static decimal ToDecimal(object value)
		{
			if (value is string s)
				return decimal.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
			if (value is double d)
				return (decimal)d;
			if (value is bool b)
				return b ? 1 : 0;
			return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}

		public static DateTime ToDateTime(object value)
		{
			switch (value)
			{
				case DateTime d: return d;
				case string s:
					DateTime r;
					s = s.Trim();
					if (DateTime.TryParseExact(s, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out r))
						return r;
					if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out r))
						return r;
					throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
				case double d: return new DateTime(1900, 1, 1).AddDays(d);
				case long l: return new DateTime(1900, 1, 1).AddDays(l);
				default: throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
			}
		}

		public static string ToText(object value)
		{
			switch (value)
			{
				case null: return null;
				case string s: return s;
				case double d: return d.ToString("R", CultureInfo.InvariantCulture);
				case DateTime t: return t.ToString(DateFormat, CultureInfo.InvariantCulture);
				case bool b: return b ? "1" : "0";
				case byte[] bytes: return Encoding.UTF8.GetString(bytes);
				case Guid g: return g.ToString("D").ToUpperInvariant();
				default: return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>Converts a value to the declared type of a variable or parameter, keeping NULL.</summary>
		public static object Coerce(object value, SqlType type)
		{
			if (value == null || value is DBNull)
				return null;
			if (type.Kind == SqlKind.Unknown)
				return value;
			object result = ToClr(value, type);
			if (result is string s && type.Length > 0 && s.Length > type.Length && (type.Kind == SqlKind.VarChar || type.Kind == SqlKind.NVarChar || type.Kind == SqlKind.Char || type.Kind == SqlKind.NChar))
				result = s.Substring(0, type.Length);
			return result;
		}
	}
}
