/*
 * Drives the captcha engine, the script and user-search handlers and the admin pages of the hosted
 * site over HTTP, the way a browser would. The constructor writes a probe page into the site; the
 * probe issues a captcha, reveals its stored code and checks an answer, so the tests can answer
 * correctly without reading the image. Admin tests sign in through the login form and reuse the
 * returned cookie. PostBack rebuilds a WebForms form from the last response, so that chaining
 * responses carries view state through paging, sorting, dialogs and saves. Test users are created
 * under a fresh prefix and the list is filtered on it, so other rows in b_Users never enter the
 * grid counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Nordenex.Modules;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The captcha, the small handlers and the controls and menus of the admin pages
	/// on the hosted site.
	/// </summary>
	[Collection("Site")]
	public class CaptchaHandlersAdminTests
	{
		/// <summary>
		/// The probe page the constructor writes into the site root.
		/// </summary>
		private const string CaptchaProbe = "/captcha-probe.aspx";
		private const string UsersList = "/nordenex/admin/AuthUsersList.aspx";
		/// <summary>
		/// The grid's unique name. It is the event target for paging, sorting and its settings
		/// dialog, and the prefix of its row checkbox names.
		/// </summary>
		private const string Grid = "ctl00$Content$Users";
		private readonly SiteHost site;

		/// <summary>
		/// xUnit makes a new instance for every test, so the probe page is written again before
		/// each test.
		/// </summary>
		public CaptchaHandlersAdminTests(SiteHost site)
		{
			this.site = site;
			Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
			// A page of the site that issues a captcha and checks an answer, the way a form with a
			// captcha calls the engine; "reveal" lets the test read the code it could only see.
			File.WriteAllText(Path.Combine(site.PhysicalPath, CaptchaProbe.TrimStart('/')),
				"<%@ Page Language=\"C#\" %>\n"
				+ "<%@ Import Namespace=\"Nordenex.UI\" %>\n"
				+ "<script runat=\"server\">\n"
				+ "protected override void Render(HtmlTextWriter writer)\n"
				+ "{\n"
				+ "\tBXCaptchaEngineStorage storage = Request[\"session\"] == \"Y\" ? BXCaptchaEngineStorage.Session : BXCaptchaEngineStorage.Cache;\n"
				+ "\tif (Request[\"reveal\"] != null)\n"
				+ "\t{\n"
				+ "\t\tBXCaptchaImage image = (BXCaptchaImage)(storage == BXCaptchaEngineStorage.Session ? Session[Request[\"reveal\"]] : Cache[Request[\"reveal\"]]);\n"
				+ "\t\twriter.Write(image == null ? \"\" : image.Text);\n"
				+ "\t\treturn;\n"
				+ "\t}\n"
				+ "\tif (Request[\"id\"] == null)\n"
				+ "\t{\n"
				+ "\t\tBXCaptchaEngine engine = BXCaptchaEngine.Create(storage);\n"
				+ "\t\twriter.Write(engine.Id + \"|\" + engine.Store());\n"
				+ "\t\treturn;\n"
				+ "\t}\n"
				+ "\tBXCaptchaEngine check = BXCaptchaEngine.Get(storage, Request[\"id\"]);\n"
				+ "\tif (Request[\"min\"] != null)\n"
				+ "\t\tcheck.MinTimeout = int.Parse(Request[\"min\"]);\n"
				+ "\twriter.Write(check.Validate(Request[\"answer\"]) ?? \"accepted\");\n"
				+ "}\n"
				+ "</script>\n");
		}

		/// <summary>
		/// Signs in as admin: it GETs the login page for its view state, event validation and
		/// cookie, then posts the credentials with the sign-in button. A 302 shows success, and the
		/// cookie of that response carries the signed-in user.
		/// </summary>
		private string SignInAdmin()
		{
			SiteResponse page = site.Request("GET", "/login.aspx");
			// View state and event validation must be posted back with the values the page
			// rendered, or WebForms rejects the post.
			string form = "__VIEWSTATE=" + HttpUtility.UrlEncode(page.Hidden("__VIEWSTATE"))
				+ "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(page.Hidden("__EVENTVALIDATION"))
				+ "&ctl00%24Content%24tbxLogin=admin&ctl00%24Content%24tbxPassword=" + HttpUtility.UrlEncode("Nordenex!1")
				+ "&ctl00%24Content%24SignIn=Sign+in";
			SiteResponse signIn = site.Request("POST", "/login.aspx", form, page.CookieHeader);
			Assert.Equal(302, signIn.Status);
			return signIn.CookieHeader;
		}

		/// <summary>
		/// Posts the page's form back as a browser does: its hidden and text fields, checked boxes
		/// and chosen options, the event target and argument, and the given fields over them (a
		/// null value drops the field).
		/// </summary>
		private SiteResponse PostBack(string path, SiteResponse page, string target, string argument, string cookie, params string[] fields)
		{
			// One value per field name; later entries overwrite earlier ones, which lets the given
			// fields take precedence.
			Dictionary<string, string> form = new Dictionary<string, string>();
			foreach (Match input in Regex.Matches(page.Body, "<input\\b[^>]*>"))
			{
				Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				// Only double-quoted attributes are read. Names ignore case, and values are
				// HTML-decoded because the page body encodes them.
				foreach (Match attribute in Regex.Matches(input.Value, "([\\w-]+)=\"([^\"]*)\""))
					attributes[attribute.Groups[1].Value] = HttpUtility.HtmlDecode(attribute.Groups[2].Value);
				string name, type, value;
				// Inputs without a name, which a browser never posts, are skipped.
				if (!attributes.TryGetValue("name", out name))
					continue;
				attributes.TryGetValue("type", out type);
				attributes.TryGetValue("value", out value);
				// Submit buttons are left out, so a button is posted only when it is passed in
				// fields, just as a browser sends only the clicked one. Unchecked boxes are left
				// out; a checked box without a value posts "on".
				if (type == "hidden" || type == "text" || (type == "checkbox" && attributes.ContainsKey("checked")))
					form[name] = value ?? (type == "checkbox" ? "on" : string.Empty);
			}
			// Singleline lets a select's options span several lines.
			foreach (Match select in Regex.Matches(page.Body, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
			{
				// Only an option written exactly as selected then value matches, so a select
				// without such an option is not posted.
				Match option = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
				if (option.Success)
					form[select.Groups[1].Value] = HttpUtility.HtmlDecode(option.Groups[1].Value);
			}
			// Empty target and argument, as a plain button post sends them.
			form["__EVENTTARGET"] = target ?? string.Empty;
			form["__EVENTARGUMENT"] = argument ?? string.Empty;
			// Fields come in name/value pairs, e.g. ("Editor", text). A null value removes a field
			// the page rendered.
			for (int i = 0; i < fields.Length; i += 2)
				if (fields[i + 1] == null)
					form.Remove(fields[i]);
				else
					form[fields[i]] = fields[i + 1];
			List<string> pairs = new List<string>();
			foreach (KeyValuePair<string, string> field in form)
				pairs.Add(HttpUtility.UrlEncode(field.Key) + "=" + HttpUtility.UrlEncode(field.Value));
			// The body is URL-encoded name=value pairs joined with &.
			return site.Request("POST", path, string.Join("&", pairs), cookie);
		}

		/// <summary>
		/// The logins in the grid's rows, in their order.
		/// </summary>
		private static List<string> GridLogins(SiteResponse page, string prefix)
		{
			List<string> logins = new List<string>();
			// Only cells whose whole text is the prefix followed by digits match, so the e-mail
			// cells that begin with the same login are not counted.
			foreach (Match cell in Regex.Matches(page.Body, "<td[^>]*>(" + prefix + "\\d+)</td>"))
				logins.Add(cell.Groups[1].Value);
			return logins;
		}

		/// <summary>
		/// Users named prefix00, prefix01, ... made through the user manager.
		/// </summary>
		private void CreateUsers(string prefix, int count)
		{
			site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				// The two-digit index makes prefix00 to prefix11 sort by name in the same order as
				// by number.
				for (int i = 0; i < int.Parse(parts[1]); i++)
				{
					System.Web.Security.MembershipCreateStatus status;
					string name = parts[0] + i.ToString("00");
					// The creation status is not checked; missing users show up later as wrong
					// grid counts.
					Nordenex.Security.BXUserManager.Create(name, "self", "Grid!pass1", name + "@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				}
				return null;
			}, prefix + "|" + count);
		}

		/// <summary>
		/// The users list filtered on the logins that start with the prefix.
		/// </summary>
		private SiteResponse FilteredUsers(string prefix, string cookie)
		{
			SiteResponse list = site.Request("GET", UsersList, null, cookie);
			Assert.Equal(200, list.Status);
			// The lookahead finds a text input whose name contains Filter, whether the type
			// attribute comes before or after the name.
			string text = Regex.Match(list.Body, "<input(?=[^>]*type=\"text\")[^>]*name=\"([^\"]*Filter[^\"]*)\"").Groups[1].Value;
			string operation = Regex.Match(list.Body, "<select name=\"([^\"]*Filter[^\"]*)\"").Groups[1].Value;
			// Posts the prefix with the StartsLike operation and the filter's Find button.
			return PostBack(UsersList, list, null, null, cookie, text, prefix, operation, "StartsLike", "ctl00$Content$Filter$find", "Find");
		}

		#region Captcha

		[Fact]
		public void CaptchaIsIssuedDrawnAndItsCodeAcceptedOnce()
		{
			// The probe answers "id|image URL".
			string[] issued = site.Request("GET", CaptchaProbe).Body.Split('|');
			string id = issued[0];
			Assert.Equal("/CaptchaImage.aspx?guid=" + id, issued[1]);

			SiteResponse image = site.Request("GET", issued[1]);
			Assert.Equal(200, image.Status);
			Assert.StartsWith("image/jpeg", image.Headers["Content-Type"]);
			// More than 500 bytes shows that an actual image was drawn and not just an empty
			// response.
			Assert.True(image.Body.Length > 500, image.Body);

			// The reveal call reads the code stored with the image.
			string code = site.Request("GET", CaptchaProbe + "?reveal=" + id).Body;
			Assert.Equal(5, code.Length);
			// MinTimeout 0 removes the minimum wait. The lower-cased code is accepted, so the
			// check ignores case.
			Assert.Equal("accepted", site.Request("GET", CaptchaProbe + "?min=0&id=" + id + "&answer=" + code.ToLowerInvariant()).Body);
			// Checked once: the image is gone, so the same answer now finds it expired.
			Assert.Equal("The code has expired; codes are valid for 90 seconds.", site.Request("GET", CaptchaProbe + "?min=0&id=" + id + "&answer=" + code).Body);
			// Once checked, the image is no longer served.
			Assert.Equal(404, site.Request("GET", issued[1]).Status);
		}

		[Fact]
		public void CaptchaRefusesAWrongCodeAndAnAnswerTooSoonAfterTheImage()
		{
			string id = site.Request("GET", CaptchaProbe).Body.Split('|')[0];
			// A wrong answer is refused and also removes the captcha, as the empty reveal below
			// shows.
			Assert.Equal("The code is wrong.", site.Request("GET", CaptchaProbe + "?min=0&id=" + id + "&answer=wrong").Body);
			Assert.Equal(string.Empty, site.Request("GET", CaptchaProbe + "?reveal=" + id).Body);

			string[] issued = site.Request("GET", CaptchaProbe).Body.Split('|');
			// Fetching the image comes first, since the "too soon" check in this test follows the
			// image request.
			Assert.Equal(200, site.Request("GET", issued[1]).Status);
			string code = site.Request("GET", CaptchaProbe + "?reveal=" + issued[0]).Body;
			// With a minimum of 15 seconds, an answer given at once is refused even though the
			// code is right.
			Assert.Equal("The code was typed too soon; wait at least 15 seconds.", site.Request("GET", CaptchaProbe + "?min=15&id=" + issued[0] + "&answer=" + code).Body);
		}

		[Fact]
		public void CaptchaKeptInTheSessionIsServedFromThatSessionOnly()
		{
			SiteResponse first = site.Request("GET", CaptchaProbe + "?session=Y");
			string session = first.CookieHeader;
			Assert.Contains("ASP.NET_SessionId=", session);
			string[] issued = first.Body.Split('|');
			// A captcha kept in the session gets an extra "&s=" in its image URL.
			Assert.Equal("/CaptchaImage.aspx?guid=" + issued[0] + "&s=", issued[1]);

			// Without the session cookie the image cannot be found, so the request gets 404.
			Assert.Equal(404, site.Request("GET", issued[1]).Status);
			SiteResponse image = site.Request("GET", issued[1], null, session);
			Assert.Equal(200, image.Status);
			Assert.StartsWith("image/jpeg", image.Headers["Content-Type"]);

			// Reveal and check both pass the cookie, because the code exists only in that session.
			string code = site.Request("GET", CaptchaProbe + "?session=Y&reveal=" + issued[0], null, session).Body;
			Assert.Equal("accepted", site.Request("GET", CaptchaProbe + "?session=Y&min=0&id=" + issued[0] + "&answer=" + code, null, session).Body);
		}

		#endregion

		#region Small handlers

		[Fact]
		public void LocalizationPageServesTheMessagesOfItsLanguageAsJavaScript()
		{
			// The handler turns the language's message file into one JavaScript object literal.
			SiteResponse script = site.Request("GET", "/nordenex/controls/Main/editor.light/messages.js.aspx?lang=en");
			Assert.Equal(200, script.Status);
			Assert.StartsWith("text/javascript", script.Headers["Content-Type"]);
			Assert.StartsWith("window.JCLightHTMLEditorMessages = ", script.Body);
			Assert.Contains("'Bold': 'Bold'", script.Body);
			// A quote inside a message is escaped with a backslash so it fits in the single-quoted
			// script string.
			Assert.Contains("'Quote': 'Quote \\'as is\\''", script.Body);
			Assert.EndsWith("};", script.Body.TrimEnd());

			// A language without a file, and one that is no language id, fall back to the default.
			Assert.Contains("'Bold': 'Bold'", site.Request("GET", "/nordenex/controls/Main/editor.light/messages.js.aspx?lang=xx").Body);
			Assert.Contains("'Bold': 'Bold'", site.Request("GET", "/nordenex/controls/Main/editor.light/messages.js.aspx?lang=../en").Body);
		}

		[Fact]
		public void JsPageWritesItsMessagesIntoItsScript()
		{
			// The same kind of page, with its messages written into a larger script.
			SiteResponse script = site.Request("GET", "/nordenex/controls/Main/editor/BXWebEditor_js.aspx?lang=en");
			Assert.Equal(200, script.Status);
			Assert.StartsWith("text/javascript", script.Headers["Content-Type"]);
			Assert.Contains("'Italic': 'Italic'", script.Body);
		}

		[Fact]
		public void UserListHandlerAnswersAUserSearch()
		{
			// A unique login; the search below finds this user alone.
			string name = "finder" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string id = site.Run(n =>
			{
				System.Web.Security.MembershipCreateStatus status;
				Nordenex.Security.BXUser user = Nordenex.Security.BXUserManager.Create(n, "self", "Finder!1", n + "@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				user.FirstName = "Ada";
				user.LastName = "Finder";
				user.Save();
				return user.UserId.ToString();
			}, name);
			string cookie = SignInAdmin();

			// The query omits the login's first two characters, which shows that the search
			// matches text inside a login and not only at its start.
			SiteResponse found = site.Request("GET", "/nordenex/admin/UserList.ashx?query=" + name.Substring(2), null, cookie);
			Assert.Equal(200, found.Status);
			// The answer is a parenthesised list of entries that give the first and last name,
			// separated by two spaces, followed by the login in brackets, and the user's id.
			Assert.Equal("([{'name':'Ada  Finder (" + name + ")', 'id':" + id + "}])", found.Body);

			// An empty query answers (false); a query with no match answers an empty ().
			Assert.Equal("(false)", site.Request("GET", "/nordenex/admin/UserList.ashx?query=", null, cookie).Body);
			Assert.Equal("()", site.Request("GET", "/nordenex/admin/UserList.ashx?query=nobody-" + name, null, cookie).Body);
			// The search lists the users to the administrators only.
			Assert.Equal(302, site.Request("GET", "/nordenex/admin/UserList.ashx?query=" + name).Status);
		}

		#endregion

		#region Admin controls and menus

		[Fact]
		public void AdminListFiltersTheUsersAndPagesAndSortsThemOnPostBack()
		{
			string prefix = "gp" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// Twelve users make one full page of ten plus a second page of two.
			CreateUsers(prefix, 12);
			string cookie = SignInAdmin();

			SiteResponse filtered = FilteredUsers(prefix, cookie);
			Assert.Equal(200, filtered.Status);
			Assert.Equal(10, GridLogins(filtered, prefix).Count);
			Assert.Contains("1 - 10 of 12", filtered.Body);

			// "Page$2" asks the grid for its second page, which holds the last two logins.
			SiteResponse second = PostBack(UsersList, filtered, Grid, "Page$2", cookie);
			Assert.Equal(new List<string> { prefix + "10", prefix + "11" }, GridLogins(second, prefix));

			// The first sort on UserName is ascending, and the header is marked "sign up".
			SiteResponse ascending = PostBack(UsersList, second, Grid, "Sort$UserName", cookie);
			Assert.Equal(prefix + "00", GridLogins(ascending, prefix)[0]);
			Assert.Contains("sign up", ascending.Body);
			// Sorting the same column again reverses the order, and the header is marked "sign
			// down".
			SiteResponse descending = PostBack(UsersList, ascending, Grid, "Sort$UserName", cookie);
			Assert.Equal(prefix + "11", GridLogins(descending, prefix)[0]);
			Assert.Contains("sign down", descending.Body);

			// Clearing the filter lists every user again.
			SiteResponse cleared = PostBack(UsersList, descending, null, null, cookie, "ctl00$Content$Filter$cancel", "Cancel");
			// With no filter the pager counts every row in b_Users.
			Assert.Contains("1 - 10 of " + site.Scalar("SELECT COUNT(*) FROM b_Users"), cleared.Body);
		}

		[Fact]
		public void AdminListRowMenuAndMultiActionToolbarDeleteAndEditUsers()
		{
			string prefix = "gd" + Guid.NewGuid().ToString("N").Substring(0, 6);
			CreateUsers(prefix, 5);
			string cookie = SignInAdmin();
			SiteResponse list = FilteredUsers(prefix, cookie);
			Assert.Equal(5, GridLogins(list, prefix).Count);

			// The row menu's "delete$0" deletes the first row shown, prefix00.
			SiteResponse deleted = PostBack(UsersList, list, "ctl00$Content$RowMenu", "delete$0", cookie);
			Assert.Equal(4, GridLogins(deleted, prefix).Count);
			Assert.Equal(0, site.Scalar("SELECT COUNT(*) FROM b_Users WHERE UserName = N'" + prefix + "00'"));

			// The toolbar's delete shows its confirm bar first; its Save deletes the checked rows.
			SiteResponse confirm = PostBack(UsersList, deleted, "ctl00$Content$RowActions", "delete$", cookie,
				Grid + "$row_0$ctl00", "on", Grid + "$row_1$ctl00", "on");
			// The toolbar's delete shows its confirm bar first, so no row has been removed yet.
			Assert.Equal(4, GridLogins(confirm, prefix).Count);
			// The confirm page renders rows 0 and 1 as checked, so PostBack carries them into the
			// Save. That removes prefix01 and prefix02 and leaves 03 and 04.
			SiteResponse checkedDeleted = PostBack(UsersList, confirm, null, null, cookie,
				"ctl00$Content$RowActions$SaveCommand", "Save");
			Assert.Equal(new List<string> { prefix + "03", prefix + "04" }, GridLogins(checkedDeleted, prefix));
			Assert.Equal(2, site.Scalar("SELECT COUNT(*) FROM b_Users WHERE UserName LIKE N'" + prefix + "%'"));

			string id = site.Scalar("SELECT ID FROM b_Users WHERE UserName = N'" + prefix + "03'").ToString();
			// The first row is now prefix03, and its edit item redirects to its edit page.
			SiteResponse edit = PostBack(UsersList, checkedDeleted, "ctl00$Content$RowMenu", "edit$0", cookie);
			Assert.Equal(302, edit.Status);
			// Only the part after the last slash is compared, so the check holds whatever path
			// form the redirect uses.
			Assert.Equal("AuthUsersEdit.aspx?id=" + id, edit.Headers["Location"].Substring(edit.Headers["Location"].LastIndexOf('/') + 1));
		}

		[Fact]
		public void GridSettingsDialogSetsTheColumnsAndPageSizeUntilReset()
		{
			string prefix = "gs" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// Seven users: more than the page size of 5 set below, and fewer than the default page
			// of ten.
			CreateUsers(prefix, 7);
			string cookie = SignInAdmin();
			SiteResponse list = FilteredUsers(prefix, cookie);
			// The link is HTML-encoded in the attribute, so the body is decoded before the search.
			Assert.Contains("ctl00$Content$Users','showsettings$1'", HttpUtility.HtmlDecode(list.Body));

			SiteResponse dialog = PostBack(UsersList, list, Grid, "showsettings$1", cookie);
			Assert.Contains("List settings", dialog.Body);
			Assert.Contains("<option value=\"2\">E-mail</option>", dialog.Body);
			// The dialog's save posts the shown columns' indexes: Login then ID, no e-mail.
			SiteResponse saved = PostBack(UsersList, dialog, Grid + "$SettingsDialog$save", "[\"1\",\"0\"]", cookie,
				Grid + "$SettingsDialog$cp$nav_page_size", "5");
			// The login cell is followed directly by a numeric cell, so the columns are shown as
			// Login then ID.
			Assert.Matches(">" + prefix + "00</td><td[^>]*>\\d+</td>", saved.Body);
			Assert.DoesNotContain("@example.org", saved.Body);

			// A fresh GET and filter still show five rows of seven, so the settings outlive the
			// postback that saved them.
			SiteResponse again = FilteredUsers(prefix, cookie);
			Assert.Equal(5, GridLogins(again, prefix).Count);
			Assert.Contains("1 - 5 of 7", again.Body);

			// Reset brings back the default columns, including e-mail, and the default page size
			// that fits all seven users.
			SiteResponse reset = PostBack(UsersList, again, Grid + "$SettingsDialog$reset", string.Empty, cookie);
			Assert.Contains(prefix + "00@example.org", reset.Body);
			Assert.Equal(7, GridLogins(FilteredUsers(prefix, cookie), prefix).Count);
		}

		[Fact]
		public void AdminMenuIsBuiltFromTheModulesAnswersToItsCommand()
		{
			// Register adds the listener once per process, so the Services item is not added twice
			// when this runs again.
			site.Run(_ => { AdminMenuTestListener.Register(); return null; });
			string cookie = SignInAdmin();
			SiteResponse list = site.Request("GET", UsersList, null, cookie);
			// The menu is the markup between the adminmenu div and the page's first h1.
			string menu = Regex.Match(list.Body, "<div id=\"adminmenu\">(.*?)</div>\\s*<h1>", RegexOptions.Singleline).Groups[1].Value;

			// The main module's sections, in their order, with the current page's item active.
			Assert.True(menu.IndexOf(">Content<") < menu.IndexOf(">Settings<"), menu);
			// The link of the page being viewed carries the active class.
			Assert.Contains("<a href=\"/nordenex/admin/AuthUsersList.aspx\" title=\"\" class=\"active\">Users</a>", menu);
			// The section that holds the current page is expanded and the other sections are
			// collapsed.
			Assert.Contains("<div id=\"authorization_manager\" style=\"display:block;\">", menu);
			Assert.Contains("<div id=\"main_settings\" style=\"display:none;\">", menu);
			// Another listener's item joins an empty section, which shows only with it.
			Assert.Contains(">Services<", menu);
			Assert.Contains("<a href=\"/nordenex/admin/TestReport.aspx\" title=\"\">Test report</a>", menu);
			// A section that no listener gave an item is not rendered.
			Assert.DoesNotContain(">Shop<", menu);
		}

		[Fact]
		public void TabControlPageSavesTheUserOnApplyAndSave()
		{
			string prefix = "tb" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// One user, whose row id in b_Users the edit page needs.
			CreateUsers(prefix, 1);
			string id = site.Scalar("SELECT ID FROM b_Users WHERE UserName = N'" + prefix + "00'").ToString();
			string cookie = SignInAdmin();
			string path = "/nordenex/admin/AuthUsersEdit.aspx?id=" + id;

			// tabindex=1 opens the second tab, Personal, shows it and hides Account, and writes 1
			// into the hidden selected field.
			SiteResponse page = site.Request("GET", path + "&tabindex=1", null, cookie);
			Assert.Equal(200, page.Status);
			Assert.Contains("<div id=\"ctl00_Content_Tabs_tabs_Personal\" style=\"display:block;\">", page.Body);
			Assert.Contains("<div id=\"ctl00_Content_Tabs_tabs_Account\" style=\"display:none;\">", page.Body);
			Assert.Contains("name=\"ctl00$Content$Tabs$selected\" value=\"1\"", page.Body);

			// Apply saves the field and renders the same page and tab again, with status 200.
			SiteResponse applied = PostBack(path, page, null, null, cookie, "ctl00$Content$Tabs$tabs$Personal$FirstName", "Grace", "ctl00$Content$Tabs$apply", "Apply");
			Assert.Equal(200, applied.Status);
			Assert.Equal("Grace", site.Scalar("SELECT FirstName FROM b_Users WHERE ID = " + id));
			Assert.Contains("<div id=\"ctl00_Content_Tabs_tabs_Personal\" style=\"display:block;\">", applied.Body);

			// Cancel redirects without saving, so the last name typed is not stored.
			SiteResponse cancelled = PostBack(path, applied, null, null, cookie, "ctl00$Content$Tabs$tabs$Personal$LastName", "Hopper", "ctl00$Content$Tabs$cancel", "Cancel");
			Assert.Equal(302, cancelled.Status);
			Assert.NotEqual("Hopper", site.Scalar("SELECT LastName FROM b_Users WHERE ID = " + id));

			// Posted from the applied page again, because the cancel response was a redirect with
			// no form. Save stores the value and redirects to the users list.
			SiteResponse saved = PostBack(path, applied, null, null, cookie, "ctl00$Content$Tabs$tabs$Personal$LastName", "Hopper", "ctl00$Content$Tabs$save", "Save");
			Assert.Equal(302, saved.Status);
			Assert.EndsWith("AuthUsersList.aspx", saved.Headers["Location"]);
			Assert.Equal("Hopper", site.Scalar("SELECT LastName FROM b_Users WHERE ID = " + id));
		}

		[Fact]
		public void WebEditorShowsAFileAndSavesItsEditedText()
		{
			string name = "edited-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".aspx";
			// A page file with known text for the editor to load.
			File.WriteAllText(Path.Combine(site.PhysicalPath, name), "<%@ Page Language=\"C#\" %>first text");
			string cookie = SignInAdmin();
			// The file is named by its app-relative ~/ path, URL-encoded.
			string path = "/nordenex/admin/FileManEdit.aspx?path=" + HttpUtility.UrlEncode("~/" + name);

			SiteResponse editor = site.Request("GET", path, null, cookie);
			Assert.Equal(200, editor.Status);
			// The editor carries the file's text HTML-encoded in a hidden field named Editor.
			Assert.Contains("<input type=\"hidden\" name=\"Editor\" id=\"Editor\" value=\"&lt;%@ Page Language=&quot;C#&quot; %&gt;first text\">", editor.Body);
			// The editor's settings reach its script as a literal, quotes unencoded.
			Assert.Contains("var ar_Editor_config = ({ 'site': '", editor.Body);

			// The argument "button=save" on the editor's target saves the posted Editor text to
			// the file and redirects.
			SiteResponse saved = PostBack(path, editor, "ctl00$Content$Editor", "button=save", cookie, "Editor", "<%@ Page Language=\"C#\" %>second text");
			Assert.Equal(302, saved.Status);
			Assert.Equal("<%@ Page Language=\"C#\" %>second text", File.ReadAllText(Path.Combine(site.PhysicalPath, name)));
			// Mono can serve the page compiled from its first text until it notices the change a moment later.
			SiteHost.WaitFor(() => site.Request("GET", "/" + name).Body.Contains("second text"));

			// An event argument of several pairs raises the click of the button pair that ends it.
			saved = PostBack(path, editor, "ctl00$Content$Editor", "anurl=/&button=save", cookie, "Editor", "<%@ Page Language=\"C#\" %>third text");
			// Posted from the original editor page again, with the editor's view state as first
			// rendered.
			Assert.Equal(302, saved.Status);
			Assert.Equal("<%@ Page Language=\"C#\" %>third text", File.ReadAllText(Path.Combine(site.PhysicalPath, name)));
		}

		[Fact]
		public void DialogPageRendersItsSectionsAndDeletesThePageOnSave()
		{
			// A page file that the dialog deletes.
			string name = "doomed-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".aspx";
			File.WriteAllText(Path.Combine(site.PhysicalPath, name), "<%@ Page Language=\"C#\" %>doomed");
			string path = "/nordenex/dialogs/deletepage.aspx?path=" + HttpUtility.UrlEncode("~/" + name);

			// Without a user the dialog switches to the sign-in dialog.
			SiteResponse anonymous = site.Request("GET", path);
			// Without a sign-in, the dialog answers with script that opens the sign-in dialog.
			Assert.Contains("jsPopup.ShowDialog('/nordenex/dialogs/Login.aspx?ReturnURL=", anonymous.Body);
			Assert.Contains("Sign in to use this dialog.", anonymous.Body);

			string cookie = SignInAdmin();
			SiteResponse dialog = site.Request("GET", path, null, cookie);
			Assert.Equal(200, dialog.Status);
			Assert.Contains("var nordenexDialogData = ", dialog.Body);
			Assert.Contains("\"title\":{\"innerHTML\":\"Delete the page\"}", dialog.Body);
			Assert.Contains("The page is deleted for good.", dialog.Body);
			// The form target sits inside a script string, so its quotes appear backslash-escaped.
			Assert.Contains("target=\\\"bx_dialog_form_target\\\"", dialog.Body);

			// The "save" argument on the Behaviour target deletes the page, closes the dialog and
			// sends the browser to the root.
			SiteResponse deleted = PostBack(path, dialog, "Behaviour", "save", cookie);
			Assert.Equal(200, deleted.Status);
			Assert.Contains("jsPopup.CloseDialog();", deleted.Body);
			Assert.Contains("window.location.href = '/';", deleted.Body);
			Assert.False(File.Exists(Path.Combine(site.PhysicalPath, name)));
		}

		[Fact]
		public void PublicPanelShowsAnAdminTheMenusOfTheModulesAndAnswersTheirPostBack()
		{
			// Visitors who are not signed in get no panel.
			Assert.DoesNotContain("bx-panel", site.Request("GET", "/Default.aspx").Body);

			string cookie = SignInAdmin();
			SiteResponse home = site.Request("GET", "/Default.aspx", null, cookie);
			Assert.Contains("<div id=\"ctl00_PublicPanel\" class=\"bx-panel\">", home.Body);
			Assert.Contains(">View</a>", home.Body);
			Assert.Contains("icon-create", home.Body);
			Assert.Contains("Create", home.Body);
			// The ~ of the site root appears URL-encoded as %7e in the wizard's path.
			Assert.Contains("/nordenex/dialogs/NewPageWizard.aspx?path=%7e", home.Body);
			// The popup menus of the panel's buttons register their items as script.
			Assert.Contains("new PopupMenu(", home.Body);
			Assert.Contains("'TEXT':'Components'", home.Body);
			Assert.Contains("<script src=\"/nordenex/js/Main/popup_menu_net.js\"", home.Body);

			// The refresh-caches menu item posts back and redirects to the same page.
			SiteResponse refreshed = PostBack("/Default.aspx", home, "ctl00$menuItemRefreshComponentCaches", string.Empty, cookie);
			Assert.Equal(302, refreshed.Status);
			Assert.EndsWith("/Default.aspx", refreshed.Headers["Location"]);
		}

		#endregion
	}

	/// <summary>
	/// A listener that answers the admin menu command as a module does, with one item in the
	/// otherwise empty Services section.
	/// </summary>
	public sealed class AdminMenuTestListener : IBXMessageReceiver
	{
		/// <summary>
		/// Keeps Register from adding a second listener when it is called again in the same
		/// process.
		/// </summary>
		private static bool registered;

		public static void Register()
		{
			if (registered)
				return;
			registered = true;
			// Listens for the command the admin menu manager sends while it builds the menu.
			BXEventManager.AddEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", new AdminMenuTestListener());
		}

		public void ReceiveMessage(BXCommand command)
		{
			BXAdminMenuItemCollection items = new BXAdminMenuItemCollection();
			// The item goes into the global_menu_services section, which the menu test expects to
			// show only because of this item.
			items.Add(new BXAdminMenuItem("test_report", "Test report", "/nordenex/admin/TestReport.aspx", "global_menu_services", null, 10));
			// The result is keyed by this listener's full type name.
			command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, items));
		}
	}
}
