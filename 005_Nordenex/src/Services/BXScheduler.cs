/*
 * Runs stored scheduler agents on one lowest-priority background thread owned by a single static
 * instance. On each pass the thread loads the active agents ordered by start time and runs the
 * ones that are due. It then saves their next start times and sleeps until the nearest start time,
 * for at most two minutes, or until Check signals wakeUp. lockObject guards thread creation and
 * state reads. A nested listener starts the thread when the application starts and stops it when
 * the application ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;
using System.Security.Principal;


namespace Nordenex.Services
{
	public sealed class BXScheduler
	{
		private static BXScheduler instance;
		private static object lockObject;
		private const int AbortTimeout = 10000;
		/// <summary>
		/// 120000 ms cap on each sleep, so agents added without calling Check are still picked up
		/// within two minutes.
		/// </summary>
		private const int MaxSleepTime = 2 * 60 * 1000;

		/// <summary>
		/// Normal keeps the pass going, Remove drops the agent from this pass's list, and
		/// StopThread ends the thread loop after an abort.
		/// </summary>
		private enum AgentExecutionState
		{
			Normal,
			Remove,
			StopThread,
		}

		static BXScheduler()
		{
			lockObject = new object();
			instance = new BXScheduler();
		}

		private Thread thread;
		private AutoResetEvent wakeUp = new AutoResetEvent(false);

		private BXScheduler()
		{
			BXLogService.LogAll("ThreadFunc", "Scheduler succesfully instantiated", BXLogMessageType.Info, "Nordenex.Services.BXScheduler");
		}

		private bool IsActiveInternal
		{
			get
			{
				bool isActive;

				lock (lockObject)
				{
					// Counts as active once started and until finished. An unstarted or stopped
					// thread reads as inactive, so StartInternal replaces it.
					isActive = (thread != null && (thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0);
				}

				return isActive;
			}
		}

		private void StartInternal()
		{
			BXHashAdminManager.Check();
			// Checked once without the lock as a fast path, then again inside it, so two
			// concurrent callers cannot both start a thread.
			if (IsActiveInternal)
				return;

			lock (lockObject)
			{
				if (IsActiveInternal)
					return;

				thread = null;
				thread = new Thread(new ThreadStart(ThreadFunc));
				thread.Name = "BXScheduler";
				thread.Priority = ThreadPriority.Lowest;
				thread.Start();
			}
		}

		private void StopInternal()
		{
			bool isAbort;
			lock (lockObject)
			{
				// Aborts the thread only while it is blocked in a wait, sleep or join. A thread
				// that is busy running an agent is not aborted.
				isAbort = (thread.ThreadState & ThreadState.WaitSleepJoin) > 0;
				if (isAbort)
					thread.Abort();
			}
			if (isAbort)
			{
				// Waits at most 10 seconds for the aborted thread to log and exit.
				thread.Join(AbortTimeout);
			}
		}

		private void CheckInternal()
		{
			// Signals before starting. A sleeping thread wakes and rescans at once. Because
			// AutoResetEvent keeps the signal until a wait consumes it, a thread that is not yet
			// waiting returns immediately from its next wait.
			wakeUp.Set();
			StartInternal();
		}

		private void PutToSleep(BXSchedulerAgent nearest)
		{
			int sleepTime = MaxSleepTime;

			if (nearest != null)
			{
				// An agent due in 30 seconds gives a 30000 ms sleep, one due in 5 minutes gives
				// the 120000 ms cap, and an overdue one gives 0, which skips the wait and starts
				// the next pass immediately.
				TimeSpan restSleepTime = nearest.StartTime - DateTime.Now;
				if (restSleepTime > TimeSpan.FromTicks(0))
					sleepTime = (int)Math.Min(MaxSleepTime, restSleepTime.TotalMilliseconds);
				else
					sleepTime = 0;
			}

			if (sleepTime > 0)
				wakeUp.WaitOne(sleepTime, false);
        }

        // Выполняет агента без порождения внутренних исключений.
        // Устанавливает StartTime следующего запуска.
        // Если надо сохранить агента - сохраняет
        private static AgentExecutionState ThreadSafeExecuteAgent(BXSchedulerAgent agent)
        {
            // Stays true when Execute throws, so a failing agent with a positive period is still
            // rescheduled and saved as if it had succeeded.
            bool sucessfulyExecute = true;
            DateTime oldStartTime = agent.StartTime;
            DateTime currentTime = System.DateTime.Now;
            try
            {
                bool deactivated = false;
                try
                {
                    sucessfulyExecute = agent.Execute();
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception x)
                {
                    BXLogService.LogAll(x, 0, BXLogMessageType.Error, "Nordenex.Services.BXScheduler (Agent: " + agent.Name + ")");
                    // An agent with a non-positive period that throws is deactivated and saved, so
                    // it does not fail again on every pass.
                    if (agent.Period.Ticks <= 0)
                    {
                        agent.Active = false;
                        agent.Save();
                        deactivated = true;
                    }
                }
                if (!deactivated)
                {
                    if (sucessfulyExecute)
                        agent.StartTime = agent.Periodic ? agent.StartTime.Add(agent.Period) : currentTime.Add(agent.Period);
                    // When Execute returns false, the start time and stored state are left
                    // unchanged and the agent is reported as Remove.
                    if (sucessfulyExecute)
                    {
                        try
                        {
                            agent.Save();
                        }
                        catch (ThreadAbortException)
                        {
                            throw;
                        }
                        catch (Exception x)
                        {
                            BXLogService.LogAll(x, 0, BXLogMessageType.Error, "Nordenex.Services.BXScheduler (Agent: " + agent.Name + ")");
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return AgentExecutionState.StopThread;
            }

            // Logs the start time the agent was due at, not the newly computed one.
            BXLogService.LogAll("ExecuteAgent", string.Format("Agent {0} ({1}) executed", agent.Name, oldStartTime.ToString("dd.MM.yyyy HH.mm.ss.fff")), BXLogMessageType.Info, "Nordenex.Services.BXScheduler");

            if (sucessfulyExecute == false)
                return AgentExecutionState.Remove;

            return AgentExecutionState.Normal;
        }

		private void ThreadFunc()
		{
			try
			{
				BXLogService.LogAll("ThreadFunc", "Scheduler succesfully started", BXLogMessageType.Info, "Nordenex.Services.BXScheduler");
				while (true)
				{
					BXSchedulerAgentCollection agents;

					DateTime now = DateTime.Now;
					// Запрашивается ко-во агентов, которые активные кандидаты на запуск.
					// Затем эо к-во используется в Paging-запросе.
					int rowCount;
					try
					{
						// The page size is the number of due active agents plus one. Because the
						// list is sorted by start time, 3 due agents fetch 4 rows: all due agents
						// plus the earliest future one, whose start time sets the sleep.
						rowCount = BXSchedulerAgent.Count(
							new BXFilter(
								new BXFilterItem(BXSchedulerAgent.Fields.Active, BXSqlFilterOperators.Equal, true),
								new BXFilterItem(BXSchedulerAgent.Fields.StartTime, BXSqlFilterOperators.LessOrEqual, now)));
						rowCount++;
						BXFilter filter = new BXFilter(new BXFilterItem(BXSchedulerAgent.Fields.Active, BXSqlFilterOperators.Equal, true));
						agents = BXSchedulerAgent.GetList(filter, new BXOrderBy(new BXOrderByPair(BXSchedulerAgent.Fields.StartTime, BXOrderByDirection.Asc)), null, new BXQueryParams(new BXPagingOptions(0, rowCount)));
					}
					catch
					{
						// Any query failure gives an empty list, so the pass runs nothing and
						// sleeps the full MaxSleepTime.
						agents = new BXSchedulerAgentCollection();
					}
					AgentExecutionState executionState = AgentExecutionState.Normal;
					int i = 0;
					while (i < agents.Count)
					{
						BXSchedulerAgent agent = agents[i];
						// "now" is fixed when the pass begins. Agents that become due during the
						// pass wait for the next pass.
						if (agent.StartTime <= now)
						{
							try
							{
								executionState = ThreadSafeExecuteAgent(agent);
							}
							catch (Exception)
							{
								// Saving or logging failed, e.g. while the database is down; the
								// agent runs again from its stored start time on a later pass.
								executionState = AgentExecutionState.Normal;
							}
							if (executionState == AgentExecutionState.StopThread)
								break;
							else if (executionState == AgentExecutionState.Remove)
							{
								// i is not incremented, so the agent that shifts into index i is
								// not skipped.
								agents.RemoveAt(i);
								continue;
							}
						}
						i++;
					}

					if (executionState == AgentExecutionState.StopThread)
						break;

					BXSchedulerAgent nearest = null;
					// Uses start times as updated during this pass. Agents deactivated in it are
					// excluded.
					foreach (BXSchedulerAgent agent in agents)
					{
						if (agent.Active)
						{
							if (nearest == null || agent.StartTime < nearest.StartTime)
							{
								nearest = agent;
							}
						}
					}

					PutToSleep(nearest);
				}
			}
			catch (ThreadAbortException)
			{
			}
			// Reached both when an abort is caught and when an agent execution reports StopThread.
			BXLogService.LogAll("ThreadFunc", "Scheduler succesfully stopped", BXLogMessageType.Info, "Nordenex.Services.BXScheduler");
		}

		/// <summary>
		/// Запущен ли процесс обработки
		/// </summary>
		public static bool IsActive
		{
			get
			{
				return instance.IsActiveInternal;
			}
		}

		/// <summary>
		/// Запуск процесса обработки.
		/// </summary>
		public static void Start()
		{
			instance.StartInternal();
		}

		/// <summary>
		/// Остановка процесса обработки.
		/// </summary>
		public static void Stop()
		{
			instance.StopInternal();
		}

		/// <summary>
		/// Запрос на проверку наличия непроверенных событий.
		/// </summary>
		public static void Check()
		{
			instance.CheckInternal();
		}

		#region EventListener

		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationEnd")]
		internal class EventListener : IBXMessageReceiver
		{
			#region IBXMessageReceiver Members

			/// <summary>
			/// Actions are compared ignoring case. Any action other than start or end is ignored.
			/// </summary>
			public void ReceiveMessage(BXCommand command)
			{
				if (string.Equals(command.Action, BXSystemEvents.ApplicationStart, StringComparison.OrdinalIgnoreCase))
				{
					BXScheduler.Start();
				}
				else if (string.Equals(command.Action, BXSystemEvents.ApplicationEnd, StringComparison.OrdinalIgnoreCase))
				{
					BXScheduler.Stop();
				}
			}
			#endregion
		}

		#endregion
	}
}
