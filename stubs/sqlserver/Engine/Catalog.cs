/*
 * Builds TableInfo descriptions of SQLite tables. Load looks a name up case-insensitively in temp
 * and main sqlite_master and reads its columns with table_xinfo: hidden columns are dropped,
 * generated ones are flagged computed, and a declared INTEGER primary key is taken as identity.
 * For non-temp tables it then takes the identity's T-SQL type from __tsql_identity and extra
 * defaults from __tsql_defaults. Find caches results per name and clears the cache when the
 * server's schema version for the session's database changes or on Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>A column as the schema declared it.</summary>
	public sealed class ColumnInfo
	{
		public string Name;
		public SqlType Type;
		public bool Identity;
		/// <summary>A computed column: never written.</summary>
		public bool Computed;
	}

	/// <summary>A table with its declared columns, identity and the defaults added by ALTER TABLE.</summary>
	public sealed class TableInfo
	{
		public string Name;
		public bool IsTemp;
		public List<ColumnInfo> Columns = new List<ColumnInfo>();
		public ColumnInfo Identity;
		/// <summary>Column name to SQLite default expression, for defaults SQLite could not attach to the column.</summary>
		public Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public List<ResultColumn> ResultColumns
		{
			get { return Columns.Select(c => new ResultColumn(c.Name, c.Type)).ToList(); }
		}

		public ColumnInfo Column(string name)
		{
			return Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	/// <summary>
	/// The declared SQL Server types of tables, read from SQLite (each column keeps its T-SQL type as its declared
	/// type; an identity column is the rowid alias "INTEGER", its real type kept in __tsql_identity).
	/// </summary>
	public sealed class Catalog
	{
		/// <summary>The stand-in's own tables in every database file.</summary>
		public const string MetaSchema =
			"CREATE TABLE IF NOT EXISTS __tsql_meta (key TEXT PRIMARY KEY, value TEXT);" +
			"CREATE TABLE IF NOT EXISTS __tsql_identity (tbl TEXT COLLATE NOCASE PRIMARY KEY, col TEXT, type TEXT);" +
			"CREATE TABLE IF NOT EXISTS __tsql_defaults (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, expr TEXT, cname TEXT COLLATE NOCASE, PRIMARY KEY (tbl, col));" +
			"CREATE TABLE IF NOT EXISTS __tsql_procs (name TEXT COLLATE NOCASE PRIMARY KEY, body TEXT);" +
			"CREATE TABLE IF NOT EXISTS __tsql_logins (name TEXT COLLATE NOCASE PRIMARY KEY);" +
			"CREATE TABLE IF NOT EXISTS __tsql_users (name TEXT COLLATE NOCASE PRIMARY KEY, login TEXT);" +
			"CREATE TABLE IF NOT EXISTS __tsql_grants (principal TEXT COLLATE NOCASE, permission TEXT, target TEXT COLLATE NOCASE, PRIMARY KEY (principal, permission, target));";

		private readonly Session session;
		private readonly Dictionary<string, TableInfo> cache = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
		private int version = -1;

		public Catalog(Session session)
		{
			this.session = session;
		}

		public void Invalidate()
		{
			cache.Clear();
		}

		/// <summary>The table, or error 208 as SQL Server gives for a missing object.</summary>
		public TableInfo Require(string name)
		{
			TableInfo table = Find(name);
			if (table == null)
				throw new SqlError(208, "Invalid object name '" + name + "'.");
			return table;
		}

		public TableInfo Find(string name)
		{
			int current = session.Server.SchemaVersion(session.Database);
			if (current != version)
			{
				cache.Clear();
				version = current;
			}
			TableInfo table;
			if (cache.TryGetValue(name, out table))
				return table;
			table = Load(name);
			if (table != null)
				cache[name] = table;
			return table;
		}

		private TableInfo Load(string name)
		{
			SqliteConnection c = session.Connection;
			string schema = null;
			TableInfo table = new TableInfo();
			using (SqliteCommand cmd = c.CreateCommand())
			{
				cmd.CommandText = "SELECT name, type, 'temp' FROM temp.sqlite_master WHERE type = 'table' AND name = @n COLLATE NOCASE "
					+ "UNION ALL SELECT name, type, 'main' FROM main.sqlite_master WHERE type = 'table' AND name = @n COLLATE NOCASE";
				cmd.Parameters.AddWithValue("@n", name);
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					if (!r.Read())
						return null;
					table.Name = r.GetString(0);
					schema = r.GetString(2);
					table.IsTemp = schema == "temp";
				}
			}
			string identityType = null;
			using (SqliteCommand cmd = c.CreateCommand())
			{
				cmd.CommandText = "PRAGMA " + schema + ".table_xinfo(" + Translator.Quote(table.Name) + ")";
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						string declared = r.IsDBNull(2) ? "" : r.GetString(2);
						ColumnInfo column = new ColumnInfo { Name = r.GetString(1), Type = SqlType.Parse(declared), Computed = r.GetInt32(6) >= 2 };
						if (r.GetInt32(6) == 1)
							continue;
						if (declared == "INTEGER" && r.GetInt32(5) > 0)
						{
							column.Identity = true;
							table.Identity = column;
						}
						table.Columns.Add(column);
					}
				}
			}
			if (!table.IsTemp)
			{
				using (SqliteCommand cmd = c.CreateCommand())
				{
					cmd.CommandText = "SELECT type FROM __tsql_identity WHERE tbl = @n";
					cmd.Parameters.AddWithValue("@n", table.Name);
					identityType = cmd.ExecuteScalar() as string;
				}
				using (SqliteCommand cmd = c.CreateCommand())
				{
					cmd.CommandText = "SELECT col, expr FROM __tsql_defaults WHERE tbl = @n";
					cmd.Parameters.AddWithValue("@n", table.Name);
					using (SqliteDataReader r = cmd.ExecuteReader())
						while (r.Read())
							table.Defaults[r.GetString(0)] = r.GetString(1);
				}
			}
			if (table.Identity != null && identityType != null)
				table.Identity.Type = SqlType.Parse(identityType);
			return table;
		}
	}
}
