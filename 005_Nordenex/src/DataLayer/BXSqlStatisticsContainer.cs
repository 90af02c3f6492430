/*
 * Keeps per-request SQL statistics, stored once in HttpContext.Items. Begin snapshots a command's
 * type, text, parameters and start time, keyed by the command object. End computes the elapsed
 * time, numbers the query, raises LogQuery and moves it to the finished list. Render drops
 * unfinished commands, merges queries with identical rendered SQL, and writes a script block
 * holding JSON data under a random GUID key together with a summary block that links to a dialog
 * receiving that GUID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;

using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Main;
using Nordenex.Configuration;


namespace Nordenex.DataLayer
{
	internal sealed class BXSqlStatisticsContainer
	{
		public event EventHandler<BXSqlStatisticsLogQueryEventArgs> LogQuery;
		List<BXSqlStatisticsQuery> queries = new List<BXSqlStatisticsQuery>();
		Dictionary<BXSqlCommand, QueryInfo> pending = new Dictionary<BXSqlCommand, QueryInfo>();

		/// <summary>
		/// This private key object cannot collide with any other entry in HttpContext.Items.
		/// </summary>
		static readonly object ContainerKey = new object();

		public static BXSqlStatisticsContainer Current
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
				{
					return null;
				}

				// The first access in a request creates the container and stores it, and later
				// accesses return the same instance.
				if (!context.Items.Contains(ContainerKey))
				{
					BXSqlStatisticsContainer container = new BXSqlStatisticsContainer();
					context.Items.Add(ContainerKey, container);
					return container;
				}

				return (BXSqlStatisticsContainer)context.Items[ContainerKey];
			}
		}

		public void Begin(BXSqlCommand command)
		{
			QueryInfo info;
			info.Query = new BXSqlStatisticsQuery();
			info.Query.CommandType = command.CommandType;
			info.Query.Text = command.CommandText;

			foreach (SqlParameter parameter in command.Parameters)
			{
				BXSqlStatisticsQueryParameter outputParameter = new BXSqlStatisticsQueryParameter();
				outputParameter.Type = parameter.SqlDbType;
				outputParameter.Value = parameter.Value;
				info.Query.Parameters.Add(parameter.ParameterName, outputParameter);
			}

			info.Start = DateTime.Now;
			// Dictionary.Add throws if the same command is begun twice without an End in between.
			pending.Add(command, info);
		}
		public void End(BXSqlCommand command)
		{
			QueryInfo info;
			// Commands with no matching Begin, or discarded by Render, are ignored.
			if (!pending.TryGetValue(command, out info))
			{
				return;
			}

			info.Query.ExecutionTime = DateTime.Now - info.Start;
			// Order is the count of queries finished before this one, so it starts at 0 and
			// follows completion order.
			info.Query.Order = queries.Count;
			//  callback'и
			if (LogQuery != null)
			{
				// Subscribers see the query before it is added to the list.
				LogQuery(this, new BXSqlStatisticsLogQueryEventArgs(info.Query));
			}
			queries.Add(info.Query);
			pending.Remove(command);
		}

		/// <summary>
		/// One row of the grouped report, where Count holds the number of merged executions.
		/// </summary>
		class SqlQuery
		{
			public int Order;
			public string Sql;
			public int Count;
			public TimeSpan ExecutionTime;
		}
		public void Render(HtmlTextWriter writer, string appRelativeVirtualPath, string clientId)
		{
			//  очищаем все не завершённые запросы
			pending.Clear();

			StringBuilder builder = new StringBuilder();
			// Each query is rendered through the shared builder, which is reset after every use.
			var preGroup = queries.ConvertAll<SqlQuery>
				(
					delegate(BXSqlStatisticsQuery input)
					{
						SqlQuery output = new SqlQuery();
						output.Order = input.Order;
						output.Count = 1;
						output.ExecutionTime = input.ExecutionTime;
						input.AppendString(builder);
						output.Sql = builder.ToString();
						builder.Length = 0;
						return output;
					}
				);
			// Sorting by SQL text places identical queries next to each other, so the next loop
			// only has to compare neighbours.
			preGroup.Sort
				(
					delegate(SqlQuery a, SqlQuery b)
					{
						return String.Compare(a.Sql, b.Sql);
					}
				);

			SqlQuery current = null;
			List<SqlQuery> grouped = new List<SqlQuery>();
			foreach (SqlQuery query in preGroup)
			{
				// For example, three runs of the same text taking 0.1 s each merge into one row
				// with Count 3 and 0.3 s.
				if (current == null || query.Sql != current.Sql)
				{
					grouped.Add(query);
					current = query;
				}
				else
				{
					current.ExecutionTime += query.ExecutionTime;
					current.Count += query.Count;
				}
			}
			preGroup.Clear();

			// The groups go back into execution order, using the Order of the row kept for each
			// group.
			grouped.Sort
				(
					delegate(SqlQuery a, SqlQuery b)
					{
						return a.Order - b.Order;
					}
				);

			int num = 1;

			TimeSpan sqlTime = TimeSpan.Zero;
			foreach (SqlQuery sqlQuery in grouped)
			{
				sqlTime += sqlQuery.ExecutionTime;
			}
			TimeSpan requestTime = DateTime.Now - NordenexHttpModule.startTime;
			string guid = Guid.NewGuid().ToString();
			Dictionary<string, object> data = new Dictionary<string, object>();
			List<Dictionary<string, object>> items = grouped.ConvertAll<Dictionary<string, object>>
				(
					delegate(SqlQuery input)
					{
						Dictionary<string, object> tmp = new Dictionary<string, object>();
						// The title is cut to 100 characters with "..." appended.
						tmp["title"] = HttpUtility.HtmlEncode(input.Sql.Length <= 100 ? input.Sql : input.Sql.Remove(100) + "...");
						tmp["comment"] = input.Count;
						tmp["detail"] = String.Format
							(
								BXMain.GetModuleMessage("Utils", "SqlStatistics.QueryInfo"),
								num++,
								input.Count < 2 ? String.Empty : String.Format(BXMain.GetModuleMessage("Utils", "SqlStatistics.CallsCount"), input.Count),
								BXStringUtility.HtmlEncodeEx(input.Sql),
								input.ExecutionTime.TotalSeconds
							);
						return tmp;
					}
				);
			data.Add("items", items);
			data.Add
				(
					"description",
					String.Format
						(
							BXMain.GetModuleMessage("Utils", "SqlStatistics.Summary"),
							HttpUtility.HtmlEncode(appRelativeVirtualPath), queries.Count, grouped.Count, sqlTime.TotalSeconds, requestTime.TotalSeconds,
							sqlTime.TotalSeconds / requestTime.TotalSeconds
						)
				);

			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
			writer.RenderBeginTag(HtmlTextWriterTag.Script);
			writer.WriteLine
				(
					"window['{0}'] = {1};", BXJSUtility.Encode(guid), BXJSUtility.BuildJSON(data)
				);
			writer.RenderEndTag();

			// This first Format inserts the localized labels into {0}–{6} and turns each doubled
			// brace into a single one. The second Format in writer.Write then fills the remaining
			// {n} slots, and {{{{}}}} ends up as {}, an empty object literal.
			string summaryFormat = String.Format
				(
					@"
<div {{7}}class=""bx-component-debug bx-debug-summary"">
{5}: {{5}} {4}
<br/>
{0}: {{0}} ({6} - {{1}})
<br/>
{1}: {{2}} {4} ({{6:P}})
<br/>
<a href=""javascript:jsPopup.ShowDialog('{{3}}?data={{4}}', {{{{}}}});"" title=""{2}"">{3}</a>
<br/>
</div>
",
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.TotalQueries"),
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.TotalQueriesTime"),
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.ShowDetailStatistics"),
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.SqlQueryStatistics"),
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.Seconds"),
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.PageExecutionTime"),
					BXMain.GetModuleMessage("Utils", "SqlStatistics.Label.Unique")
				);

			writer.Write
				(
					summaryFormat,
					queries.Count, grouped.Count, sqlTime.TotalSeconds,
					VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/SqlStatistics.aspx"),
					HttpUtility.UrlEncode(guid),
					requestTime.TotalSeconds, sqlTime.TotalSeconds / requestTime.TotalSeconds,
					!String.IsNullOrEmpty(clientId)  ? "id=\"" + HttpUtility.HtmlAttributeEncode(clientId) + "\"" : null
				);
		}

		/// <summary>
		/// This is a struct, so TryGetValue returns a copy. Query is a reference, however, so
		/// setting its fields in End changes the stored query object.
		/// </summary>
		struct QueryInfo
		{
			public BXSqlStatisticsQuery Query;
			public DateTime Start;
		}
	}
}
