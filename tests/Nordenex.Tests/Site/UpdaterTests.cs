using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Nordenex.Services;
using SiteUpdater;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The site updater of a site of its own, asking an update server stand-in of its own.
	/// </summary>
	[Collection("Site")]
	public class UpdaterTests
	{
		/// <summary>
		/// The only test with autoStart true, so the download here is done by the poller's own
		/// thread, not by a direct call.
		/// </summary>
		[Fact]
		public void PollerFindsANewerModuleDownloadsAndVerifiesItAndWritesItsConfigAndLog()
		{
			using (UpdateServer server = new UpdateServer("newer"))
			using (SiteHost site = Site(server, true))
			{
				Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
				string updates = Path.Combine(site.PhysicalPath, "nordenex/updates");
				// The poller runs apart from the test, so every file check below waits until the
				// log records the end of the download phase.
				string log = WaitForLog(updates, "Successful complete phase Finalizing of type Downloading");
				Assert.Contains("BXPoller.RunThread, updatesAvailable=True", log);
				Assert.Contains("&m_main=1.0.0", log);
				Assert.Contains("downloadSource=" + server.Url + "/download", log);

				// storage.config records each downloaded version and the package file name; the
				// next lines check that the named package file exists.
				XmlDocument storage = Load(updates, "storage.config");
				Assert.Equal("1.0.1", storage.SelectSingleNode("/BXUpdaterStorage/StorageFile/modules/module[@moduleId='main']/versions/version/@version").Value);
				Assert.True(File.Exists(Path.Combine(updates, storage.SelectSingleNode("/BXUpdaterStorage/StorageFile/@fileName").Value)));
				XmlDocument config = Load(updates, "updater.config");
				Assert.Equal(server.Url, config.SelectSingleNode("/BXUpdaterConfig/updateUrl").InnerText);
				// Only the date part in yyyy-MM-dd form is compared, so whatever follows it in
				// lastUpdateCheck is not checked.
				Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), config.SelectSingleNode("/BXUpdaterConfig/lastUpdateCheck").InnerText);
				// proso must be exactly eight lowercase hex digits.
				Assert.Matches("^[0-9a-f]{8}$", config.SelectSingleNode("/BXUpdaterConfig/proso").InnerText);
				// Downloaded, not installed.
				Assert.Equal("1.0.0|main:1.0.1", site.Run(_ =>
				{
					BXSiteUpdater updater = BXSiteUpdater.GetUpdater();
					string downloaded = string.Empty;
					// Appends moduleId:version with no separator, so one downloaded version gives
					// "main:1.0.1" while the installed main is still 1.0.0.
					foreach (BXUpdaterModule module in updater.GetDownloadedModulesUpdates().Values)
						foreach (BXUpdaterVersion version in module.versions.Keys)
							downloaded += module.moduleId + ":" + version;
					return BXUpdaterModuleManager.GetCurrentVersions()["main"] + "|" + downloaded;
				}));
			}
		}

		[Fact]
		public void CheckAndDownloadFindNothingWhenNoPackageIsNewerThanTheInstalledModules()
		{
			using (UpdateServer server = new UpdateServer("current"))
			using (SiteHost site = Site(server, false))
			{
				Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
				// "False|0": nothing newer is found, and after DownloadUpdate the storage holds no
				// files.
				Assert.Equal("False|0", site.Run(_ =>
				{
					BXSiteUpdater updater = BXSiteUpdater.GetUpdater();
					bool available = updater.CheckForUpdates();
					updater.DownloadUpdate();
					return available + "|" + updater.Storage.Files.Count;
				}));
				string updates = Path.Combine(site.PhysicalPath, "nordenex/updates");
				string log = File.ReadAllText(Path.Combine(updates, "_updater_log.config"));
				Assert.Contains("BXSiteUpdater.CheckForUpdates, updatesAvailable=False", log);
				Assert.Contains("Successful complete phase Complete of type Downloading", log);
				// No BXDownloader.LoadUpdates entry shows that nothing was fetched from the
				// server.
				Assert.DoesNotContain("BXDownloader.LoadUpdates", log);
				Assert.Empty(Directory.GetFiles(updates, "*.gzip"));
				Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Load(updates, "updater.config").SelectSingleNode("/BXUpdaterConfig/lastUpdateCheck").InnerText);
			}
		}

		[Fact]
		public void UpdateSiteAppliesTheDownloadedPackageToTheSite()
		{
			using (UpdateServer server = new UpdateServer("newer"))
			using (SiteHost site = Site(server, false))
			{
				Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
				// This probe file in nordenex/cache must be gone after UpdateSite (asserted
				// below).
				string cached = Path.Combine(site.PhysicalPath, "nordenex/cache/update-probe.txt");
				Directory.CreateDirectory(Path.GetDirectoryName(cached));
				File.WriteAllText(cached, "cached");

				// "True|1.0.1|0|False|True": an update is found, main becomes 1.0.1, storage is
				// emptied, a second check finds nothing, and the site is still a trial.
				Assert.Equal("True|1.0.1|0|False|True", site.Run(_ =>
				{
					BXSiteUpdater updater = BXSiteUpdater.GetUpdater();
					bool available = updater.CheckForUpdates();
					updater.DownloadUpdate();
					updater.UpdateSite(null, null);
					return available + "|" + BXUpdaterModuleManager.GetCurrentVersions()["main"] + "|" + updater.Storage.Files.Count + "|" + updater.CheckForUpdates() + "|" + updater.IsTrialVersion();
				}));
				// The module's files, its install/system in ~/nordenex since main is installed, its
				// SQL and its commands; the scripts themselves are not copied.
				Assert.Equal("The main module 1.0.1.\n", File.ReadAllText(Path.Combine(site.PhysicalPath, "nordenex/update-notes/main-1.0.1.txt")));
				// The .sqlupdater script ran, as the b_Options row shows, but the script is not
				// left in the module folder.
				Assert.False(File.Exists(Path.Combine(site.PhysicalPath, "nordenex/modules/main/options.1.0.1.sqlupdater")));
				Assert.Equal("1.0.1", site.Scalar("SELECT Value FROM b_Options WHERE EntityId = N'main' AND Name = N'UpdatedTo'"));
				Assert.False(File.Exists(cached));
				string updates = Path.Combine(site.PhysicalPath, "nordenex/updates");
				Assert.Contains("Successful complete phase Finalizing of type Updating. Modules: main (1.0.1)", File.ReadAllText(Path.Combine(updates, "_updater_log.config")));
				Assert.Empty(Directory.GetFiles(updates, "*.gzip"));
				// After a successful update, the backup folder is removed too.
				Assert.False(Directory.Exists(Path.Combine(updates, "__update_backup")));

				// A move that goes on past errors keeps each file it could not copy, and its folder.
				string from = Path.Combine(site.PhysicalPath, "move-from"), to = Path.Combine(site.PhysicalPath, "move-to");
				// sub/kept.txt exists in both folders, so moving it meets an existing file while
				// moved.txt does not.
				Directory.CreateDirectory(Path.Combine(from, "sub"));
				Directory.CreateDirectory(Path.Combine(to, "sub"));
				File.WriteAllText(Path.Combine(from, "moved.txt"), "moved");
				File.WriteAllText(Path.Combine(from, "sub/kept.txt"), "new");
				File.WriteAllText(Path.Combine(to, "sub/kept.txt"), "old");
				site.Run(paths =>
				{
					// site.Run passes one string, so both paths travel joined by '|' and are split
					// here.
					BXUpdaterHelper.CopyDirectory(paths.Split('|')[0], paths.Split('|')[1], BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.Move, null, false, true);
					return null;
				}, from + "|" + to);
				// moved.txt reached the target and left the source; kept.txt stays "new" in the
				// source and "old" in the target, so the file that was not copied is kept along
				// with its folder.
				Assert.Equal("moved|new|old", File.ReadAllText(Path.Combine(to, "moved.txt")) + "|" + File.ReadAllText(Path.Combine(from, "sub/kept.txt")) + "|" + File.ReadAllText(Path.Combine(to, "sub/kept.txt")));
				Assert.False(File.Exists(Path.Combine(from, "moved.txt")));
			}
		}

		[Fact]
		public void UpdateSiteRefusesAVersionWhoseRequiredModuleVersionIsNeitherInstalledNorDownloaded()
		{
			using (UpdateServer server = new UpdateServer("unmet"))
			using (SiteHost site = Site(server, false))
			{
				Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
				// "True|1.0.0|1": the update is found and downloaded but not applied, so main
				// stays 1.0.0 and the package stays in storage.
				Assert.Equal("True|1.0.0|1", site.Run(_ =>
				{
					BXSiteUpdater updater = BXSiteUpdater.GetUpdater();
					bool available = updater.CheckForUpdates();
					updater.DownloadUpdate();
					updater.UpdateSite(null, null);
					return available + "|" + BXUpdaterModuleManager.GetCurrentVersions()["main"] + "|" + updater.Storage.Files.Count;
				}));
				string log = File.ReadAllText(Path.Combine(site.PhysicalPath, "nordenex/updates/_updater_log.config"));
				// The pattern accepts either line ending before the message line, which must
				// mention main and communicationutility.
				Assert.Matches("UPDATE FAILED on phase Validating of type Updating with the following error message:\r?\n.* main .* communicationutility", log);
			}
		}

		[Fact]
		public void RegisterAndActivateAreRefusedAndTheSiteStaysATrial()
		{
			using (UpdateServer server = new UpdateServer("current"))
			using (SiteHost site = Site(server, false))
			{
				Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
				string main = File.ReadAllText(Path.Combine(site.PhysicalPath, "nordenex/modules/main/module.config"));
				// Registration reports failure with the server's message, activation throws that
				// same message, the site stays a trial, and CalcLeft reports a limit with 30 days
				// left.
				Assert.Equal("False [LICENSE] This update server registers and activates no installation. |[LICENSE] This update server registers and activates no installation. |True|True 30", site.Run(_ =>
				{
					BXSiteUpdater updater = BXSiteUpdater.GetUpdater();
					string registered = null;
					// The handler is attached before RegisterSystem; if the event were not raised
					// during the call, registered would stay null and the expected string would
					// not match.
					updater.OnRegisterComplete += (sender, e) => registered = e.UpdateSucceeded + " " + e.FailureException.Message;
					updater.RegisterSystem();
					string activated = "activated";
					try
					{
						updater.ActivateSystem("Owner", "1", "owner@example.com", "http://127.0.0.1/", "Contact", "2", "contact@example.com", "", true, "Name", "Last", "owner", "Owner!123");
					}
					catch (Exception ex)
					{
						activated = ex.Message;
					}
					int days;
					bool limited = BXHashAdminManager.CalcLeft(out days);
					BXHashAdminManager.Check();
					return registered + "|" + activated + "|" + updater.IsTrialVersion() + "|" + limited + " " + days;
				}));
				// The refused activation must leave the main module's config byte for byte
				// unchanged.
				Assert.Equal(main, File.ReadAllText(Path.Combine(site.PhysicalPath, "nordenex/modules/main/module.config")));
			}
		}

		/// <summary>
		/// A site whose updater asks the given server; with autoStart its poller checks a second
		/// after the start.
		/// </summary>
		private static SiteHost Site(UpdateServer server, bool autoStart)
		{
			// autoStart is written as "True" or "False" text, and initialPollInterval is 1.
			return new SiteHost("<BXUpdaterConfig><updateUrl>" + server.Url + "</updateUrl><autoStart>" + autoStart + "</autoStart><initialPollInterval>1</initialPollInterval></BXUpdaterConfig>");
		}

		/// <summary>
		/// Reads the log only after its size has held for two seconds: under Mono a read that is
		/// open while the poller appends makes the log drop that line.
		/// </summary>
		private static string WaitForLog(string updates, string text)
		{
			string file = Path.Combine(updates, "_updater_log.config");
			Stopwatch watch = Stopwatch.StartNew();
			// -1 stands for a missing file, so the file's first appearance counts as a change.
			long length = -1;
			Stopwatch quiet = Stopwatch.StartNew();
			while (true)
			{
				FileInfo info = new FileInfo(file);
				long now = info.Exists ? info.Length : -1;
				bool timedOut = watch.Elapsed > TimeSpan.FromMinutes(1);
				// After a minute, changes no longer restart the quiet timer, so a growing log
				// cannot delay the final read.
				if (now != length && !timedOut)
				{
					length = now;
					quiet.Restart();
				}
				else if (quiet.Elapsed > TimeSpan.FromSeconds(2) || timedOut)
				{
					string log = info.Exists ? File.ReadAllText(file) : string.Empty;
					if (log.Contains(text) || timedOut)
					{
						// On timeout, this fails the test and shows the log that was read.
						Assert.Contains(text, log);
						return log;
					}
					quiet.Restart();
				}
				Thread.Sleep(200);
			}
		}

		/// <summary>
		/// Parses one XML file in the updates folder; a missing file makes Load throw.
		/// </summary>
		private static XmlDocument Load(string updates, string file)
		{
			XmlDocument document = new XmlDocument();
			document.Load(Path.Combine(updates, file));
			return document;
		}
	}
}
