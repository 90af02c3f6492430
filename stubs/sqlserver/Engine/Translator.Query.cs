using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>A translated query: SQLite text and the typed columns it returns.</summary>
	public sealed class Query
	{
		public string Sql;
		public List<ResultColumn> Columns = new List<ResultColumn>();
		/// <summary>Set for a top-level FOR XML query: one ntext column, no row when the XML is NULL.</summary>
		public bool ForXml;
	}

	public sealed partial class Translator
	{
		/// <summary>Translates CTEs into a WITH prefix and registers them in the scope.</summary>
		public string With(WithCtesAndXmlNamespaces with, Scope scope)
		{
			if (with == null || with.CommonTableExpressions.Count == 0)
				return "";
			List<string> parts = new List<string>();
			foreach (CommonTableExpression cte in with.CommonTableExpressions)
			{
				string name = cte.ExpressionName.Value;
				scope.Ctes[name] = null;
				Query q = Query(cte.QueryExpression, scope, null);
				List<ResultColumn> columns = q.Columns;
				string names = "";
				if (cte.Columns.Count > 0)
				{
					// A column list longer or shorter than the query's columns is accepted here,
					// and extra names get the Unknown type, whereas SQL Server rejects any count
					// mismatch.
					columns = cte.Columns.Select((c, i) => new ResultColumn(c.Value, i < q.Columns.Count ? q.Columns[i].Type : SqlType.Unknown)).ToList();
					names = "(" + string.Join(", ", cte.Columns.Select(c => Quote(c.Value))) + ")";
				}
				scope.Ctes[name] = columns;
				parts.Add(Quote(name) + names + " AS (" + q.Sql + ")");
			}
			return "WITH " + string.Join(", ", parts) + " ";
		}

		/// <summary>Translates a query expression. Select-list variable assignments are collected into assignments when given.</summary>
		public Query Query(QueryExpression q, Scope parent, List<string> assignments)
		{
			switch (q)
			{
				case QuerySpecification spec:
					return Specification(spec, parent, assignments);
				case QueryParenthesisExpression p:
				{
					Query inner = Query(p.QueryExpression, parent, assignments);
					inner.Sql = "SELECT * FROM (" + inner.Sql + ")";
					return WithOrder(inner, p.OrderByClause, p.OffsetClause, new Scope(parent));
				}
				case BinaryQueryExpression b:
				{
					Query first = Query(b.FirstQueryExpression, parent, assignments);
					Query second = Query(b.SecondQueryExpression, parent, null);
					string op = b.BinaryQueryExpressionType == BinaryQueryExpressionType.Union ? (b.All ? " UNION ALL " : " UNION ")
						: b.BinaryQueryExpressionType == BinaryQueryExpressionType.Except ? " EXCEPT " : " INTERSECT ";
					Query result = new Query { Sql = Member(first) + op + Member(second) };
					for (int i = 0; i < first.Columns.Count; i++)
						result.Columns.Add(new ResultColumn(first.Columns[i].Name, SqlType.Higher(first.Columns[i].Type, i < second.Columns.Count ? second.Columns[i].Type : null)));
					return WithOrder(result, b.OrderByClause, b.OffsetClause, new Scope(parent));
				}
				default:
					throw Unsupported(q);
			}
		}

		private static string Member(Query q)
		{
			return q.Sql.Contains(" LIMIT ") || q.Sql.Contains(" ORDER BY ") ? "SELECT * FROM (" + q.Sql + ")" : q.Sql;
		}

		private Query WithOrder(Query q, OrderByClause order, OffsetClause offset, Scope scope)
		{
			if (order != null)
				q.Sql += OrderBy(order, scope);
			if (offset != null)
				q.Sql += " LIMIT " + Expr(offset.FetchExpression, scope).Sql + " OFFSET " + Expr(offset.OffsetExpression, scope).Sql;
			return q;
		}

		/// <summary>ORDER BY, text in the case-insensitive collation (select-list aliases resolve through aliases).</summary>
		private string OrderBy(OrderByClause order, Scope scope, List<ResultColumn> aliases = null)
		{
			if (aliases != null)
			{
				scope = new Scope(scope);
				scope.Sources.Add(new Source { Columns = aliases.Where(c => c.Name != "").ToList(), Unqualified = true });
			}
			return " ORDER BY " + string.Join(", ", order.OrderByElements.Select(o =>
			{
				Tx x = Expr(o.Expression, scope);
				return x.Sql + (IsTextLike(x.Type) && !(o.Expression is IntegerLiteral) ? Collate : "") + (o.SortOrder == SortOrder.Descending ? " DESC" : "");
			}));
		}

		private Query Specification(QuerySpecification spec, Scope parent, List<string> assignments)
		{
			Scope scope = new Scope(parent);
			string from = spec.FromClause == null ? "" : " FROM " + From(spec.FromClause.TableReferences, scope);
			Query result = new Query();
			List<string> items = new List<string>();
			List<string> exprs = new List<string>();
			foreach (SelectElement element in spec.SelectElements)
			{
				switch (element)
				{
					case SelectScalarExpression s:
					{
						Tx x = Expr(s.Expression, scope);
						string name = s.ColumnName?.Value ?? (s.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier != null ? c.MultiPartIdentifier.Identifiers.Last().Value : "");
						result.Columns.Add(new ResultColumn(name, x.Type));
						exprs.Add(x.Sql);
						items.Add(x.Sql + (name != "" ? " AS " + Quote(name) : ""));
						break;
					}
					case SelectStarExpression star:
					{
						string qualifier = star.Qualifier?.Identifiers.Last().Value;
						foreach (Source source in scope.Sources)
						{
							// A qualifier that matches no source just adds no columns here,
							// whereas SQL Server rejects such a t.* with an error.
							if (qualifier != null && !string.Equals(source.Alias ?? source.Table, qualifier, StringComparison.OrdinalIgnoreCase) && !string.Equals(source.Table, qualifier, StringComparison.OrdinalIgnoreCase))
								continue;
							foreach (ResultColumn column in source.Columns ?? new List<ResultColumn>())
							{
								result.Columns.Add(new ResultColumn(column.Name, column.Type));
								exprs.Add(Quote(source.Alias ?? source.Table) + "." + Quote(column.Name));
								items.Add(exprs[exprs.Count - 1]);
							}
						}
						break;
					}
					case SelectSetVariable set:
					{
						Tx x = Expr(set.Expression, scope);
						if (set.AssignmentKind != AssignmentKind.Equals)
						{
							Tx current = new Tx(Bind(set.Variable.Name), frame.TypeOfVariable(set.Variable.Name));
							x = Compound(current, set.AssignmentKind, x);
						}
						if (assignments == null)
							throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
						assignments.Add(set.Variable.Name);
						result.Columns.Add(new ResultColumn(set.Variable.Name, x.Type));
						exprs.Add(x.Sql);
						items.Add(x.Sql);
						break;
					}
					default:
						throw Unsupported(element);
				}
			}
			StringBuilder sql = new StringBuilder(from);
			if (spec.WhereClause?.SearchCondition != null)
				sql.Append(" WHERE ").Append(Bool(spec.WhereClause.SearchCondition, scope));
			if (spec.GroupByClause != null)
				sql.Append(" GROUP BY ").Append(string.Join(", ", spec.GroupByClause.GroupingSpecifications.Select(g => g is ExpressionGroupingSpecification eg ? Expr(eg.Expression, scope).Sql : throw Unsupported(g))));
			if (spec.HavingClause != null)
				sql.Append(" HAVING ").Append(Bool(spec.HavingClause.SearchCondition, scope));
			if (spec.OrderByClause != null)
				sql.Append(OrderBy(spec.OrderByClause, scope, result.Columns));
			// TOP's PERCENT and WITH TIES options are never read, so TOP 10 PERCENT keeps ten rows
			// here rather than SQL Server's ten percent of the rows.
			if (spec.TopRowFilter != null)
				sql.Append(" LIMIT ").Append(Expr(spec.TopRowFilter.Expression, scope).Sql);
			else if (spec.OffsetClause != null)
				sql.Append(" LIMIT ").Append(Expr(spec.OffsetClause.FetchExpression, scope).Sql).Append(" OFFSET ").Append(Expr(spec.OffsetClause.OffsetExpression, scope).Sql);
			string head = "SELECT " + (spec.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "");
			if (spec.ForClause is XmlForClause xml)
				return ForXml(xml, scope, result, exprs, head, sql.ToString());
			result.Sql = head + string.Join(", ", items) + sql;
			return result;
		}

		/// <summary>x op= y as x = x op y.</summary>
		public Tx Compound(Tx current, AssignmentKind kind, Tx value)
		{
			BinaryExpressionType type;
			switch (kind)
			{
				case AssignmentKind.AddEquals:
					if (current.Type.IsString)
						return new Tx("(" + current.Sql + " || " + value.Sql + ")", current.Type);
					type = BinaryExpressionType.Add;
					break;
				case AssignmentKind.SubtractEquals: type = BinaryExpressionType.Subtract; break;
				case AssignmentKind.MultiplyEquals: type = BinaryExpressionType.Multiply; break;
				case AssignmentKind.DivideEquals: return new Tx("tsql_div(" + current.Sql + ", " + value.Sql + ")", current.Type);
				case AssignmentKind.ModEquals: type = BinaryExpressionType.Modulo; break;
				default: return value;
			}
			string op = type == BinaryExpressionType.Add ? " + " : type == BinaryExpressionType.Subtract ? " - " : type == BinaryExpressionType.Multiply ? " * " : " % ";
			return new Tx("(" + current.Sql + op + value.Sql + ")", current.Type);
		}

		#region from

		/// <summary>Translates FROM items and registers their sources in the scope.</summary>
		public string From(IList<TableReference> references, Scope scope)
		{
			return string.Join(", ", references.Select(r => Table(r, scope)));
		}

		private string Table(TableReference reference, Scope scope)
		{
			switch (reference)
			{
				case NamedTableReference named:
				{
					string name = named.SchemaObject.BaseIdentifier.Value;
					string alias = named.Alias?.Value;
					string schema = named.SchemaObject.SchemaIdentifier?.Value;
					if (schema == null && scope.HasCte(name))
					{
						scope.Sources.Add(new Source { Alias = alias ?? name, Table = name, Columns = scope.FindCte(name) });
						return Quote(name) + (alias != null ? " AS " + Quote(alias) : "");
					}
					string view = SystemViews.Translate(schema, name);
					if (view != null)
					{
						scope.Sources.Add(new Source { Alias = alias ?? name, Table = name, Columns = SystemViews.Columns(schema, name) });
						return "(" + view + ") AS " + Quote(alias ?? name);
					}
					TableInfo table = Catalog.Require(name);
					scope.Sources.Add(new Source { Alias = alias, Table = table.Name, Columns = table.ResultColumns });
					return Quote(table.Name) + (alias != null ? " AS " + Quote(alias) : "");
				}
				case VariableTableReference variable:
				{
					string table = frame.TableVariable(variable.Variable.Name);
					string alias = variable.Alias?.Value ?? variable.Variable.Name;
					scope.Sources.Add(new Source { Alias = alias, Table = table, Columns = Catalog.Require(table).ResultColumns });
					return Quote(table) + " AS " + Quote(alias);
				}
				case QueryDerivedTable derived:
				{
					Query q = Query(derived.QueryExpression, scope.Parent ?? new Scope(null), null);
					string alias = derived.Alias?.Value ?? "__derived";
					List<ResultColumn> columns = q.Columns;
					string sql = q.Sql;
					if (derived.Columns.Count > 0)
					{
						// As with CTE column lists, a count mismatch is not rejected here as it is
						// in SQL Server.
						columns = derived.Columns.Select((c, i) => new ResultColumn(c.Value, i < q.Columns.Count ? q.Columns[i].Type : SqlType.Unknown)).ToList();
						sql = "SELECT " + string.Join(", ", columns.Select(c => "NULL AS " + Quote(c.Name))) + " WHERE 0 UNION ALL SELECT * FROM (" + q.Sql + ")";
					}
					scope.Sources.Add(new Source { Alias = alias, Table = alias, Columns = columns });
					return "(" + sql + ") AS " + Quote(alias);
				}
				case InlineDerivedTable values:
				{
					string alias = values.Alias.Value;
					List<string> rows = values.RowValues.Select(row => "SELECT " + string.Join(", ", row.ColumnValues.Select((v, i) => Expr(v, scope).Sql + " AS " + Quote(values.Columns[i].Value)))).ToList();
					List<ResultColumn> columns = values.Columns.Select((c, i) => new ResultColumn(c.Value, Expr(values.RowValues[0].ColumnValues[i], scope).Type)).ToList();
					scope.Sources.Add(new Source { Alias = alias, Table = alias, Columns = columns });
					return "(" + string.Join(" UNION ALL ", rows) + ") AS " + Quote(alias);
				}
				case QualifiedJoin join:
				{
					string left = Table(join.FirstTableReference, scope);
					string right = Table(join.SecondTableReference, scope);
					string kind = join.QualifiedJoinType == QualifiedJoinType.LeftOuter ? " LEFT JOIN "
						: join.QualifiedJoinType == QualifiedJoinType.RightOuter ? " RIGHT JOIN "
						: join.QualifiedJoinType == QualifiedJoinType.FullOuter ? " FULL JOIN " : " INNER JOIN ";
					return left + kind + right + " ON " + Bool(join.SearchCondition, scope);
				}
				case UnqualifiedJoin join:
				{
					// APPLY is taken only with an xml nodes() call on the right, whereas SQL
					// Server accepts any table-valued expression there. OUTER APPLY becomes LEFT
					// JOIN ... ON 1 and CROSS APPLY becomes CROSS JOIN.
					if (join.UnqualifiedJoinType != UnqualifiedJoinType.CrossJoin && !(join.SecondTableReference is VariableMethodCallTableReference) && !(join.SecondTableReference is SchemaObjectFunctionTableReference))
						throw Unsupported(join);
					string left = Table(join.FirstTableReference, scope);
					string right = Table(join.SecondTableReference, scope);
					return left + (join.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply ? " LEFT JOIN " + right + " ON 1" : " CROSS JOIN " + right);
				}
				case JoinParenthesisTableReference p:
					return "(" + Table(p.Join, scope) + ")";
				case VariableMethodCallTableReference nodes:
					return XmlNodes(new Tx(Bind(nodes.Variable.Name), SqlType.Xml), false, nodes.MethodName.Value, nodes.Parameters, nodes.Alias?.Value, nodes.Columns, scope);
				case SchemaObjectFunctionTableReference fn:
				{
					IList<Identifier> ids = fn.SchemaObject.Identifiers;
					if (ids.Count >= 3 && ids[ids.Count - 1].Value.Equals("nodes", StringComparison.OrdinalIgnoreCase))
					{
						Source source;
						Resolve(scope, ids[ids.Count - 3].Value, ids[ids.Count - 2].Value, out source);
						Tx target = new Tx(Quote(ids[ids.Count - 3].Value) + "." + Quote(ids[ids.Count - 2].Value), SqlType.Xml);
						return XmlNodes(target, source != null && source.XmlNodes, "nodes", fn.Parameters, fn.Alias?.Value, fn.Columns, scope);
					}
					throw Unsupported(fn);
				}
				default:
					throw Unsupported(reference);
			}
		}

		/// <summary>xml.nodes('path') AS T(c): a table-valued SQLite function giving one row per node.</summary>
		private string XmlNodes(Tx target, bool nodeContext, string method, IList<ScalarExpression> parameters, string alias, IList<Identifier> columns, Scope scope)
		{
			if (!method.Equals("nodes", StringComparison.OrdinalIgnoreCase))
				throw new SqlError(40517, "The SQL Server stand-in supports only the nodes() method of xml in FROM.");
			string column = columns.Count > 0 ? columns[0].Value : "c";
			alias = alias ?? "__nodes";
			scope.Sources.Add(new Source { Alias = alias, Table = alias, Columns = new List<ResultColumn> { new ResultColumn(column, SqlType.Xml) }, XmlNodes = true });
			return "(SELECT value AS " + Quote(column) + " FROM json_each(tsql_xml_nodes(" + target.Sql + ", " + Expr(parameters[0], scope).Sql + ", " + (nodeContext ? 1 : 0) + "))) AS " + Quote(alias);
		}

		#endregion

		#region functions

		private Tx Function(FunctionCall f, Scope scope)
		{
			string name = f.FunctionName.Value.ToLowerInvariant();
			if (f.CallTarget != null)
			{
				Tx target;
				bool nodeContext = false;
				switch (f.CallTarget)
				{
					case ExpressionCallTarget e:
						target = Expr(e.Expression, scope);
						break;
					case MultiPartIdentifierCallTarget m:
					{
						IList<Identifier> ids = m.MultiPartIdentifier.Identifiers;
						if (ids.Count == 1 && (ids[0].Value.Equals("dbo", StringComparison.OrdinalIgnoreCase) || ids[0].Value.Equals("sys", StringComparison.OrdinalIgnoreCase)))
							goto plain;
						Source source;
						string qualifier = ids.Count >= 2 ? ids[ids.Count - 2].Value : null;
						ResultColumn column = Resolve(scope, qualifier, ids[ids.Count - 1].Value, out source);
						target = new Tx((qualifier != null ? Quote(qualifier) + "." : "") + Quote(ids[ids.Count - 1].Value), column?.Type ?? SqlType.Xml);
						nodeContext = source != null && source.XmlNodes;
						break;
					}
					default:
						throw Unsupported(f);
				}
				string path = Expr(f.Parameters[0], scope).Sql;
				switch (name)
				{
					case "value":
					{
						SqlType type = SqlType.Parse(((StringLiteral)f.Parameters[1]).Value);
						return new Tx("tsql_xml_value(" + target.Sql + ", " + path + ", " + Literal(type.ToString()) + ", " + (nodeContext ? 1 : 0) + ")", type);
					}
					case "exist":
						return new Tx("tsql_xml_exist(" + target.Sql + ", " + path + ", " + (nodeContext ? 1 : 0) + ")", SqlType.Bit);
					case "query":
						return new Tx("tsql_xml_query(" + target.Sql + ", " + path + ", " + (nodeContext ? 1 : 0) + ")", SqlType.Xml);
					default:
						throw Unsupported(f);
				}
			}
			plain:
			List<Tx> args = f.Parameters.Select(p => p is ColumnReferenceExpression c && c.ColumnType == ColumnType.Wildcard ? new Tx("*", SqlType.Int) : Expr(p, scope)).ToList();
			string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
			string list = distinct + string.Join(", ", args.Select(a => a.Sql));
			SqlType first = args.Count > 0 ? args[0].Type : SqlType.Unknown;
			string over = f.OverClause == null ? "" : Over(f.OverClause, scope);
			switch (name)
			{
				case "count": return new Tx("count(" + list + ")" + over, SqlType.Int);
				case "sum":
					return new Tx("sum(" + list + ")" + over, first.IsInteger ? (first.Kind == SqlKind.BigInt ? SqlType.BigInt : SqlType.Int) : first.Kind == SqlKind.Decimal ? new SqlType(SqlKind.Decimal, 0, 38, first.Scale) : first);
				case "min": case "max": return new Tx(name + "(" + list + ")" + over, first);
				case "dense_rank": return new Tx(name + "()" + over, SqlType.BigInt);
				case "isnull": return new Tx("ifnull(" + list + ")", first.Kind == SqlKind.Unknown ? args[1].Type : first);
				case "len": return new Tx("length(rtrim(" + list + "))", SqlType.Int);
				case "ltrim": case "rtrim": case "lower":
					return new Tx(name + "(" + list + ")", first);
				case "substring": return new Tx("substr(" + list + ")", first);
				case "left": return new Tx("substr(" + args[0].Sql + ", 1, " + args[1].Sql + ")", first);
				case "charindex": return new Tx("tsql_charindex(" + list + ")", SqlType.Int);
				case "replace": return new Tx("tsql_replace(" + list + ")", first);
				case "getdate": return Now(true);
				case "getutcdate": return Now(false);
				case "dateadd": return new Tx("tsql_dateadd(" + DatePart(f.Parameters[0]) + ", " + args[1].Sql + ", " + args[2].Sql + ")", SqlType.DateTime);
				case "month": case "day": return new Tx("tsql_datepart('" + name + "', " + list + ")", SqlType.Int);
				// Only the name is read: a second object-type argument, which SQL Server's
				// OBJECT_ID uses to filter by type, is ignored here.
				case "object_id": return new Tx(ObjectId(args[0].Sql), SqlType.Int);
				case "col_length": return new Tx("(SELECT tsql_collength(p.type) FROM pragma_table_info(tsql_objname(" + args[0].Sql + ")) p WHERE p.name = " + args[1].Sql + " COLLATE NOCASE)", SqlType.SmallInt);
				case "objectproperty": return new Tx(ObjectProperty(args[0].Sql, args[1].Sql), SqlType.Int);
				default:
					// Every other name, including SQL Server built-ins such as UPPER, ABS,
					// ROW_NUMBER, DATEDIFF or YEAR, raises error 195 here, which SQL Server gives
					// only for names it does not know.
					throw new SqlError(195, "'" + f.FunctionName.Value + "' is not a recognized built-in function name.", 15);
			}
		}

		private static string DatePart(ScalarExpression e)
		{
			string part = e is ColumnReferenceExpression c ? c.MultiPartIdentifier.Identifiers.Last().Value : e is Literal s ? s.Value : "day";
			return Literal(part.ToLowerInvariant());
		}

		private string Over(OverClause over, Scope scope)
		{
			List<string> parts = new List<string>();
			if (over.Partitions.Count > 0)
				parts.Add("PARTITION BY " + string.Join(", ", over.Partitions.Select(p => Expr(p, scope).Sql)));
			// The window frame (ROWS or RANGE) of the OVER clause is never read, so the SQLite
			// default frame applies whatever frame the T-SQL gave.
			if (over.OrderByClause != null)
				parts.Add(OrderBy(over.OrderByClause, scope).Trim());
			return " OVER (" + string.Join(" ", parts) + ")";
		}

		/// <summary>
		/// OBJECTPROPERTY(id, property) from what the object is (a procedure, a user table); the stand-in holds no
		/// extended, replication or shipped procedures and no functions. NULL for an unknown id or property.
		/// </summary>
		private static string ObjectProperty(string id, string property)
		{
			return "(SELECT CASE lower(" + property + ") WHEN 'isprocedure' THEN xtype = 'P' WHEN 'isusertable' THEN xtype = 'U'"
				+ " WHEN 'isextendedproc' THEN 0 WHEN 'isreplproc' THEN 0 WHEN 'ismsshipped' THEN 0 WHEN 'isscalarfunction' THEN 0 WHEN 'istablefunction' THEN 0 END"
				+ " FROM (" + SystemViews.Objects + ") WHERE id = " + id + ")";
		}

		/// <summary>OBJECT_ID('[dbo].[name]'): a number for a table, view or procedure that exists, else NULL.</summary>
		private static string ObjectId(string name)
		{
			string n = "tsql_objname(" + name + ")";
			// Only tables, views, temporary tables and the rows of __tsql_procs get an id here,
			// offset by 1000000 or 2000000 per source. SQL Server's OBJECT_ID also finds
			// functions, constraints, triggers and other schema objects.
			return "(SELECT id FROM (SELECT rowid AS id, name FROM sqlite_master WHERE type IN ('table', 'view') UNION ALL SELECT rowid + 1000000, name FROM temp.sqlite_master WHERE type = 'table'"
				+ " UNION ALL SELECT rowid + 2000000, name FROM __tsql_procs) WHERE name = " + n + " COLLATE NOCASE LIMIT 1)";
		}

		#endregion
	}
}
