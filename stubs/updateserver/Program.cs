// A stand-in for the vendor's update server that the site updater (009_SiteUpdater) asks: it answers the
// updater's POSTs from a folder of update packages. The list script (/nordenex/updates.net/net_updater_list.php)
// answers action=check and action=download with a manifest of the module versions in the folder that are newer
// than the m_<module> versions the request sends (or of every version of a module the request does not name),
// and names /download as the package address; /download answers the same request with the package: a gzip
// stream of records (5 bytes of header length, the header "<size>|<path>", the content), /update_info.xml
// first with the count and size of the other records. Registration and activation are always refused
// (a /DATA/ERROR answer); the settings report to the base address is taken and answered with nothing.
//
// Package folder: <folder>/<module id>/<version>/ holds the files of that version of the module as they lie
// under ~/nordenex/modules/<module id>/ (install/system/..., install/bin/..., <name>.<version>.sqlupdater,
// <name>.<version>.command); an optional <folder>/<module id>/<version>.xml is a <VERSION> element whose
// children (DESCRIPTION, VERSION_CONTROL) go into the manifest.
//
// Start: dotnet run --project stubs/updateserver -- --port 8091 --packages stubs/updateserver/packages
// (listens on 127.0.0.1 only; --port 0 takes a free port, the first line printed names it).

using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Nordenex.Stubs.UpdateServer
{
	/// <summary>Reads the command line and answers the updater's requests.</summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 8091;
			string packages = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--packages": packages = args[i + 1]; break;
					default:
						Console.Error.WriteLine("Unknown option " + args[i]);
						return 2;
				}
			}
			if (packages == null || !Directory.Exists(packages))
			{
				Console.Error.WriteLine("Usage: updateserver-standin --port 8091 --packages <folder>");
				return 2;
			}

			PackageFolder folder = new PackageFolder(Path.GetFullPath(packages));
			WebApplicationBuilder builder = WebApplication.CreateBuilder();
			builder.Logging.ClearProviders();
			WebApplication app = builder.Build();
			app.Urls.Add("http://127.0.0.1:" + port);
			app.MapPost("/nordenex/updates.net/net_updater_list.php", context => List(context, folder));
			app.MapPost("/download", context => Download(context, folder));
			app.MapPost("/", context => Reply(context, "text/xml", UpdateManifest.Empty()));
			app.Start();
			foreach (string url in app.Urls)
				Console.WriteLine("Update server stand-in listening on " + url + ", packages in " + folder.Root);
			app.WaitForShutdown();
			return 0;
		}

		/// <summary>
		/// The list script: a manifest for check and download, a refusal for register, activate and
		/// anything else.
		/// </summary>
		private static async Task List(HttpContext context, PackageFolder folder)
		{
			IFormCollection form = await context.Request.ReadFormAsync();
			string action = form["action"];
			byte[] answer;
			switch (action)
			{
				case "check":
				case "download":
					answer = UpdateManifest.List(folder.Offer(form), "http://" + context.Request.Host + "/download");
					break;
				case "register":
				case "activate":
					answer = UpdateManifest.Error("LICENSE", "This update server registers and activates no installation");
					break;
				default:
					answer = UpdateManifest.Error("ACTION", "Unknown action '" + action + "'");
					break;
			}
			await Reply(context, "text/xml", answer);
		}

		/// <summary>
		/// The package of what the list script offers for the same request.
		/// </summary>
		private static async Task Download(HttpContext context, PackageFolder folder)
		{
			IFormCollection form = await context.Request.ReadFormAsync();
			await Reply(context, "application/octet-stream", UpdateManifest.Package(folder.Offer(form)));
		}

		private static Task Reply(HttpContext context, string contentType, byte[] body)
		{
			context.Response.ContentType = contentType;
			context.Response.ContentLength = body.Length;
			return context.Response.Body.WriteAsync(body, 0, body.Length);
		}
	}
}
