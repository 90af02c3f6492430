/*
 * Trims the b_Log table. The class is marked as a listener for the ApplicationStart event;
 * ReceiveMessage saves a scheduler agent named dispose_log_records with Count 5000 unless one
 * already exists, and Execute deletes the old rows.
 */
using System;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;

namespace Nordenex.Services
{
	[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
	public class BXDisposeLogRecordsAgent : IBXAgentExecutor, IBXMessageReceiver
	{
		#region IBXAgentExecutor Members

		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			int rows = parameters.Get<int>("Count", 5000);
			object res;
			using (BXSqlCommand cmd = new BXSqlCommand("SELECT MAX(id) FROM b_Log"))
			{
				res = cmd.ExecuteScalar();
			}
			// MAX over an empty table returns NULL, so nothing is deleted.
			if (!Convert.IsDBNull(res))
			{
				int maxid = (int)res;
				using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_Log WHERE id < @minid"))
				{
					// The cutoff is by id, not by row count. With MAX(id) 12000 and Count 5000,
					// ids below 7000 are deleted, so gaps in the ids leave fewer rows behind.
					cmd.PushParam("@minid", SqlDbType.Int, maxid - rows);
					cmd.ExecuteNonQuery();
				}
			}
			return true;
		}

		#endregion

		#region IBXMessageReceiver Members

		public void ReceiveMessage(BXCommand command)
		{
			if (command == null)
				return;

			if (BXSchedulerAgent.GetByName("dispose_log_records") == null)
			{
				BXSchedulerAgent agent = new BXSchedulerAgent("dispose_log_records");
				agent.Active = true;
				agent.Periodic = false;
				agent.Period = TimeSpan.FromDays(1);
				agent.Parameters["Count"] = 5000;
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof (BXDisposeLogRecordsAgent));
				agent.Save();
			}
		}

		#endregion
	}
}
