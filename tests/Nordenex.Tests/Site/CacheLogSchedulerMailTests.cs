/*
 * Exercises the site's caches, log, scheduler and mailer through the shared SiteHost. Code runs
 * through Run with a single string argument. Results are read back with Scalar queries on the b_
 * tables, through pages written into the site folder, and through an SmtpServer the mailer sends
 * to. Guid-based keys, titles and names keep each test apart from other tests on the same site.
 * Tests that add agents, templates, mailer settings or temporary pages undo them in finally
 * blocks. Scheduler and mailer work happens in the background, so the tests poll with
 * SiteHost.WaitFor until the database shows the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Caching;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The core services of the running site: the memory and file caches, the log and its
	/// dispose agent, the scheduler and its agents, and mail queued by a command and
	/// sent to a local SMTP server.
	/// </summary>
	[Collection("Site")]
	public class CacheLogSchedulerMailTests
	{
		private readonly SiteHost site;

		/// <summary>
		/// Each test starts by asking for the home page. If it does not answer 200, the test fails
		/// with the page body, so a broken site is reported before any test logic runs.
		/// </summary>
		public CacheLogSchedulerMailTests(SiteHost site)
		{
			this.site = site;
			SiteResponse home = site.Request("GET", "/Default.aspx");
			Assert.True(home.Status == 200, home.Body);
		}

		#region Cache

		[Fact]
		public void CachesOfTheApplicationRequestSessionAndFilesStoreExpireAndClear()
		{
			string id = "nxtest" + Guid.NewGuid().ToString("N");

			// Reading left to right: 1|2 are the stored values, with Kept read back through
			// Application. After the sleep, null|2 shows Short expired and Kept survived.
			// RemoveGroup counts one entry, Kept, and Kept is then gone.
			Assert.Equal("1|2|null|2|1|null", site.Run(key =>
			{
				BXCacheManager.MemoryCache.Insert(key + ".Short", 1, null, DateTime.Now.AddMilliseconds(300), Cache.NoSlidingExpiration);
				BXCacheManager.MemoryCache.Insert(key + ".Kept", 2);
				string stored = BXCacheManager.MemoryCache.Get(key + ".Short") + "|" + BXCacheManager.MemoryCache.Application.Get(key + ".Kept");
				// One second is well past Short's 300 ms absolute expiry.
				Thread.Sleep(1000);
				string expired = (BXCacheManager.MemoryCache.Get(key + ".Short") ?? "null") + "|" + BXCacheManager.MemoryCache.Get(key + ".Kept");
				int removed = BXCacheManager.MemoryCache.Application.RemoveGroup(key);
				return stored + "|" + expired + "|" + removed + "|" + (BXCacheManager.MemoryCache.Get(key + ".Kept") ?? "null");
			}, id));

			string page = "cache" + id + ".aspx";
			// The page reads Test.Page from the request cache before storing it, and counts visits
			// in the session cache. It puts a 300 ms entry into the session only on the first
			// visit. With ?clear it empties the session after writing its answer.
			File.WriteAllText(Path.Combine(site.PhysicalPath, page),
				"<%@ Page Language=\"C#\" %><%@ Import Namespace=\"Nordenex.Services\" %><%\n"
				+ "IBXCache request = BXCacheManager.MemoryCache.Request;\n"
				+ "IBXCache session = BXCacheManager.MemoryCache.Session;\n"
				+ "string before = (string)request.Get(\"Test.Page\") ?? \"none\";\n"
				+ "request.Insert(\"Test.Page\", \"stored\");\n"
				+ "int visits = (session.Get(\"Test.Visits\") as int? ?? 0) + 1;\n"
				+ "if (visits == 1) session.Insert(\"Test.Short\", \"short\", null, DateTime.Now.AddMilliseconds(300), System.Web.Caching.Cache.NoSlidingExpiration);\n"
				+ "session.Insert(\"Test.Visits\", visits);\n"
				+ "Response.Write(before + \"|\" + request.Get(\"Test.Page\") + \"|\" + visits + \"|\" + (session.Get(\"Test.Short\") ?? \"gone\"));\n"
				+ "if (Request.QueryString[\"clear\"] != null) session.RemoveAll();\n"
				+ "%>");
			try
			{
				SiteResponse first = site.Request("GET", "/" + page);
				// The first visit finds an empty request cache, counts 1 and still sees the short
				// entry. Its cookie carries the session id.
				Assert.Equal("none|stored|1|short", first.Body);
				string session = first.CookieHeader;
				Assert.Contains("ASP.NET_SessionId=", session);
				// The sleep lets the 300 ms session entry expire before the next visit.
				Thread.Sleep(1000);
				// In the same session the request cache is empty again, so request scope does not
				// outlive a request. The visit count is 2 and the short entry is gone, and the
				// clear parameter then empties the session.
				Assert.Equal("none|stored|2|gone", site.Request("GET", "/" + page + "?clear=1", null, session).Body);
				// After the clear, the session counts from 1 again and stores a fresh short entry.
				Assert.Equal("none|stored|1|short", site.Request("GET", "/" + page, null, session).Body);
				// Without the cookie the request gets a new session, which also starts at 1.
				Assert.Equal("none|stored|1|short", site.Request("GET", "/" + page).Body);
			}
			finally
			{
				File.Delete(Path.Combine(site.PhysicalPath, page));
			}

			// This test's file cache entries are stored under the cache folder in a directory
			// named after the key prefix, which is what the file counts below rely on.
			string folder = Path.Combine(site.PhysicalPath, "nordenex/cache", id);
			// Entry returns its list, Old was inserted already expired and reads null, Missing was
			// never stored, and List comes back as the same ArrayList.
			Assert.Equal("text,5|null|null|plain,1", site.Run(key =>
			{
				BXCacheManager.FileCache.Insert(key + ".Entry", new List<object> { "text", 5 });
				BXCacheManager.FileCache.Insert(key + ".Old", "old", null, DateTime.Now.AddSeconds(-1), Cache.NoSlidingExpiration);
				// A plain ArrayList that starts with a string is stored as it is and comes back so.
				BXCacheManager.FileCache.Insert(key + ".List", new System.Collections.ArrayList { "plain", 1 });
				string list = string.Join(",", ((System.Collections.ArrayList)BXCacheManager.FileCache.Get(key + ".List")).ToArray());
				// List is removed straight away so that only Entry's file is left to count below.
				BXCacheManager.FileCache.Remove(key + ".List");
				string stored = string.Join(",", ((List<object>)BXCacheManager.FileCache.Get(key + ".Entry")).ToArray());
				return stored + "|" + (BXCacheManager.FileCache.Get(key + ".Old") ?? "null") + "|" + (BXCacheManager.FileCache.Get(key + ".Missing") ?? "null") + "|" + list;
			}, id));
			Assert.Single(Directory.GetFiles(folder, "*.cache"));
			site.Run(key => Convert.ToString(BXCacheManager.FileCache.Remove(key + ".Entry")), id);
			// Removing Entry deletes its file.
			Assert.Empty(Directory.GetFiles(folder, "*.cache"));
		}

		[Fact]
		public void FileCacheEntryExpiresAfterItsSlidingTimeUnreadAndGroupsAndTheWholeCacheAreCleared()
		{
			string id = "nxtest" + Guid.NewGuid().ToString("N");
			string folder = Path.Combine(site.PhysicalPath, "nordenex/cache", id);
			site.Run(key =>
			{
				// The second key segments s, a and b place the entries in subfolders of the prefix
				// folder, which the file checks below rely on.
				BXCacheManager.FileCache.Insert(key + ".s.Slide", "slide", null, Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(1));
				BXCacheManager.FileCache.Insert(key + ".a.Later", "later", null, DateTime.Now.AddHours(1), Cache.NoSlidingExpiration);
				BXCacheManager.FileCache.Insert(key + ".b.Kept", "kept");
				return null;
			}, id);
			string slide = Assert.Single(Directory.GetFiles(Path.Combine(folder, "s"), "*.cache"));

			// Forty seconds without a read is within the one-minute sliding window, so the entry
			// is still served. The read moves its last access time back to now.
			File.SetLastAccessTime(slide, DateTime.Now.AddSeconds(-40));
			Assert.Equal("slide|later", site.Run(key => BXCacheManager.FileCache.Get(key + ".s.Slide") + "|" + BXCacheManager.FileCache.Get(key + ".a.Later"), id));
			Assert.True(File.GetLastAccessTime(slide) > DateTime.Now.AddSeconds(-10));
			// Seventy seconds is past the window, so Get answers null and the file is deleted.
			File.SetLastAccessTime(slide, DateTime.Now.AddSeconds(-70));
			Assert.Equal("null", site.Run(key => Convert.ToString(BXCacheManager.FileCache.Get(key + ".s.Slide") ?? "null"), id));
			Assert.False(File.Exists(slide));

			Assert.Equal("null|kept", site.Run(key =>
			{
				// RemoveGroup on prefix.a empties the a folder and leaves b's entry alone.
				BXCacheManager.FileCache.RemoveGroup(key + ".a");
				return (BXCacheManager.FileCache.Get(key + ".a.Later") ?? "null") + "|" + BXCacheManager.FileCache.Get(key + ".b.Kept");
			}, id));
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "a")));

			// RemoveAll removes this test's folder and leaves the whole cache folder empty.
			site.Run(_ => { BXCacheManager.FileCache.RemoveAll(); return null; });
			Assert.False(Directory.Exists(folder));
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(site.PhysicalPath, "nordenex/cache")));
		}

		#endregion

		#region Log

		[Fact]
		public void LogServiceWritesToTheLogTableAndTheErrorLogToItsTextFile()
		{
			string title = "Log test " + Guid.NewGuid().ToString("N");
			string errorLog = Path.Combine(site.PhysicalPath, "App_Data/error.log");
			site.Run(t =>
			{
				// LogAll writes to every visible provider. The b_Log row is expected with type 1
				// for this warning and code 7.
				BXLogService.LogAll(7, t, "logged to every visible provider", BXLogMessageType.Warning, "Nordenex.Tests.Log");
				// This message goes to the BXErrorLog provider alone, so it lands in error.log and
				// never in b_Log.
				BXLogService.Providers["BXErrorLog"].LogMessage(new BXLogMessage(8, t + " error", "logged to the error log", BXLogMessageType.Error, "Nordenex.Tests.ErrorLog"));
				// An unknown provider name is expected to raise nothing and to write the message
				// nowhere.
				BXLogService.Providers["NoSuchProvider"].LogMessage(new BXLogMessage(9, t + " nowhere", "logged nowhere", BXLogMessageType.Info, "Nordenex.Tests.Nowhere"));
				return null;
			}, title);

			// The stored source starts with the given source, followed by a line break and server
			// details, so only its first 33 characters are compared.
			Assert.Equal("1|7|Nordenex.Tests.Log\r\n(ServerName: ", site.Scalar(
				"SELECT CAST(type AS nvarchar(10)) + N'|' + CAST(code AS nvarchar(10)) + N'|' + SUBSTRING(source, 1, 33) FROM b_Log WHERE title = N'" + title + "' AND message LIKE N'logged to every visible provider'"));
			// No row is titled with the title plus a space, so neither the error message nor the
			// "nowhere" message reached the table.
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Log WHERE title LIKE N'" + title + " %'"));

			string text = File.ReadAllText(errorLog);
			Assert.Contains("Source: Nordenex.Tests.ErrorLog\nMessage Type: Error\nCode: 8\nTitle: " + title + " error\nMessage: logged to the error log\n", text);
			// The LogAll warning is not in the text file either.
			Assert.DoesNotContain(title + "\n", text);
			Assert.DoesNotContain(title + " nowhere", text);
		}

		[Fact]
		public void DisposeLogAgentKeepsOnlyTheLastRowsOfTheLog()
		{
			string title = "Dispose test " + Guid.NewGuid().ToString("N");
			site.Run(t =>
			{
				// Six rows are written, so with Count 3 the oldest of them fall below last - 3.
				for (int i = 0; i < 6; i++)
					BXLogService.LogAll(i, t, "row " + i, BXLogMessageType.Info);
				return null;
			}, title);
			int last = (int)site.Scalar("SELECT MAX(id) FROM b_Log WHERE title = N'" + title + "'");
			// Rows older than last - 3 must exist before the agent runs, or the wait below would
			// prove nothing.
			Assert.True(Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Log WHERE id < " + (last - 3))) > 0);

			try
			{
				site.Run(_ =>
				{
					BXSchedulerAgent agent = BXSchedulerAgent.GetByName("dispose_log_records");
					// Count 3 together with a start time of now makes the agent due at once.
					agent.Parameters["Count"] = 3;
					agent.StartTime = DateTime.Now;
					agent.Save();
					return null;
				});
				SiteHost.WaitFor(() => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Log WHERE id < " + (last - 3))) == 0);
				Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Log WHERE id = " + last));
				// The four titled rows with ids from last - 3 up to last remain.
				Assert.Equal(4, site.Scalar("SELECT COUNT(*) FROM b_Log WHERE title = N'" + title + "'"));
			}
			finally
			{
				site.Run(_ =>
				{
					BXSchedulerAgent agent = BXSchedulerAgent.GetByName("dispose_log_records");
					// Count goes back to 5000 so that later tests keep their log rows.
					agent.Parameters["Count"] = 5000;
					agent.Save();
					return null;
				});
			}
		}

		#endregion

		#region Scheduler

		[Fact]
		public void SchedulerRanTheBuiltInAgentsAtStartAndRunsASavedAgentWhenItIsDue()
		{
			// Each was created due at once, so a start time in the future is the mark of its run.
			foreach (string builtIn in new[] { "dispose_log_records", "dispose_mailer_events", "clear_file_upload_cache", "file_action" })
				Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Scheduler WHERE name = N'" + builtIn + "' AND active = 1 AND starttime > GETDATE()"));

			string name = "test_" + Guid.NewGuid().ToString("N");
			DateTime saved = DateTime.Now;
			string id = site.Run(n =>
			{
				BXSchedulerAgent agent = new BXSchedulerAgent(n);
				// A one-off agent reusing BXDisposeMailerEventsAgent, due now with a one-hour
				// Period.
				agent.SetClassNameAndAssembly(typeof(BXDisposeMailerEventsAgent));
				agent.Period = TimeSpan.FromHours(1);
				agent.StartTime = DateTime.Now;
				agent.Save();
				return agent.Id.ToString();
			}, name);
			try
			{
				// SetClassNameAndAssembly stores the type's full name and the name of its
				// assembly.
				Assert.Equal("Nordenex.Services.BXDisposeMailerEventsAgent|Nordenex", site.Scalar("SELECT classname + N'|' + assembly FROM b_Scheduler WHERE id = " + id));
				// The scheduler logs "Agent <name> (...) executed" for each run, and the wait ends
				// once the first run has been logged.
				SiteHost.WaitFor(() => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Log WHERE message LIKE N'Agent " + name + " (%) executed'")) == 1);
				DateTime next = (DateTime)site.Scalar("SELECT starttime FROM b_Scheduler WHERE id = " + id);
				// After the run, the start time moves one Period past the run time, so it falls
				// between saved + 1h and now + 1h.
				Assert.InRange(next, saved.AddHours(1), DateTime.Now.AddHours(1));
			}
			finally
			{
				site.Run(agentId => { BXSchedulerAgent.Delete(int.Parse(agentId)); return null; }, id);
			}
		}

		[Fact]
		public void PeriodicAgentCatchesUpFromItsOwnStartTime()
		{
			string name = "test_" + Guid.NewGuid().ToString("N");
			// Starting 35 minutes ago with a 10-minute period means runs are due at start, +10,
			// +20 and +30. That makes four executions, and the next start is start + 40 minutes,
			// the first time in the future.
			DateTime start = DateTime.Now.AddMinutes(-35);
			string id = site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				BXSchedulerAgent agent = new BXSchedulerAgent(parts[0]);
				agent.SetClassNameAndAssembly(typeof(BXDisposeMailerEventsAgent));
				agent.Periodic = true;
				agent.Period = TimeSpan.FromMinutes(10);
				agent.StartTime = new DateTime(long.Parse(parts[1]));
				agent.Save();
				return agent.Id.ToString();
			}, name + "|" + start.Ticks);
			try
			{
				// The wait ends once the start time has moved past now, which means the catch-up
				// runs are over.
				SiteHost.WaitFor(() => (DateTime)site.Scalar("SELECT starttime FROM b_Scheduler WHERE id = " + id) > DateTime.Now);
				Assert.Equal(4, site.Scalar("SELECT COUNT(*) FROM b_Log WHERE message LIKE N'Agent " + name + " (%) executed'"));
				Assert.Equal(start.AddMinutes(40), (DateTime)site.Scalar("SELECT starttime FROM b_Scheduler WHERE id = " + id), TimeSpan.FromSeconds(1));
			}
			finally
			{
				site.Run(agentId => { BXSchedulerAgent.Delete(int.Parse(agentId)); return null; }, id);
			}
		}

		[Fact]
		public void FailingAgentWithoutPeriodIsDeactivatedAndOneWithAPeriodWaitsForItsNextRun()
		{
			string name = "test_" + Guid.NewGuid().ToString("N");
			string ids = site.Run(n =>
			{
				string result = string.Empty;
				// Hours 0 creates an agent without a period, and 1 an agent with a one-hour
				// period. Both name a class that does not exist, so every run fails.
				foreach (int hours in new[] { 0, 1 })
				{
					BXSchedulerAgent agent = new BXSchedulerAgent(n + "_" + hours);
					agent.ClassName = "Nordenex.Services.NoSuchAgent";
					agent.Assembly = "Nordenex";
					agent.Period = TimeSpan.FromHours(hours);
					agent.StartTime = DateTime.Now;
					agent.Save();
					result += (result.Length == 0 ? string.Empty : ",") + agent.Id;
				}
				return result;
			}, name);
			try
			{
				// Each failed run writes one log row whose source names its agent.
				SiteHost.WaitFor(() => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Log WHERE source LIKE N'Nordenex.Services.BXScheduler (Agent: " + name + "_%)%'")) == 2);
				// The _0 agent's row is of type 2, and its message names the missing class.
				Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Log WHERE type = 2 AND source LIKE N'Nordenex.Services.BXScheduler (Agent: " + name + "_0)%' AND message LIKE N'%NoSuchAgent%'"));
				// The agent without a period is switched off after its failure.
				SiteHost.WaitFor(() => Convert.ToInt32(site.Scalar("SELECT COUNT(*) FROM b_Scheduler WHERE name = N'" + name + "_0' AND active = 0")) == 1);
				// The periodic agent stays active, and its next start is more than 50 minutes
				// away, about one Period later.
				Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_Scheduler WHERE name = N'" + name + "_1' AND active = 1 AND starttime > DATEADD(minute, 50, GETDATE())"));
			}
			finally
			{
				site.Run(agentIds =>
				{
					foreach (string agentId in agentIds.Split(','))
						BXSchedulerAgent.Delete(int.Parse(agentId));
					return null;
				}, ids);
			}
		}

		#endregion

		#region Mail

		[Fact]
		public void CommandOfAMailEventTypeQueuesAMailThatIsFilledAndSentToTheSmtpServer()
		{
			string login = "user" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (SmtpServer smtp = new SmtpServer(site))
			{
				string template = site.Run(_ =>
				{
					// The # placeholders are filled from the command's parameters (LOGIN, EMAIL)
					// and from site values such as the default sender, site name, server name and
					// application path. The template applies to site en.
					BXMailerTemplate item = new BXMailerTemplate("PasswordRecovery");
					item.Active = true;
					item.EmailFrom = "#DEFAULT_EMAIL_FROM#";
					item.EmailTo = "#EMAIL#";
					item.Subject = "Password of #LOGIN# at #SITE_NAME#";
					item.Message = "Hello #LOGIN#, sign in at http://#SERVER_NAME##APPLICATION_PATH#/login.aspx";
					item.BodyType = BXMailerTemplateBodyType.Text;
					item.Bcc = string.Empty;
					item.Sites.Add("en");
					item.Save();
					return item.Id.ToString();
				});
				string page = "mail" + login + ".aspx";
				File.WriteAllText(Path.Combine(site.PhysicalPath, page),
					"<%@ Page Language=\"C#\" %><%@ Import Namespace=\"Nordenex.Modules\" %><%\n"
					+ "BXCommand command = new BXCommand(\"Nordenex.Main.PasswordRecovery\");\n"
					+ "command.Parameters[\"LOGIN\"] = Request.QueryString[\"login\"];\n"
					+ "command.Parameters[\"EMAIL\"] = Request.QueryString[\"email\"];\n"
					+ "command.Send();\n"
					+ "Response.Write(command.CommandResultDictionary[\"PasswordRecovery\"].CommandResult == BXCommandResultType.Ok);\n"
					+ "%>");
				try
				{
					// The page writes True when the command reported Ok for the PasswordRecovery
					// event.
					Assert.Equal("True", site.Request("GET", "/" + page + "?login=" + login + "&email=" + login + "%40example.org").Body);
					// The queued event stores the template name lower-cased, together with the
					// site.
					Assert.Equal("passwordrecovery|en", site.Scalar("SELECT template + N'|' + site FROM b_MailerEvents WHERE parameters LIKE N'%" + login + "%'"));
					// Status Y marks the event as sent, which the mail at the server then
					// confirms.
					SiteHost.WaitFor(() => (string)site.Scalar("SELECT status FROM b_MailerEvents WHERE parameters LIKE N'%" + login + "%'") == "Y");

					string mail = smtp.Single();
					Assert.Contains("From: site@example.org", mail);
					Assert.Contains("To: " + login + "@example.org", mail);
					Assert.Contains("Subject: Password of " + login + " at Nordenex", mail);
					Assert.Contains("Hello " + login + ", sign in at http://127.0.0.1:8080/login.aspx", mail);
				}
				finally
				{
					File.Delete(Path.Combine(site.PhysicalPath, page));
					site.Run(templateId => { BXMailerTemplate.Delete(int.Parse(templateId)); return null; }, template);
				}
			}
		}

		[Fact]
		public void EventNamingItsTemplateByIdIsSentWithItAndOneWithoutTemplateIsMarked()
		{
			string name = "test" + Guid.NewGuid().ToString("N");
			using (SmtpServer smtp = new SmtpServer(site))
			{
				string template = site.Run(n =>
				{
					BXMailerTemplate item = new BXMailerTemplate(n);
					item.Active = true;
					item.EmailFrom = "#FROM#";
					item.EmailTo = "#TO#";
					item.Subject = "By id";
					item.Message = "<b>#TEXT#</b>";
					item.BodyType = BXMailerTemplateBodyType.Html;
					item.Bcc = "#TO#";
					item.Sites.Add("en");
					item.Save();

					BXMailerEvent byId = new BXMailerEvent();
					byId.TemplateId = item.Id;
					byId.Site = "en";
					byId.Parameters["FROM"] = "from@example.org";
					byId.Parameters["TO"] = n + "@example.org";
					byId.Parameters["TEXT"] = n;
					// A parameter without a value is read back from the queue as such.
					byId.Parameters["NOTE"] = null;
					byId.Send();

					BXMailerEvent unknown = new BXMailerEvent();
					// No template has this name.
					unknown.Template = n + "Missing";
					unknown.Site = "en";
					unknown.Parameters["TEXT"] = n;
					unknown.Send();
					return item.Id.ToString();
				}, name);
				try
				{
					// An event whose template name matches nothing is marked O, and its name is
					// stored lower-cased.
					SiteHost.WaitFor(() => (string)site.Scalar("SELECT status FROM b_MailerEvents WHERE template = N'" + name + "missing'") == "O");
					// The event sent by TemplateId keeps an empty template name and reaches status
					// Y.
					SiteHost.WaitFor(() => (string)site.Scalar("SELECT status FROM b_MailerEvents WHERE template = N'' AND template_id = " + template) == "Y");
					string mail = smtp.Single();
					// The template's Html body type makes the mail text/html, with the #TEXT#
					// value inside the bold tags.
					Assert.Contains("Content-Type: text/html", mail);
					Assert.Contains("<b>" + name + "</b>", mail);
				}
				finally
				{
					site.Run(templateId => { BXMailerTemplate.Delete(int.Parse(templateId)); return null; }, template);
				}
			}
		}

		[Fact]
		public void EventThatTheSmtpServerDoesNotTakeIsMarkedFailed()
		{
			string name = "test" + Guid.NewGuid().ToString("N");
			// A free port that nobody listens on. PointMailerAt switches the mailer to it and
			// returns the previous options, which the finally block hands back to RestoreMailer.
			int closed = SmtpServer.FreePort();
			string[] options = SmtpServer.PointMailerAt(site, "127.0.0.1", closed);
			string template = null;
			try
			{
				template = site.Run(n =>
				{
					BXMailerTemplate item = new BXMailerTemplate(n);
					item.Active = true;
					item.EmailFrom = "from@example.org";
					item.EmailTo = "to@example.org";
					item.Subject = "Refused";
					item.Message = "Refused";
					item.BodyType = BXMailerTemplateBodyType.Text;
					item.Bcc = string.Empty;
					item.Sites.Add("en");
					item.Save();

					BXMailerEvent mail = new BXMailerEvent();
					mail.Template = n;
					mail.Site = "en";
					mail.Send();
					return item.Id.ToString();
				}, name);
				// The mailer cannot deliver to the closed port, so the event ends with status F.
				SiteHost.WaitFor(() => (string)site.Scalar("SELECT status FROM b_MailerEvents WHERE template = N'" + name + "'") == "F");
			}
			finally
			{
				SmtpServer.RestoreMailer(site, options);
				// The template exists only if the Run above succeeded, so it is deleted only then.
				if (template != null)
					site.Run(templateId => { BXMailerTemplate.Delete(int.Parse(templateId)); return null; }, template);
			}
		}

		#endregion
	}
}
