using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// What all connections share: the data folder (one SQLite file per database, "name.db"; logins in master's),
	/// a schema version per database so cached catalogs notice DDL from other connections, the open sessions and
	/// the parsed-script cache.
	/// </summary>
	public sealed class Server
	{
		private readonly string folder;
		private readonly ConcurrentDictionary<string, int> versions = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, TSqlScript> scripts = new ConcurrentDictionary<string, TSqlScript>();
		private readonly object createLock = new object();
		private readonly ConcurrentDictionary<Session, bool> sessions = new ConcurrentDictionary<Session, bool>();

		public Server(string folder)
		{
			this.folder = Path.GetFullPath(folder);
			Directory.CreateDirectory(this.folder);
			if (!Exists("master"))
				CreateDatabase("master");
		}

		public string PathOf(string database)
		{
			if (!Regex.IsMatch(database, @"^[\w\-. ]{1,128}$") || database.Contains(".."))
				throw new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
			return Path.Combine(folder, database.ToLowerInvariant() + ".db");
		}

		public bool Exists(string database)
		{
			return File.Exists(PathOf(database));
		}

		/// <summary>Creates the database file (WAL mode, with the stand-in's own tables); 1801 when it exists.</summary>
		public void CreateDatabase(string database)
		{
			lock (createLock)
			{
				if (Exists(database))
					throw new SqlError(1801, "Database '" + database + "' already exists. Choose a different database name.");
				using (SqliteConnection c = Open(database, true))
				using (SqliteCommand cmd = c.CreateCommand())
				{
					cmd.CommandText = "PRAGMA journal_mode = WAL;" + Catalog.MetaSchema;
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>CREATE LOGIN: a login of the server, kept in master; 15025 when it exists.</summary>
		public void CreateLogin(string name)
		{
			if (LoginExists(name))
				throw new SqlError(15025, "The server principal '" + name + "' already exists.");
			using (SqliteConnection c = Open("master"))
			using (SqliteCommand cmd = c.CreateCommand())
			{
				cmd.CommandText = "INSERT INTO __tsql_logins (name) VALUES (@n)";
				cmd.Parameters.AddWithValue("@n", name);
				cmd.ExecuteNonQuery();
			}
		}

		public bool LoginExists(string name)
		{
			using (SqliteConnection c = Open("master"))
			using (SqliteCommand cmd = c.CreateCommand())
			{
				cmd.CommandText = "SELECT count(*) FROM __tsql_logins WHERE name = @n";
				cmd.Parameters.AddWithValue("@n", name);
				return (long)cmd.ExecuteScalar() > 0;
			}
		}

		public void Register(Session session, bool open)
		{
			if (open)
				sessions[session] = true;
			else
				sessions.TryRemove(session, out _);
		}

		/// <summary>Whether a session other than this one, and not killed, uses the database.</summary>
		public bool InUseByOthers(Session session, string database)
		{
			return OthersIn(session, database).Length > 0;
		}

		private Session[] OthersIn(Session session, string database)
		{
			return sessions.Keys.Where(s => s != session && !s.Killed && string.Equals(s.Database, database, StringComparison.OrdinalIgnoreCase)).ToArray();
		}

		/// <summary>
		/// ALTER DATABASE SET SINGLE_USER [WITH ROLLBACK IMMEDIATE] / MULTI_USER: kept in the database's meta and
		/// checked when a session enters it. Other sessions in it are killed with ROLLBACK IMMEDIATE, else 5061.
		/// </summary>
		public void SetUserAccess(Session session, string database, bool single, bool rollbackImmediate)
		{
			if (!Exists(database))
				throw new SqlError(5011, "User does not have permission to alter database '" + database + "', the database does not exist, or the database is not in a state that allows access checks.");
			if (single)
			{
				Session[] others = OthersIn(session, database);
				if (others.Length > 0 && !rollbackImmediate)
					throw new SqlError(5061, "ALTER DATABASE failed because a lock could not be placed on database '" + database + "'. Try again later.");
				foreach (Session other in others)
					other.Killed = true;
			}
			using (SqliteConnection c = Open(database))
			using (SqliteCommand cmd = c.CreateCommand())
			{
				cmd.CommandText = "INSERT OR REPLACE INTO __tsql_meta (key, value) VALUES ('user_access', @v)";
				cmd.Parameters.AddWithValue("@v", single ? "SINGLE_USER" : "MULTI_USER");
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>Opens a SQLite connection to a database with the T-SQL functions and collation registered.</summary>
		public SqliteConnection Open(string database, bool create = false)
		{
			SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
			{
				DataSource = PathOf(database),
				Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
				Pooling = false,
				DefaultTimeout = 10
			};
			SqliteConnection c = new SqliteConnection(builder.ToString());
			c.Open();
			// Double-quoted names that match no column must be errors, not string literals (SQLITE_DBCONFIG_DQS_DML/DDL).
			SQLitePCL.raw.sqlite3_db_config(c.Handle, 1013, 0, out _);
			SQLitePCL.raw.sqlite3_db_config(c.Handle, 1014, 0, out _);
			Functions.Register(c);
			using (SqliteCommand cmd = c.CreateCommand())
			{
				cmd.CommandText = "PRAGMA busy_timeout = 10000; PRAGMA foreign_keys = ON; PRAGMA synchronous = NORMAL; PRAGMA recursive_triggers = ON;" + Catalog.MetaSchema;
				cmd.ExecuteNonQuery();
			}
			return c;
		}

		public int SchemaVersion(string database)
		{
			return versions.GetOrAdd(database, 0);
		}

		/// <summary>Marks a schema change so every connection reloads its catalog.</summary>
		public void Changed(string database)
		{
			versions.AddOrUpdate(database, 1, (_, v) => v + 1);
		}

		/// <summary>Parses T-SQL (SQL Server 2022 grammar), caching by text; 102 with the first error's text when it fails.</summary>
		public TSqlScript Parse(string text)
		{
			TSqlScript script;
			if (scripts.TryGetValue(text, out script))
				return script;
			TSql160Parser parser = new TSql160Parser(true);
			IList<ParseError> errors;
			TSqlFragment fragment;
			using (StringReader reader = new StringReader(text))
				fragment = parser.Parse(reader, out errors);
			if (errors.Count > 0)
			{
				ParseError e = errors[0];
				throw new SqlError(102, e.Message + " (line " + e.Line + ", column " + e.Column + ")", 15) { Line = e.Line };
			}
			script = (TSqlScript)fragment;
			if (scripts.Count > 2000)
				scripts.Clear();
			scripts[text] = script;
			return script;
		}
	}
}
