/*
 * Carries out CREATE, ALTER and DROP statements and a few server-level ones by rewriting them as
 * SQLite DDL run through Execute. What SQLite cannot hold, such as identity types, non-constant
 * defaults, procedures and collation, is kept in side tables. Changed is called after each schema
 * change so cached catalogs are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	public sealed partial class Interpreter
	{
		/// <summary>DDL and server-level statements: those the project sends; any other is refused.</summary>
		private Flow Ddl(TSqlStatement statement, Frame f)
		{
			switch (statement)
			{
				case CreateTableStatement c:
				{
					// Only the base name is used, so a schema or database prefix is ignored and
					// dbo.T and other.T name one table, whereas SQL Server keeps them apart.
					string name = c.SchemaObjectName.BaseIdentifier.Value;
					CreateTable(name, c.Definition, name.StartsWith("#"), f);
					break;
				}
				case AlterTableAddTableElementStatement a:
					AlterTableAdd(session.Catalog.Require(a.SchemaObjectName.BaseIdentifier.Value), a.Definition, f);
					break;
				case AlterTableDropTableElementStatement d:
					AlterTableDrop(session.Catalog.Require(d.SchemaObjectName.BaseIdentifier.Value), d.AlterTableDropTableElements);
					break;
				case DropTableStatement d:
					foreach (SchemaObjectName o in d.Objects)
					{
						TableInfo table = session.Catalog.Find(o.BaseIdentifier.Value);
						if (table == null)
						{
							if (d.IsIfExists)
								continue;
							throw new SqlError(3701, "Cannot drop the table '" + o.BaseIdentifier.Value + "', because it does not exist or you do not have permission.", 11);
						}
						Execute("DROP TABLE " + (table.IsTemp ? "temp." : "") + Translator.Quote(table.Name));
						if (!table.IsTemp)
							Execute("DELETE FROM __tsql_identity WHERE tbl = " + Translator.Literal(table.Name) + "; DELETE FROM __tsql_defaults WHERE tbl = " + Translator.Literal(table.Name));
						Changed(table.IsTemp);
					}
					break;
				case CreateIndexStatement c:
				{
					TableInfo table = session.Catalog.Require(c.OnName.BaseIdentifier.Value);
					string columns = string.Join(", ", c.Columns.Select(x => Translator.Quote(x.Column.MultiPartIdentifier.Identifiers.Last().Value) + (x.SortOrder == SortOrder.Descending ? " DESC" : "")));
					Execute("CREATE " + (c.Unique ? "UNIQUE " : "") + "INDEX " + (table.IsTemp ? "temp." : "") + Translator.Quote(table.Name + "." + c.Name.Value) + " ON " + Translator.Quote(table.Name) + " (" + columns + ")");
					Changed(table.IsTemp);
					break;
				}
				case CreateProcedureStatement c:
					StoreProcedure(c);
					break;
				case DropProcedureStatement d:
					foreach (SchemaObjectName o in d.Objects)
					{
						using (SqliteCommand cmd = session.Connection.CreateCommand())
						{
							cmd.CommandText = "DELETE FROM __tsql_procs WHERE name = @n";
							cmd.Parameters.AddWithValue("@n", o.BaseIdentifier.Value);
							if (cmd.ExecuteNonQuery() == 0 && !d.IsIfExists)
								throw new SqlError(3701, "Cannot drop the procedure '" + o.BaseIdentifier.Value + "', because it does not exist or you do not have permission.", 11);
						}
					}
					Changed(false);
					break;
				case CreateDatabaseStatement c:
					Server.CreateDatabase(c.DatabaseName.Value);
					break;
				case AlterDatabaseCollateStatement a:
					using (SqliteConnection c = Server.Open(a.DatabaseName?.Value ?? session.Database))
					using (SqliteCommand cmd = c.CreateCommand())
					{
						cmd.CommandText = "INSERT OR REPLACE INTO __tsql_meta (key, value) VALUES ('collation', @v)";
						cmd.Parameters.AddWithValue("@v", a.Collation.Value);
						cmd.ExecuteNonQuery();
					}
					break;
				// Only SINGLE_USER or MULTI_USER given alone is accepted, and only password logins
				// further on. SQL Server's other database options and its Windows or certificate
				// logins fall to the default and are refused.
				case AlterDatabaseSetStatement a when a.Options.Count == 1 && (a.Options[0].OptionKind == DatabaseOptionKind.SingleUser || a.Options[0].OptionKind == DatabaseOptionKind.MultiUser):
					Server.SetUserAccess(session, a.DatabaseName?.Value ?? session.Database, a.Options[0].OptionKind == DatabaseOptionKind.SingleUser, a.Termination != null && a.Termination.ImmediateRollback);
					break;
				case CreateLoginStatement c when c.Source is PasswordCreateLoginSource:
					Server.CreateLogin(c.Name.Value);
					break;
				case CreateUserStatement c:
					CreateUser(c);
					break;
				default:
					throw Translator.Unsupported(statement);
			}
			return Flow.Next;
		}

		/// <summary>A schema change: this connection's catalog, and every other connection's for a real table.</summary>
		private void Changed(bool temp)
		{
			session.Catalog.Invalidate();
			if (!temp)
				Server.Changed(session.Database);
		}

		/// <summary>The SQLite declaration of a column type: the T-SQL type, case-insensitive for text.</summary>
		private static string Declared(SqlType type)
		{
			return type.ToString() + (type.IsString || type.Kind == SqlKind.UniqueIdentifier ? " COLLATE CI" : "");
		}

		/// <summary>A default as SQLite writes it; null when it is not a constant (then it is applied by the stand-in).</summary>
		private string DefaultSql(ScalarExpression e, Frame f, out bool constant)
		{
			while (e is ParenthesisExpression p)
				e = p.Expression;
			Translator t = new Translator(f);
			Tx x = t.Expr(e, new Scope(null));
			if (t.Bindings.Count > 0)
				throw new SqlError(128, "Variables are not allowed in a default.", 15);
			constant = e is Literal || (e is UnaryExpression u && u.Expression is Literal);
			return x.Sql;
		}

		private void CreateTable(string name, TableDefinition definition, bool temp, Frame f)
		{
			List<string> parts = new List<string>();
			ColumnDefinition identity = definition.ColumnDefinitions.FirstOrDefault(c => c.IdentityOptions != null);
			Scope scope = new Scope(null);
			scope.Sources.Add(new Source { Table = name, Unqualified = true, Columns = definition.ColumnDefinitions.Select(c => new ResultColumn(c.ColumnIdentifier.Value, Translator.TypeOf(c.DataType))).ToList() });
			Translator t = new Translator(f);
			foreach (ColumnDefinition c in definition.ColumnDefinitions)
			{
				string column = Translator.Quote(c.ColumnIdentifier.Value);
				if (c == identity)
				{
					// The identity column always becomes the SQLite rowid key, so it is a primary
					// key here even where SQL Server would not make it one, and a PRIMARY KEY
					// declared on another column is downgraded to UNIQUE.
					parts.Add(column + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
					continue;
				}
				if (c.ComputedColumnExpression != null)
				{
					Tx computed = t.Expr(c.ComputedColumnExpression, scope);
					parts.Add(column + " " + (computed.Type.Kind == SqlKind.Unknown ? "" : Declared(computed.Type)) + " GENERATED ALWAYS AS (" + computed.Sql + ") VIRTUAL");
					continue;
				}
				string sql = column + " " + Declared(Translator.TypeOf(c.DataType));
				foreach (ConstraintDefinition constraint in c.Constraints)
				{
					switch (constraint)
					{
						case NullableConstraintDefinition n when !n.Nullable:
							sql += " NOT NULL";
							break;
						case UniqueConstraintDefinition u:
							sql += u.IsPrimaryKey && identity == null ? " PRIMARY KEY" : " UNIQUE";
							break;
						case ForeignKeyConstraintDefinition fk:
							// Only the delete action is carried over; an ON UPDATE action is
							// dropped, while SQL Server applies it.
							sql += " REFERENCES " + Translator.Quote(fk.ReferenceTableName.BaseIdentifier.Value) + (fk.ReferencedTableColumns.Count > 0 ? " (" + string.Join(", ", fk.ReferencedTableColumns.Select(x => Translator.Quote(x.Value))) + ")" : "") + Action(fk.DeleteAction);
							break;
						case CheckConstraintDefinition check:
							sql += " CHECK " + t.Bool(check.CheckCondition, scope);
							break;
					}
				}
				if (c.DefaultConstraint != null)
					sql += " DEFAULT (" + DefaultSql(c.DefaultConstraint.Expression, f, out _) + ")";
				parts.Add(sql);
			}
			foreach (ConstraintDefinition constraint in definition.TableConstraints)
			{
				switch (constraint)
				{
					case UniqueConstraintDefinition u:
					{
						List<string> columns = u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
						if (identity != null && columns.Count == 1 && string.Equals(columns[0], identity.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase))
							break;
						parts.Add((u.IsPrimaryKey && identity == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", columns.Select(Translator.Quote)) + ")");
						break;
					}
					case ForeignKeyConstraintDefinition fk:
						parts.Add("FOREIGN KEY (" + string.Join(", ", fk.Columns.Select(x => Translator.Quote(x.Value))) + ") REFERENCES " + Translator.Quote(fk.ReferenceTableName.BaseIdentifier.Value)
							+ (fk.ReferencedTableColumns.Count > 0 ? " (" + string.Join(", ", fk.ReferencedTableColumns.Select(x => Translator.Quote(x.Value))) + ")" : "") + Action(fk.DeleteAction));
						break;
					case CheckConstraintDefinition check:
						parts.Add("CHECK " + t.Bool(check.CheckCondition, scope));
						break;
				}
			}
			Execute("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Translator.Quote(name) + " (" + string.Join(", ", parts) + ")");
			if (identity != null)
			{
				SqlType type = Translator.TypeOf(identity.DataType);
				if (!temp && type.Kind != SqlKind.Int)
					Execute("INSERT OR REPLACE INTO __tsql_identity (tbl, col, type) VALUES (" + Translator.Literal(name) + ", " + Translator.Literal(identity.ColumnIdentifier.Value) + ", " + Translator.Literal(type.ToString()) + ")");
				// Only the seed is read; the identity increment is ignored, so values step by one,
				// unlike SQL Server's IDENTITY(seed, increment).
				long seed = identity.IdentityOptions.IdentitySeed == null ? 1 : Values.ToLong(Eval(identity.IdentityOptions.IdentitySeed, f).Value);
				if (seed != 1)
					Execute("INSERT INTO " + (temp ? "temp." : "") + "sqlite_sequence (name, seq) VALUES (" + Translator.Literal(name) + ", " + (seed - 1) + ")");
			}
			foreach (IndexDefinition index in definition.Indexes)
				Execute("CREATE " + (index.Unique ? "UNIQUE " : "") + "INDEX " + (temp ? "temp." : "") + Translator.Quote(name + "." + index.Name.Value) + " ON " + Translator.Quote(name)
					+ " (" + string.Join(", ", index.Columns.Select(x => Translator.Quote(x.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
			Changed(temp);
		}

		private static string Action(DeleteUpdateAction action)
		{
			switch (action)
			{
				case DeleteUpdateAction.Cascade: return " ON DELETE CASCADE";
				case DeleteUpdateAction.SetNull: return " ON DELETE SET NULL";
				case DeleteUpdateAction.SetDefault: return " ON DELETE SET DEFAULT";
				default: return "";
			}
		}

		/// <summary>ALTER TABLE ADD: columns (defaults that SQLite cannot attach are kept and applied by the stand-in), keys as unique indexes, named defaults.</summary>
		private void AlterTableAdd(TableInfo table, TableDefinition definition, Frame f)
		{
			string quoted = Translator.Quote(table.Name);
			foreach (ColumnDefinition c in definition.ColumnDefinitions)
			{
				if (c.IdentityOptions != null)
					throw new SqlError(40517, "The SQL Server stand-in cannot add an identity column to an existing table.");
				string column = c.ColumnIdentifier.Value;
				string sql = "ALTER TABLE " + quoted + " ADD COLUMN " + Translator.Quote(column) + " " + Declared(Translator.TypeOf(c.DataType));
				string expression = null;
				bool constant = false;
				if (c.DefaultConstraint != null)
					expression = DefaultSql(c.DefaultConstraint.Expression, f, out constant);
				bool notNull = c.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
				// Existing rows always get the default here, even for a nullable column: SQLite
				// fills them on ADD COLUMN, and the UPDATE below fills them for a non-constant
				// default. SQL Server leaves them NULL unless WITH VALUES is given.
				if (expression != null && constant)
					sql += (notNull && expression != "NULL" ? " NOT NULL" : "") + " DEFAULT " + expression;
				Execute(sql);
				if (expression != null && !constant)
				{
					Execute("UPDATE " + quoted + " SET " + Translator.Quote(column) + " = " + expression);
					SaveDefault(table.Name, column, expression, c.DefaultConstraint.ConstraintIdentifier?.Value);
				}
				if (c.Constraints.OfType<UniqueConstraintDefinition>().Any())
					Execute("CREATE UNIQUE INDEX " + Translator.Quote(table.Name + "." + column) + " ON " + quoted + " (" + Translator.Quote(column) + ")");
				Changed(table.IsTemp);
			}
			foreach (ConstraintDefinition constraint in definition.TableConstraints)
			{
				switch (constraint)
				{
					case UniqueConstraintDefinition u:
						Execute("CREATE UNIQUE INDEX " + Translator.Quote(table.Name + "." + (u.ConstraintIdentifier?.Value ?? "UQ" + (++session.Counter))) + " ON " + quoted
							+ " (" + string.Join(", ", u.Columns.Select(x => Translator.Quote(x.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
						break;
					case DefaultConstraintDefinition d:
						SaveDefault(table.Name, d.Column.Value, DefaultSql(d.Expression, f, out _), d.ConstraintIdentifier?.Value);
						break;
				}
			}
			foreach (IndexDefinition index in definition.Indexes)
				Execute("CREATE " + (index.Unique ? "UNIQUE " : "") + "INDEX " + Translator.Quote(table.Name + "." + index.Name.Value) + " ON " + quoted
					+ " (" + string.Join(", ", index.Columns.Select(x => Translator.Quote(x.Column.MultiPartIdentifier.Identifiers.Last().Value))) + ")");
			Changed(table.IsTemp);
		}

		private void SaveDefault(string table, string column, string expression, string constraint)
		{
			using (SqliteCommand cmd = session.Connection.CreateCommand())
			{
				cmd.CommandText = "INSERT OR REPLACE INTO __tsql_defaults (tbl, col, expr, cname) VALUES (@t, @c, @e, @n)";
				cmd.Parameters.AddWithValue("@t", table);
				cmd.Parameters.AddWithValue("@c", column);
				cmd.Parameters.AddWithValue("@e", expression);
				cmd.Parameters.AddWithValue("@n", (object)constraint ?? DBNull.Value);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>ALTER TABLE DROP COLUMN (its indexes first) / DROP CONSTRAINT (a unique index or a kept default).</summary>
		private void AlterTableDrop(TableInfo table, IList<AlterTableDropTableElement> elements)
		{
			foreach (AlterTableDropTableElement e in elements)
			{
				string name = e.Name.Value;
				if (e.TableElementType == TableElementType.Column)
				{
					// SQL Server refuses to drop a column that an index depends on; here its
					// indexes are dropped first without an error.
					foreach (string index in IndexesOn(table.Name, name))
						Execute("DROP INDEX " + Translator.Quote(index));
					Execute("ALTER TABLE " + Translator.Quote(table.Name) + " DROP COLUMN " + Translator.Quote(name));
					Execute("DELETE FROM __tsql_defaults WHERE tbl = " + Translator.Literal(table.Name) + " AND col = " + Translator.Literal(name));
				}
				else
				{
					// Dropping a constraint that does not exist does nothing here, where SQL
					// Server raises an error.
					Execute("DROP INDEX IF EXISTS " + Translator.Quote(table.Name + "." + name));
					Execute("DELETE FROM __tsql_defaults WHERE tbl = " + Translator.Literal(table.Name) + " AND cname = " + Translator.Literal(name));
				}
			}
			Changed(table.IsTemp);
		}

		private List<string> IndexesOn(string table, string column)
		{
			List<string> result = new List<string>();
			using (SqliteCommand cmd = session.Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT DISTINCT m.name FROM sqlite_master m JOIN pragma_index_info(m.name) i WHERE m.type = 'index' AND m.sql IS NOT NULL AND m.tbl_name = @t COLLATE NOCASE AND i.name = @c COLLATE NOCASE";
				cmd.Parameters.AddWithValue("@t", table);
				cmd.Parameters.AddWithValue("@c", column);
				using (SqliteDataReader r = cmd.ExecuteReader())
					while (r.Read())
						result.Add(r.GetString(0));
			}
			return result;
		}
	}
}
