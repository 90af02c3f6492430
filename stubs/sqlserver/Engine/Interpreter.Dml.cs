/*
 * Runs SELECT, INSERT, UPDATE and DELETE by translating them to SQLite and sends their rows and
 * DONE counts through the frame's writer, or keeps them in Frame.Capture while an INSERT ... EXEC
 * runs. UPDATE and DELETE with a FROM clause pick their target rows by rowid through a subquery.
 * OUTPUT uses RETURNING, except where an UPDATE needs DELETED values, which are read before it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Nordenex.Stubs.SqlServer.Tds;

namespace Nordenex.Stubs.SqlServer.Engine
{
	public sealed partial class Interpreter
	{
		/// <summary>Sends a result set (or keeps it for INSERT ... EXEC) with its DONE row count.</summary>
		private void Emit(ResultSet result, Frame f)
		{
			if (f.Capture != null)
			{
				f.Capture.Add(result);
				return;
			}
			f.Out.WriteResultSet(result);
			f.Out.WriteDone(f.InProc ? TokenWriter.DoneInProc : TokenWriter.Done, 0, TokenWriter.CmdSelect, result.Rows.Count, !session.NoCount);
		}

		private void Done(Frame f, ushort command, int count)
		{
			f.RowCount = count;
			if (f.Capture == null)
				f.Out.WriteDone(f.InProc ? TokenWriter.DoneInProc : TokenWriter.Done, 0, command, count, !session.NoCount);
		}

		private ResultSet Query(SelectStatement s, Frame f)
		{
			Translator t = new Translator(f);
			Scope scope = new Scope(null);
			string with = t.With(s.WithCtesAndXmlNamespaces, scope);
			Query q = t.Query(s.QueryExpression, scope, null);
			return Read(with + q.Sql, t, f, q.Columns);
		}

		private void Select(SelectStatement s, Frame f)
		{
			Translator t = new Translator(f);
			Scope scope = new Scope(null);
			string with = t.With(s.WithCtesAndXmlNamespaces, scope);
			List<string> assignments = new List<string>();
			Query q = t.Query(s.QueryExpression, scope, assignments);
			if (s.Into != null)
			{
				SelectInto(s.Into, with + q.Sql, q, t, f);
				return;
			}
			ResultSet result = Read(with + q.Sql, t, f, q.Columns);
			if (assignments.Count > 0)
			{
				foreach (object[] row in result.Rows)
					for (int i = 0; i < assignments.Count; i++)
						f.Assign(assignments[i], row[i]);
				f.RowCount = result.Rows.Count;
				return;
			}
			if (q.ForXml && result.Rows.Count == 1 && result.Rows[0][0] == null)
				result.Rows.Clear();
			f.RowCount = result.Rows.Count;
			Emit(result, f);
		}

		/// <summary>SELECT ... INTO #t: a new table with the query's column types, then its rows.</summary>
		private void SelectInto(SchemaObjectName into, string sql, Query q, Translator t, Frame f)
		{
			FreshSnapshot();
			string name = into.BaseIdentifier.Value;
			bool temp = name.StartsWith("#");
			// Unnamed columns get generated names and every column is declared as a plain typed
			// column. SQL Server instead rejects a SELECT ... INTO with an unnamed column and
			// carries over an IDENTITY property.
			string columns = string.Join(", ", q.Columns.Select((c, i) => Translator.Quote(c.Name == "" ? "Column" + i : c.Name) + " " + Declared(c.Type)));
			Execute("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Translator.Quote(name) + " (" + columns + ")");
			Changed(temp);
			Done(f, TokenWriter.CmdSelect, NonQuery("INSERT INTO " + Translator.Quote(name) + " " + sql, t, f));
		}

		/// <summary>The table an INSERT/UPDATE/DELETE targets: a table, a temp table or a table variable.</summary>
		private TableInfo Target(TableReference target, Frame f)
		{
			switch (target)
			{
				case NamedTableReference named:
					return session.Catalog.Require(named.SchemaObject.BaseIdentifier.Value);
				case VariableTableReference variable:
					return session.Catalog.Require(f.TableVariable(variable.Variable.Name));
				default:
					throw Translator.Unsupported(target);
			}
		}

		private void Insert(InsertStatement s, Frame f)
		{
			InsertSpecification spec = s.InsertSpecification;
			Translator t = new Translator(f);
			Scope scope = new Scope(null);
			string with = t.With(s.WithCtesAndXmlNamespaces, scope);
			TableInfo table = Target(spec.Target, f);
			List<string> columns = spec.Columns.Count > 0
				? spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
				: table.Columns.Where(c => !c.Identity && !c.Computed).Select(c => c.Name).ToList();
			if (table.Identity != null && columns.Contains(table.Identity.Name, StringComparer.OrdinalIgnoreCase) && !string.Equals(session.IdentityInsert, table.Name, StringComparison.OrdinalIgnoreCase))
				throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + table.Name + "' when IDENTITY_INSERT is set to OFF.");
			List<string> extra = table.Defaults.Keys.Where(k => !columns.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
			string source;
			switch (spec.InsertSource)
			{
				case ValuesInsertSource values when values.IsDefaultValues:
					source = extra.Count == 0 ? "DEFAULT VALUES" : "VALUES (" + string.Join(", ", extra.Select(k => table.Defaults[k])) + ")";
					columns = extra;
					extra = new List<string>();
					break;
				case ValuesInsertSource values:
				{
					List<string> rows = new List<string>();
					// DEFAULT positions are taken from the first row only and applied to every
					// row, whereas SQL Server allows DEFAULT in different columns from row to row.
					List<int> defaults = values.RowValues[0].ColumnValues.Select((v, i) => v is DefaultLiteral ? i : -1).Where(i => i >= 0).ToList();
					foreach (RowValue row in values.RowValues)
					{
						List<string> items = new List<string>();
						for (int i = 0; i < row.ColumnValues.Count; i++)
						{
							if (defaults.Contains(i))
								continue;
							Tx x = t.Expr(row.ColumnValues[i], scope);
							items.Add(Store(x, i < columns.Count ? table.Column(columns[i]) : null));
						}
						items.AddRange(extra.Select(k => table.Defaults[k]));
						rows.Add("(" + string.Join(", ", items) + ")");
					}
					columns = columns.Where((c, i) => !defaults.Contains(i)).ToList();
					source = "VALUES " + string.Join(", ", rows);
					break;
				}
				case SelectInsertSource select:
				{
					Query q = t.Query(select.Select, scope, null);
					source = extra.Count == 0 ? q.Sql : "SELECT *, " + string.Join(", ", extra.Select(k => table.Defaults[k])) + " FROM (" + q.Sql + ")";
					break;
				}
				case ExecuteInsertSource exec:
				{
					List<ResultSet> captured = new List<ResultSet>();
					List<ResultSet> previous = f.Capture;
					f.Capture = captured;
					try
					{
						Execute(new ExecuteStatement { ExecuteSpecification = exec.Execute }, f);
					}
					finally
					{
						f.Capture = previous;
					}
					InsertRows(table.Name, columns, captured.SelectMany(r => r.Rows).ToList());
					Done(f, TokenWriter.CmdInsert, captured.Sum(r => r.Rows.Count));
					return;
				}
				default:
					throw Translator.Unsupported(spec.InsertSource);
			}
			columns.AddRange(extra);
			string sql = with + "INSERT INTO " + Translator.Quote(table.Name) + (columns.Count > 0 ? " (" + string.Join(", ", columns.Select(Translator.Quote)) + ") " : " ") + source;
			int count = RunWithOutput(sql, spec.OutputClause, spec.OutputIntoClause, table, t, f);
			if (count > 0)
				session.Identity = table.Identity == null ? null : (object)(decimal)(long)Scalar("SELECT last_insert_rowid()", null, f);
			Done(f, TokenWriter.CmdInsert, count);
		}

		/// <summary>A value stored into a column: datetimes normalised to the stored text form.</summary>
		private static string Store(Tx x, ColumnInfo column)
		{
			if (column != null && (column.Type.Kind == SqlKind.DateTime || column.Type.Kind == SqlKind.Date) && x.Type.Kind != SqlKind.DateTime && x.Sql != "NULL")
				return "tsql_dt(" + x.Sql + ")";
			if (column != null && column.Type.Kind == SqlKind.Bit && x.Type.IsString)
				return "tsql_bit(" + x.Sql + ")";
			return x.Sql;
		}

		private void Update(UpdateStatement s, Frame f)
		{
			UpdateSpecification spec = s.UpdateSpecification;
			Translator t = new Translator(f);
			Scope scope = new Scope(null);
			string with = t.With(s.WithCtesAndXmlNamespaces, scope);
			TableInfo table;
			string qualifier;
			string from = Sources(spec.Target, spec.FromClause, t, scope, f, out table, out qualifier);
			string where = spec.WhereClause?.SearchCondition == null ? null : t.Bool(spec.WhereClause.SearchCondition, scope);
			List<string> sets = new List<string>();
			foreach (SetClause clause in spec.SetClauses)
			{
				if (!(clause is AssignmentSetClause a) || a.Column == null)
					throw Translator.Unsupported(clause);
				string name = a.Column.MultiPartIdentifier.Identifiers.Last().Value;
				ColumnInfo column = table.Column(name);
				Tx value = t.Expr(a.NewValue, scope);
				if (a.AssignmentKind != AssignmentKind.Equals)
					value = t.Compound(new Tx(Translator.Quote(qualifier) + "." + Translator.Quote(name), column?.Type), a.AssignmentKind, value);
				string stored = Store(value, column);
				if (from != null)
					stored = "(SELECT " + stored + " FROM " + from + " WHERE " + Translator.Quote(qualifier) + ".rowid = \"__target\".rowid" + (where != null ? " AND " + where : "") + " LIMIT 1)";
				sets.Add(Translator.Quote(name) + " = " + stored);
			}
			string filter = Filter(table, qualifier, from, where, spec.TopRowFilter, t, scope);
			string sql = with + "UPDATE " + Translator.Quote(table.Name) + (from != null ? " AS \"__target\"" : "") + " SET " + string.Join(", ", sets) + filter;
			Done(f, TokenWriter.CmdUpdate, RunWithOutput(sql, spec.OutputClause, spec.OutputIntoClause, table, t, f, filter));
		}

		private void Delete(DeleteStatement s, Frame f)
		{
			DeleteSpecification spec = s.DeleteSpecification;
			Translator t = new Translator(f);
			Scope scope = new Scope(null);
			string with = t.With(s.WithCtesAndXmlNamespaces, scope);
			TableInfo table;
			string qualifier;
			string from = Sources(spec.Target, spec.FromClause, t, scope, f, out table, out qualifier);
			string where = spec.WhereClause?.SearchCondition == null ? null : t.Bool(spec.WhereClause.SearchCondition, scope);
			string sql = with + "DELETE FROM " + Translator.Quote(table.Name) + Filter(table, qualifier, from, where, spec.TopRowFilter, t, scope);
			Done(f, TokenWriter.CmdDelete, RunWithOutput(sql, spec.OutputClause, spec.OutputIntoClause, table, t, f));
		}

		/// <summary>
		/// Resolves the target of UPDATE/DELETE and its FROM clause (which may name the target by alias); returns the
		/// translated FROM (null without one) and the qualifier that names the target's rows in it.
		/// </summary>
		private string Sources(TableReference target, FromClause fromClause, Translator t, Scope scope, Frame f, out TableInfo table, out string qualifier)
		{
			string targetName = target is NamedTableReference n ? n.SchemaObject.BaseIdentifier.Value : target is VariableTableReference v ? v.Variable.Name : null;
			if (fromClause == null)
			{
				table = Target(target, f);
				qualifier = table.Name;
				scope.Sources.Add(new Source { Alias = target is VariableTableReference vt ? vt.Variable.Name : null, Table = table.Name, Columns = table.ResultColumns });
				return null;
			}
			string from = t.From(fromClause.TableReferences, scope);
			Source source = scope.Sources.FirstOrDefault(x => string.Equals(x.Alias, targetName, StringComparison.OrdinalIgnoreCase))
				?? scope.Sources.FirstOrDefault(x => string.Equals(x.Table, targetName, StringComparison.OrdinalIgnoreCase));
			if (source == null)
			{
				table = Target(target, f);
				scope.Sources.Add(new Source { Table = table.Name, Columns = table.ResultColumns });
				from = Translator.Quote(table.Name) + ", " + from;
				qualifier = table.Name;
				return from;
			}
			table = session.Catalog.Require(source.Table);
			qualifier = source.Alias ?? source.Table;
			return from;
		}

		/// <summary>The WHERE of UPDATE/DELETE: the condition itself, or the target's rowids matched through the FROM clause; TOP limits them.</summary>
		private string Filter(TableInfo table, string qualifier, string from, string where, TopRowFilter top, Translator t, Scope scope)
		{
			string filter;
			if (from != null)
				filter = " WHERE rowid IN (SELECT " + Translator.Quote(qualifier) + ".rowid FROM " + from + (where != null ? " WHERE " + where : "") + (top != null ? " LIMIT " + t.Expr(top.Expression, scope).Sql : "") + ")";
			else if (top != null)
				filter = " WHERE rowid IN (SELECT rowid FROM " + Translator.Quote(table.Name) + (where != null ? " WHERE " + where : "") + " LIMIT " + t.Expr(top.Expression, scope).Sql + ")";
			else
				filter = where != null ? " WHERE " + where : "";
			return filter;
		}

		/// <summary>
		/// Runs INSERT/UPDATE/DELETE with an OUTPUT clause: INSERTED values through RETURNING, DELETED values of an
		/// UPDATE read before it runs. The rows go to the client or INTO a table.
		/// </summary>
		private int RunWithOutput(string sql, OutputClause output, OutputIntoClause into, TableInfo table, Translator t, Frame f, string updateFilter = null)
		{
			IList<SelectElement> elements = output?.SelectColumns ?? into?.SelectColumns;
			if (elements == null)
				return NonQuery(sql, t, f);
			Scope scope = new Scope(null);
			scope.Sources.Add(new Source { Alias = "inserted", Table = table.Name, Columns = table.ResultColumns, Unqualified = true });
			scope.Sources.Add(new Source { Alias = "deleted", Table = table.Name, Columns = table.ResultColumns, Unqualified = true });
			List<ResultColumn> columns = new List<ResultColumn>();
			List<string> exprs = new List<string>();
			foreach (SelectElement element in elements)
			{
				if (element is SelectStarExpression)
				{
					foreach (ColumnInfo c in table.Columns)
					{
						columns.Add(new ResultColumn(c.Name, c.Type));
						exprs.Add(Translator.Quote(c.Name));
					}
					continue;
				}
				SelectScalarExpression s = element as SelectScalarExpression ?? throw Translator.Unsupported(element);
				Tx x = t.Expr(s.Expression, scope);
				columns.Add(new ResultColumn(s.ColumnName?.Value ?? (s.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value, x.Type));
				exprs.Add(x.Sql);
			}
			ResultSet rows;
			int count;
			if (updateFilter != null && OutputNames(elements).Contains("deleted"))
			{
				// When DELETED is named, every output value, INSERTED ones included, is read
				// before the UPDATE runs, so INSERTED columns give the old values here, unlike SQL
				// Server.
				rows = Read("SELECT " + string.Join(", ", exprs) + " FROM " + Translator.Quote(table.Name) + updateFilter, t, f, columns);
				count = NonQuery(sql, t, f);
			}
			else
			{
				rows = Read(sql + " RETURNING " + string.Join(", ", exprs), t, f, columns);
				count = rows.Rows.Count;
			}
			if (into == null)
			{
				Emit(rows, f);
				return count;
			}
			TableInfo target = Target(into.IntoTable, f);
			List<string> names = into.IntoTableColumns.Count > 0
				? into.IntoTableColumns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
				: target.Columns.Where(c => !c.Identity && !c.Computed).Select(c => c.Name).ToList();
			InsertRows(target.Name, names, rows.Rows);
			return count;
		}

		private static HashSet<string> OutputNames(IList<SelectElement> elements)
		{
			HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			QualifierCollector collector = new QualifierCollector(names);
			foreach (SelectElement e in elements)
				e.Accept(collector);
			return names;
		}

		/// <summary>Collects the qualifiers of column references (INSERTED, DELETED).</summary>
		private sealed class QualifierCollector : TSqlFragmentVisitor
		{
			private readonly HashSet<string> names;

			public QualifierCollector(HashSet<string> names)
			{
				this.names = names;
			}

			public override void Visit(ColumnReferenceExpression node)
			{
				IList<Identifier> ids = node.MultiPartIdentifier?.Identifiers;
				if (ids != null && ids.Count >= 2)
					names.Add(ids[ids.Count - 2].Value);
			}
		}

		/// <summary>Inserts rows of CLR values into a table, one parameterised INSERT each.</summary>
		private void InsertRows(string table, List<string> columns, List<object[]> rows)
		{
			string sql = "INSERT INTO " + Translator.Quote(table) + " (" + string.Join(", ", columns.Select(Translator.Quote)) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@v" + i)) + ")";
			try
			{
				foreach (object[] row in rows)
				{
					using (SqliteCommand cmd = session.Connection.CreateCommand())
					{
						cmd.CommandText = sql;
						for (int i = 0; i < columns.Count; i++)
							cmd.Parameters.AddWithValue("@v" + i, Values.ToSqlite(i < row.Length ? row[i] : null));
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
		}
	}
}
