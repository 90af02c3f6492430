/*
 * Holds a snapshot of one executed command: its text, type, named parameter values, completion
 * order and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace Nordenex.DataLayer
{
	internal sealed class BXSqlStatisticsQuery
	{
		public int Order;
		public string Text;
		public Dictionary<string, BXSqlStatisticsQueryParameter> Parameters = new Dictionary<string, BXSqlStatisticsQueryParameter>();
		public CommandType CommandType;
		public TimeSpan ExecutionTime;

		/// <summary>
		/// Renders the query the same way as BXSqlDebugger.CommandToString, but from the stored
		/// values. It appends to the caller's builder so that Render can reuse one builder for all
		/// queries.
		/// </summary>
		public void AppendString(StringBuilder s)
		{
			if (this.CommandType == CommandType.StoredProcedure)
			{
				s.Append("EXEC ");
				s.AppendLine(Text);

				bool firstParam = true;
				foreach (var p in Parameters)
				{
					if (!firstParam)
						s.AppendLine(",");
					else
						firstParam = false;
					s.Append(p.Key);
					s.Append(" = ");
					s.Append(BXDatabaseHelper.GetSqlString(p.Value.Value, p.Value.Type));
				}
			}
			else
			{
				s.Append(Text);
				foreach (var p in Parameters)
				{
					s.Replace(p.Key, BXDatabaseHelper.GetSqlString(p.Value.Value, p.Value.Type));
				}
			}
		}
	}

	internal sealed class BXSqlStatisticsQueryParameter
	{
		public System.Data.SqlDbType Type;
		public object Value;
	}
}
