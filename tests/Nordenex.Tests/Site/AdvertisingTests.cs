/*
 * Integration tests that drive a hosted site running the Advertising module. A shared fixture
 * starts the site, installs the module, signs the administrator in and writes ShowPage into the
 * site's folder, and every test works through that one SiteHost. Spaces and banners are created
 * inside the site's domain through site.Run, which takes the test's unique code and passes a
 * delimited string back. Shows and clicks go through real HTTP requests carrying session and
 * banner cookies. Assertions cover response bodies, statuses and cookies as well as counters read
 * straight from the database with site.Scalar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Nordenex.Advertising;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// The Advertising module on a site of its own where an administrator installed it through a
	/// page: spaces and banners with their week schedules, site, role and URL limits; the
	/// banner that a page shows in a space, chosen by weight and rules, its show counted through
	/// the module's Display.ashx and a click on it led on and counted through Redirect.ashx.
	/// </summary>
	[Collection("Site")]
	public class AdvertisingTests : IClassFixture<AdvertisingTests.AdvertisingSite>
	{
		/// <summary>
		/// A page that shows a banner of each space of ?spaces= as a site's page would: per slot the
		/// banner's id and its click code (0 for none), then the code of the page's shows.
		/// </summary>
		private const string ShowPage = "/adv-show.aspx";
		/// <summary>
		/// Display.ashx takes the page's display code and counts the shows, and Redirect.ashx takes
		/// a slot's click code and answers 302 to the banner's link; both answer 404 for a code
		/// that was already used or never issued.
		/// </summary>
		private const string DisplayHandler = "/nordenex/handlers/Advertising/Display.ashx";
		private const string RedirectHandler = "/nordenex/handlers/Advertising/Redirect.ashx";
		/// <summary>
		/// The visitors' browser, a current one: the site's browser definition says that it takes
		/// cookies, where the module keeps a visitor's shows.
		/// </summary>
		private const string Browser = "Mozilla/5.0 (X11; Linux x86_64; rv:115.0) Gecko/20100101 Firefox/115.0";
		/// <summary>
		/// xUnit's Collection attribute keeps these tests from running in parallel with other tests
		/// of the same collection, since all of them share one site and its database.
		/// </summary>
		private readonly AdvertisingSite advertising;
		private readonly SiteHost site;

		public AdvertisingTests(AdvertisingSite advertising)
		{
			this.advertising = advertising;
			site = advertising.Site;
		}

		/// <summary>
		/// A site where the administrator installed the module from a page of the site.
		/// </summary>
		public sealed class AdvertisingSite : IDisposable
		{
			public readonly SiteHost Site = new SiteHost();
			public readonly string AdminCookie;

			/// <summary>
			/// The user agent is set before the first request, so every request, the install
			/// included, comes from the cookie-taking browser; the site must answer Default.aspx
			/// with 200 before InstallModule runs.
			/// </summary>
			public AdvertisingSite()
			{
				Site.UserAgent = Browser;
				Assert.Equal(200, Site.Request("GET", "/Default.aspx").Status);
				Site.InstallModule("Advertising");
				AdminCookie = Site.SignIn("admin", "Nordenex!1");

				// The page is compiled by the site at its first request. For each space code it
				// calls GetRandomBanner with the visitor's user id (0 when anonymous), the current
				// site, the raw URL and the shows kept in the visitor's persistent cookie. A found
				// banner gets a click code from AddToWaitingForRedirection, and the code from the
				// last AddToWaitingForDisplayBatch call is written after "|"; the code stays empty
				// when no banner was found.
				File.WriteAllText(Path.Combine(Site.PhysicalPath, ShowPage.TrimStart('/')),
					"<%@ Page Language=\"C#\" %>\n"
					+ "<%@ Import Namespace=\"System.Collections.Generic\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Advertising\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Security\" %>\n"
					+ "<script runat=\"server\">\n"
					+ "protected override void Render(HtmlTextWriter writer)\n"
					+ "{\n"
					+ "\tBXIdentity identity = BXPrincipal.Current.GetIdentity();\n"
					+ "\tList<string> slots = new List<string>();\n"
					+ "\tstring display = string.Empty;\n"
					+ "\tforeach (string space in Request.QueryString[\"spaces\"].Split(','))\n"
					+ "\t{\n"
					+ "\t\tBXAdvertisingBanner banner = BXAdvertisingManager.GetRandomBanner(space, identity != null ? identity.Id : 0, BXSite.Current.Id, Request.RawUrl, BXAdvertisingManager.GetPersistentDisplayInfoCollection().ToArray());\n"
					+ "\t\tif (banner == null)\n"
					+ "\t\t{\n"
					+ "\t\t\tslots.Add(\"0\");\n"
					+ "\t\t\tcontinue;\n"
					+ "\t\t}\n"
					+ "\t\tslots.Add(banner.Id + \":\" + BXAdvertisingManager.AddToWaitingForRedirection(banner.Id, banner.LinkUrl));\n"
					+ "\t\tdisplay = BXAdvertisingManager.AddToWaitingForDisplayBatch(banner.Id);\n"
					+ "\t}\n"
					+ "\twriter.Write(string.Join(\",\", slots.ToArray()) + \"|\" + display);\n"
					+ "}\n"
					+ "</script>\n");
			}

			public void Dispose()
			{
				Site.Dispose();
			}
		}

		/// <summary>
		/// Adds the first 8 hex digits of a new GUID, so every test's space codes differ on the
		/// shared site, where a second space with a taken code is refused.
		/// </summary>
		private static string Unique(string prefix)
		{
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		/// <summary>
		/// The banners that ShowPage shows for the spaces, one slot each, and its code of the shows.
		/// </summary>
		private SiteResponse Show(string spaces, string cookies)
		{
			// Passing null for cookies makes the visitor anonymous with no banner cookie; the body
			// goes into the failure message so an error page from ShowPage is shown.
			SiteResponse page = site.Request("GET", ShowPage + "?spaces=" + spaces, null, cookies);
			Assert.True(page.Status == 200, page.Body);
			return page;
		}

		private static string[] Slots(SiteResponse page)
		{
			// Takes the part before "|" and splits it on commas; for a body of "12:ab,0|wxyz" the
			// slots are "12:ab" and "0".
			return page.Body.Split('|')[0].Split(',');
		}

		private static string BannerOf(string slot)
		{
			// An empty slot "0" yields "0", which matches no banner id, so comparing against an id
			// also covers a slot with no banner.
			return slot.Split(':')[0];
		}

		#region Shared in the site's domain

		private static int CreateSpace(string code)
		{
			// Must run inside the site's domain through site.Run; AuthorId 1 is the administrator,
			// the user that the install test finds in the module's role.
			BXAdvertisingSpace space = new BXAdvertisingSpace();
			space.Name = "Space " + code;
			space.Code = code;
			space.AuthorId = 1;
			space.Create();
			return space.Id;
		}

		/// <summary>
		/// A text banner of the space by the administrator, with what set changes before it is saved.
		/// </summary>
		private static int CreateBanner(int spaceId, int weight, Action<BXAdvertisingBanner> set)
		{
			// The link carries the space id, so a redirect's Location shows which space's banner
			// was clicked; set runs after the defaults and just before Create, so it can override
			// any of them.
			BXAdvertisingBanner banner = new BXAdvertisingBanner();
			banner.SpaceId = spaceId;
			banner.Name = "Banner of " + spaceId;
			banner.Weight = weight;
			banner.ContentType = BXAdvertisingBannerContentType.TextOnly;
			banner.TextContent = "Visit us";
			banner.LinkUrl = "/Default.aspx?from=" + spaceId;
			banner.AuthorId = 1;
			banner.LastModificationAuthorId = 1;
			if (set != null)
				set(banner);
			banner.Create();
			return banner.Id;
		}

		/// <summary>
		/// A banner's site, role, hour and URL links as read back from the database.
		/// </summary>
		private static string DescribeLinks(int id)
		{
			// Returns four parts split by "|": the site ids, the role flag and the role ids after
			// ":", the hour spans as from-to, and the URL templates marked + when permitted and -
			// when denied.
			BXAdvertisingBanner banner = BXAdvertisingBanner.GetById(id);
			List<string> spans = new List<string>();
			foreach (BXAdvertisingBannerWeekScheduleHourSpan span in banner.RotationHourSpans)
				spans.Add(span.Item.FromHourOfWeek + "-" + span.Item.TillHourOfWeek);
			List<string> templates = new List<string>();
			foreach (BXAdvertisingBannerUrlTemplate template in banner.RotationUrlTemplates)
				templates.Add((template.IsPermitted ? "+" : "-") + template.UrlTemplate);
			List<string> roles = new List<string>();
			foreach (int role in banner.GetVisitorRoleIds())
				roles.Add(role.ToString());
			return string.Join(",", banner.GetSiteIds()) + "|" + banner.EnableRotationForVisitorRoles + ":" + string.Join(",", roles.ToArray())
				+ "|" + string.Join(",", spans.ToArray()) + "|" + string.Join(",", templates.ToArray());
		}

		#endregion

		#region Set up

		[Fact]
		public void AdministratorInstallsTheModuleAndKeepsSpacesAndBannersWithTheirLimits()
		{
			// The install copied the module's assembly and handlers into the site and wrote its
			// module row, its two operations, the editor and admin tasks with their operations,
			// and the admin role's task.
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "bin/Advertising.dll")));
			Assert.True(File.Exists(Path.Combine(site.PhysicalPath, "nordenex/handlers/Advertising/Redirect.ashx")));
			Assert.Equal("advertising", site.Scalar("SELECT ID FROM b_Modules WHERE ID = 'advertising'"));
			Assert.Equal(2, site.Scalar("SELECT COUNT(*) FROM b_RolesOperations WHERE ModuleId = 'Advertising'"));
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_RolesTasksInOperations rto INNER JOIN b_RolesTasks rt ON rt.ID = rto.TaskId WHERE rt.TaskName = 'BXAdvertisingEditor'"));
			Assert.Equal(2, site.Scalar("SELECT COUNT(*) FROM b_RolesTasksInOperations rto INNER JOIN b_RolesTasks rt ON rt.ID = rto.TaskId WHERE rt.TaskName = 'BXAdvertisingAdmin'"));
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_RolesInTasks rit INNER JOIN b_Roles r ON r.ID = rit.RoleID INNER JOIN b_RolesTasks rt ON rt.ID = rit.TaskID WHERE r.RoleName = 'BXAdvertisingAdmin' AND rt.TaskName = 'BXAdvertisingAdmin'"));
			// The administrator who installed it joined the module's role.
			Assert.Equal(1, site.Scalar("SELECT COUNT(*) FROM b_UsersInRoles uir INNER JOIN b_Roles r ON r.ID = uir.RoleID WHERE r.RoleName = 'BXAdvertisingAdmin' AND uir.UserID = 1"));
			Assert.Equal("Advertising|Storing and rotating of image and HTML based banners.", site.Run(_ => BXModuleManager.GetModule("Advertising").Name + "|" + BXModuleManager.GetModule("Advertising").Description));
			// Any admin page now lists the module's two sections in the administrator's menu.
			SiteResponse admin = site.Request("GET", "/nordenex/admin/AuthUsersList.aspx", null, advertising.AdminCookie);
			Assert.Contains("Banners", admin.Body);
			Assert.Contains("Advertising spaces", admin.Body);

			string code = Unique("top");
			// The space code goes in as the lambda's argument and three lines come back: the
			// values as created, the values after Update, and the delete check with the banner and
			// role ids.
			string[] read = site.Run(spaceCode =>
			{
				int spaceId = CreateSpace(spaceCode);
				BXAdvertisingSpace space = BXAdvertisingSpace.GetById(spaceId);
				int roleId = BXRoleManager.GetByName("BXAdvertisingAdmin").RoleId;
				// Weight 5, one site, the role limit on for the module's admin role, the hours 24
				// to 48 of the week, and one permitted and one denied URL template.
				int id = CreateBanner(spaceId, 5, banner =>
				{
					banner.SetSiteIds(new string[] { "en" });
					banner.EnableRotationForVisitorRoles = true;
					banner.SetVisitorRoleIds(new int[] { roleId });
					banner.RotationHourSpans.Add(new BXAdvertisingBannerWeekScheduleHourSpan(new BXWeekScheduleHourSpan(24, 48)));
					banner.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, true, "~/news/list.aspx?id=1"));
					banner.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, false, "~/"));
				});
				BXAdvertisingBanner stored = BXAdvertisingBanner.GetById(id);
				string created = space.Code + ":" + space.Active + ":" + space.Sort + ":" + space.LastModificationAuthorId
					+ "|" + stored.Space.Code + ":" + stored.Weight + ":" + (int)stored.Status + ":" + stored.ContentType + ":" + stored.IsInRotation
					+ "|" + DescribeLinks(id);

				// Update replaces the site list, clears the roles and the hour spans, and removes
				// the second template, the denied "~/".
				stored.Weight = 7;
				stored.SetSiteIds(new string[] { "en", "de" });
				stored.EnableRotationForVisitorRoles = false;
				stored.SetVisitorRoleIds(new int[0]);
				stored.RotationHourSpans.Clear();
				stored.RotationHourSpans.Add(new BXAdvertisingBannerWeekScheduleHourSpan(new BXWeekScheduleHourSpan(0, 24)));
				stored.RotationUrlTemplates.RemoveAt(1);
				stored.Update();
				string changed = BXAdvertisingBanner.GetById(id).Weight + "|" + DescribeLinks(id);

				// GetById returns null for the deleted banner, which the third line reports as
				// True.
				BXAdvertisingBanner.GetById(id).Delete();
				return created + "\n" + changed + "\n" + (BXAdvertisingBanner.GetById(id) == null) + "|" + id + "|" + roleId;
			}, code).Split('\n');

			string[] ids = read[2].Split('|');
			// A new space reads back as active with Sort 10 and its creator as last modifier.
			// Templates are stored without their leading ~/, so "~/news/list.aspx?id=1" reads back
			// as news/list.aspx?id=1 and "~/" as an empty template after "-".
			Assert.Equal(code + ":True:10:1|" + code + ":5:2:TextOnly:True|en|True:" + ids[2] + "|24-48|+news/list.aspx?id=1,-", read[0]);
			Assert.Equal("7|en,de|False:|0-24|+news/list.aspx?id=1", read[1]);
			Assert.Equal("True", ids[0]);
			// Deleting the banner took its links along.
			Assert.Equal(0, site.Scalar("SELECT (SELECT COUNT(*) FROM b_AdvBannerInSite WHERE BannerId = " + ids[1] + ") + (SELECT COUNT(*) FROM b_AdvBannerWeekScheduleHourSpan WHERE BannerId = " + ids[1] + ") + (SELECT COUNT(*) FROM b_AdvBannerUrlTemplate WHERE BannerId = " + ids[1] + ")"));
		}

		[Fact]
		public void SpaceCodesAreUniqueAndBannerTextsAndLimitsAreChecked()
		{
			string code = Unique("dup");
			// The expected string lists, in order, the duplicate message, that the change time
			// moved on, the new name, the name-length message, 0 banners left in the space, and
			// the messages for a negative count, a missing space and an hour out of range.
			Assert.Equal("An advertising space with the code \"" + code + "\" already exists.|True|renamed"
				+ "|The name of a banner may not be longer than 256 characters.|0"
				+ "|The maximum number of shows must be zero or more.|The advertising space of the banner is required."
				+ "|An hour of the week must be from 0 to 168.", site.Run(spaceCode =>
			{
				int spaceId = CreateSpace(spaceCode);
				string duplicate;
				try
				{
					CreateSpace(spaceCode);
					duplicate = "created";
				}
				catch (Exception e)
				{
					duplicate = e.Message;
				}
				// A space keeps its own code when it is saved again; its change time moves on.
				BXAdvertisingSpace space = BXAdvertisingSpace.GetById(spaceId);
				DateTime created = space.DateLastModified;
				space.Name = "renamed";
				// The pause of 10 ms keeps the second save's time from equalling the first at the
				// clock's resolution.
				System.Threading.Thread.Sleep(10);
				space.Update();
				BXAdvertisingSpace saved = BXAdvertisingSpace.GetById(spaceId);

				string name;
				try
				{
					// 257 characters is one over the limit of 256; the count of 0 that follows
					// shows that the failed Create stored nothing.
					CreateBanner(spaceId, 1, banner => banner.Name = new string('n', 257));
					name = "created";
				}
				catch (Exception e)
				{
					name = e.Message;
				}
				string negative;
				try
				{
					// The setter checks the value at once, before any save.
					new BXAdvertisingBanner().MaxDisplayCount = -1;
					negative = "set";
				}
				catch (ArgumentOutOfRangeException e)
				{
					// Only the first line of the message is compared, which leaves out any
					// parameter text that the exception adds after it.
					negative = e.Message.Split('\n')[0].Trim();
				}
				string spaceless;
				try
				{
					// Every required field but the space is set, so the refusal comes from the
					// missing SpaceId.
					BXAdvertisingBanner banner = new BXAdvertisingBanner();
					banner.Name = "No space";
					banner.Weight = 1;
					banner.ContentType = BXAdvertisingBannerContentType.TextOnly;
					banner.AuthorId = 1;
					banner.LastModificationAuthorId = 1;
					banner.Create();
					spaceless = "created";
				}
				catch (Exception e)
				{
					spaceless = e.Message.Split('\n')[0].Trim();
				}
				string hours;
				try
				{
					// A week has 7 × 24 = 168 hours, so 200 is out of range.
					new BXWeekScheduleHourSpan(0, 200);
					hours = "made";
				}
				catch (ArgumentOutOfRangeException e)
				{
					hours = e.Message.Split('\n')[0].Trim();
				}
				return duplicate + "|" + (saved.DateLastModified > created) + "|" + saved.Name + "|" + name
					+ "|" + BXAdvertisingBanner.GetList(new BXFilter(new BXFilterItem(BXAdvertisingBanner.Fields.Space.Id, BXSqlFilterOperators.Equal, spaceId)), null).Count
					+ "|" + negative + "|" + spaceless + "|" + hours;
			}, code));
		}

		#endregion

		#region Show and click

		[Fact]
		public void APageShowsTheBannersOfASpaceCountsTheirShowsAndLeadsAClickOn()
		{
			string code = Unique("show");
			string[] ids = site.Run(spaceCode =>
			{
				int spaceId = CreateSpace(spaceCode);
				// Two banners of equal weight 10 in one new space; the space id comes back third,
				// at ids[2].
				return CreateBanner(spaceId, 10, null) + "," + CreateBanner(spaceId, 10, null) + "," + spaceId;
			}, code).Split(',');

			// Two slots of one space on a page show both of its banners, under one code of shows.
			SiteResponse page = Show(code + "," + code, null);
			string[] slots = Slots(page);
			List<string> both = new List<string> { BannerOf(slots[0]), BannerOf(slots[1]) };
			both.Sort((a, b) => int.Parse(a).CompareTo(int.Parse(b)));
			Assert.Equal(ids[0] + "," + ids[1], string.Join(",", both.ToArray()));
			// Each handler request that follows carries the session cookie that the page set.
			string session = page.CookieHeader;
			Assert.Contains("ASP.NET_SessionId=", session);
			string display = page.Body.Split('|')[1];
			Assert.Equal(4, display.Length);
			// Building the page counts nothing yet; the shows are counted only when the Display
			// handler receives the code.
			Assert.Equal(0, site.Scalar("SELECT SUM(DisplayCount) FROM b_AdvBanner WHERE SpaceId = " + ids[2]));

			SiteResponse shown = site.Request("GET", DisplayHandler + "?code=" + display, null, session);
			Assert.Equal(200, shown.Status);
			// After the one Display request, each banner has 1 show and 1 visitor, and both got a
			// first-display date, since COUNT skips nulls and gives 2.
			Assert.Equal("1,1,1,1,2", site.Scalar("SELECT CONVERT(varchar(10), MIN(DisplayCount)) + ',' + CONVERT(varchar(10), MAX(DisplayCount)) + ',' + CONVERT(varchar(10), MIN(VisitorCount)) + ',' + CONVERT(varchar(10), MAX(VisitorCount)) + ',' + CONVERT(varchar(10), COUNT(DateOfFirstDisplay)) FROM b_AdvBanner WHERE SpaceId = " + ids[2]));
			// The BXBANNERS cookie holds one entry per banner, starting with the banner id, an
			// underscore, the show count 1 and another underscore.
			string visitor = shown.Cookies.Find(cookie => cookie.StartsWith("BXBANNERS="));
			Assert.NotNull(visitor);
			Assert.Contains(ids[0] + "_1_", visitor);
			Assert.Contains(ids[1] + "_1_", visitor);

			// Clicking the first slot sends its click code; the 302 leads to the space's link, and
			// only that banner's RedirectionCount moves.
			SiteResponse click = site.Request("GET", RedirectHandler + "?code=" + slots[0].Split(':')[1], null, session);
			Assert.Equal(302, click.Status);
			Assert.Equal("/Default.aspx?from=" + ids[2], click.Headers["Location"]);
			Assert.Equal(1, site.Scalar("SELECT RedirectionCount FROM b_AdvBanner WHERE ID = " + BannerOf(slots[0])));
			Assert.Equal(0, site.Scalar("SELECT RedirectionCount FROM b_AdvBanner WHERE ID = " + BannerOf(slots[1])));
		}

		[Fact]
		public void ShowsAndClicksCountOncePerCodeAndAVisitorOnceWhileHisCookieKeepsHisShows()
		{
			string code = Unique("once");
			// MaxDisplayCountPerVisitor is 2, which the last part of the test reaches.
			string id = site.Run(spaceCode => CreateBanner(CreateSpace(spaceCode), 10, banner => banner.MaxDisplayCountPerVisitor = 2).ToString(), code);

			SiteResponse first = Show(code, null);
			string session = first.CookieHeader;
			string display = first.Body.Split('|')[1];
			string click = Slots(first)[0].Split(':')[1];
			SiteResponse shown = site.Request("GET", DisplayHandler + "?code=" + display, null, session);
			Assert.Equal(200, shown.Status);
			// A code is used once; an unknown one counts nothing.
			Assert.Equal(404, site.Request("GET", DisplayHandler + "?code=" + display, null, session).Status);
			Assert.Equal(404, site.Request("GET", DisplayHandler + "?code=zzzz", null, session).Status);
			Assert.Equal(1, site.Scalar("SELECT DisplayCount FROM b_AdvBanner WHERE ID = " + id));

			// Both requests answer 302, yet RedirectionCount stays 1, so a click code leads on
			// every time but counts once.
			Assert.Equal(302, site.Request("GET", RedirectHandler + "?code=" + click, null, session).Status);
			Assert.Equal(302, site.Request("GET", RedirectHandler + "?code=" + click, null, session).Status);
			Assert.Equal(404, site.Request("GET", RedirectHandler + "?code=zzz", null, session).Status);
			Assert.Equal(1, site.Scalar("SELECT RedirectionCount FROM b_AdvBanner WHERE ID = " + id));

			// The visitor's next page: the banner he clicked gets no new click code, and its show
			// adds to the shows but, with his cookie, not to the visitors.
			string visitor = session + "; " + shown.CookieHeader;
			SiteResponse second = Show(code, visitor);
			// The slot is the id followed by an empty click code, since AddToWaitingForRedirection
			// returned nothing for the banner he already clicked.
			Assert.Equal(id + ":", Slots(second)[0]);
			SiteResponse shownAgain = site.Request("GET", DisplayHandler + "?code=" + second.Body.Split('|')[1], null, visitor);
			// The second show is counted, while the visitor count stays at 1.
			Assert.Equal("2|1", site.Scalar("SELECT CONVERT(varchar(10), DisplayCount) + '|' + CONVERT(varchar(10), VisitorCount) FROM b_AdvBanner WHERE ID = " + id));
			// The entry read back from his cookie keeps the day it expires on.
			string expires = shown.CookieHeader.Split(new[] { "BXBANNERS=" + id + "_1_" }, StringSplitOptions.None)[1].Substring(0, 6);
			Assert.Contains("BXBANNERS=" + id + "_2_" + expires, shownAgain.CookieHeader);

			// Shown to him twice, the banner reached its limit per visitor; others still see it.
			Assert.Equal("0", Slots(Show(code, session + "; " + shownAgain.CookieHeader))[0]);
			Assert.Equal(id, BannerOf(Slots(Show(code, null))[0]));
		}

		[Fact]
		public void SitesRolesHoursUrlsDatesAndLimitsDecideWhichBannersASpaceShows()
		{
			string prefix = Unique("rule");
			// Each case is a space of its own with one banner: the banner, or 0 when it is not to be
			// shown to an anonymous visitor of ShowPage.
			string[] cases = site.Run(casePrefix =>
			{
				DateTime today = DateTime.Today;
				// Hours of the week now, from 0 to 168, which the hour rules below are built
				// around.
				int hour = BXWeekScheduleHourSpan.GetHourOfWeek(DateTime.Now);
				int adminRole = BXRoleManager.GetByName("BXAdvertisingAdmin").RoleId;
				Dictionary<string, Action<BXAdvertisingBanner>> rules = new Dictionary<string, Action<BXAdvertisingBanner>>();
				rules["sitehere"] = b => b.SetSiteIds(new string[] { "en" });
				rules["siteelsewhere"] = b => b.SetSiteIds(new string[] { "zz" });
				rules["roleguest"] = b => { b.EnableRotationForVisitorRoles = true; b.SetVisitorRoleIds(new int[] { 2 }); };
				rules["roleadmin"] = b => { b.EnableRotationForVisitorRoles = true; b.SetVisitorRoleIds(new int[] { adminRole }); };
				// The role list is set but EnableRotationForVisitorRoles stays false, so the list
				// is ignored and the banner is shown to anyone.
				rules["rolesoff"] = b => b.SetVisitorRoleIds(new int[] { adminRole });
				// A span from one hour before now to two hours after, clamped to 0..168; at hour
				// 100 it is 99-102.
				rules["hournow"] = b => b.RotationHourSpans.Add(new BXAdvertisingBannerWeekScheduleHourSpan(new BXWeekScheduleHourSpan(Math.Max(0, hour - 1), Math.Min(168, hour + 2))));
				// A span 3 to 5 hours away, ahead of now in the first half of the week and behind
				// it in the second, so it stays within 0..168; hour 100 gives 95-97.
				rules["hourother"] = b => b.RotationHourSpans.Add(new BXAdvertisingBannerWeekScheduleHourSpan(hour < 84 ? new BXWeekScheduleHourSpan(hour + 3, hour + 5) : new BXWeekScheduleHourSpan(hour - 5, hour - 3)));
				rules["urlpath"] = b => b.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, true, "adv-*.aspx"));
				rules["urlquery"] = b => b.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, true, "~/adv-show.aspx?spaces=*"));
				rules["urlelsewhere"] = b => b.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, true, "news/*"));
				// Every URL is permitted by "*", but the denied /adv-show.aspx template keeps the
				// banner off ShowPage.
				rules["urldenied"] = b => { b.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, true, "*")); b.RotationUrlTemplates.Add(new BXAdvertisingBannerUrlTemplate(0, false, "/adv-show.aspx")); };
				rules["datewindow"] = b => { b.DateOfRotationStart = today; b.DateOfRotationFinish = today.AddDays(1); };
				rules["datelater"] = b => b.DateOfRotationStart = today.AddDays(1);
				// A finish date of today already ends the rotation, while the window from today to
				// tomorrow keeps it.
				rules["dateover"] = b => b.DateOfRotationFinish = today;
				rules["shownenough"] = b => { b.EnableFixedRotation = true; b.MaxDisplayCount = 3; b.DisplayCount = 3; };
				rules["visitedenough"] = b => { b.EnableFixedRotation = true; b.MaxVisitorCount = 2; b.VisitorCount = 2; };
				rules["clickedenough"] = b => { b.EnableRedirectionCount = true; b.MaxRedirectionCount = 2; b.RedirectionCount = 2; };
				// The counts sit at their maximums, but no flag turns the limits on, so the banner
				// is still shown.
				rules["limitsoff"] = b => { b.MaxDisplayCount = 3; b.DisplayCount = 3; b.MaxRedirectionCount = 2; b.RedirectionCount = 2; };
				rules["inactive"] = b => b.Active = false;
				// A null action keeps the default banner; the loop deactivates this case's space
				// after the banner is made.
				rules["spaceinactive"] = null;

				List<string> result = new List<string>();
				List<int> created = new List<int>();
				foreach (KeyValuePair<string, Action<BXAdvertisingBanner>> rule in rules)
				{
					int spaceId = CreateSpace(casePrefix + rule.Key);
					int id = CreateBanner(spaceId, 10, rule.Value);
					if (rule.Key == "spaceinactive")
					{
						BXAdvertisingSpace space = BXAdvertisingSpace.GetById(spaceId);
						space.Active = false;
						space.Update();
					}
					result.Add(rule.Key + "=" + id);
					created.Add(id);
				}
				// The list's filter IsInRotation (SQL) agrees with the banner's own rule (C#).
				List<string> disagreeing = new List<string>();
				List<int> inRotation = new List<int>();
				// Reads the ids of all banners in rotation through the list's SQL filter and
				// compares each created banner's own IsInRotation with it.
				foreach (BXAdvertisingBanner banner in BXAdvertisingBanner.GetList(new BXFilter(new BXFilterItem(BXAdvertisingBanner.Fields.IsInRotation, BXSqlFilterOperators.Equal, true)), null))
					inRotation.Add(banner.Id);
				foreach (int id in created)
					if (BXAdvertisingBanner.GetById(id).IsInRotation != inRotation.Contains(id))
						disagreeing.Add(id.ToString());
				result.Add("disagreeing=" + string.Join(",", disagreeing.ToArray()));
				return string.Join(";", result.ToArray());
			}, prefix).Split(';');

			List<string> spaces = new List<string>();
			Dictionary<string, string> banners = new Dictionary<string, string>();
			foreach (string item in cases)
			{
				string[] pair = item.Split('=');
				// The disagreeing entry must be empty; every other entry names a case and its
				// banner id.
				if (pair[0] == "disagreeing")
				{
					Assert.Equal("", pair[1]);
					continue;
				}
				spaces.Add(prefix + pair[0]);
				banners[pair[0]] = pair[1];
			}
			// All the cases are shown as slots of one page, first to an anonymous visitor and then
			// to the signed-in administrator, and slot i belongs to spaces[i].
			string[] anonymous = Slots(Show(string.Join(",", spaces.ToArray()), null));
			string[] admin = Slots(Show(string.Join(",", spaces.ToArray()), advertising.AdminCookie));
			List<string> shownToAnonymous = new List<string>();
			List<string> shownToAdmin = new List<string>();
			for (int i = 0; i < spaces.Count; i++)
			{
				string key = spaces[i].Substring(prefix.Length);
				// For an anonymous visitor each slot is either the case's own banner or "0"; no
				// other banner may appear.
				if (BannerOf(anonymous[i]) == banners[key])
					shownToAnonymous.Add(key);
				else
					Assert.Equal("0", anonymous[i]);
				if (BannerOf(admin[i]) == banners[key])
					shownToAdmin.Add(key);
			}
			// The two lists differ only by roleadmin, which only the administrator sees. Neither
			// of them is shown siteelsewhere, hourother, urlelsewhere, urldenied, datelater,
			// dateover, the three reached limits, inactive or spaceinactive.
			Assert.Equal("sitehere,roleguest,rolesoff,hournow,urlpath,urlquery,datewindow,limitsoff", string.Join(",", shownToAnonymous.ToArray()));
			Assert.Equal("sitehere,roleguest,roleadmin,rolesoff,hournow,urlpath,urlquery,datewindow,limitsoff", string.Join(",", shownToAdmin.ToArray()));
		}

		[Fact]
		public void APacedBannerBehindItsPaceGoesFirstOneAheadIsLeftOutAndWeightsShareTheRest()
		{
			string prefix = Unique("pace");
			string[] ids = site.Run(spacePrefix =>
			{
				DateTime today = DateTime.Today;
				// Paced over eleven days, of which one to two have passed.
				Action<BXAdvertisingBanner> paced = b =>
				{
					b.EnableUniformRotationVelocity = true;
					b.DateOfRotationStart = today.AddDays(-1);
					b.DateOfRotationFinish = today.AddDays(10);
					b.MaxDisplayCount = 1000;
				};
				int behind = CreateSpace(spacePrefix + "behind");
				int ahead = CreateSpace(spacePrefix + "ahead");
				int weights = CreateSpace(spacePrefix + "weights");
				// The ids come back in this order: 0 plain and 1 paced in "behind"; 2 paced with
				// weight 100 and 500 shows, 3 paced without dates, and 4 plain in "ahead"; 5 with
				// weight 1 and 6 with weight 100 in "weights".
				return CreateBanner(behind, 1, null) + "," + CreateBanner(behind, 1, paced)
					+ "," + CreateBanner(ahead, 100, b => { paced(b); b.DisplayCount = 500; }) + "," + CreateBanner(ahead, 1, b => b.EnableUniformRotationVelocity = true) + "," + CreateBanner(ahead, 1, null)
					+ "," + CreateBanner(weights, 1, null) + "," + CreateBanner(weights, 100, null);
			}, prefix).Split(',');

			// Behind its pace, the paced banner goes first, and the next slot takes the other one.
			string[] behindSlots = Slots(Show(prefix + "behind," + prefix + "behind", null));
			Assert.Equal(ids[1] + "," + ids[0], BannerOf(behindSlots[0]) + "," + BannerOf(behindSlots[1]));
			// Half shown in a tenth of its time, the paced banner waits; so does one without dates.
			for (int i = 0; i < 5; i++)
				Assert.Equal(ids[4], BannerOf(Slots(Show(prefix + "ahead", null))[0]));

			int light = 0;
			int heavy = 0;
			// Each show must pick one of the two banners. The light one must appear at least once
			// and the heavy one more than five times as often; for example 10 light passes with
			// 140 heavy.
			for (int i = 0; i < 150; i++)
			{
				string banner = BannerOf(Slots(Show(prefix + "weights", null))[0]);
				if (banner == ids[5])
					light++;
				else if (banner == ids[6])
					heavy++;
			}
			Assert.Equal(150, light + heavy);
			Assert.True(light > 0 && heavy > 5 * light, light + " light, " + heavy + " heavy");
		}

		#endregion
	}
}
