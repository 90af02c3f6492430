/*
 * Drives the hosted site's forms sign-in end to end through HTTP requests. An anonymous request to
 * the admin folder is redirected to the login page, a posted login form yields the .NXAUTH cookie,
 * and sign-out clears that cookie again. SignIn first fetches the login page for its hidden
 * view-state and event-validation fields and its cookies, then posts them back with the
 * credentials, so the tests go through it rather than posting directly. The tests also cover a
 * user without the needed role, and the messages for an unknown user, a wrong password and a
 * lockout.
 */
using System;
using System.Web;
using Xunit;

namespace Nordenex.Tests.Site
{
	[Collection("Site")]
	public class SignInTests
	{
		/// <summary>
		/// Return target for every sign-in; a successful post must redirect to exactly this path.
		/// </summary>
		private const string AdminPage = "/nordenex/admin/default.aspx";
		private readonly SiteHost site;

		public SignInTests(SiteHost site)
		{
			this.site = site;
		}

		private SiteResponse SignIn(string name, string password)
		{
			// The GET must come first, because the postback is accepted only with the view state
			// and event validation this page rendered and with the cookies it set.
			SiteResponse page = site.Request("GET", "/login.aspx?ReturnUrl=" + HttpUtility.UrlEncode(AdminPage));
			Assert.Equal(200, page.Status);
			// Field names are the server controls' unique IDs with '$' escaped as %24; the SignIn
			// button's value is what makes the page raise its click.
			string form = "__VIEWSTATE=" + HttpUtility.UrlEncode(page.Hidden("__VIEWSTATE"))
				+ "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(page.Hidden("__EVENTVALIDATION"))
				+ "&ctl00%24Content%24tbxLogin=" + HttpUtility.UrlEncode(name)
				+ "&ctl00%24Content%24tbxPassword=" + HttpUtility.UrlEncode(password)
				+ "&ctl00%24Content%24SignIn=Sign+in";
			return site.Request("POST", "/login.aspx?ReturnUrl=" + HttpUtility.UrlEncode(AdminPage), form, page.CookieHeader);
		}

		[Fact]
		public void AdministratorSignsInIntoTheProtectedFolderAndOut()
		{
			SiteResponse anonymous = site.Request("GET", AdminPage);
			Assert.Equal(302, anonymous.Status);
			Assert.Contains("login.aspx", anonymous.Headers["Location"]);

			SiteResponse signIn = SignIn("admin", "Nordenex!1");
			Assert.Equal(302, signIn.Status);
			Assert.Equal(AdminPage, signIn.Headers["Location"]);
			string cookie = signIn.CookieHeader;
			Assert.Contains(".NXAUTH=", cookie);
			// The auth cookie must not carry an empty domain attribute: the pattern matches
			// 'domain=', in any case, followed only by spaces and then ';' or the end.
			Assert.DoesNotMatch("(?i)domain=\\s*(;|$)", signIn.Cookies.Find(c => c.StartsWith(".NXAUTH=")));

			SiteResponse admin = site.Request("GET", AdminPage, null, cookie);
			Assert.Equal(200, admin.Status);
			Assert.Contains("Signed in as admin.", admin.Body);

			SiteResponse signOut = site.Request("GET", "/logout.aspx", null, cookie);
			Assert.Equal(302, signOut.Status);
			// Sign-out expires the cookie by sending it again with an empty value.
			Assert.Contains(".NXAUTH=;", string.Join(" ", signOut.Cookies));
		}

		[Fact]
		public void AUserWithoutTheRoleIsRefusedTheProtectedFolder()
		{
			site.Run(_ =>
			{
				System.Web.Security.MembershipCreateStatus status;
				// Creates a user without roles; the status comes back as text but is not asserted.
				Nordenex.Security.BXUserManager.Create("visitor", "self", "Visitor!1", "visitor@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				return status.ToString();
			});
			SiteResponse signIn = SignIn("visitor", "Visitor!1");
			Assert.Equal(302, signIn.Status);

			// Signed in but lacking the role, the user is still redirected away from the admin
			// folder, while the public page is served.
			Assert.Equal(302, site.Request("GET", AdminPage, null, signIn.CookieHeader).Status);
			Assert.Equal(200, site.Request("GET", "/Default.aspx", null, signIn.CookieHeader).Status);
		}

		[Fact]
		public void WrongPasswordUnknownUserAndLockedUserAreRefusedWithTheirMessages()
		{
			Assert.Contains("There is no user with this name.", SignIn("nobody", "x").Body);

			site.Run(_ =>
			{
				System.Web.Security.MembershipCreateStatus status;
				Nordenex.Security.BXUserManager.Create("careless", "self", "Careless!1", "careless@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				return status.ToString();
			});
			SiteResponse wrong = SignIn("careless", "wrong");
			Assert.Equal(200, wrong.Status);
			Assert.Contains("The password is wrong.", wrong.Body);
			Assert.Empty(wrong.Cookies.FindAll(c => c.StartsWith(".NXAUTH=")));

			// With the failure above, these four make five wrong passwords in all, after which
			// even the correct password gets the lockout message.
			for (int attempt = 1; attempt < 5; attempt++)
				SignIn("careless", "wrong");
			SiteResponse locked = SignIn("careless", "Careless!1");
			Assert.Equal(200, locked.Status);
			Assert.Contains("The account is locked out.", locked.Body);
		}
	}
}
