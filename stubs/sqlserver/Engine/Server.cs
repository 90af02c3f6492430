using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// What all connections share: the data folder (one SQLite file per database, "name.db"), a schema version per
	/// database so cached catalogs notice DDL from other connections, and the parsed-script cache.
	/// </summary>
	public sealed class Server
	{
		private readonly string folder;
		private readonly ConcurrentDictionary<string, int> versions = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, TSqlScript> scripts = new ConcurrentDictionary<string, TSqlScript>();
		private readonly object createLock = new object();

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

		public void DropDatabase(string database)
		{
			if (!Exists(database))
				throw new SqlError(3701, "Cannot drop the database '" + database + "', because it does not exist or you do not have permission.");
			SqliteConnection.ClearAllPools();
			string path = PathOf(database);
			foreach (string file in new[] { path, path + "-wal", path + "-shm" })
				if (File.Exists(file))
					File.Delete(file);
			Changed(database);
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
