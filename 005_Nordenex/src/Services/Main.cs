/*
 * Runs a background mail sender: it pulls unprocessed rows from b_MailerEvents, builds messages
 * from matching templates, sends them through one shared SMTP client and records a status for each
 * event, while a scheduler agent deletes old rows. The static constructor builds the singleton,
 * which reads the SMTP options, configures the client and starts a low-priority worker thread. The
 * worker takes events in batches of up to five. When a batch comes back short, it waits up to two
 * minutes or until Check signals. lockObject guards the thread reference and the event reads and
 * updates, and mailerSettingsLock keeps sends and settings reloads apart.
 */
namespace Nordenex.Services
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Data;
	using System.Threading;
	using Nordenex.Configuration;
	using Nordenex.DataLayer;
	using Nordenex.DataTypes;
	using Nordenex.Modules;
	using Nordenex.Services.Text;
	using System.Net;
	using System.Net.Mail;
	public class BXDisposeMailerEventsAgent: IBXAgentExecutor
	{
		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			// Days defaults to 14, so rows whose last_updated is more than 14 days before now are
			// deleted.
			int days = parameters.Get<int>("Days", 14);
			using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_MailerEvents WHERE last_updated < @datelimit"))
			{
				cmd.PushParam("@datelimit", SqlDbType.DateTime, DateTime.Now.AddDays(-days));
				cmd.ExecuteNonQuery();
			}
			return true;
		}
	}
	[BXMessageReceiver]
	public sealed class BXMailer
	{
		const int AbortTimeout = 10000;
		/// <summary>
		/// Holds one b_MailerEvents row as read by GetEvents.
		/// </summary>
		struct BXMailerEventData
		{
			public int id;
			public string template;
			public string site;
			public NameValueCollection parameters;
			public bool duplicate;
			public BXMailerEventStatus status;
			public int templateId;
		}
		#region Singleton
		static BXMailer instance;
		static object mailerSettingsLock;
		static object lockObject;
		static BXMailer()
		{
			mailerSettingsLock = new object();
			lockObject = new object();
			instance = new BXMailer();
		}
		#endregion
		/// <summary>
		/// Check sets this event to end the worker's two-minute wait early; being auto-reset, one
		/// Set releases one wait.
		/// </summary>
		AutoResetEvent wakeUp = new AutoResetEvent(false);
		NameValueCollection settings = new NameValueCollection(StringComparer.CurrentCultureIgnoreCase);
		Thread thread;
		bool IsActiveInternal
		{
			get
			{
				bool res;
				lock (lockObject)
				{
					// The worker counts as active once it has started and until it stops,
					// including while it is waiting.
					res = thread != null && (thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0;
				}
				return res;
			}
		}
		System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();
		BXMailer()
		{
			ReadSettings();
			SetupMailer();
			StartInternal();
		}
		private void StartInternal()
		{
			BXHashAdminManager.Check();
			// The second check under the lock keeps concurrent callers from starting two workers;
			// IsActiveInternal takes the same lock again, which works because Monitor locks are
			// reentrant.
			if (!IsActiveInternal)
			{
				lock (lockObject)
				{
					if (!IsActiveInternal)
					{
						thread = null;
						thread = new Thread(ThreadFunc);
						thread.Name = "BXMailer";
						thread.Priority = ThreadPriority.Lowest;
						thread.Start();
					}
				}
			}
		}
		private void StopInternal()
		{
			bool needJoin;
			lock (lockObject)
			{
				// The abort happens only while the worker is blocked, for example in its
				// two-minute wait; otherwise StopInternal does nothing.
				needJoin = (thread.ThreadState & ThreadState.WaitSleepJoin) > 0;
				if (needJoin)
					thread.Abort();
			}
			// Join runs outside lockObject because the aborted worker needs that lock to mark its
			// event, and it waits at most AbortTimeout, 10 s.
			if (needJoin)
				thread.Join(AbortTimeout);
		}
		private void CheckInternal()
		{
			wakeUp.Set();
			StartInternal();
		}
		private void ReadSettings()
		{
			// Keys are stored in mixed case; the case-insensitive comparer lets SetupMailer read
			// them back in lower case.
			settings.Clear();
			settings["SmtpHost"] = BXOptionManager.GetOptionString("main", "MailerSmtpHost", String.Empty);
			settings["SmtpPort"] = BXOptionManager.GetOptionInt("main", "MailerSmtpPort", 25).ToString();
			settings["SmtpUsername"] = BXOptionManager.GetOptionString("main", "MailerSmtpUsername", String.Empty);
			settings["SmtpPassword"] = BXOptionManager.GetOptionString("main", "MailerSmtpPassword", String.Empty);
		}
		private void SetupMailer()
		{
			// An empty host falls back to localhost, and the port stays 25 unless the stored value
			// parses as an integer. Credentials are attached only when a username is set; password
			// and domain are optional.
			string val = settings["smtphost"];
			if (String.IsNullOrEmpty(val))
				val = "localhost";
			smtpClient.Host = val;
			val = settings["smtpport"];
			smtpClient.Port = 25;
			int port;
			if (!String.IsNullOrEmpty(val) && Int32.TryParse(val, out port))
				smtpClient.Port = port;
			val = settings["smtpusername"];
			if (!String.IsNullOrEmpty(val))
			{
				NetworkCredential cred = new NetworkCredential();
				cred.UserName = val;
				val = settings["smtppassword"];
				if (!String.IsNullOrEmpty(val))
					cred.Password = val;
				val = settings["smtpdomain"];
				if (!String.IsNullOrEmpty(val))
					cred.Domain = val;
				smtpClient.Credentials = cred;
			}
		}
		private void MarkEvent(int id, BXMailerEventStatus status)
		{
			// Besides the status, this stamps last_updated, which the dispose agent compares
			// against its date limit.
			using (BXSqlCommand markHistory = new BXSqlCommand("UPDATE b_MailerEvents SET status = @status, last_updated = @last_updated WHERE id = @id"))
			{
				markHistory.PushParam("@id", SqlDbType.Int, id);
				markHistory.PushParam("@status", SqlDbType.Char, BXMailerEvent.StatusToChar(status));
				markHistory.PushParam("@last_updated", SqlDbType.DateTime, DateTime.Now);
				markHistory.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// A step loop: step 0 advances to the next template, 1 skips inactive templates and those
		/// not bound to the event's site, 2 builds the message, 3 sends it, and 4 ends the pass.
		/// The status rule is: no send gives SendError, sends without failures give SendOk,
		/// anything else gives SendPartial. For example, two sent and one failed gives SendPartial,
		/// and with no applicable template the result is SendError.
		/// </summary>
		private bool ThreadSafeSendMail(BXMailerTemplateCollection templates, BXMailerEventData e)
		{
			IEnumerator<BXMailerTemplate> iter = templates.GetEnumerator();
			int failCount = 0;
			int sendCount = 0;
			bool aborted = false;
			bool exit = true;
			MailMessage msg = null;
			NameValueCollection sysParams = new NameValueCollection();
			BXSite site = BXSite.GetById(e.site);
			sysParams.Add("DEFAULT_EMAIL_FROM", BXOptionManager.GetOptionString("main", "MailerDefaultEmailFrom", String.Empty));
			sysParams.Add("SITE_NAME", site.SiteName);
			sysParams.Add("SERVER_NAME", site.ServerName);
			string virtualPath = System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath;
			// Trimming turns a root path "/" into an empty string and "/app/" into "/app".
			virtualPath = virtualPath.TrimEnd('\\', '/');
			sysParams.Add("APPLICATION_PATH", virtualPath);
			int step = 0;
			while (true)
			{
				try
				{
					if (step == 0)
					{
						// Once the enumerator is exhausted, step 1 jumps to 4 and the loop breaks
						// at the exit check.
						exit = !iter.MoveNext();
						step++;
					}
					if (step == 1)
					{
						if (exit || !iter.Current.Active || !iter.Current.Sites.Contains(e.site))
							step = 4;
						else
							step++;
					}
					if (step == 2)
					{
						try
						{
							msg = iter.Current.GenerateMessage(sysParams, e.parameters);
							step++;
						}
						catch (ThreadAbortException) { throw; }
						catch
						{
							failCount++;
							step = 4;
						}
					}
					if (step == 3)
					{
						try
						{
							lock (mailerSettingsLock)
								smtpClient.Send(msg);
							sendCount++;
							step++;
						}
						catch (ThreadAbortException) { throw; }
						catch
						{
							failCount++;
						}
					}
					if (exit)
						break;
					exit = false;
					step = 0;
				}
				catch (ThreadAbortException)
				{
					aborted = true;
					// ResetAbort lets the loop continue from the step it had reached, so the
					// remaining templates are still handled and the event still gets a status. The
					// aborted flag then makes the worker return.
					Thread.ResetAbort();
				}
			}
			try
			{
				lock (lockObject)
					MarkEvent(e.id,
						sendCount == 0
							? BXMailerEventStatus.SendError
							: failCount == 0
								? BXMailerEventStatus.SendOk
								: BXMailerEventStatus.SendPartial);
			}
			catch (ThreadAbortException)
			{
				// An abort that arrives while marking is caught, and the mark is attempted once
				// more.
				lock (lockObject)
					MarkEvent(e.id,
						sendCount == 0
							? BXMailerEventStatus.SendError
							: failCount == 0
								? BXMailerEventStatus.SendOk
								: BXMailerEventStatus.SendPartial);
			}
			return !aborted;
		}
		private void ThreadFunc()
		{
			try
			{
				while (true)
				{
					List<BXMailerEventData> events;
					//	Get list of tasks
					lock (lockObject)
						events = GetEvents(5, BXMailerEventStatus.NotProcessed);
					foreach (BXMailerEventData e in events)
					{
						BXMailerTemplateCollection templates = null;

						// An empty template name means the event points to a single template by
						// id; if that id is not found, the event is marked NoTemplate.
						if (String.IsNullOrEmpty(e.template))
						{
							BXMailerTemplate template = BXMailerTemplate.GetById(e.templateId);

							if (template != null)
							{
								templates = new BXMailerTemplateCollection();
								templates.Add(template);
							}
						}
						else
							templates = BXMailerTemplate.GetList(e.template, e.site);
						if (templates == null || templates.Count == 0)
						{
							lock (lockObject)
								MarkEvent(e.id, BXMailerEventStatus.NoTemplate);
							continue;
						}
						if (!ThreadSafeSendMail(templates, e))
							return;
					}
					// A full batch of five loops straight back for more work; a shorter batch
					// waits up to 120000 ms or until wakeUp is set.
					if (events.Count != 5)
						wakeUp.WaitOne(2 * 60 * 1000, false);
				}
			}
			catch (ThreadAbortException) { }
		}
		private List<BXMailerEventData> GetEvents(int count, BXMailerEventStatus status)
		{
			try
			{
				List<BXMailerEventData> res = new List<BXMailerEventData>();
				List<int> broken = new List<int>();
				using (BXSqlCommand query = new BXSqlCommand("SELECT TOP(@top) id, template, site, parameters, duplicate, template_id FROM b_MailerEvents WHERE status = @status"))
				{
					query.PushParam("@top", SqlDbType.Int, count);
					query.PushParam("@status", SqlDbType.Char, BXMailerEvent.StatusToChar(status));
					using (BXSqlDataReader reader = query.ExecuteReader())
					{
						BXMailerEventData data;
						while (reader.Read())
						{
							data.id = (int)reader["id"];
							// Template names are trimmed and lower-cased before GetList looks them
							// up by name and site.
							data.template = ((string)reader["template"]).Trim().ToLower();
							data.site = (string)reader["site"];
							data.parameters = new NameValueCollection();
							try
							{
								// Each deserialized value is stored as a string, and nulls stay
								// null. A row that fails here is skipped and its id kept for
								// marking.
								IDictionary dict = (IDictionary)BXSerializer.Deserialize((string)reader["parameters"]);
								foreach (DictionaryEntry de in dict)
								{
									data.parameters.Add(de.Key.ToString(), de.Value == null ? null : de.Value.ToString());
								}
							}
							catch (ThreadAbortException) { throw; }
							catch
							{
								broken.Add(data.id);
								continue;
							}
							data.duplicate = BXStringUtility.CharToBool((string)reader["duplicate"]);
							data.templateId = (int)reader["template_id"];
							data.status = status;
							res.Add(data);
						}
					}
					// Broken rows are marked SendError only after the reader is closed.
					foreach (int id in broken)
						MarkEvent(id, BXMailerEventStatus.SendError);
					return res;
				}
			}
			catch
			{
				// A read failure yields an empty batch, so the worker sleeps instead of ending; a row
				// whose parameters do not parse is marked failed above.
				return new List<BXMailerEventData>();
			}
		}
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		public static void ApplicationStart(BXCommand command)
		{
			Start();
			// The dispose agent is registered once, with Days 14, a one-day period and a start
			// time of now.
			if (BXSchedulerAgent.GetByName("dispose_mailer_events") == null)
			{
				BXSchedulerAgent agent = new BXSchedulerAgent("dispose_mailer_events");
				agent.Active = true;
				agent.Periodic = false;
				agent.Period = TimeSpan.FromDays(1);
				agent.Parameters["Days"] = 14;
				agent.StartTime = DateTime.Now;
				agent.SetClassNameAndAssembly(typeof(Nordenex.Services.BXDisposeMailerEventsAgent));
				agent.Save();
			}
		}

		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationEnd")]
		public static void ApplicationStop(BXCommand command)
		{
			Stop();
		}

		public static bool IsActive
		{
			get
			{
				return instance.IsActiveInternal;
			}
		}

		public static void Start()
		{
			instance.StartInternal();
		}

		public static void Stop()
		{
			instance.StopInternal();
		}

		public static void Check()
		{
			instance.CheckInternal();
		}

		public static void ReloadSettings()
		{
			// Holding mailerSettingsLock keeps a Send from running against a client whose settings
			// are half updated.
			lock (mailerSettingsLock)
			{
				instance.ReadSettings();
				instance.SetupMailer();
			}
		}
	}
}
