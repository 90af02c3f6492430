using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Nordenex.Stubs.SqlServer.Tds;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>
	/// The server side of one client connection (all its MARS sessions share it, as in SQL Server): the current
	/// database and its SQLite connection, the transaction, @@IDENTITY, SET NOCOUNT, IDENTITY_INSERT and LOCK_TIMEOUT
	/// and the catalog cache.
	/// </summary>
	public sealed class Session : IDisposable
	{
		private static long lastTransaction;
		/// <summary>How long a statement waits for a lock with LOCK_TIMEOUT -1 (SQL Server waits without end).</summary>
		private const int DefaultLockTimeout = 10000;

		public readonly Server Server;
		public readonly Catalog Catalog;
		public readonly Interpreter Interpreter;
		public SqliteConnection Connection;
		public string Database;
		private string loginDatabase;
		public int TranCount;
		private long transaction;
		public object Identity;
		public bool NoCount;
		public int FetchStatus = -1;
		public int Counter;
		/// <summary>The table of SET IDENTITY_INSERT ... ON, or null.</summary>
		public string IdentityInsert;
		private int lockTimeout = DefaultLockTimeout;
		/// <summary>Set by ALTER DATABASE ... SET SINGLE_USER WITH ROLLBACK IMMEDIATE of another session.</summary>
		public volatile bool Killed;
		/// <summary>Whether the open transaction has written (see Interpreter.FreshSnapshot).</summary>
		public bool Wrote;
		public byte[] CollationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public Session(Server server)
		{
			Server = server;
			Catalog = new Catalog(this);
			Interpreter = new Interpreter(this);
		}

		public void Login(string database)
		{
			if (!Server.Exists(database))
				throw new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
			loginDatabase = database;
			Use(database);
			Server.Register(this, true);
		}

		/// <summary>USE: switches the SQLite connection to another database file.</summary>
		public void Use(string database)
		{
			if (!Server.Exists(database))
				throw new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
			SqliteConnection opened = Server.Open(database);
			if (Meta(opened, "user_access") == "SINGLE_USER" && Server.InUseByOthers(this, database))
			{
				opened.Dispose();
				throw new SqlError(924, "Database '" + database + "' is already open and can only have one user at a time.");
			}
			if (TranCount > 0)
				Rollback(null);
			Connection?.Dispose();
			Connection = opened;
			Database = database;
			Catalog.Invalidate();
			CollationBytes = CollationOf(Meta(Connection, "collation"));
			SetLockTimeout(lockTimeout);
		}

		/// <summary>SET LOCK_TIMEOUT: milliseconds to wait for a lock before 1222; -1 waits as long as the stand-in waits.</summary>
		public void SetLockTimeout(int milliseconds)
		{
			lockTimeout = milliseconds < 0 ? DefaultLockTimeout : milliseconds;
			Run("PRAGMA busy_timeout = " + lockTimeout);
		}

		/// <summary>A pooled connection taken again: undo what the last user left (transaction, database, SET NOCOUNT).</summary>
		public void Reset()
		{
			if (TranCount > 0)
				Rollback(null);
			if (!string.Equals(Database, loginDatabase, StringComparison.OrdinalIgnoreCase))
				Use(loginDatabase);
			NoCount = false;
			Identity = null;
			IdentityInsert = null;
			SetLockTimeout(DefaultLockTimeout);
		}

		private static string Meta(SqliteConnection connection, string key)
		{
			using (SqliteCommand cmd = connection.CreateCommand())
			{
				cmd.CommandText = "SELECT value FROM __tsql_meta WHERE key = @k";
				cmd.Parameters.AddWithValue("@k", key);
				return cmd.ExecuteScalar() as string;
			}
		}

		/// <summary>The 5 collation bytes for a collation name: Cyrillic (code page 1251) or Latin1 (1252), case-insensitive.</summary>
		public static byte[] CollationOf(string name)
		{
			if (name != null && (name.Contains("1251") || name.StartsWith("Cyrillic", StringComparison.OrdinalIgnoreCase)))
				return new byte[] { 0x19, 0x04, 0xD0, 0x00, 0x00 };
			return new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		}

		public void ExecuteBatch(string text, TokenWriter w)
		{
			Frame frame = new Frame(this, w, false, null);
			try
			{
				Interpreter.RunBatch(text, frame);
			}
			finally
			{
				Interpreter.EndFrame(frame);
			}
		}

		/// <summary>RPC: sp_executesql (id 10) with its typed parameters, or a stored procedure by name.</summary>
		public void ExecuteRpc(List<RpcCall> calls, TokenWriter w)
		{
			foreach (RpcCall call in calls)
			{
				string name = call.ProcedureName ?? WellKnownProcedure(call.ProcedureId);
				List<Argument> args = call.Parameters.Select(p => new Argument { Name = p.Name, Type = p.Type, Value = p.Value, IsOutput = p.IsOutput }).ToList();
				Frame caller = new Frame(this, w, true, null);
				int status = 0;
				try
				{
					status = Interpreter.Call(name, args, caller);
				}
				catch (SqlError e)
				{
					Interpreter.Report(e, caller);
					status = 0;
				}
				finally
				{
					Interpreter.EndFrame(caller);
				}
				w.WriteReturnStatus(status);
				for (int i = 0; i < call.Parameters.Count; i++)
					if (call.Parameters[i].IsOutput)
						w.WriteReturnValue(i, call.Parameters[i].Name, args[i].Type.Kind == SqlKind.Unknown ? Values.TypeOf(args[i].Value) : args[i].Type, args[i].Value);
				w.WriteDone(TokenWriter.DoneProc, 0, TokenWriter.CmdExecute, 0, false);
			}
		}

		/// <summary>The system procedures SqlClient calls by number.</summary>
		private static string WellKnownProcedure(int id)
		{
			switch (id)
			{
				case 10: return "sp_executesql";
				default: throw new SqlError(2812, "Could not find stored procedure number " + id + ".");
			}
		}

		/// <summary>Transaction-manager requests: 5 begin, 7 commit, 8 rollback.</summary>
		public void TransactionRequest(int type, TokenWriter w)
		{
			switch (type)
			{
				case 5: Begin(w); break;
				case 7: Commit(w); break;
				case 8: Rollback(w); break;
				default: throw new SqlError(3971, "The server failed to resume the transaction.");
			}
			w.WriteDone(TokenWriter.Done, 0, 0, 0, false);
		}

		private void Run(string sql)
		{
			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		public void Begin(TokenWriter w)
		{
			if (TranCount == 0)
			{
				Run("BEGIN");
				Wrote = false;
				transaction = System.Threading.Interlocked.Increment(ref lastTransaction);
				w?.WriteEnvChange(8, BitConverter.GetBytes(transaction), new byte[0]);
			}
			TranCount++;
		}

		public void Commit(TokenWriter w)
		{
			if (TranCount == 0)
				throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			if (--TranCount == 0)
			{
				Run("COMMIT");
				w?.WriteEnvChange(9, new byte[0], BitConverter.GetBytes(transaction));
			}
		}

		public void Rollback(TokenWriter w)
		{
			if (TranCount == 0)
				throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			TranCount = 0;
			try
			{
				Run("ROLLBACK");
			}
			catch (SqliteException)
			{
			}
			Catalog.Invalidate();
			w?.WriteEnvChange(10, new byte[0], BitConverter.GetBytes(transaction));
		}

		public void Dispose()
		{
			Server.Register(this, false);
			try
			{
				if (TranCount > 0)
					Rollback(null);
			}
			catch (SqlError)
			{
			}
			Connection?.Dispose();
			Connection = null;
		}
	}
}
