using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Components on pages and the page parser and editor back ends, through the
	/// component the site ships, nordenex:system.date.
	/// </summary>
	[Collection("Site")]
	public class ComponentsTests
	{
		private const string Loader = "/nordenex/admin/handlers/Main/ComponentLoader.aspx";
		private const string Worker = "/nordenex/admin/handlers/Main/ComponentWorker.aspx";
		private readonly SiteHost site;

		public ComponentsTests(SiteHost site)
		{
			this.site = site;
		}

		private static string Unique()
		{
			return Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		/// <summary>
		/// Writes a page of the site holding the given component tags; returns its path.
		/// </summary>
		private string WritePage(string name, params string[] tags)
		{
			string text = "<%@ Page Language=\"C#\" Inherits=\"Nordenex.UI.BXPublicPage\" Title=\"Components\" %>\n"
				+ "<%-- <bx:IncludeComponent runat=\"server\" ID=\"hidden\" ComponentName=\"nordenex:system.date\" /> --%>\n"
				+ "<asp:Content ContentPlaceHolderID=\"Content\" runat=\"server\">\n";
			foreach (string tag in tags)
				text += "\t" + tag + "\n";
			File.WriteAllText(Path.Combine(site.PhysicalPath, name), text + "</asp:Content>\n");
			return "/" + name;
		}

		private string WriteDatePage(string attributes)
		{
			return WritePage("components-" + Unique() + ".aspx",
				"<bx:IncludeComponent runat=\"server\" ID=\"date\" ComponentName=\"nordenex:system.date\" Template=\".default\" " + attributes + " />");
		}

		/// <summary>
		/// The text the component's template showed on the page.
		/// </summary>
		private string Date(string page, string query)
		{
			SiteResponse response = site.Request("GET", page + "?" + query);
			Assert.Equal(200, response.Status);
			Match date = Regex.Match(response.Body, "<span title=\"[^\"]*\" class=\"date\">([^<]*)</span>");
			Assert.True(date.Success, response.Body);
			return date.Groups[1].Value;
		}

		private string SignInAdmin()
		{
			SiteResponse page = site.Request("GET", "/login.aspx");
			string form = "__VIEWSTATE=" + HttpUtility.UrlEncode(page.Hidden("__VIEWSTATE"))
				+ "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(page.Hidden("__EVENTVALIDATION"))
				+ "&ctl00%24Content%24tbxLogin=admin&ctl00%24Content%24tbxPassword=" + HttpUtility.UrlEncode("Nordenex!1")
				+ "&ctl00%24Content%24SignIn=Sign+in";
			SiteResponse signIn = site.Request("POST", "/login.aspx", form, page.CookieHeader);
			Assert.Equal(302, signIn.Status);
			return signIn.CookieHeader;
		}

		[Fact]
		public void APageRendersAComponentWithItsTemplateAndParameters()
		{
			string page = WriteDatePage("Format=\"<%$ Request:format %>\"");

			SiteResponse response = site.Request("GET", page + "?format=" + HttpUtility.UrlEncode("'year' yyyy"));

			// The Request expression gave the parameter, the component's code its result, and the
			// template shows both through the Parameters and Results expressions.
			Assert.Equal(200, response.Status);
			Assert.Matches("<span title=\"&#39;year&#39; yyyy\" class=\"date\">year " + DateTime.Now.Year + "</span>", response.Body);
		}

		[Fact]
		public void DefaultsFillMissingParametersAMissingTemplateFallsBackAndAnUnknownComponentShowsTheLoadError()
		{
			string page = WritePage("components-" + Unique() + ".aspx",
				"<bx:IncludeComponent runat=\"server\" ID=\"plain\" ComponentName=\"nordenex:system.date\" Template=\"missing\" />",
				"<bx:IncludeComponent runat=\"server\" ID=\"unknown\" ComponentName=\"nordenex:system.none\" />");

			SiteResponse response = site.Request("GET", page);

			Assert.Equal(200, response.Status);
			Assert.Single(Regex.Matches(response.Body, "<span "));
			Assert.Matches("<span title=\"D\" class=\"date\">[^<]*" + DateTime.Now.Year + "</span>", response.Body);
			// The option ComponentsShowError, true unless set, shows why a component did not load.
			Assert.Contains("The component could not be loaded.", response.Body);
		}

		[Fact]
		public void ACachedComponentKeepsOneResultPerValueOfItsDefinedParameters()
		{
			string page = WriteDatePage("Format=\"<%$ Request:format %>\" CacheMode=\"<%$ Request:mode %>\" CacheDuration=\"60\" Other=\"<%$ Request:other %>\"");
			string tag = Unique();
			string format = HttpUtility.UrlEncode("'" + tag + "' HH:mm:ss.fffffff");
			string otherFormat = HttpUtility.UrlEncode("'" + tag + "' fffffff ss");

			string cached = Date(page, "mode=Custom&other=a&format=" + format);
			Thread.Sleep(10);
			// Other is no parameter of the component's definition, so it is no part of the key.
			Assert.Equal(cached, Date(page, "mode=Custom&other=b&format=" + format));
			// Format is: the other value has an entry of its own, rendered in its format.
			Assert.Matches("^" + tag + " \\d{7} \\d{2}$", Date(page, "mode=Custom&other=a&format=" + otherFormat));
			Assert.Equal(cached, Date(page, "mode=Custom&other=a&format=" + format));

			// Without a cache mode every request renders anew.
			string fresh = Date(page, "mode=None&format=" + format);
			Thread.Sleep(10);
			Assert.NotEqual(cached, fresh);
			Assert.NotEqual(fresh, Date(page, "mode=None&format=" + format));
		}

		[Fact]
		public void ACachedResultExpiresAfterItsCacheDuration()
		{
			string page = WriteDatePage("Format=\"<%$ Request:format %>\" CacheMode=\"Custom\" CacheDuration=\"2\"");
			string query = "format=" + HttpUtility.UrlEncode("'" + Unique() + "' HH:mm:ss.fffffff");

			string cached = Date(page, query);
			Assert.Equal(cached, Date(page, query));
			Thread.Sleep(2500);
			Assert.NotEqual(cached, Date(page, query));
		}

		/// <summary>
		/// A page of the site that changes one parameter of a component on another page, as the
		/// component editor does: it reads the page through BXPageProxy and saves it.
		/// </summary>
		private string WriteEditor()
		{
			string name = "components-editor-" + Unique() + ".aspx";
			File.WriteAllText(Path.Combine(site.PhysicalPath, name),
				"<%@ Page Language=\"C#\" %>\n"
				+ "<%@ Import Namespace=\"Nordenex.Components\" %>\n"
				+ "<script runat=\"server\">\n"
				+ "\tprotected void Page_Load(object sender, EventArgs e)\n"
				+ "\t{\n"
				+ "\t\tBXPageProxy page = BXPageProxy.Create(Request.QueryString[\"path\"], ComponentUnserializationMode.ComponentInstance);\n"
				+ "\t\tBXComponentProxy component = page.ResolveControlId(Request.QueryString[\"id\"]);\n"
				+ "\t\tcomponent.Instance.ForcePreLoadComponentDefinition();\n"
				+ "\t\tcomponent.Parameters[Request.QueryString[\"name\"]].SelectedValue = Request.QueryString[\"value\"];\n"
				+ "\t\tpage.Save();\n"
				+ "\t\tResponse.Write(\"components:\" + string.Join(\",\", new System.Collections.Generic.List<string>(page.Components.Keys).ToArray()));\n"
				+ "\t}\n"
				+ "</script>\n");
			return "/" + name;
		}

		private string WriteEditedPage()
		{
			return WritePage("Components-Edited-" + Unique() + ".aspx",
				"<bx:IncludeComponent runat=\"server\" ID=\"date\" ComponentName=\"nordenex:system.date\" Template=\".default\" Format=\"'edited' yyyy\" Other=\"<%$ Request:other %>\" />",
				"<asp:Label runat=\"server\" ID=\"note\" Text=\"kept\" />");
		}

		private static string EditQuery(string page, string value)
		{
			return "?path=" + HttpUtility.UrlEncode("~" + page) + "&id=date&name=Format&value=" + HttpUtility.UrlEncode(value);
		}

		[Fact]
		public void APageProxyChangesAComponentParameterAndSavesThePage()
		{
			string page = WriteEditedPage();
			string file = Path.Combine(site.PhysicalPath, page.Substring(1));
			string before = File.ReadAllText(file);

			SiteResponse edit = site.Request("GET", WriteEditor() + EditQuery(page, "'saved' yyyy"), null, SignInAdmin());

			// Of the server tags only the live component is one: the commented-out tag and the
			// label are not.
			Assert.Equal(200, edit.Status);
			Assert.StartsWith("components:date", edit.Body);
			// The component's tag is written anew with its parameters, its expression kept as
			// written; the rest of the page stays as it was.
			string after = File.ReadAllText(file);
			Assert.Contains("<bx:IncludeComponent runat=\"server\" ID=\"date\" ComponentName=\"nordenex:system.date\" Template=\".default\" Format=\"&#39;saved&#39; yyyy\" Other=\"<%$ Request:other %>\" CacheMode=\"None\" CacheDuration=\"30\" />", after);
			Assert.Equal(Regex.Replace(before, "<bx:IncludeComponent runat=\"server\" ID=\"date\"[^\\n]*", ""), Regex.Replace(after, "<bx:IncludeComponent runat=\"server\" ID=\"date\"[^\\n]*", ""));
			Assert.Equal("saved " + DateTime.Now.Year, Date(page, ""));

			// A component that generates the menu without naming its type has the left menu cleared.
			string menuPage = WriteDatePage("GenerateMenu=\"True\"");
			Assert.Equal(200, site.Request("GET", WriteEditor() + EditQuery(menuPage, "yyyy"), null, SignInAdmin()).Status);
		}

		[Fact]
		public void SavingAPageIsRefusedWithoutTheRightToWriteIt()
		{
			string page = WriteEditedPage();
			string file = Path.Combine(site.PhysicalPath, page.Substring(1));
			string before = File.ReadAllText(file);

			SiteResponse edit = site.Request("GET", WriteEditor() + EditQuery(page, "'saved' yyyy"));

			Assert.Equal(500, edit.Status);
			Assert.Equal(before, File.ReadAllText(file));
			Assert.Equal("edited " + DateTime.Now.Year, Date(page, ""));
		}

		[Fact]
		public void TheLoaderListsTheComponentsOfTheComponentsFolder()
		{
			SiteResponse response = site.Request("GET", Loader, null, SignInAdmin());

			Assert.Equal(200, response.Status);
			Assert.StartsWith("<script>", response.Body.TrimStart());
			Assert.Contains("window.arASPXCompElements = [", response.Body);
			Assert.Contains("{title:'Date', fullname:'nordenex.system.date', desc:'Shows the current date in the given format.', icon:'/nordenex/images/component.gif', complex:'N', isGroup:false, ns:'nordenex', ", response.Body);
			Assert.Contains("name:'nordenex:system.date', params:[], thirdlevel:''}", response.Body);
			// The date component sits in the top-level Utility group, which is listed too.
			Assert.Contains("ns:'nordenex', path:'utility', name:'nordenex:system.date', ", response.Body);
			Assert.Contains("isGroup:true, ns:'utility', path:'', name:'utility', ", response.Body);
		}

		[Fact]
		public void TheWorkerRendersAPreviewAndListsTheParameters()
		{
			string cookie = SignInAdmin();
			string component = "ctrl%5Bname%5D=nordenex%3Asystem.date&ctrl%5Bid%5D=preview";

			string render = "task=render&" + component + "&ctrl%5BFormat%5D=" + HttpUtility.UrlEncode("'preview' HH:mm:ss.fffffff") + "&ctrl%5BCacheMode%5D=Custom&ctrl%5BCacheDuration%5D=60";
			SiteResponse preview = site.Request("POST", Worker, render, cookie);
			Assert.Equal(200, preview.Status);
			Assert.StartsWith("<!--BX_RESPONSE_HEADER:req.comp.preview--><!--BX_RESPONSE_PARAMETER:component.id=preview--><!--BX_RESPONSE_PARAMETER:component.name=nordenex%3asystem.date-->", preview.Body);
			Match shown = Regex.Match(preview.Body, "<span title=\"&#39;preview&#39; HH:mm:ss.fffffff\" class=\"date\">(preview [0-9:.]+)</span>");
			Assert.True(shown.Success, preview.Body);
			Assert.DoesNotContain("<form", preview.Body);
			// A preview is rendered in design mode, which never caches.
			Thread.Sleep(10);
			Assert.DoesNotContain(shown.Groups[1].Value, site.Request("POST", Worker, render, cookie).Body);

			SiteResponse parameters = site.Request("POST", Worker, "task=loadparams&templateID=.default&" + component, cookie);
			Assert.Equal(200, parameters.Status);
			Assert.StartsWith("<!--BX_RESPONSE_HEADER:load.comp.params--><!--BX_RESPONSE_PARAMETER:component.id=preview-->", parameters.Body);
			Assert.Contains("window.arASPXCompTemplates.push({'name':'.default', 'template':'.default', 'title': 'Plain text', 'description': ''});", parameters.Body);
			Assert.Contains("tempAr.param_name = 'Format';tempAr.PARENT = 'MAIN';tempAr.group_title = 'Main settings';tempAr.group_sort = 100;tempAr.NAME = 'Date format';tempAr.TYPE = 'STRING';tempAr.DEFAULT = 'D';", parameters.Body);
			Assert.Contains("tempAr.param_name = 'CacheMode';tempAr.PARENT = 'CacheSettings';tempAr.group_title = 'Cache settings';tempAr.group_sort = 2000;tempAr.NAME = 'Caching';tempAr.TYPE = 'LIST';tempAr.DEFAULT = 'None';tempAr.VALUES = {", parameters.Body);
			Assert.Contains("'Custom': 'Cache'", parameters.Body);
			Assert.DoesNotContain("param_name = 'Template'", parameters.Body);
		}
	}
}
