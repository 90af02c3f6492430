using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using Xunit;

// The test classes run one at a time: Mono's runtime can crash (in its type loader) when a test
// loads types in the test domain while the site's domain is being created and started.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Hosts a copy of web/ in-process with System.Web.Hosting, on a database of its own on the SQL
	/// Server stand-in that .ci/run starts: the first request starts the site as the web server
	/// would, so Global.asax installs the database and stamps the trial.
	/// </summary>
	public sealed class SiteHost : IDisposable
	{
		public readonly string PhysicalPath;
		public readonly string ConnectionString;
		private SiteHostDomain domain;

		/// <summary>
		/// The User-Agent header of the requests (none when null), e.g. a browser's, which the
		/// site's browser capabilities read.
		/// </summary>
		public string UserAgent;

		public SiteHost()
			: this("<BXUpdaterConfig><updateUrl>http://127.0.0.1:1</updateUrl></BXUpdaterConfig>")
		{
		}

		/// <summary>
		/// A site whose updater reads the given updater.config (the updater tests point it at an
		/// update server of their own).
		/// </summary>
		internal SiteHost(string updaterConfig)
		{
			string repository = FindRepository();
			PhysicalPath = Path.Combine(Path.GetTempPath(), "nordenex-site-" + Guid.NewGuid().ToString("N"));
			CopyFolder(Path.Combine(repository, "web"), PhysicalPath);
			// The test assembly and what it references go beside the site's own, where the site's
			// domain finds them (the site looks at the attributes of every assembly it loads); the
			// modules' assemblies stay where the site keeps them until a module is installed.
			HashSet<string> siteAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string assembly in Directory.GetFiles(PhysicalPath, "*.dll", SearchOption.AllDirectories))
				siteAssemblies.Add(Path.GetFileName(assembly));
			string tests = Path.GetDirectoryName(new Uri(typeof(SiteHost).Assembly.CodeBase).LocalPath);
			foreach (string assembly in Directory.GetFiles(tests, "*.dll"))
				if (!siteAssemblies.Contains(Path.GetFileName(assembly)))
					File.Copy(assembly, Path.Combine(PhysicalPath, "bin", Path.GetFileName(assembly)));

			string webConfig = Path.Combine(PhysicalPath, "web.config");
			string database = "nordenex_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string text = Regex.Replace(File.ReadAllText(webConfig), "Initial Catalog=[^;\"]*", "Initial Catalog=" + database);
			File.WriteAllText(webConfig, text);
			ConnectionString = Regex.Match(text, "connectionString=\"([^\"]*)\"").Groups[1].Value;

			// The site updater asks no server off this machine.
			Directory.CreateDirectory(Path.Combine(PhysicalPath, "nordenex/updates"));
			File.WriteAllText(Path.Combine(PhysicalPath, "nordenex/updates/updater.config"), updaterConfig);

			domain = (SiteHostDomain)ApplicationHost.CreateApplicationHost(typeof(SiteHostDomain), "/", PhysicalPath);
		}

		/// <summary>
		/// Sends one request through the site's pipeline.
		/// </summary>
		public SiteResponse Request(string method, string path, string form = null, string cookies = null)
		{
			return domain.Process(method, path, form, cookies, UserAgent);
		}

		/// <summary>
		/// Posts one file as a browser's upload form does (multipart/form-data).
		/// </summary>
		public SiteResponse Upload(string path, string field, string fileName, string contentType, byte[] content, string cookies = null)
		{
			string boundary = "----nordenex" + Guid.NewGuid().ToString("N");
			MemoryStream body = new MemoryStream();
			byte[] head = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"" + fileName + "\"\r\nContent-Type: " + contentType + "\r\n\r\n");
			byte[] tail = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
			body.Write(head, 0, head.Length);
			body.Write(content, 0, content.Length);
			body.Write(tail, 0, tail.Length);
			return domain.Process("POST", path, body.ToArray(), "multipart/form-data; boundary=" + boundary, cookies, UserAgent);
		}

		/// <summary>
		/// Starts the site's application again on the same copy and database, as the web server
		/// does after the application has unloaded itself (e.g. when its bin folder changed).
		/// </summary>
		public void Restart()
		{
			domain = (SiteHostDomain)ApplicationHost.CreateApplicationHost(typeof(SiteHostDomain), "/", PhysicalPath);
		}

		/// <summary>
		/// Runs code inside the site's application domain; the delegate must capture nothing.
		/// </summary>
		public string Run(Func<string, string> code, string argument = null)
		{
			return domain.Run(code, argument);
		}

		/// <summary>
		/// Runs code that changes the site's bin, then ends and unloads the application as the
		/// change would (Restart starts it again). The domain is unloaded from here once the code
		/// has returned: Mono can hang or crash when a domain unloads under a call still inside it
		/// or while another domain is being created.
		/// </summary>
		public void RunUntilUnloaded(Func<string, string> code)
		{
			domain.RunWithoutRestart(code, null);
			AppDomain.Unload(domain.End());
		}

		/// <summary>
		/// Signs in through the login page; the cookies to send as the signed-in user.
		/// </summary>
		public string SignIn(string name, string password)
		{
			SiteResponse page = Request("GET", "/login.aspx");
			string form = "__VIEWSTATE=" + System.Web.HttpUtility.UrlEncode(page.Hidden("__VIEWSTATE"))
				+ "&__EVENTVALIDATION=" + System.Web.HttpUtility.UrlEncode(page.Hidden("__EVENTVALIDATION"))
				+ "&ctl00%24Content%24tbxLogin=" + System.Web.HttpUtility.UrlEncode(name)
				+ "&ctl00%24Content%24tbxPassword=" + System.Web.HttpUtility.UrlEncode(password)
				+ "&ctl00%24Content%24SignIn=Sign+in";
			SiteResponse signIn = Request("POST", "/login.aspx", form, page.CookieHeader);
			Assert.Equal(302, signIn.Status);
			return signIn.CookieHeader;
		}

		/// <summary>
		/// Whether the site loads a module: "loaded", or "refused" while a module it depends on is
		/// missing.
		/// </summary>
		public string LoadModule(string id)
		{
			return Run(name =>
			{
				try
				{
					Nordenex.Modules.BXModuleManager.LoadModule(name);
					return "loaded";
				}
				catch (InvalidOperationException)
				{
					return "refused";
				}
			}, id);
		}

		/// <summary>
		/// Installs a module (or uninstalls it) from a page of the site as its administrator; the
		/// change of the site's bin ends the application, which then starts again.
		/// </summary>
		public void InstallModule(string id, bool uninstall = false)
		{
			string page = Path.Combine(PhysicalPath, "module-install.aspx");
			if (!File.Exists(page))
				File.WriteAllText(page, "<%@ Page Language=\"C#\" %>\n<%@ Import Namespace=\"Nordenex.Modules\" %>\n<script runat=\"server\">\n"
					+ "protected override void Render(HtmlTextWriter writer)\n{\n"
					+ "\tBXModuleInstallOptions all = BXModuleInstallOptions.Database | BXModuleInstallOptions.Files | BXModuleInstallOptions.Data | BXModuleInstallOptions.Events;\n"
					+ "\tif (Request[\"uninstall\"] != null)\n\t\tBXModuleManager.Uninstall(BXModuleManager.GetModule(Request[\"id\"]).GetInstaller(), all);\n"
					+ "\telse\n\t\tBXModuleManager.Install(BXModuleManager.LoadModule(Request[\"id\"]).GetInstaller(), all);\n"
					+ "\twriter.Write(\"[done]\");\n}\n</script>\n");
			string cookie = SignIn("admin", "Nordenex!1");
			domain.RunWithoutRestart(_ => null, null);
			SiteResponse response = Request("GET", "/module-install.aspx?id=" + id + (uninstall ? "&uninstall=1" : ""), null, cookie);
			AppDomain.Unload(domain.End());
			Restart();
			Assert.True(response.Body.Contains("[done]"), response.Body);
			SiteResponse after = Request("GET", "/Default.aspx");
			Assert.True(200 == after.Status, after.Body);
		}

		/// <summary>
		/// Waits up to 30 seconds for what the site's background threads do.
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "Timed out waiting for the site.");
				System.Threading.Thread.Sleep(100);
			}
		}

		public object Scalar(string sql)
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				connection.Open();
				return command.ExecuteScalar();
			}
		}

		public void Dispose()
		{
			try
			{
				domain.Stop();
			}
			catch (Exception)
			{
			}
			try
			{
				Directory.Delete(PhysicalPath, true);
			}
			catch (IOException)
			{
			}
		}

		internal static string FindRepository()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			while (folder != null && !File.Exists(Path.Combine(folder, "Nordenex.sln")))
				folder = Path.GetDirectoryName(folder);
			if (folder == null)
				throw new InvalidOperationException("Nordenex.sln not found above the test assembly.");
			return folder;
		}

		private static void CopyFolder(string source, string target)
		{
			Directory.CreateDirectory(target);
			foreach (string file in Directory.GetFiles(source))
				File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
			foreach (string folder in Directory.GetDirectories(source))
			{
				string name = Path.GetFileName(folder);
				if (name == "cache" || name == "updates")
					continue;
				CopyFolder(folder, Path.Combine(target, name));
			}
			string stamp = Path.Combine(target, "systemuser.dat");
			if (File.Exists(stamp))
				File.Delete(stamp);
		}
	}

	[CollectionDefinition("Site")]
	public sealed class SiteCollection : ICollectionFixture<SiteHost>
	{
	}

	/// <summary>
	/// What a request through the hosted site answered.
	/// </summary>
	[Serializable]
	public sealed class SiteResponse
	{
		public int Status;
		public string Body;
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public List<string> Cookies = new List<string>();

		/// <summary>
		/// The cookies set by this response, as a Cookie header sends them back.
		/// </summary>
		public string CookieHeader
		{
			get
			{
				List<string> pairs = new List<string>();
				foreach (string cookie in Cookies)
					pairs.Add(cookie.Split(';')[0]);
				return string.Join("; ", pairs);
			}
		}

		/// <summary>
		/// The value of a hidden field of the page's form.
		/// </summary>
		public string Hidden(string name)
		{
			Match match = Regex.Match(Body, "name=\"" + Regex.Escape(name) + "\" id=\"[^\"]*\" value=\"([^\"]*)\"");
			return match.Success ? System.Web.HttpUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
		}
	}
}
