/*
 * Collects the rendered text of every SQL query that the current request's statistics container
 * finishes while this instance is alive, and writes it as one debug log entry on Dispose. The
 * constructor subscribes to the container's LogQuery event and Dispose unsubscribes, so only
 * queries ending between the two are captured. Outside an HTTP request there is no container and
 * nothing is logged.
 */
using System;
using System.Web;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using Nordenex.Services;

namespace Nordenex.DataLayer
{
	public sealed class BXSqlDebugger : IDisposable
	{
		BXSqlStatisticsContainer container;
		bool disposed;

		string name;
		int i;
		StringBuilder s = new StringBuilder();

		/// <summary>
		/// Initializes a new instance of the <see cref="BXSqlDebugger"/> class.
		/// </summary>
		/// <param name="name">The name of the debugger..</param>
		public BXSqlDebugger(string name)
		{
			this.name = name;

			this.container = BXSqlStatisticsContainer.Current;
			if (this.container != null)
			{
				this.container.LogQuery += LogQuery;
			}
		}

		/// <summary>
		/// Stored procedures become "EXEC name" followed by "name = value" pairs separated by a
		/// comma and a line break. Other commands keep their text, with each parameter name
		/// replaced by its value as a SQL literal from BXDatabaseHelper.GetSqlString.
		/// </summary>
		public static string CommandToString(BXSqlCommand command)
		{
			StringBuilder s = new StringBuilder();

			if (command.CommandType == CommandType.StoredProcedure)
			{
				s.Append("EXEC ");
				s.AppendLine(command.CommandText);

				bool firstParam = true;
				foreach (SqlParameter p in command.Parameters)
				{
					if (!firstParam)
						s.AppendLine(",");
					else
						firstParam = false;
					s.Append(p.ParameterName);
					s.Append(" = ");
					s.Append(BXDatabaseHelper.GetSqlString(p.Value, p.SqlDbType));
				}
			}
			else
			{
				s.Append(command.CommandText);
				foreach (SqlParameter p in command.Parameters)
				{
					s.Replace(p.ParameterName, BXDatabaseHelper.GetSqlString(p.Value, p.SqlDbType));
				}
			}

			return s.ToString();
		}

		/// <summary>
		/// Entries after the first are preceded by a dashed separator line.
		/// </summary>
		void LogQuery(object sender, BXSqlStatisticsLogQueryEventArgs e)
		{
			if (this.s.Length != 0)
			{
				this.s.AppendLine();
				this.s.AppendLine("-------------");
				this.s.AppendLine();
			}
			this.s.Append("Query #");
			// The counter is incremented before it is appended, so numbering starts at "Query
			// #1:".
			this.s.Append(this.i = this.i + 1);
			this.s.AppendLine(":");

			e.Query.AppendString(this.s);
		}

		#region IDisposable Members
		public void Dispose()
		{
			// The flag makes repeated Dispose calls do nothing, so the log is written at most
			// once.
			if (!this.disposed)
			{
				this.disposed = true;

				if (this.container != null)
				{
					this.container.LogQuery -= LogQuery;
				}

				if (this.s.Length != 0)
				{
					BXLogService.LogAll("Query Debug", this.s.ToString(), BXLogMessageType.Debug, this.name);
					// The buffer is cleared after logging.
					this.s.Length = 0;
				}
			}
		}
		#endregion
	}
}
