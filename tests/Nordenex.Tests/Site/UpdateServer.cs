using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The update server stand-in (stubs/updateserver, built with the solution) on a free port,
	/// answering from one of the package folders under UpdaterPackages.
	/// </summary>
	public sealed class UpdateServer : IDisposable
	{
		/// <summary>The address to give the updater as its updateUrl.</summary>
		public readonly string Url;
		private readonly Process process;

		public UpdateServer(string packages)
		{
			string repository = SiteHost.FindRepository();
			string program = Path.Combine(repository, "stubs/updateserver/bin/Debug/net10.0/updateserver-standin.dll");
			string folder = Path.Combine(repository, "tests/Nordenex.Tests/Site/UpdaterPackages", packages);
			if (!File.Exists(program))
				throw new InvalidOperationException("The update server stand-in is not built: dotnet build stubs/updateserver");
			ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + program + "\" --port 0 --packages \"" + folder + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			process = Process.Start(start);
			// The first line names the address it listens on.
			string line = process.StandardOutput.ReadLine();
			Match match = Regex.Match(line ?? string.Empty, @"http://127\.0\.0\.1:\d+");
			if (!match.Success)
			{
				Dispose();
				throw new InvalidOperationException("The update server stand-in did not start: " + line);
			}
			Url = match.Value;
		}

		public void Dispose()
		{
			try
			{
				process.Kill();
			}
			catch (InvalidOperationException)
			{
			}
			process.Dispose();
		}
	}
}
