using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Nordenex.Configuration;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Debian's aiosmtpd on a free port of this machine, keeping what it receives in a maildir,
	/// with the site's mail options pointing at it while it runs.
	/// </summary>
	internal sealed class SmtpServer : IDisposable
	{
		/// <summary>
		/// Debian's own Python, where python3-aiosmtpd is installed.
		/// </summary>
		private const string Python = "/usr/bin/python3";

		private readonly SiteHost site;
		private readonly Process process;
		private readonly string maildir;
		private readonly string[] options;

		public SmtpServer(SiteHost site)
		{
			this.site = site;
			int port = FreePort();
			maildir = Path.Combine(Path.GetTempPath(), "nordenex-mail-" + Guid.NewGuid().ToString("N"));
			ProcessStartInfo start = new ProcessStartInfo(Python, "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + maildir);
			start.UseShellExecute = false;
			process = Process.Start(start);
			WaitFor(() =>
			{
				Assert.False(process.HasExited, "aiosmtpd did not start: python3-aiosmtpd is needed.");
				try
				{
					using (new TcpClient("127.0.0.1", port))
						return true;
				}
				catch (SocketException)
				{
					return false;
				}
			});
			options = PointMailerAt(site, "127.0.0.1", port);
		}

		/// <summary>
		/// The one mail received, as the server stored it.
		/// </summary>
		public string Single()
		{
			WaitFor(() => Directory.Exists(Path.Combine(maildir, "new")) && Directory.GetFiles(Path.Combine(maildir, "new")).Length > 0);
			return File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(maildir, "new"))));
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Sets the mail options as the settings page does and returns the old values.
		/// </summary>
		public static string[] PointMailerAt(SiteHost site, string host, int port)
		{
			return site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				string old = BXOptionManager.GetOptionString("main", "MailerSmtpHost", string.Empty)
					+ "|" + BXOptionManager.GetOptionInt("main", "MailerSmtpPort", 25)
					+ "|" + BXOptionManager.GetOptionString("main", "MailerDefaultEmailFrom", string.Empty);
				BXOptionManager.SetOptionString("main", "MailerSmtpHost", parts[0]);
				BXOptionManager.SetOptionInt("main", "MailerSmtpPort", int.Parse(parts[1]));
				BXOptionManager.SetOptionString("main", "MailerDefaultEmailFrom", parts[2]);
				BXMailer.ReloadSettings();
				return old;
			}, host + "|" + port + "|site@example.org").Split('|');
		}

		public static void RestoreMailer(SiteHost site, string[] options)
		{
			PointMailerAt(site, options[0], int.Parse(options[1]));
			site.Run(from => { BXOptionManager.SetOptionString("main", "MailerDefaultEmailFrom", from); return null; }, options[2]);
		}

		public void Dispose()
		{
			try
			{
				RestoreMailer(site, options);
			}
			finally
			{
				process.Kill();
				process.WaitForExit();
				if (Directory.Exists(maildir))
					Directory.Delete(maildir, true);
			}
		}

		/// <summary>
		/// Waits up to 20 seconds for what the site's background threads do.
		/// </summary>
		private static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "Timed out waiting for the site.");
				Thread.Sleep(100);
			}
		}
	}
}
