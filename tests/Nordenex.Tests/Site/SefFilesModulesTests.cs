/*
 * Drives the shared site end to end: friendly URLs and the 404 page, guarded file access, uploads
 * with their rows and cleanup agent, and command delivery to listeners and modules. Tests write
 * throwaway pages into the site with WritePage, request them and parse what the page writes.
 * AdminCookie signs in through the login form to get an administrator's cookies. Work that needs
 * the site's own state runs through site.Run, and database facts are read with site.Scalar. The
 * module install test uses its own SiteHost because installing reloads the application, and the
 * nested listener types are found through their attributes when commands are sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Friendly URLs and the 404 page, files, modules and events.
	/// </summary>
	[Collection("Site")]
	public class SefFilesModulesTests
	{
		/// <summary>
		/// Image bytes uploaded as red.png; the upload test expects the stored row to record 4x3.
		/// </summary>
		private const string PngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGP4z8AARww4OQD1MQv1NXv7ggAAAABJRU5ErkJggg==";
		private readonly SiteHost site;

		public SefFilesModulesTests(SiteHost site)
		{
			this.site = site;
			Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
		}

		/// <summary>
		/// Replays the login form as a browser would. The GET supplies __VIEWSTATE,
		/// __EVENTVALIDATION and the first cookies, and the POST must send them back with the
		/// ctl00$Content$ field names (%24 encodes $) for WebForms to accept the postback. A 302
		/// means the sign-in succeeded and redirected, and that response's cookies carry the
		/// signed-in session.
		/// </summary>
		private string AdminCookie()
		{
			SiteResponse page = site.Request("GET", "/login.aspx");
			string form = "__VIEWSTATE=" + HttpUtility.UrlEncode(page.Hidden("__VIEWSTATE"))
				+ "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(page.Hidden("__EVENTVALIDATION"))
				+ "&ctl00%24Content%24tbxLogin=admin"
				+ "&ctl00%24Content%24tbxPassword=" + HttpUtility.UrlEncode("Nordenex!1")
				+ "&ctl00%24Content%24SignIn=Sign+in";
			SiteResponse signIn = site.Request("POST", "/login.aspx", form, page.CookieHeader);
			Assert.Equal(302, signIn.Status);
			return signIn.CookieHeader;
		}

		/// <summary>
		/// Writes an inline-code page into the site root whose Page_Load body is the given code,
		/// with the core IO namespace imported. It returns the path to request, e.g. "x.aspx" gives
		/// "/x.aspx"; ASP.NET compiles the page on its first request.
		/// </summary>
		private string WritePage(string name, string code)
		{
			File.WriteAllText(Path.Combine(site.PhysicalPath, name),
				"<%@ Page Language=\"C#\" %>\n<%@ Import Namespace=\"Nordenex.IO\" %>\n<script runat=\"server\">\n"
				+ "protected void Page_Load(object sender, EventArgs e)\n{\n" + code + "\n}\n</script>\n");
			return "/" + name;
		}

		#region Friendly URLs and 404

		[Fact]
		public void AnUnknownPageGetsThe404PageWithStatus404()
		{
			// A Guid in the name makes sure the page does not exist.
			SiteResponse page = site.Request("GET", "/no-such-page-" + Guid.NewGuid().ToString("N") + ".aspx");
			Assert.Equal(404, page.Status);
			Assert.Contains("<h1>Page not found</h1>", page.Body);

			SiteResponse folder = site.Request("GET", "/no-such-folder-" + Guid.NewGuid().ToString("N") + "/file");
			Assert.Equal(404, folder.Status);
			Assert.Contains("<h1>Page not found</h1>", folder.Body);

			// The system folder keeps the server's own answer.
			SiteResponse system = site.Request("GET", "/nordenex/no-such-page-" + Guid.NewGuid().ToString("N") + ".aspx");
			Assert.Equal(404, system.Status);
			Assert.DoesNotContain("Page not found", system.Body);
		}

		[Fact]
		public void FriendlyUrlRulesAddedThroughTheManagerKeepTheVisitorsUrlAndSkipIgnoredRulesForExistingPages()
		{
			string name = "sef-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The page prints the query string, the current URL and the menu URL as the site sees
			// them, so the test can tell the rewritten target from the visitor's address.
			WritePage(name + ".aspx", "Response.Write(\"query:\" + Request.QueryString + \"|url:\" + Nordenex.Services.BXSefUrlManager.CurrentUrl.PathAndQuery + \"|menu:\" + Nordenex.Services.BXSefUrlManager.CurrentMenuUrl + \";\");");
			site.Run(n =>
			{
				// The two Adds are wrapped in BeginUpdate and EndUpdate; the file check below
				// shows that the rules are saved once the batch ends.
				BXSefUrlRuleManager.BeginUpdate();
				BXSefUrlRule friendly = new BXSefUrlRule();
				friendly.MatchExpression = "^/" + n + "/(\\d+)/$";
				friendly.ReplaceExpression = "/" + n + ".aspx?id=$1";
				BXSefUrlRuleManager.Add(friendly);
				BXSefUrlRule ignored = new BXSefUrlRule();
				ignored.MatchExpression = "^/" + n + "\\.aspx$";
				ignored.ReplaceExpression = "/login.aspx";
				// The ignored rule matches the test page's own path. The direct request below
				// still reaches that page and not login.aspx, so an ignored rule does not rewrite
				// a page that exists.
				ignored.Ignore = true;
				BXSefUrlRuleManager.Add(ignored);
				BXSefUrlRuleManager.EndUpdate();
				return null;
			}, name);
			try
			{
				// The pattern is found in sef.en.config, so the manager saved the rule to the en
				// site's file.
				Assert.Contains("matchExpression=\"^/" + name + "/(\\d+)/$\"", File.ReadAllText(Path.Combine(site.PhysicalPath, "sef.en.config")));

				SiteResponse friendly = site.Request("GET", "/" + name + "/5/?page=2");
				// Worked case: /name/5/?page=2 matches with $1 = 5, so the page sees id=5 joined
				// with the visitor's page=2. CurrentUrl keeps the visitor's /name/5/?page=2, and
				// the menu URL keeps the app-relative path without the query.
				Assert.Contains("query:id=5&page=2|url:/" + name + "/5/?page=2|menu:~/" + name + "/5/;", friendly.Body);

				SiteResponse direct = site.Request("GET", "/" + name + ".aspx?page=3");
				// A direct request is not rewritten: only page=3 reaches the query.
				Assert.Contains("query:page=3|url:/" + name + ".aspx?page=3|", direct.Body);
			}
			finally
			{
				site.Run(n =>
				{
					// The rules are copied into a new list before the loop so that Delete can
					// change the manager's rules during the loop; only rules containing this
					// test's random name are removed.
					foreach (BXSefUrlRule rule in new List<BXSefUrlRule>(BXSefUrlRuleManager.GetRulesForSite("en")))
						if (rule.MatchExpression.Contains(n))
							BXSefUrlRuleManager.Delete(rule);
					return null;
				}, name);
			}
		}

		[Fact]
		public void SefUtilityBuildsALinkFromItsTemplate()
		{
			// Traced: #id# takes the ID parameter despite the different case and becomes 7.
			// #SECTION# stays in the link although Section has a value, with section named as the
			// third argument. #PAGE# stays because its value is null.
			Assert.Equal("/news/7/#SECTION#/?page=#PAGE#", site.Run(_ =>
			{
				BXParamsBag<object> parameters = new BXParamsBag<object>();
				parameters["ID"] = 7;
				parameters["Section"] = "sport";
				parameters["PAGE"] = null;
				return BXSefUrlUtility.MakeLink("/news/#id#/#SECTION#/?page=#PAGE#", parameters, "section");
			}));
		}

		#endregion

		#region Files

		[Fact]
		public void SecureIOWorksForAnAdministratorAndRefusesAnonymous()
		{
			string folder = "secure-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// The page prints three rights checks, then creates, writes, copies, moves, lists,
			// reads and deletes inside a folder named by the query. A BXSecureIOException ends the
			// sequence and its message is printed instead.
			string page = WritePage("secureio-" + folder + ".aspx",
				"Response.Write(\"rights:\" + BXSecureIO.CheckView(\"~/Default.aspx\") + \",\" + BXSecureIO.CheckView(\"~/nordenex/admin/default.aspx\") + \",\" + BXSecureIO.CheckWrite(\"~/Default.aspx\") + \";\");\n"
				+ "string folder = \"~/\" + Request[\"folder\"];\n"
				+ "try\n{\n"
				+ "BXSecureIO.DirectoryCreate(folder);\n"
				+ "BXSecureIO.FileWriteAllText(folder + \"/a.txt\", \"hello\");\n"
				+ "BXSecureIO.FileCopy(folder + \"/a.txt\", folder + \"/b.txt\");\n"
				+ "BXSecureIO.FileMove(folder + \"/b.txt\", folder + \"/c.txt\");\n"
				+ "System.Data.DataView list = BXSecureIO.DirectoryList(folder, true);\n"
				+ "list.Sort = \"name\";\n"
				+ "Response.Write(\"listed:\" + list.Count + \":\" + list[0][\"name\"] + \",\" + list[1][\"name\"] + \":\" + BXSecureIO.FileReadAllText(folder + \"/c.txt\") + \";\");\n"
				+ "BXSecureIO.DirectoryDelete(folder, true);\n"
				+ "Response.Write(\"deleted:\" + BXSecureIO.DirectoryExists(folder));\n"
				+ "}\ncatch (BXSecureIOException ex)\n{\nResponse.Write(\"refused:\" + ex.Message);\n}");

			SiteResponse anonymous = site.Request("GET", page + "?folder=" + folder);
			// An anonymous visitor may view Default.aspx but not the admin page and may not write.
			// The first change, DirectoryCreate, is refused, and no folder appears on disk.
			Assert.Contains("rights:True,False,False;refused:You may not create or delete the folder ~/" + folder + ".", anonymous.Body);
			Assert.False(Directory.Exists(Path.Combine(site.PhysicalPath, folder)));

			SiteResponse admin = site.Request("GET", page + "?folder=" + folder, null, AdminCookie());
			// As admin every check passes. After the copy and the move the folder holds a.txt and
			// c.txt, because b.txt was moved to c.txt; c.txt reads hello, and the folder is gone
			// after the delete.
			Assert.Contains("rights:True,True,True;listed:2:a.txt,c.txt:hello;deleted:False", admin.Body);
		}

		[Fact]
		public void UploadIsSavedUnderUploadWithItsRowAndDeletedByTheFileActionAgent()
		{
			// The page saves the upload only on Valid or InvalidHeight, then prints the result,
			// the Id and the virtual path separated by colons and ended by a semicolon.
			string page = WritePage("upload-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".aspx",
				"BXFile file = new BXFile(Request.Files[\"picture\"], \"tests\", \"main\", \"a picture\");\n"
				+ "BXFileValidationResult result = file.ValidateAsImage(0, 10, 2);\n"
				+ "if (result == BXFileValidationResult.Valid || result == BXFileValidationResult.InvalidHeight)\n"
				+ "{\nfile.Create();\n}\n"
				+ "Response.Write(\"result:\" + result + \":\" + file.Id + \":\" + file.FileVirtualPath + \";\");");

			SiteResponse uploaded = site.Upload(page, "picture", "red.png", "image/png", Convert.FromBase64String(PngBase64));
			Assert.Contains("result:InvalidHeight:", uploaded.Body);
			// Splitting after "result:" on colons and semicolons gives result, id and path, so
			// "InvalidHeight:12:~/upload/tests/x.png;" yields id 12 and that path.
			string[] parts = uploaded.Body.Split(new[] { "result:" }, StringSplitOptions.None)[1].Split(':', ';');
			int id = int.Parse(parts[1]);
			string virtualPath = parts[2];
			Assert.StartsWith("~/upload/tests/", virtualPath);
			// The leading ~/ is dropped so the virtual path can be joined to the site's physical
			// root.
			string physical = Path.Combine(site.PhysicalPath, virtualPath.Substring(2));
			Assert.Equal(Convert.FromBase64String(PngBase64), File.ReadAllBytes(physical));
			// The row is expected to keep the width and height, the original file name and the
			// module passed to the constructor.
			Assert.Equal("4x3 red.png main", site.Scalar("SELECT CAST(Width AS nvarchar(10)) + 'x' + CAST(Height AS nvarchar(10)) + ' ' + FileNameOriginal + ' ' + ModuleId FROM b_File WHERE ID = " + id));

			SiteResponse notImage = site.Upload(page, "picture", "text.png", "image/png", System.Text.Encoding.ASCII.GetBytes("not a picture"));
			// Text bytes fail as InvalidImage, so Create is not called and the Id stays 0.
			Assert.Contains("result:InvalidImage:0:", notImage.Body);

			site.Run(fileId =>
			{
				BXFile.GetById(int.Parse(fileId)).Delete();
				return null;
			}, id.ToString());
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_File WHERE ID = " + id));
			// Delete removes the row at once but leaves the file on disk; instead a D action
			// naming the file is queued in b_FileAction.
			Assert.True(File.Exists(physical));
			string queued = "SELECT COUNT(*) FROM b_FileAction WHERE Action = 'D' AND FileName = N'" + Path.GetFileName(physical) + "'";
			Assert.Equal(1, site.Scalar(queued));

			// The file_action agent carries out the queued delete: it returns True, the file's
			// folder is gone and the queue entry is removed.
			Assert.Equal("True", site.Run(_ => BXSchedulerAgent.GetByName("file_action").Execute().ToString()));
			Assert.False(Directory.Exists(Path.GetDirectoryName(physical)));
			Assert.Equal(0, site.Scalar(queued));
		}

		#endregion

		#region Modules and events

		/// <summary>
		/// A listener found by its attribute.
		/// </summary>
		[BXEventListener("Nordenex.Tests.Probe")]
		public sealed class ProbeListener : IBXMessageReceiver
		{
			public void ReceiveMessage(BXCommand command)
			{
				// Records its answer under the key listener, with the command's action as the
				// value, so a test can see that this receiver was reached.
				command.AddCommandResult("listener", new BXCommandResult(BXCommandResultType.Ok, command.Action));
			}
		}

		/// <summary>
		/// A static method found by its attribute on a message receiver type.
		/// </summary>
		[BXMessageReceiver]
		public static class ProbeReceiver
		{
			[BXEventListener("Nordenex.Tests.Probe.Static")]
			public static void Receive(BXCommand command)
			{
				// Records under the key static, which is how the test tells this method's delivery
				// from ProbeListener's.
				command.AddCommandResult("static", new BXCommandResult(BXCommandResultType.Ok, command.Action));
			}
		}

		/// <summary>
		/// Makes the CommunicationUtility module a listener, once it is installed.
		/// </summary>
		[BXModuleAsEventListener("Nordenex.Tests.CommunicationUtility", "CommunicationUtility")]
		public sealed class CommunicationUtilityListener
		{
		}

		[Fact]
		public void CommandsReachAttributeStaticAndModuleListeners()
		{
			// Expected: Probe.Static reaches the static receiver and also ProbeListener, which is
			// registered for Probe. ProbeOther shares that text prefix but reaches no listener.
			// The array argument limits delivery to ProbeListener. The main module answers
			// OnGlobalOptionsSubscribe with Ok under its BXMain key.
			Assert.Equal("listener,static|listener|True|", site.Run(_ =>
			{
				BXCommand command = new BXCommand("Nordenex.Tests.Probe.Static").Send();
				BXCommand prefix = new BXCommand("Nordenex.Tests.ProbeOther").Send();
				BXCommand filtered = new BXCommand("Nordenex.Tests.Probe.Static", new[] { "ProbeListener" }).Send();
				BXCommand module = new BXCommand("Nordenex.Main.OnGlobalOptionsSubscribe").Send();
				string[] keys = new string[command.CommandResultDictionary.Count];
				command.CommandResultDictionary.Keys.CopyTo(keys, 0);
				// The keys are sorted so the joined text does not depend on dictionary order.
				Array.Sort(keys);
				return string.Join(",", keys) + "|" + string.Join(",", filtered.CommandResultDictionary.Keys)
					+ "|" + (module.CommandResultDictionary["Nordenex.Main.BXMain"].CommandResult == BXCommandResultType.Ok)
					+ "|" + string.Join(",", prefix.CommandResultDictionary.Keys);
			}));
		}

		[Fact]
		public void ModulesAreListedAndCommunicationUtilityInstallsAndUninstalls()
		{
			// Installing copies a dll into bin, which restarts the application: a site of its own.
			using (SiteHost own = new SiteHost())
			{
				Assert.Equal(200, own.Request("GET", "/Default.aspx").Status);
				string dll = Path.Combine(own.PhysicalPath, "bin/CommunicationUtility.dll");
				// Install must copy in the module's dll and language file, and Uninstall must
				// remove both.
				string lang = Path.Combine(own.PhysicalPath, "nordenex/lang/en/modules/communicationutility.lang");
				// The module has no tables; scripts of this copy show that its install/db runs.
				string db = Path.Combine(own.PhysicalPath, "nordenex/modules/CommunicationUtility/install/db");
				Directory.CreateDirectory(db);
				File.WriteAllText(Path.Combine(db, "install1.sql"), "CREATE TABLE b_CommunicationUtilityProbe (ID int NOT NULL)\nGO\nINSERT INTO b_CommunicationUtilityProbe (ID) VALUES (1)\n");
				// install2 reads the row that install1 inserted, so MAX(ID) reaching 2 shows that
				// both scripts ran, in that order.
				File.WriteAllText(Path.Combine(db, "install2.sql"), "INSERT INTO b_CommunicationUtilityProbe (ID) SELECT MAX(ID) + 1 FROM b_CommunicationUtilityProbe\n");
				File.WriteAllText(Path.Combine(db, "uninstall.sql"), "DROP TABLE b_CommunicationUtilityProbe\n");
				// Before installing, CommunicationUtility is known but not installed, only Main is
				// loaded, and nothing listens for the module's event.
				Assert.Equal("CommunicationUtility:False,main:True|Main|", own.Run(_ => ListModules()));
				Assert.False(File.Exists(dll));

				// RunUntilUnloaded waits out the application unload that the copied dll causes
				// before the checks below read the results.
				own.RunUntilUnloaded(_ =>
				{
					BXModuleManager.Install(BXModuleManager.LoadModule("CommunicationUtility").GetInstaller(), BXModuleInstallOptions.Database | BXModuleInstallOptions.Files | BXModuleInstallOptions.Data | BXModuleInstallOptions.Events);
					return null;
				});
				Assert.True(File.Exists(dll));
				Assert.True(File.Exists(lang));
				Assert.Equal("communicationutility", own.Scalar("SELECT ID FROM b_Modules WHERE ID <> 'main'"));
				Assert.Equal(2, own.Scalar("SELECT MAX(ID) FROM b_CommunicationUtilityProbe"));

				own.Restart();
				Assert.Equal(200, own.Request("GET", "/Default.aspx").Status);
				// After Restart the module counts as installed and loaded, and the module's type
				// is now the listener for the event named by CommunicationUtilityListener.
				Assert.Equal("CommunicationUtility:True,main:True|CommunicationUtility,Main|Nordenex.CommunicationUtility.BXCommunicationUtilityModule", own.Run(_ => ListModules()));
				Assert.Equal("Communication utilities", own.Run(_ => BXModuleManager.GetModule("CommunicationUtility").Name));

				// A file row owned by the module checks that Uninstall with the Data option
				// removes the module's file rows.
				own.Scalar("INSERT INTO b_File (ModuleId, FileName, FileNameOriginal) VALUES ('CommunicationUtility', 'a.txt', 'a.txt')");
				own.RunUntilUnloaded(_ =>
				{
					BXModuleManager.Uninstall(BXModuleManager.GetModule("CommunicationUtility").GetInstaller(), BXModuleInstallOptions.Database | BXModuleInstallOptions.Files | BXModuleInstallOptions.Data | BXModuleInstallOptions.Events);
					return null;
				});
				Assert.False(File.Exists(dll));
				Assert.False(File.Exists(lang));
				Assert.Equal(0, own.Scalar("SELECT COUNT(*) FROM b_Modules WHERE ID <> 'main'"));
				Assert.Equal(0, own.Scalar("SELECT COUNT(*) FROM b_File WHERE ModuleId = 'CommunicationUtility'"));
				// OBJECT_ID gives NULL for a missing table, read back as DBNull, so uninstall.sql
				// ran.
				Assert.Equal(DBNull.Value, own.Scalar("SELECT OBJECT_ID('b_CommunicationUtilityProbe')"));

				own.Restart();
				Assert.Equal(200, own.Request("GET", "/Default.aspx").Status);
				// After a second restart the site is back in its state from before the install.
				Assert.Equal("CommunicationUtility:False,main:True|Main|", own.Run(_ => ListModules()));
			}
		}

		/// <summary>
		/// The main and CommunicationUtility modules of the site with whether they are installed, the
		/// installed modules, and the listeners that a command for CommunicationUtility is sent to.
		/// </summary>
		private static string ListModules()
		{
			List<string> all = new List<string>();
			foreach (BXModuleConfig config in BXModuleManager.AllModules)
				if (config.ModuleId == "main" || config.ModuleId == "CommunicationUtility")
					all.Add(config.ModuleId + ":" + config.Installed);
			// An ordinal sort puts uppercase before lowercase, so CommunicationUtility comes
			// before main whatever order AllModules uses.
			all.Sort(StringComparer.Ordinal);
			List<string> installed = new List<string>();
			foreach (BXModule module in BXModuleManager.InstalledModules)
				installed.Add(module.ModuleId);
			// Installed ids sort the same way, giving CommunicationUtility before Main.
			installed.Sort(StringComparer.Ordinal);
			List<string> listeners = new List<string>();
			// Handlers for the event named in CommunicationUtilityListener's attribute; the list
			// is empty until the module is installed and loaded.
			foreach (BXEvent handler in BXEventManager.FindEventHandlers("Nordenex.Tests.CommunicationUtility"))
				listeners.Add(handler.Handler.GetType().FullName);
			return string.Join(",", all) + "|" + string.Join(",", installed) + "|" + string.Join(",", listeners);
		}

		#endregion
	}
}
