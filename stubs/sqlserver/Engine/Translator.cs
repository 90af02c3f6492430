using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>A translated expression: its SQLite text and its SQL Server type.</summary>
	public struct Tx
	{
		public string Sql;
		public SqlType Type;

		public Tx(string sql, SqlType type)
		{
			Sql = sql;
			Type = type ?? SqlType.Unknown;
		}
	}

	/// <summary>A table source visible in a query: its alias, the table behind it and its typed columns.</summary>
	public sealed class Source
	{
		public string Alias;
		public string Table;
		public List<ResultColumn> Columns;
		/// <summary>Rows of an xml .nodes() call: its column holds one node each.</summary>
		public bool XmlNodes;
		/// <summary>In OUTPUT clauses: the INSERTED/DELETED row, written without a qualifier.</summary>
		public bool Unqualified;
	}

	/// <summary>The sources of one query level, with its enclosing level for correlated references.</summary>
	public sealed class Scope
	{
		public readonly Scope Parent;
		public readonly List<Source> Sources = new List<Source>();
		public readonly Dictionary<string, List<ResultColumn>> Ctes = new Dictionary<string, List<ResultColumn>>(StringComparer.OrdinalIgnoreCase);

		public Scope(Scope parent)
		{
			Parent = parent;
		}

		public List<ResultColumn> FindCte(string name)
		{
			for (Scope s = this; s != null; s = s.Parent)
				if (s.Ctes.TryGetValue(name, out List<ResultColumn> columns))
					return columns;
			return null;
		}

		public bool HasCte(string name)
		{
			for (Scope s = this; s != null; s = s.Parent)
				if (s.Ctes.ContainsKey(name))
					return true;
			return false;
		}
	}

	/// <summary>
	/// Translates T-SQL expressions, predicates and queries (the ScriptDom tree) into SQLite SQL and infers the
	/// SQL Server type of every value. Variables become numbered SQLite parameters bound from the frame.
	/// </summary>
	public sealed partial class Translator
	{
		public const string Collate = " COLLATE CI";
		private readonly Frame frame;

		/// <summary>Names of variables (or @@globals) bound to @p0, @p1, ... in the order of their numbers.</summary>
		public readonly List<string> Bindings = new List<string>();

		public Translator(Frame frame)
		{
			this.frame = frame;
		}

		public Catalog Catalog
		{
			get { return frame.Session.Catalog; }
		}

		/// <summary>A parameter placeholder for a variable or global (bound when the statement runs).</summary>
		public string Bind(string name)
		{
			int index = Bindings.FindIndex(b => string.Equals(b, name, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
			{
				Bindings.Add(name);
				index = Bindings.Count - 1;
			}
			return "@p" + index;
		}

		public static string Quote(string identifier)
		{
			return "\"" + identifier.Replace("\"", "\"\"") + "\"";
		}

		public static string Literal(string value)
		{
			return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
		}

		#region expressions

		public Tx Expr(ScalarExpression e, Scope scope)
		{
			switch (e)
			{
				case null:
					return new Tx("NULL", SqlType.Unknown);
				case IntegerLiteral i:
					long l;
					// An integer literal outside the int range is typed bigint here, whereas SQL
					// Server types such a constant as decimal.
					if (long.TryParse(i.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) && (l > int.MaxValue || l < int.MinValue))
						return new Tx(i.Value, SqlType.BigInt);
					return new Tx(i.Value, SqlType.Int);
				case NumericLiteral n:
				{
					int dot = n.Value.IndexOf('.');
					byte scale = (byte)(dot < 0 ? 0 : n.Value.Length - dot - 1);
					return new Tx(n.Value.StartsWith(".") ? "0" + n.Value : n.Value, new SqlType(SqlKind.Decimal, 0, (byte)Math.Min(38, Math.Max(n.Value.Length - 1, scale + 1)), scale));
				}
				case RealLiteral real:
					return new Tx(real.Value, SqlType.Float);
				case MoneyLiteral money:
					return new Tx(money.Value.TrimStart('$'), new SqlType(SqlKind.Money, 0, 19, 4));
				case StringLiteral s:
					return new Tx(Literal(s.Value), new SqlType(s.IsNational ? SqlKind.NVarChar : SqlKind.VarChar, Math.Max(1, s.Value.Length)));
				case NullLiteral _:
					return new Tx("NULL", SqlType.Unknown);
				case IdentifierLiteral id:
					return new Tx(Literal(id.Value.ToLowerInvariant()), new SqlType(SqlKind.VarChar, id.Value.Length));
				case BinaryLiteral b:
				{
					string hex = b.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? b.Value.Substring(2) : b.Value;
					if (hex.Length % 2 == 1)
						hex = "0" + hex;
					return new Tx("X'" + hex + "'", SqlType.VarBinaryMax);
				}
				case DefaultLiteral _:
					return new Tx("NULL", SqlType.Unknown);
				case VariableReference v:
					return new Tx(Bind(v.Name), frame.TypeOfVariable(v.Name));
				case GlobalVariableExpression g:
					return Global(g.Name);
				case ColumnReferenceExpression c:
					return Column(c, scope);
				case ParenthesisExpression p:
				{
					Tx inner = Expr(p.Expression, scope);
					return new Tx("(" + inner.Sql + ")", inner.Type);
				}
				case UnaryExpression u:
				{
					Tx inner = Expr(u.Expression, scope);
					switch (u.UnaryExpressionType)
					{
						case UnaryExpressionType.Negative: return new Tx("(-" + inner.Sql + ")", inner.Type);
						case UnaryExpressionType.BitwiseNot: return new Tx("(~" + inner.Sql + ")", inner.Type);
						default: return inner;
					}
				}
				case BinaryExpression b:
					return Binary(b, scope);
				case ScalarSubquery sq:
					return Subquery(sq.QueryExpression, scope);
				case SearchedCaseExpression sc:
				{
					StringBuilder sb = new StringBuilder("CASE");
					SqlType type = SqlType.Unknown;
					foreach (SearchedWhenClause when in sc.WhenClauses)
					{
						Tx then = Expr(when.ThenExpression, scope);
						type = SqlType.Higher(type, then.Type);
						sb.Append(" WHEN ").Append(Bool(when.WhenExpression, scope)).Append(" THEN ").Append(then.Sql);
					}
					if (sc.ElseExpression != null)
					{
						Tx otherwise = Expr(sc.ElseExpression, scope);
						type = SqlType.Higher(type, otherwise.Type);
						sb.Append(" ELSE ").Append(otherwise.Sql);
					}
					return new Tx(sb.Append(" END").ToString(), type);
				}
				case SimpleCaseExpression sc:
				{
					Tx input = Expr(sc.InputExpression, scope);
					StringBuilder sb = new StringBuilder("CASE ").Append(input.Sql);
					if (IsTextLike(input.Type))
						sb.Append(Collate);
					SqlType type = SqlType.Unknown;
					foreach (SimpleWhenClause when in sc.WhenClauses)
					{
						Tx then = Expr(when.ThenExpression, scope);
						type = SqlType.Higher(type, then.Type);
						sb.Append(" WHEN ").Append(Expr(when.WhenExpression, scope).Sql).Append(" THEN ").Append(then.Sql);
					}
					if (sc.ElseExpression != null)
					{
						Tx otherwise = Expr(sc.ElseExpression, scope);
						type = SqlType.Higher(type, otherwise.Type);
						sb.Append(" ELSE ").Append(otherwise.Sql);
					}
					return new Tx(sb.Append(" END").ToString(), type);
				}
				case CastCall cast:
					return Convert(Expr(cast.Parameter, scope), TypeOf(cast.DataType), null);
				case ConvertCall convert:
					return Convert(Expr(convert.Parameter, scope), TypeOf(convert.DataType), convert.Style == null ? null : Expr(convert.Style, scope).Sql);
				case LeftFunctionCall left:
				{
					Tx a = Expr(left.Parameters[0], scope);
					return new Tx("substr(" + a.Sql + ", 1, " + Expr(left.Parameters[1], scope).Sql + ")", a.Type);
				}
				case FunctionCall f:
					return Function(f, scope);
				default:
					throw Unsupported(e);
			}
		}

		public static SqlError Unsupported(TSqlFragment f)
		{
			return new SqlError(40517, "The SQL Server stand-in does not support " + f.GetType().Name + " (line " + f.StartLine + ").");
		}

		private static bool IsTextLike(SqlType t)
		{
			return t.IsString || t.Kind == SqlKind.UniqueIdentifier;
		}

		private Tx Global(string name)
		{
			string key = name.ToLowerInvariant();
			switch (key)
			{
				case "@@identity": return new Tx(Bind("@@identity"), SqlType.Identity);
				case "@@rowcount": case "@@fetch_status":
					return new Tx(Bind(key), SqlType.Int);
				default:
					// Any other @@ name, such as @@ERROR, @@TRANCOUNT or @@VERSION, which SQL
					// Server defines, raises error 137 here.
					throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
			}
		}

		private Tx Column(ColumnReferenceExpression c, Scope scope)
		{
			if (c.ColumnType == ColumnType.Wildcard)
				return new Tx("*", SqlType.Int);
			IList<Identifier> ids = c.MultiPartIdentifier?.Identifiers;
			if (ids == null || ids.Count == 0)
			{
				// $ROWGUID, like $IDENTITY, becomes SQLite's rowid typed int here, whereas in SQL
				// Server it reads the table's uniqueidentifier ROWGUIDCOL column.
				if (c.ColumnType == ColumnType.IdentityCol || c.ColumnType == ColumnType.RowGuidCol)
					return new Tx("rowid", SqlType.Int);
				throw Unsupported(c);
			}
			string column = ids[ids.Count - 1].Value;
			string qualifier = ids.Count >= 2 ? ids[ids.Count - 2].Value : null;
			Source source;
			ResultColumn found = Resolve(scope, qualifier, column, out source);
			string sql = source != null && source.Unqualified ? Quote(column) : qualifier == null ? Quote(column) : Quote(qualifier) + "." + Quote(column);
			// A name that no source has is not rejected here and gets the Unknown type, whereas
			// SQL Server raises error 207 (invalid column name).
			return new Tx(sql, found?.Type ?? SqlType.Unknown);
		}

		/// <summary>Finds a column by optional qualifier (alias or table name) from the innermost scope out.</summary>
		public static ResultColumn Resolve(Scope scope, string qualifier, string column, out Source source)
		{
			for (Scope s = scope; s != null; s = s.Parent)
			{
				foreach (Source candidate in s.Sources)
				{
					if (qualifier != null && !string.Equals(candidate.Alias ?? candidate.Table, qualifier, StringComparison.OrdinalIgnoreCase)
						&& !string.Equals(candidate.Table, qualifier, StringComparison.OrdinalIgnoreCase))
						continue;
					ResultColumn match = candidate.Columns?.FirstOrDefault(x => string.Equals(x.Name, column, StringComparison.OrdinalIgnoreCase));
					if (match != null || (qualifier != null && candidate.Columns == null))
					{
						source = candidate;
						return match;
					}
				}
			}
			source = null;
			return null;
		}

		private Tx Binary(BinaryExpression b, Scope scope)
		{
			Tx a = Expr(b.FirstExpression, scope);
			Tx c = Expr(b.SecondExpression, scope);
			SqlType type = SqlType.Higher(a.Type, c.Type);
			switch (b.BinaryExpressionType)
			{
				case BinaryExpressionType.Add:
					if (a.Type.IsString || c.Type.IsString)
					{
						if (a.Type.IsNumeric || c.Type.IsNumeric)
							return new Tx("(" + a.Sql + " + " + c.Sql + ")", a.Type.IsNumeric ? a.Type : c.Type);
						SqlKind kind = a.Type.Kind == SqlKind.NVarChar || c.Type.Kind == SqlKind.NVarChar || a.Type.Kind == SqlKind.NChar || c.Type.Kind == SqlKind.NChar || a.Type.Kind == SqlKind.NText || c.Type.Kind == SqlKind.NText ? SqlKind.NVarChar : SqlKind.VarChar;
						// The result is typed with max length (-1), not with SQL Server's sum of
						// both lengths: there, varchar(10) + varchar(5) gives varchar(15).
						return new Tx("(" + a.Sql + " || " + c.Sql + ")", new SqlType(kind, -1));
					}
					if (a.Type.Kind == SqlKind.DateTime && c.Type.IsNumeric)
						return new Tx("tsql_dateadd('day', " + c.Sql + ", " + a.Sql + ")", SqlType.DateTime);
					if (a.Type.Kind == SqlKind.Unknown || c.Type.Kind == SqlKind.Unknown)
						return new Tx("tsql_add(" + a.Sql + ", " + c.Sql + ")", type);
					return new Tx("(" + a.Sql + " + " + c.Sql + ")", type);
				case BinaryExpressionType.Subtract:
					if (a.Type.Kind == SqlKind.DateTime && c.Type.IsNumeric)
						return new Tx("tsql_dateadd('day', -(" + c.Sql + "), " + a.Sql + ")", SqlType.DateTime);
					return new Tx("(" + a.Sql + " - " + c.Sql + ")", type);
				case BinaryExpressionType.Multiply: return new Tx("(" + a.Sql + " * " + c.Sql + ")", type);
				case BinaryExpressionType.Divide: return new Tx("tsql_div(" + a.Sql + ", " + c.Sql + ")", type);
				case BinaryExpressionType.Modulo: return new Tx("(" + a.Sql + " % " + c.Sql + ")", type);
				case BinaryExpressionType.BitwiseAnd: return new Tx("(" + a.Sql + " & " + c.Sql + ")", type);
				case BinaryExpressionType.BitwiseOr: return new Tx("(" + a.Sql + " | " + c.Sql + ")", type);
				default: return new Tx("((" + a.Sql + " | " + c.Sql + ") - (" + a.Sql + " & " + c.Sql + "))", type);
			}
		}

		private Tx Subquery(QueryExpression q, Scope scope)
		{
			Query query = Query(q, scope, null);
			return new Tx("(" + query.Sql + ")", query.Columns.Count > 0 ? query.Columns[0].Type : SqlType.Unknown);
		}

		public static Tx Now(bool local)
		{
			return new Tx("strftime('%Y-%m-%d %H:%M:%f', 'now'" + (local ? ", 'localtime'" : "") + ")", SqlType.DateTime);
		}

		/// <summary>CAST/CONVERT to a SQL Server type, with the CONVERT style for dates where given.</summary>
		public static Tx Convert(Tx value, SqlType target, string style)
		{
			string v = value.Sql;
			switch (target.Kind)
			{
				case SqlKind.Bit: return new Tx("tsql_bit(" + v + ")", target);
				case SqlKind.TinyInt: case SqlKind.SmallInt: case SqlKind.Int: case SqlKind.BigInt:
					return new Tx("tsql_int(" + v + ")", target);
				case SqlKind.Decimal: case SqlKind.Money:
					// Decimal and money pass through SQLite REAL and round() to the scale, so
					// values are binary floating point and the precision is never checked. SQL
					// Server keeps exact decimals and raises an overflow error when a value needs
					// more digits than the precision allows.
					return new Tx("round(CAST(" + v + " AS REAL), " + (target.Kind == SqlKind.Money ? 4 : target.Scale) + ")", target);
				case SqlKind.Float: case SqlKind.Real: return new Tx("CAST(" + v + " AS REAL)", target);
				case SqlKind.DateTime: return new Tx("tsql_dt(" + v + ")", target);
				case SqlKind.Date: return new Tx("tsql_date(" + v + ")", target);
				case SqlKind.UniqueIdentifier: return new Tx("upper(CAST(" + v + " AS TEXT))", target);
				case SqlKind.Binary: case SqlKind.VarBinary: case SqlKind.Image: return new Tx("CAST(" + v + " AS BLOB)", target);
				case SqlKind.Xml: return new Tx(v, target);
				default:
					// The style is used only when the source is a date or datetime, whereas SQL
					// Server also applies CONVERT styles to float, money and binary values.
					string text = value.Type.Kind == SqlKind.DateTime || value.Type.Kind == SqlKind.Date
						? "tsql_dtstr(" + v + ", " + (style ?? "0") + ")"
						: value.Type.Kind == SqlKind.Bit || value.Type.IsInteger ? "CAST(" + v + " AS TEXT)" : "tsql_str(" + v + ")";
					if (target.Length > 0)
						text = "substr(" + text + ", 1, " + target.Length + ")";
					return new Tx(text, target);
			}
		}

		public static SqlType TypeOf(DataTypeReference type)
		{
			switch (type)
			{
				case SqlDataTypeReference sql:
				{
					List<int?> args = sql.Parameters.Select(p => p is MaxLiteral ? -1 : int.TryParse(p.Value, out int x) ? x : (int?)null).ToList();
					return SqlType.FromName(sql.Name.BaseIdentifier.Value, args.Count > 0 ? args[0] : null, args.Count > 1 ? args[1] : null);
				}
				case XmlDataTypeReference _:
					return SqlType.Xml;
				case UserDataTypeReference user:
					return SqlType.FromName(user.Name.BaseIdentifier.Value, null, null);
				default:
					return SqlType.Unknown;
			}
		}

		#endregion

		#region predicates

		public string Bool(BooleanExpression b, Scope scope)
		{
			switch (b)
			{
				case BooleanComparisonExpression c:
					return Comparison(Expr(c.FirstExpression, scope), c.ComparisonType, Expr(c.SecondExpression, scope));
				case BooleanBinaryExpression bb:
					return "(" + Bool(bb.FirstExpression, scope) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(bb.SecondExpression, scope) + ")";
				case BooleanNotExpression n:
					return "(NOT " + Bool(n.Expression, scope) + ")";
				case BooleanParenthesisExpression p:
					return "(" + Bool(p.Expression, scope) + ")";
				case BooleanIsNullExpression isNull:
					return "(" + Expr(isNull.Expression, scope).Sql + (isNull.IsNot ? " IS NOT NULL)" : " IS NULL)");
				case InPredicate inp:
				{
					Tx x = Expr(inp.Expression, scope);
					string list = inp.Subquery != null
						? Query(inp.Subquery.QueryExpression, scope, null).Sql
						: string.Join(", ", inp.Values.Select(v => Expr(v, scope).Sql));
					return "(" + x.Sql + (IsTextLike(x.Type) ? Collate : "") + (inp.NotDefined ? " NOT IN (" : " IN (") + list + "))";
				}
				case LikePredicate like:
				{
					string sql = "(" + Expr(like.FirstExpression, scope).Sql + (like.NotDefined ? " NOT LIKE " : " LIKE ") + Expr(like.SecondExpression, scope).Sql;
					if (like.EscapeExpression != null)
						sql += " ESCAPE " + Expr(like.EscapeExpression, scope).Sql;
					return sql + ")";
				}
				case ExistsPredicate exists:
					return "(EXISTS (" + Query(exists.Subquery.QueryExpression, scope, null).Sql + "))";
				case BooleanTernaryExpression t:
				{
					Tx x = Expr(t.FirstExpression, scope);
					Tx low = Expr(t.SecondExpression, scope);
					Tx high = Expr(t.ThirdExpression, scope);
					if (x.Type.Kind == SqlKind.DateTime)
					{
						low = AsDate(low);
						high = AsDate(high);
					}
					return "(" + x.Sql + (IsTextLike(x.Type) ? Collate : "") + (t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT BETWEEN " : " BETWEEN ") + low.Sql + " AND " + high.Sql + ")";
				}
				case SubqueryComparisonPredicate sc:
				{
					Tx x = Expr(sc.Expression, scope);
					Query q = Query(sc.Subquery.QueryExpression, scope, null);
					string column = Quote(q.Columns.Count > 0 && q.Columns[0].Name != "" ? q.Columns[0].Name : "c");
					string op = ComparisonOperator(sc.ComparisonType);
					if (sc.SubqueryComparisonPredicateType == SubqueryComparisonPredicateType.All)
						return "(NOT EXISTS (SELECT 1 FROM (" + q.Sql + ") AS __q WHERE NOT (" + x.Sql + " " + op + " __q." + column + ")))";
					return "(EXISTS (SELECT 1 FROM (" + q.Sql + ") AS __q WHERE " + x.Sql + " " + op + " __q." + column + "))";
				}
				default:
					throw Unsupported(b);
			}
		}

		private static string ComparisonOperator(BooleanComparisonType type)
		{
			switch (type)
			{
				case BooleanComparisonType.Equals: return "=";
				case BooleanComparisonType.GreaterThan: return ">";
				case BooleanComparisonType.LessThan: return "<";
				case BooleanComparisonType.GreaterThanOrEqualTo: case BooleanComparisonType.NotLessThan: return ">=";
				case BooleanComparisonType.LessThanOrEqualTo: case BooleanComparisonType.NotGreaterThan: return "<=";
				default: return "<>";
			}
		}

		/// <summary>A comparison with SQL Server's rules: case-insensitive text, strings read as dates next to dates.</summary>
		public static string Comparison(Tx a, BooleanComparisonType type, Tx b)
		{
			if (a.Type.Kind == SqlKind.DateTime && !(b.Type.Kind == SqlKind.DateTime))
				b = AsDate(b);
			else if (b.Type.Kind == SqlKind.DateTime && !(a.Type.Kind == SqlKind.DateTime))
				a = AsDate(a);
			bool text = (IsTextLike(a.Type) && !b.Type.IsNumeric) || (IsTextLike(b.Type) && !a.Type.IsNumeric);
			return "(" + a.Sql + (text ? Collate : "") + " " + ComparisonOperator(type) + " " + b.Sql + ")";
		}

		private static Tx AsDate(Tx x)
		{
			return x.Type.Kind == SqlKind.DateTime || x.Sql == "NULL" ? x : new Tx("tsql_dt(" + x.Sql + ")", SqlType.DateTime);
		}

		#endregion
	}
}
