/*
 * Runs EXEC of stored procedures, dynamic strings and the two built-ins it knows. Arguments are
 * bound to parameters in a fresh frame and the body is run. OUTPUT values are then copied back,
 * and @@ROWCOUNT and the return status are passed on. Procedures are kept as their CREATE text and
 * parsed again on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Nordenex.Stubs.SqlServer.Tds;

namespace Nordenex.Stubs.SqlServer.Engine
{
	public sealed partial class Interpreter
	{
		/// <summary>Marks an EXEC argument given as DEFAULT.</summary>
		private static readonly object DefaultArgument = new object();

		/// <summary>EXEC proc @a = 1, @b = @x OUTPUT / EXEC @rc = proc / EXEC ('dynamic sql').</summary>
		private void Execute(ExecuteStatement statement, Frame f)
		{
			ExecuteSpecification spec = statement.ExecuteSpecification;
			switch (spec.ExecutableEntity)
			{
				case ExecutableProcedureReference reference:
				{
					ProcedureReferenceName name = reference.ProcedureReference;
					string procedure = name.ProcedureReference != null
						? name.ProcedureReference.Name.BaseIdentifier.Value
						: Values.ToText(f.Find(name.ProcedureVariable.Name).Value);
					List<Argument> args = new List<Argument>();
					foreach (ExecuteParameter p in reference.Parameters)
					{
						Variable value = p.ParameterValue is DefaultLiteral ? new Variable { Type = SqlType.Unknown, Value = DefaultArgument } : Eval(p.ParameterValue, f);
						args.Add(new Argument
						{
							Name = p.Variable?.Name,
							Type = value.Type,
							Value = value.Value,
							IsOutput = p.IsOutput,
							TargetVariable = p.IsOutput && p.ParameterValue is VariableReference v ? v.Name : null
						});
					}
					int status = Call(procedure, args, f);
					foreach (Argument a in args)
						if (a.TargetVariable != null)
							f.Assign(a.TargetVariable, a.Value);
					if (spec.Variable != null)
						f.Assign(spec.Variable.Name, status);
					if (!f.InProc && f.Capture == null)
					{
						f.Out.WriteReturnStatus(status);
						f.Out.WriteDone(TokenWriter.DoneProc, 0, TokenWriter.CmdExecute, 0, false);
					}
					return;
				}
				case ExecutableStringList list:
				{
					StringBuilder text = new StringBuilder();
					foreach (ValueExpression part in list.Strings)
						text.Append(Values.ToText(Eval(part, f).Value));
					Frame dynamic = new Frame(session, f.Out, f.InProc, f.ProcName) { Capture = f.Capture };
					bool noCount = session.NoCount;
					try
					{
						foreach (TSqlBatch batch in Server.Parse(text.ToString()).Batches)
							RunList(batch.Statements, dynamic);
					}
					finally
					{
						session.NoCount = noCount;
						EndFrame(dynamic);
					}
					f.RowCount = dynamic.RowCount;
					return;
				}
				default:
					throw Translator.Unsupported(spec.ExecutableEntity);
			}
		}

		/// <summary>Calls a procedure: a built-in (sp_executesql, the installer's sp_addrolemember) or a stored one. Returns its status.</summary>
		public int Call(string name, List<Argument> args, Frame caller)
		{
			string bare = name.Split('.').Last().Trim('[', ']');
			switch (bare.ToLowerInvariant())
			{
				case "sp_executesql":
					return ExecuteSql(args, caller);
				case "sp_addrolemember":
					AddRoleMember(Values.ToText(args[0].Value), Values.ToText(args[1].Value));
					return 0;
			}
			ProcedureStatementBody body = LoadProcedure(bare);
			Frame frame = new Frame(session, caller.Out, true, bare) { Capture = caller.Capture };
			List<Argument> positional = args.Where(a => a.Name == null).ToList();
			HashSet<Argument> used = new HashSet<Argument>();
			for (int i = 0; i < body.Parameters.Count; i++)
			{
				ProcedureParameter p = body.Parameters[i];
				string pname = p.VariableName.Value;
				Argument a = args.FirstOrDefault(x => x.Name != null && string.Equals(x.Name, pname, StringComparison.OrdinalIgnoreCase))
					?? (i < positional.Count ? positional[i] : null);
				SqlType type = Translator.TypeOf(p.DataType);
				object value;
				if (a != null && a.Value != DefaultArgument)
					value = a.Value;
				else if (p.Value != null)
					value = Eval(p.Value, frame).Value;
				else
					throw new SqlError(201, "Procedure or function '" + bare + "' expects parameter '" + pname + "', which was not supplied.", 16, 4);
				frame.Declare(pname, type, value);
				if (a != null)
				{
					used.Add(a);
					a.Type = type;
				}
			}
			Argument unknown = args.FirstOrDefault(a => !used.Contains(a));
			if (unknown != null)
				throw new SqlError(8145, (unknown.Name ?? "An argument") + " is not a parameter for procedure " + bare + ".");
			bool noCount = session.NoCount;
			try
			{
				RunList(body.StatementList?.Statements, frame);
			}
			finally
			{
				session.NoCount = noCount;
				EndFrame(frame);
			}
			foreach (ProcedureParameter p in body.Parameters)
			{
				Argument a = args.FirstOrDefault(x => x.IsOutput && used.Contains(x) && (x.Name == null ? positional.IndexOf(x) == body.Parameters.IndexOf(p) : string.Equals(x.Name, p.VariableName.Value, StringComparison.OrdinalIgnoreCase)));
				// An OUTPUT argument for a parameter not declared OUTPUT is left unchanged here,
				// instead of failing with 8162 as in SQL Server.
				if (a != null && p.Modifier == ParameterModifier.Output)
					a.Value = frame.Find(p.VariableName.Value).Value;
			}
			caller.RowCount = frame.RowCount;
			return frame.ReturnValue;
		}

		/// <summary>sp_executesql @stmt, @params, @p1 = ...: the statement runs in its own scope with the declared parameters.</summary>
		private int ExecuteSql(List<Argument> args, Frame caller)
		{
			if (args.Count == 0 || args[0].Value == null)
				throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
			string text = Values.ToText(args[0].Value);
			Dictionary<string, SqlType> declared = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
			string declaration = args.Count > 1 ? Values.ToText(args[1].Value) : null;
			if (!string.IsNullOrWhiteSpace(declaration))
			{
				string plain = System.Text.RegularExpressions.Regex.Replace(declaration, @"\s+(OUTPUT|OUT|READONLY)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				foreach (TSqlStatement st in Server.Parse("DECLARE " + plain).Batches.SelectMany(b => b.Statements))
					if (st is DeclareVariableStatement d)
						foreach (DeclareVariableElement v in d.Declarations)
							declared[v.VariableName.Value] = Translator.TypeOf(v.DataType);
			}
			Frame frame = new Frame(session, caller.Out, true, null) { Capture = caller.Capture };
			for (int i = 2; i < args.Count; i++)
			{
				Argument a = args[i];
				string name = a.Name ?? declared.Keys.ElementAtOrDefault(i - 2) ?? "@p" + i;
				SqlType type;
				if (!declared.TryGetValue(name, out type) || type.Kind == SqlKind.Unknown)
					type = a.Type ?? SqlType.Unknown;
				a.Type = type;
				frame.Declare(name, type, a.Value == DefaultArgument ? null : a.Value);
			}
			foreach (KeyValuePair<string, SqlType> d in declared)
				if (!frame.Variables.ContainsKey(d.Key))
					frame.Declare(d.Key, d.Value, null);
			bool noCount = session.NoCount;
			try
			{
				foreach (TSqlBatch batch in Server.Parse(text).Batches)
					if (RunList(batch.Statements, frame) == Flow.Return)
						break;
			}
			finally
			{
				session.NoCount = noCount;
				EndFrame(frame);
			}
			for (int i = 2; i < args.Count; i++)
				if (args[i].IsOutput)
					args[i].Value = frame.Find(args[i].Name ?? declared.Keys.ElementAtOrDefault(i - 2)).Value;
			caller.RowCount = frame.RowCount;
			return frame.ReturnValue;
		}

		/// <summary>The stored text of a procedure, parsed; 2812 when there is none.</summary>
		private ProcedureStatementBody LoadProcedure(string name)
		{
			string text;
			using (SqliteCommand cmd = session.Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT body FROM __tsql_procs WHERE name = @n";
				cmd.Parameters.AddWithValue("@n", name);
				text = cmd.ExecuteScalar() as string;
			}
			if (text == null)
				throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
			return Server.Parse(text).Batches[0].Statements.OfType<ProcedureStatementBody>().First();
		}

		/// <summary>CREATE PROCEDURE: keeps the statement's own text under the procedure's name.</summary>
		private void StoreProcedure(ProcedureStatementBody body)
		{
			// Only the base name is kept and only stored procedures are checked, so unlike SQL
			// Server a table of the same name does not give 2714.
			string name = body.ProcedureReference.Name.BaseIdentifier.Value;
			string text = OriginalText(body);
			bool exists;
			using (SqliteCommand cmd = session.Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT count(*) FROM __tsql_procs WHERE name = @n";
				cmd.Parameters.AddWithValue("@n", name);
				exists = (long)cmd.ExecuteScalar() > 0;
			}
			if (exists)
				throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
			using (SqliteCommand cmd = session.Connection.CreateCommand())
			{
				cmd.CommandText = "INSERT INTO __tsql_procs (name, body) VALUES (@n, @b)";
				cmd.Parameters.AddWithValue("@n", name);
				cmd.Parameters.AddWithValue("@b", text);
				cmd.ExecuteNonQuery();
			}
			Changed(false);
		}

		/// <summary>The text of a statement as the client sent it.</summary>
		private static string OriginalText(TSqlFragment fragment)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
				sb.Append(fragment.ScriptTokenStream[i].Text);
			return sb.ToString();
		}
	}
}
