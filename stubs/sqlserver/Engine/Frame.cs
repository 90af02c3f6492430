using System;
using System.Collections.Generic;
using Nordenex.Stubs.SqlServer.Tds;

namespace Nordenex.Stubs.SqlServer.Engine
{
	/// <summary>A declared variable: its type and current value (a CLR value of that type, or null).</summary>
	public sealed class Variable
	{
		public SqlType Type;
		public object Value;
	}

	/// <summary>An argument of a procedure call (RPC or EXEC); after the call, output arguments hold the new value.</summary>
	public sealed class Argument
	{
		public string Name;
		public SqlType Type;
		public object Value;
		public bool IsOutput;
		/// <summary>For EXEC ... @x OUTPUT: the caller's variable that gets the value back.</summary>
		public string TargetVariable;
	}

	/// <summary>An open cursor: the rows its query gave when opened, and the position.</summary>
	public sealed class Cursor
	{
		public Microsoft.SqlServer.TransactSql.ScriptDom.SelectStatement Select;
		public ResultSet Rows;
		public int Position;
	}

	/// <summary>
	/// The scope of one batch or procedure call: variables, table variables, cursors, @@ROWCOUNT, the
	/// return value, and where its results go (the response, or a capture for INSERT ... EXEC).
	/// </summary>
	public sealed class Frame
	{
		public readonly Session Session;
		public readonly TokenWriter Out;
		public readonly bool InProc;
		public readonly string ProcName;
		public readonly Dictionary<string, Variable> Variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, Cursor> Cursors = new Dictionary<string, Cursor>(StringComparer.OrdinalIgnoreCase);
		public List<ResultSet> Capture;
		public int RowCount;
		public int ReturnValue;

		public Frame(Session session, TokenWriter output, bool inProc, string procName)
		{
			Session = session;
			Out = output;
			InProc = inProc;
			ProcName = procName;
		}

		public void Declare(string name, SqlType type, object value)
		{
			Variables[name] = new Variable { Type = type, Value = Values.Coerce(value, type) };
		}

		public Variable Find(string name)
		{
			Variable v;
			if (!Variables.TryGetValue(name, out v))
				throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
			return v;
		}

		public SqlType TypeOfVariable(string name)
		{
			return Find(name).Type;
		}

		public void Assign(string name, object value)
		{
			Variable v = Find(name);
			v.Value = Values.Coerce(value, v.Type);
		}

		public string TableVariable(string name)
		{
			string table;
			if (!Tables.TryGetValue(name, out table))
				throw new SqlError(1087, "Must declare the table variable \"" + name + "\".", 15);
			return table;
		}

		/// <summary>The value of a variable or of a @@global, as bound into SQLite statements.</summary>
		public object Value(string name)
		{
			if (!name.StartsWith("@@"))
				return Find(name).Value;
			switch (name.ToLowerInvariant())
			{
				case "@@identity": return Session.Identity;
				case "@@rowcount": return RowCount;
				case "@@fetch_status": return Session.FetchStatus;
				default: return null;
			}
		}
	}
}
