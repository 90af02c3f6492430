/*
 * Holds a T-SQL type as kind, length, precision and scale. Parse and FromName read it from type
 * text, and ToString writes it back so table columns can keep it as SQLite declared types. Higher
 * picks the result type when two types meet.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>The SQL Server data types the stand-in knows, by family.</summary>
	public enum SqlKind
	{
		Unknown, Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Money, Float, Real, DateTime, Date,
		Char, VarChar, NChar, NVarChar, Text, NText, Xml, UniqueIdentifier, Binary, VarBinary, Image
	}

	/// <summary>
	/// A declared SQL Server type (kind, length, precision, scale). Table columns keep it as their SQLite declared
	/// type, so result metadata can carry what the schema says; "max" is written as -1 there.
	/// </summary>
	public sealed class SqlType
	{
		public static readonly SqlType Unknown = new SqlType(SqlKind.Unknown);
		public static readonly SqlType Bit = new SqlType(SqlKind.Bit);
		public static readonly SqlType TinyInt = new SqlType(SqlKind.TinyInt);
		public static readonly SqlType SmallInt = new SqlType(SqlKind.SmallInt);
		public static readonly SqlType Int = new SqlType(SqlKind.Int);
		public static readonly SqlType BigInt = new SqlType(SqlKind.BigInt);
		public static readonly SqlType Float = new SqlType(SqlKind.Float);
		public static readonly SqlType DateTime = new SqlType(SqlKind.DateTime);
		public static readonly SqlType Identity = new SqlType(SqlKind.Decimal, 0, 38, 0);
		public static readonly SqlType NVarCharMax = new SqlType(SqlKind.NVarChar, -1);
		public static readonly SqlType VarCharMax = new SqlType(SqlKind.VarChar, -1);
		public static readonly SqlType Xml = new SqlType(SqlKind.Xml, -1);
		public static readonly SqlType Guid = new SqlType(SqlKind.UniqueIdentifier);
		public static readonly SqlType VarBinaryMax = new SqlType(SqlKind.VarBinary, -1);

		public readonly SqlKind Kind;
		/// <summary>Characters or bytes; -1 for max, 0 when not given.</summary>
		public readonly int Length;
		public readonly byte Precision;
		public readonly byte Scale;

		public SqlType(SqlKind kind, int length = 0, byte precision = 0, byte scale = 0)
		{
			Kind = kind;
			Length = length;
			Precision = precision;
			Scale = scale;
		}

		public bool IsString
		{
			get { return Kind >= SqlKind.Char && Kind <= SqlKind.Xml; }
		}

		public bool IsNumeric
		{
			get { return Kind >= SqlKind.Bit && Kind <= SqlKind.Real; }
		}

		public bool IsInteger
		{
			get { return Kind >= SqlKind.Bit && Kind <= SqlKind.BigInt; }
		}

		public bool IsBinary
		{
			get { return Kind >= SqlKind.Binary; }
		}

		/// <summary>SQL Server's data type precedence: the higher wins when two types meet.</summary>
		public int Precedence
		{
			get
			{
				switch (Kind)
				{
					case SqlKind.Xml: return 30;
					case SqlKind.DateTime: return 28;
					case SqlKind.Date: return 27;
					case SqlKind.Float: return 25;
					case SqlKind.Real: return 24;
					case SqlKind.Decimal: return 23;
					case SqlKind.Money: return 22;
					case SqlKind.BigInt: return 21;
					case SqlKind.Int: return 20;
					case SqlKind.SmallInt: return 19;
					case SqlKind.TinyInt: return 18;
					case SqlKind.Bit: return 17;
					case SqlKind.NText: return 16;
					case SqlKind.Text: return 15;
					case SqlKind.Image: return 14;
					case SqlKind.UniqueIdentifier: return 13;
					case SqlKind.NVarChar: return 12;
					case SqlKind.NChar: return 11;
					case SqlKind.VarChar: return 10;
					case SqlKind.Char: return 9;
					case SqlKind.VarBinary: return 8;
					case SqlKind.Binary: return 7;
					default: return 0;
				}
			}
		}

		/// <summary>The type of higher precedence; Unknown gives way to the other.</summary>
		public static SqlType Higher(SqlType a, SqlType b)
		{
			if (a == null || a.Kind == SqlKind.Unknown)
				return b ?? Unknown;
			if (b == null || b.Kind == SqlKind.Unknown)
				return a;
			if (a.IsString && b.IsString && a.Kind == b.Kind)
				return a.Length == -1 || (b.Length != -1 && a.Length >= b.Length) ? a : b;
			return b.Precedence > a.Precedence ? b : a;
		}

		private static readonly Regex declaration = new Regex(@"^\s*(\w+)\s*(?:\(\s*(-?\d+|max)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);

		/// <summary>Reads a type as written in T-SQL or as stored in a SQLite declared type ("nvarchar(256)", "decimal(18,2)").</summary>
		public static SqlType Parse(string text)
		{
			if (string.IsNullOrEmpty(text))
				return Unknown;
			Match m = declaration.Match(text);
			if (!m.Success)
				return Unknown;
			string first = m.Groups[2].Success ? m.Groups[2].Value : null;
			int? a = first == null ? (int?)null : first.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(first, CultureInfo.InvariantCulture);
			int? b = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : (int?)null;
			return FromName(m.Groups[1].Value, a, b);
		}

		/// <summary>The type for a T-SQL type name and its arguments.</summary>
		public static SqlType FromName(string name, int? a, int? b)
		{
			switch (name.ToLowerInvariant())
			{
				case "bit": return Bit;
				case "tinyint": return TinyInt;
				case "smallint": return SmallInt;
				case "int": case "integer": return Int;
				case "bigint": return BigInt;
				case "decimal": case "numeric": case "dec":
					return new SqlType(SqlKind.Decimal, 0, (byte)(a ?? 18), (byte)(b ?? 0));
				// smallmoney takes money's precision of 19 here, where SQL Server gives it 10.
				case "money": case "smallmoney": return new SqlType(SqlKind.Money, 0, 19, 4);
				case "float": return a.HasValue && a.Value <= 24 ? new SqlType(SqlKind.Real) : Float;
				case "real": return new SqlType(SqlKind.Real);
				// datetime2, smalldatetime and datetimeoffset all collapse to datetime, losing
				// their own precision and offset.
				case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset": return DateTime;
				case "date": return new SqlType(SqlKind.Date);
				// time is held as nvarchar(16) rather than as a time type.
				case "time": return new SqlType(SqlKind.NVarChar, 16);
				case "char": case "character": return new SqlType(SqlKind.Char, a ?? 1);
				case "varchar": return new SqlType(SqlKind.VarChar, a ?? 1);
				case "nchar": return new SqlType(SqlKind.NChar, a ?? 1);
				case "nvarchar": case "sysname": return new SqlType(SqlKind.NVarChar, name.Equals("sysname", StringComparison.OrdinalIgnoreCase) ? 128 : a ?? 1);
				case "text": return new SqlType(SqlKind.Text, -1);
				case "ntext": return new SqlType(SqlKind.NText, -1);
				case "xml": return Xml;
				case "uniqueidentifier": return Guid;
				case "binary": case "timestamp": case "rowversion": return new SqlType(SqlKind.Binary, a ?? 8);
				case "varbinary": return new SqlType(SqlKind.VarBinary, a ?? 1);
				case "image": return new SqlType(SqlKind.Image, -1);
				// sql_variant has no type of its own here and becomes Unknown, which Higher lets
				// the other type win over.
				case "sql_variant": return Unknown;
				default: return Unknown;
			}
		}

		/// <summary>The type as T-SQL writes it, with max as -1 (SQLite accepts only numbers in a type).</summary>
		public override string ToString()
		{
			switch (Kind)
			{
				case SqlKind.Decimal: return "decimal(" + Precision + "," + Scale + ")";
				case SqlKind.Char: case SqlKind.VarChar: case SqlKind.NChar: case SqlKind.NVarChar:
				case SqlKind.Binary: case SqlKind.VarBinary:
					return Kind.ToString().ToLowerInvariant() + "(" + Length + ")";
				case SqlKind.Unknown: return "sql_variant";
				default: return Kind.ToString().ToLowerInvariant();
			}
		}
	}
}
