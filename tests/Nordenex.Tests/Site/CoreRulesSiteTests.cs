/*
 * Tests core rules that need a running site, each either run inside it through site.Run or sent to
 * it as a request: module messages by locale, path equality, a friendly URL rule and the password
 * policy. The class shares the host of the "Site" collection, so the German language file and
 * sef.en.config written here stay on its disk for the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Rules of the core that need the site: its language files, its friendly URL rules and its
	/// membership settings.
	/// </summary>
	[Collection("Site")]
	public class CoreRulesSiteTests
	{
		private readonly SiteHost site;

		public CoreRulesSiteTests(SiteHost site)
		{
			this.site = site;
			// xUnit builds a new instance for every test, so every test first checks that the home
			// page answers 200.
			Assert.Equal(200, site.Request("GET", "/Default.aspx").Status);
		}

		[Fact]
		public void MessagesComeFromTheLocaleFileThenTheDefaultLocaleThenTheKey()
		{
			string german = Path.Combine(site.PhysicalPath, "nordenex/lang/de/modules");
			Directory.CreateDirectory(german);
			File.WriteAllText(Path.Combine(german, "main.lang"),
				"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<resources>\n<data name=\"LegendLogin\"><![CDATA[Anmeldename]]></data>\n</resources>");

			// The German file holds only LegendLogin, so LegendPassword falls back to the default
			// locale; an unknown key comes back as itself, or as null when the third argument is
			// true.
			Assert.Equal("Anmeldename|Password|Login|No.Such.Key|null", site.Run(_ =>
				BXLoc.GetModuleMessage("de", "main", "LegendLogin")
				+ "|" + BXLoc.GetModuleMessage("de", "main", "LegendPassword")
				+ "|" + BXLoc.GetModuleMessage("main", "LegendLogin")
				+ "|" + BXLoc.GetModuleMessage("main", "No.Such.Key")
				+ "|" + (BXLoc.GetModuleMessage("main", "No.Such.Key", true) ?? "null")));
		}

		[Fact]
		public void PathsThatNameOneFileAreOneKey()
		{
			// Virtual and physical, in either case: one file on the disk, so one key of a set.
			Assert.Equal("1", site.Run(_ => new HashSet<BXPath> { new BXPath("~/Upload/a.txt"), new BXPath("~/upload/A.txt"), new BXPath(BXPath.ToPhysicalPath("~/upload/a.txt")) }.Count.ToString()));
		}

		[Fact]
		public void FriendlyUrlRuleRewritesAMatchingUrlToItsPageAndLeavesOthersUnknown()
		{
			File.WriteAllText(Path.Combine(site.PhysicalPath, "sef.en.config"),
				"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<urlRewriting>\n<rule matchExpression=\"^/account/(\\w+)/?$\" replaceExpression=\"/login.aspx?name=$1\" />\n</urlRewriting>");
			// The rules are loaded again after the file is written, so the manager picks up the
			// new rule.
			site.Run(_ => { BXSefUrlRuleManager.Load(); return null; });

			SiteResponse friendly = site.Request("GET", "/account/admin/");
			Assert.Equal(200, friendly.Status);
			Assert.Contains("tbxLogin", friendly.Body);
			// "accounts" and the extra segment do not match the rule's pattern, and no such page
			// exists.
			Assert.Equal(404, site.Request("GET", "/accounts/admin/x").Status);
		}

		[Fact]
		public void PasswordPolicyRefusesAShortPassword()
		{
			Assert.Equal("Length|None|InvalidPassword", site.Run(_ =>
			{
				System.Web.Security.MembershipCreateStatus status;
				BXUserManager.Create("shorty", "self", "abc", "shorty@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				// Per the expected string, three characters fail on Length, six pass, and Create
				// reports InvalidPassword through its out status.
				return BXUserManager.CheckPasswordPolicy("self", "abc") + "|" + BXUserManager.CheckPasswordPolicy("self", "abcdef") + "|" + status;
			}));
		}
	}
}
