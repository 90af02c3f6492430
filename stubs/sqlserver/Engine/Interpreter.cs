/*
 * Parses each batch and runs its statements one by one, handling the procedural ones here and
 * sending the SQL parts, translated, to SQLite. Errors that end only the statement are reported
 * and the list goes on. Other errors unwind to RunBatch, which reports them and runs nothing
 * further of the text. SQLite failures become SQL Server error numbers through Map. Expressions
 * are evaluated by a SELECT sent to SQLite, with variables bound as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Nordenex.Stubs.SqlServer.Tds;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>How a statement ended, for the flow of blocks, loops and procedures.</summary>
	public enum Flow
	{
		Next, Break, Continue, Return
	}

	/// <summary>
	/// Runs T-SQL statements: queries and DML through SQLite, and the procedural part (variables, IF, WHILE,
	/// TRY/CATCH, RETURN, EXEC, cursors, transactions) itself. Errors follow SQL Server: constraint and user errors
	/// end the statement and set @@ERROR, the others end the batch.
	/// </summary>
	public sealed partial class Interpreter
	{
		private readonly Session session;

		public Interpreter(Session session)
		{
			this.session = session;
		}

		private Server Server
		{
			get { return session.Server; }
		}

		public void RunBatch(string text, Frame frame)
		{
			try
			{
				TSqlScript script = Server.Parse(text);
				foreach (TSqlBatch batch in script.Batches)
					if (RunList(batch.Statements, frame) == Flow.Return)
						break;
			}
			catch (SqlError e)
			{
				Report(e, frame);
			}
		}

		/// <summary>Sends an error (and a DONE marking it) to the client.</summary>
		public void Report(SqlError e, Frame frame)
		{
			if (e.Procedure == null)
				e.Procedure = frame.ProcName;
			frame.Out.WriteError(e);
			frame.Out.WriteDone(frame.InProc ? TokenWriter.DoneInProc : TokenWriter.Done, 0, 0, 0, false);
		}

		/// <summary>Drops the frame's table variables and forgets its cursors.</summary>
		public void EndFrame(Frame frame)
		{
			foreach (string table in frame.Tables.Values)
			{
				try
				{
					Execute("DROP TABLE IF EXISTS temp." + Translator.Quote(table));
				}
				catch (SqlError)
				{
				}
			}
			frame.Tables.Clear();
			frame.Cursors.Clear();
		}

		public Flow RunList(IList<TSqlStatement> statements, Frame frame)
		{
			if (statements == null)
				return Flow.Next;
			foreach (TSqlStatement statement in statements)
			{
				Flow flow;
				try
				{
					flow = Exec(statement, frame);
				}
				catch (SqlError e) when (e.EndsStatementOnly)
				{
					if (e.Line == 0)
						e.Line = statement.StartLine;
					Report(e, frame);
					continue;
				}
				catch (SqlError e)
				{
					if (e.Line == 0)
						e.Line = statement.StartLine;
					throw;
				}
				if (flow != Flow.Next)
					return flow;
			}
			return Flow.Next;
		}

		/// <summary>Runs one statement; a failure of the stand-in itself becomes an error the client sees.</summary>
		private Flow Exec(TSqlStatement statement, Frame f)
		{
			try
			{
				return Run(statement, f);
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
			catch (Exception e) when (!(e is SqlError))
			{
				Console.Error.WriteLine("sqlserver: statement at line " + statement.StartLine + " failed: " + e);
				throw new SqlError(40000, "The SQL Server stand-in failed on the statement at line " + statement.StartLine + ": " + e.Message);
			}
		}

		private Flow Run(TSqlStatement statement, Frame f)
		{
			switch (statement)
			{
				case SelectStatement s:
					Select(s, f);
					return Flow.Next;
				case InsertStatement s:
					FreshSnapshot();
					Insert(s, f);
					return Flow.Next;
				case UpdateStatement s:
					FreshSnapshot();
					Update(s, f);
					return Flow.Next;
				case DeleteStatement s:
					FreshSnapshot();
					Delete(s, f);
					return Flow.Next;
				case DeclareVariableStatement d:
					foreach (DeclareVariableElement v in d.Declarations)
					{
						SqlType type = Translator.TypeOf(v.DataType);
						f.Declare(v.VariableName.Value, type, v.Value == null ? null : Eval(v.Value, f).Value);
					}
					return Flow.Next;
				case DeclareTableVariableStatement d:
				{
					FreshSnapshot();
					string name = "tv_" + (++session.Counter) + "_" + d.Body.VariableName.Value.TrimStart('@');
					CreateTable(name, d.Body.Definition, true, f);
					f.Tables[d.Body.VariableName.Value] = name;
					return Flow.Next;
				}
				case SetVariableStatement s:
				{
					if (s.Expression == null)
						throw Translator.Unsupported(s);
					Translator t = new Translator(f);
					Tx value = t.Expr(s.Expression, new Scope(null));
					if (s.AssignmentKind != AssignmentKind.Equals)
						value = t.Compound(new Tx(t.Bind(s.Variable.Name), f.TypeOfVariable(s.Variable.Name)), s.AssignmentKind, value);
					f.Assign(s.Variable.Name, Values.ToClr(Scalar("SELECT " + value.Sql, t, f), value.Type));
					f.RowCount = 1;
					return Flow.Next;
				}
				case IfStatement s:
					if (Test(s.Predicate, f))
						return RunOne(s.ThenStatement, f);
					return s.ElseStatement == null ? Flow.Next : RunOne(s.ElseStatement, f);
				case WhileStatement s:
					while (Test(s.Predicate, f))
					{
						Flow flow = RunOne(s.Statement, f);
						if (flow == Flow.Break)
							break;
						if (flow == Flow.Return)
							return flow;
					}
					return Flow.Next;
				case BeginEndBlockStatement b:
					return RunList(b.StatementList.Statements, f);
				case BreakStatement _:
					return Flow.Break;
				case ContinueStatement _:
					return Flow.Continue;
				case ReturnStatement r:
					f.ReturnValue = r.Expression == null ? 0 : (int)Values.ToLong(Eval(r.Expression, f).Value ?? 0);
					return Flow.Return;
				case ExecuteStatement e:
					Execute(e, f);
					return Flow.Next;
				case PredicateSetStatement p when p.Options == SetOptions.NoCount:
					session.NoCount = p.IsOn;
					return Flow.Next;
				case UseStatement u:
					session.Use(u.DatabaseName.Value);
					f.Out.WriteEnvChange(1, session.Database, "");
					return Flow.Next;
				case DeclareCursorStatement d:
					f.Cursors[d.Name.Value] = new Cursor { Select = d.CursorDefinition.Select };
					return Flow.Next;
				case OpenCursorStatement o:
				{
					Cursor cursor = FindCursor(o.Cursor, f);
					// Rows are read once at OPEN, whatever options DECLARE gave, so later table
					// changes are not seen, as with a STATIC cursor.
					cursor.Rows = Query(cursor.Select, f);
					cursor.Position = 0;
					return Flow.Next;
				}
				case FetchCursorStatement fc:
				{
					Cursor cursor = FindCursor(fc.Cursor, f);
					// A cursor never opened sets @@FETCH_STATUS to -1 here, where SQL Server fails
					// with 16917 (cursor not open). FETCH always takes the next row, ignoring
					// PRIOR, FIRST, LAST and ABSOLUTE.
					if (cursor.Rows == null || cursor.Position >= cursor.Rows.Rows.Count)
					{
						session.FetchStatus = -1;
						return Flow.Next;
					}
					object[] row = cursor.Rows.Rows[cursor.Position++];
					for (int i = 0; i < fc.IntoVariables.Count && i < row.Length; i++)
						f.Assign(fc.IntoVariables[i].Name, row[i]);
					session.FetchStatus = 0;
					return Flow.Next;
				}
				case DeallocateCursorStatement d:
					FindCursor(d.Cursor, f);
					f.Cursors.Remove(d.Cursor.Name.Value);
					return Flow.Next;
				case GrantStatement g:
					Grant(g);
					return Flow.Next;
				case SetIdentityInsertStatement si:
				{
					TableInfo table = session.Catalog.Require(si.Table.BaseIdentifier.Value);
					if (table.Identity == null)
						throw new SqlError(8106, "Table '" + table.Name + "' does not have the identity property. Cannot perform SET operation.");
					// Turning it on for a second table silently replaces the first, where SQL
					// Server fails with 8107 while another table has it on.
					session.IdentityInsert = si.IsOn ? table.Name : null;
					return Flow.Next;
				}
				case SetCommandStatement sc when sc.Commands.Count == 1 && sc.Commands[0] is GeneralSetCommand g && g.CommandType == GeneralSetCommandType.LockTimeout:
					session.SetLockTimeout((int)Values.ToLong(Eval(g.Parameter, f).Value));
					return Flow.Next;
				default:
					FreshSnapshot();
					return Ddl(statement, f);
			}
		}

		/// <summary>
		/// Before the first write of a transaction (to the database or to its temporary tables), SQLite's
		/// transaction starts again and takes the write lock at once: SQL Server's read committed transaction
		/// sees what others have committed since its reads, where SQLite's snapshot of a read would refuse the
		/// write for good once another connection has written (SQLITE_BUSY_SNAPSHOT), and the reads that
		/// prepare the write would take such a snapshot again.
		/// </summary>
		private void FreshSnapshot()
		{
			if (session.TranCount == 0 || session.Wrote)
				return;
			Execute("ROLLBACK; BEGIN IMMEDIATE");
			session.Wrote = true;
		}

		private Flow RunOne(TSqlStatement statement, Frame f)
		{
			return RunList(new List<TSqlStatement> { statement }, f);
		}

		private Cursor FindCursor(CursorId id, Frame f)
		{
			Cursor cursor;
			if (!f.Cursors.TryGetValue(id.Name.Value, out cursor))
				throw new SqlError(16916, "A cursor with the name '" + id.Name.Value + "' does not exist.");
			return cursor;
		}

		#region evaluation

		/// <summary>Evaluates a scalar expression through SQLite (literals and variables directly).</summary>
		public Variable Eval(ScalarExpression e, Frame f)
		{
			switch (e)
			{
				case VariableReference v:
				{
					Variable found = f.Find(v.Name);
					return new Variable { Type = found.Type, Value = found.Value };
				}
				case NullLiteral _:
					return new Variable { Type = SqlType.Unknown, Value = null };
				case StringLiteral s:
					return new Variable { Type = s.IsNational ? SqlType.NVarCharMax : SqlType.VarCharMax, Value = s.Value };
				case IntegerLiteral i:
					return new Variable { Type = SqlType.Int, Value = (int)Values.ToLong(i.Value) };
			}
			Translator t = new Translator(f);
			Tx x = t.Expr(e, new Scope(null));
			return new Variable { Type = x.Type, Value = Values.ToClr(Scalar("SELECT " + x.Sql, t, f), x.Type) };
		}

		private bool Test(BooleanExpression b, Frame f)
		{
			Translator t = new Translator(f);
			object value = Scalar("SELECT CASE WHEN " + t.Bool(b, new Scope(null)) + " THEN 1 ELSE 0 END", t, f);
			return Values.ToLong(value) == 1;
		}

		#endregion

		#region SQLite

		private SqliteCommand Command(string sql, Translator t, Frame f)
		{
			SqliteCommand cmd = session.Connection.CreateCommand();
			cmd.CommandText = sql;
			if (t != null)
				for (int i = 0; i < t.Bindings.Count; i++)
					cmd.Parameters.AddWithValue("@p" + i, Values.ToSqlite(f.Value(t.Bindings[i])));
			return cmd;
		}

		public void Execute(string sql)
		{
			try
			{
				using (SqliteCommand cmd = Command(sql, null, null))
					cmd.ExecuteNonQuery();
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
		}

		private int NonQuery(string sql, Translator t, Frame f)
		{
			try
			{
				using (SqliteCommand cmd = Command(sql, t, f))
					return cmd.ExecuteNonQuery();
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
		}

		private object Scalar(string sql, Translator t, Frame f)
		{
			try
			{
				using (SqliteCommand cmd = Command(sql, t, f))
				{
					object value = cmd.ExecuteScalar();
					return value is DBNull ? null : value;
				}
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
		}

		/// <summary>Runs a query and converts its rows to the CLR values of the column types (guessed from the data where unknown).</summary>
		private ResultSet Read(string sql, Translator t, Frame f, List<ResultColumn> columns)
		{
			ResultSet result = new ResultSet();
			List<object[]> raw = new List<object[]>();
			try
			{
				using (SqliteCommand cmd = Command(sql, t, f))
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						object[] row = new object[r.FieldCount];
						r.GetValues(row);
						raw.Add(row);
					}
				}
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
			for (int i = 0; i < columns.Count; i++)
			{
				SqlType type = columns[i].Type;
				if (type.Kind == SqlKind.Unknown)
					type = Guess(raw, i);
				result.Columns.Add(new ResultColumn(columns[i].Name, type));
			}
			foreach (object[] row in raw)
			{
				object[] values = new object[columns.Count];
				for (int i = 0; i < columns.Count && i < row.Length; i++)
					values[i] = Values.ToClr(row[i], result.Columns[i].Type);
				result.Rows.Add(values);
			}
			return result;
		}

		private static SqlType Guess(List<object[]> rows, int column)
		{
			SqlType type = SqlType.Int;
			foreach (object[] row in rows)
			{
				switch (row[column])
				{
					case long l when l < int.MinValue || l > int.MaxValue: type = SqlType.BigInt; break;
					case double _: return SqlType.Float;
					case string _: return SqlType.NVarCharMax;
					case byte[] _: return SqlType.VarBinaryMax;
				}
			}
			return type;
		}

		/// <summary>A SQLite failure as the SQL Server error the client code tells apart.</summary>
		public static SqlError Map(SqliteException e)
		{
			string message = e.Message.StartsWith("SQLite Error") ? e.Message.Substring(e.Message.IndexOf('\'') + 1).TrimEnd('\'', '.') : e.Message;
			string detail = message.Contains(": ") ? message.Substring(message.LastIndexOf(": ") + 2) : message;
			string table = detail.Contains('.') ? detail.Substring(0, detail.IndexOf('.')) : detail;
			switch (e.SqliteExtendedErrorCode)
			{
				case 1555:
					// Constraint and index names are built from the table name, so unlike SQL
					// Server's message they need not match the schema.
					return new SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_" + table + "'. Cannot insert duplicate key in object 'dbo." + table + "'.", 14);
				case 2067:
					return new SqlError(2601, "Cannot insert duplicate key row in object 'dbo." + table + "' with unique index 'IX_" + detail + "'.", 14);
				case 1299:
					return new SqlError(515, "Cannot insert the value NULL into column '" + detail.Substring(detail.IndexOf('.') + 1) + "', table 'dbo." + table + "'; column does not allow nulls.");
				case 787:
					// These 547 messages name no constraint, table or column, unlike SQL Server's.
					return new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint.");
				case 275:
					return new SqlError(547, "The statement conflicted with a CHECK constraint.");
			}
			if (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6)
				return new SqlError(1222, "Lock request time out period exceeded.");
			if (message.Contains("no such table: "))
				return new SqlError(208, "Invalid object name '" + detail.Replace("main.", "") + "'.");
			if (message.Contains("no such column: "))
			{
				string column = message.Substring(message.IndexOf("no such column: ") + 16);
				column = column.Split(" - ")[0].Trim('"');
				return new SqlError(207, "Invalid column name '" + column.Substring(column.IndexOf('.') + 1) + "'.");
			}
			if (message.Contains("already exists"))
				return new SqlError(2714, "There is already an object named '" + message + "' in the database.");
			string[] known = { "Divide by zero", "Conversion failed when converting date", "Conversion failed", "XML parsing", "XQuery", "is not a recognized datepart" };
			int[] numbers = { 8134, 241, 245, 9400, 2389, 155 };
			for (int i = 0; i < known.Length; i++)
				if (message.Contains(known[i]))
					return new SqlError(numbers[i], message);
			return new SqlError(40000, "The SQL Server stand-in could not run the statement: " + message);
		}

		#endregion
	}
}
