/*
 * Runs against the shared site. The constructor makes sure the home page answers, writes a probe
 * page once and registers a listener once. The tests then drive users, roles, tasks, operations
 * and options in two ways: inside the site through site.Run, with one string argument that packs
 * names joined by '|', and over HTTP, by signing in on the login page and asking the probe page
 * with the returned cookies. Names get a random suffix so that tests sharing one database do not
 * collide. UsersRolesOptionsListener records events inside the site and refuses chosen deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Security;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Users, roles with their operations and tasks, and options on the hosted
	/// site: the managers as a site's own pages call them, the grants answered by the principal of
	/// a signed-in request, and the per-user options kept in that request's session.
	/// </summary>
	[Collection("Site")]
	public class UsersRolesOptionsTests
	{
		/// <summary>
		/// The path is relative to the site root; the file itself is written under
		/// site.PhysicalPath.
		/// </summary>
		private const string Probe = "/users-roles-options-probe.aspx";
		private readonly SiteHost site;

		public UsersRolesOptionsTests(SiteHost site)
		{
			this.site = site;
			// This runs before every test, since xUnit builds a new instance for each, so the site
			// is known to answer before the probe and listener are set up.
			SiteResponse home = site.Request("GET", "/Default.aspx");
			Assert.True(home.Status == 200, home.Body);
			// A page of the site that answers with what the signed-in user may do and with his
			// options, the way the site's own pages ask.
			string probe = Path.Combine(site.PhysicalPath, Probe.TrimStart('/'));
			// The page is written only when it is absent, because every test shares the same site
			// folder. It answers in one bracketed form, [user|grant|grant on forum 5|grant on
			// forum 6|external ids|in role|option]. Each part appears only when its query key is
			// given. set and delete run before the answer, so a get in the same request sees them.
			// Options are kept under the fixed key urTest.
			if (!File.Exists(probe))
				File.WriteAllText(probe,
					"<%@ Page Language=\"C#\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Security\" %>\n"
					+ "<%@ Import Namespace=\"Nordenex.Configuration\" %>\n"
					+ "<script runat=\"server\">\n"
					+ "protected override void Render(HtmlTextWriter writer)\n"
					+ "{\n"
					+ "\tBXPrincipal user = BXPrincipal.Current;\n"
					+ "\tstring op = Request[\"op\"], role = Request[\"role\"], set = Request[\"set\"], get = Request[\"get\"];\n"
					+ "\tif (set != null)\n"
					+ "\t\tBXProfileManager<string>.SetOption(\"urTest\", set, Request[\"common\"] == \"Y\", Request[\"value\"]);\n"
					+ "\tif (Request[\"delete\"] != null)\n"
					+ "\t\tBXProfileManager<string>.DeleteOption(\"urTest\", Request[\"delete\"], Request[\"common\"] == \"Y\");\n"
					+ "\twriter.Write(\"[\" + user.Identity.Name);\n"
					+ "\tif (op != null)\n"
					+ "\t\twriter.Write(\"|\" + user.IsCanOperate(op) + \"|\" + user.IsCanOperate(op, \"forum\", 5) + \"|\" + user.IsCanOperate(op, \"forum\", 6) + \"|\" + string.Join(\",\", user.GetOperatableExternalIds(new string[] { op })));\n"
					+ "\tif (role != null)\n"
					+ "\t\twriter.Write(\"|\" + User.IsInRole(role));\n"
					+ "\tif (get != null)\n"
					+ "\t\twriter.Write(\"|\" + BXProfileManager<string>.GetOption(\"urTest\", get, \"none\"));\n"
					+ "\twriter.Write(\"]\");\n"
					+ "}\n"
					+ "</script>\n");
			// Register is guarded by a static flag inside the site, so the listener is added once
			// although this line runs for every test.
			site.Run(_ => { UsersRolesOptionsListener.Register(); return null; });
		}

		private static string Unique(string prefix)
		{
			// Eight hex characters of a new GUID keep names unique across runs against the same
			// database.
			return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		private string CreateUser(string name, string password)
		{
			// Name and password travel as one string joined by '|', the only argument site.Run
			// passes, so neither may contain '|'. The result is the status name, such as Success
			// or DuplicateUserName.
			return site.Run(arguments =>
			{
				string[] parts = arguments.Split('|');
				MembershipCreateStatus status;
				Membership.CreateUser(parts[0], parts[1], parts[0] + "@example.org", null, null, true, out status);
				return status.ToString();
			}, name + "|" + password);
		}

		private string SignIn(string name, string password)
		{
			SiteResponse page = site.Request("GET", "/login.aspx");
			// The form is a WebForms postback. The view state and event validation from the GET
			// are sent back with that page's cookies, and the field names follow the control ids
			// under the Content placeholder.
			string form = "__VIEWSTATE=" + HttpUtility.UrlEncode(page.Hidden("__VIEWSTATE"))
				+ "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(page.Hidden("__EVENTVALIDATION"))
				+ "&ctl00%24Content%24tbxLogin=" + HttpUtility.UrlEncode(name)
				+ "&ctl00%24Content%24tbxPassword=" + HttpUtility.UrlEncode(password)
				+ "&ctl00%24Content%24SignIn=Sign+in";
			SiteResponse signIn = site.Request("POST", "/login.aspx", form, page.CookieHeader);
			// A sign-in that succeeds redirects with 302, and its cookies then identify the user.
			// Any other status gives null, which the tests use to detect a refused password.
			return signIn.Status == 302 ? signIn.CookieHeader : null;
		}

		private string Ask(string query, string cookies)
		{
			// This overload is for callers that keep no cookies from the answer; the updated copy
			// is dropped.
			return Ask(query, ref cookies);
		}

		/// <summary>
		/// Asks the probe page; cookies the answer sets (the session) go with the next request.
		/// </summary>
		private string Ask(string query, ref string cookies)
		{
			SiteResponse response = site.Request("GET", Probe + "?" + query, null, cookies);
			Assert.Equal(200, response.Status);
			// Cookies set by an answer, such as a new session, are appended so later requests stay
			// in the same session; the profile options test relies on this.
			if (response.Cookies.Count > 0)
				cookies += "; " + response.CookieHeader;
			// Anything the page writes before '[' is dropped, so only the probe's answer is
			// compared.
			return response.Body.Substring(response.Body.IndexOf('['));
		}

		#region Users

		[Fact]
		public void UserIsCreatedReadChangedAndDeletedAndTheListenersHearEachStep()
		{
			string name = Unique("urUser");
			// Heard is cleared first, so the list checked at the end holds only this user's steps;
			// the listener records only names starting with urUser or urKeep.
			Assert.Equal("Success|Ann|Lee|1990-05-17|" + name + "@example.org|True", site.Run(n =>
			{
				UsersRolesOptionsListener.Heard.Clear();
				MembershipCreateStatus status;
				BXUser created = BXUserManager.Create(n, "self", "Secret!1", n + "@example.org", null, null, true, "Ann", null, "Lee", "en", new DateTime(1990, 5, 17), "note", out status);
				BXUser read = BXUserManager.GetByName(n, null, false);
				// The read by name must return the same record the create returned, compared by
				// UserId.
				return status + "|" + read.FirstName + "|" + read.LastName + "|" + read.BirthdayDate.ToString("yyyy-MM-dd") + "|" + read.Email + "|" + (read.UserId == created.UserId);
			}, name));

			Assert.Equal("Anna|Female|anna." + name + "@example.org|1|1", site.Run(n =>
			{
				BXUser user = BXUserManager.GetByName(n, null, false);
				user.FirstName = "Anna";
				user.Gender = BXUserGender.Female;
				user.Email = "anna." + n + "@example.org";
				BXUserManager.Update(user);
				BXUser read = BXUserManager.GetById(user.UserId, false);
				// Both counts must be 1: one user has the new email and one has this name.
				return read.FirstName + "|" + read.Gender + "|" + read.Email + "|" + BXUserManager.GetUserNameByEmail("anna." + n + "@example.org").Count
					+ "|" + BXUserManager.Count(new BXFormFilter(new BXFormFilterItem("UserName", n)));
			}, name));
			// Reading the table directly confirms that the update reached b_Users.
			Assert.Equal("Anna", site.Scalar("SELECT FirstName FROM b_Users WHERE UserName = '" + name + "'"));

			Assert.Equal("True|null", site.Run(n =>
			{
				BXUser user = BXUserManager.GetByName(n, null, false);
				bool deleted = BXUserManager.Delete(user.UserId);
				return deleted + "|" + (BXUserManager.GetById(user.UserId, false) == null ? "null" : "found");
			}, name));

			// The expected order mixes the user events with the security events, for example
			// OnAfterCreateUser between OnCreate and OnAfterCreate, and OnBeforeDeleteUser right
			// after OnBeforeDelete.
			Assert.Equal(string.Join(",", new[]
			{
				"Nordenex.Main.User.OnBeforeCreate", "Nordenex.Main.User.OnCreate", "Nordenex.Security.OnAfterCreateUser", "Nordenex.Main.User.OnAfterCreate",
				"Nordenex.Main.User.OnBeforeUpdate", "Nordenex.Main.User.OnUpdate", "Nordenex.Main.User.OnAfterUpdate",
				"Nordenex.Main.User.OnBeforeDelete", "Nordenex.Security.OnBeforeDeleteUser", "Nordenex.Main.User.OnDelete", "Nordenex.Security.OnDeleteUser",
				"Nordenex.Security.OnAfterDeleteUser", "Nordenex.Main.User.OnAfterDelete"
			}), site.Run(_ => string.Join(",", UsersRolesOptionsListener.Heard.ToArray())));
		}

		[Fact]
		public void AListenerErrorBeforeTheDeleteKeepsTheUser()
		{
			string name = Unique("urKeep");
			Assert.Equal("Success", CreateUser(name, "Secret!1"));
			// The listener answers OnBeforeDeleteUser for urKeep names with an Error result.
			// Delete then throws BXEventException with that message, and the user is still found.
			Assert.Equal("kept by the test listener|found", site.Run(n =>
			{
				BXUser user = BXUserManager.GetByName(n, null, false);
				string message;
				try
				{
					BXUserManager.Delete(user.UserId);
					message = "deleted";
				}
				catch (BXEventException e)
				{
					message = e.Message;
				}
				return message + "|" + (BXUserManager.GetById(user.UserId, false) == null ? "null" : "found");
			}, name));
		}

		[Fact]
		public void CreateRefusesATakenNameAndAChangeRefusesAPasswordAgainstThePolicy()
		{
			string name = Unique("urTwice");
			Assert.Equal("Success", CreateUser(name, "Secret!1"));
			// The same name in upper case is refused, so user names compare without regard to
			// case.
			Assert.Equal("DuplicateUserName", CreateUser(name.ToUpperInvariant(), "Secret!1"));
			Assert.Equal("refused|True", site.Run(n =>
			{
				BXUser user = BXUserManager.GetByName(n, null, false);
				string result;
				try
				{
					// A password against the policy, here "abc", is expected to throw
					// ArgumentException; the old password still validates afterward.
					result = BXUserManager.ChangePassword(user.UserId, "Secret!1", "abc").ToString();
				}
				catch (ArgumentException)
				{
					result = "refused";
				}
				return result + "|" + BXUserManager.ValidateUser(n, "self", "Secret!1");
			}, name));
		}

		[Fact]
		public void PasswordIsChangedThenResetWithTheCheckWordAndTheNewOneSignsIn()
		{
			string name = Unique("urPass");
			Assert.Equal("Success", CreateUser(name, "Secret!1"));
			Assert.Equal("False|True|refused|False|True|True", site.Run(n =>
			{
				BXUser user = BXUserManager.GetByName(n, null, false);
				// A wrong old password returns false instead of throwing; only the right one
				// changes the password.
				bool wrongOld = user.ChangePassword("wrong!1", "Changed!2");
				bool changed = user.ChangePassword("Secret!1", "Changed!2");
				string refused;
				try
				{
					// A reset with a check word that was never issued throws
					// MembershipPasswordException.
					user.ResetPassword(null, "notthis1");
					refused = "reset";
				}
				catch (MembershipPasswordException)
				{
					refused = "refused";
				}
				// ChangeCheckWord issues a fresh word that ResetPassword accepts. Without a chosen
				// password, a new one of at least eight characters is generated and returned.
				string generated = user.ResetPassword(null, user.ChangeCheckWord());
				bool valid = BXUserManager.ValidateUser(n, "self", generated);
				// Each reset needs a new check word; the three-argument form sets the given
				// password and returns it.
				string chosen = user.ResetPassword(null, user.ChangeCheckWord(), "Chosen!3");
				return wrongOld + "|" + changed + "|" + refused + "|" + BXUserManager.ValidateUser(n, "self", "Changed!2") + "|" + (generated.Length >= 8 && valid) + "|" + (chosen == "Chosen!3");
			}, name));
			// After the resets, the changed password no longer signs in and only the last chosen
			// one does.
			Assert.Null(SignIn(name, "Changed!2"));
			Assert.NotNull(SignIn(name, "Chosen!3"));
		}

		#endregion

		#region Roles, operations, tasks

		[Fact]
		public void ARoleNestedInAnotherGivesItsTaskOperationsToTheOuterRolesUsers()
		{
			string name = Unique("urMember");
			string outer = Unique("urOuter"), inner = Unique("urInner"), task = Unique("urTask"), operation = Unique("urOp");
			Assert.Equal("Success", CreateUser(name, "Secret!1"));
			string arguments = string.Join("|", name, outer, inner, task, operation);
			// Builds the chain operation, task, inner role, outer role, user; each of the three
			// counts must be 1.
			Assert.Equal("1|1|1", site.Run(a =>
			{
				string[] p = a.Split('|');
				BXRoleOperationManager.Create(p[4], "urTest");
				BXRoleTaskManager.Create(p[3], "Test task", null);
				BXRoleTaskManager.AddTasksToOperations(new[] { p[3] }, new[] { p[4] });
				BXRoleManager.Create(p[2]);
				BXRoleManager.Create(p[1], "Outer", true, null);
				BXRoleManager.AddRolesToTasks(new[] { p[2] }, new[] { p[3] });
				BXRoleManager.AddRolesToRole(p[1], new[] { p[2] });
				// The user joins only the outer role, so the inner role's task operations reach
				// him only through the nesting.
				BXRoleManager.AddUserToRole(p[0], null, p[1], null, null);
				return BXRoleTaskManager.GetByName(p[3]).OperationsCount + "|" + BXRoleManager.GetByName(p[1]).RolesCount + "|" + BXRoleManager.GetByName(p[1]).UsersCount;
			}, arguments));

			string cookies = SignIn(name, "Secret!1");
			Assert.NotNull(cookies);
			// The member holds the operation globally and for forums 5 and 6, gets 0 as the
			// external id, as admin does for a grant with no object, and counts as being in the
			// inner role.
			Assert.Equal("[" + name + "|True|True|True|0|True]", Ask("op=" + operation + "&role=" + inner, cookies));
			// For a stock operation he has no grant and the id list is empty, while
			// IsInRole("User") is True.
			Assert.Equal("[" + name + "|False|False|False||True]", Ask("op=UserModify&role=User", cookies));

			Assert.Equal(outer + "|True|False|True|True", site.Run(a =>
			{
				string[] p = a.Split('|');
				// GetRolesForUser lists only the direct role, outer, while IsUserInRole for the
				// inner role is True through the nesting; admin is not in it.
				return string.Join(",", Roles.GetRolesForUser(p[0])) + "|" + Roles.IsUserInRole(p[0], p[2]) + "|" + Roles.IsUserInRole("admin", p[2])
					+ "|" + Roles.RoleExists(p[2]) + "|" + (Array.IndexOf(BXRoleManager.GetAllRolesForOperation(p[4], null, null).ToStringArray(), p[1]) >= 0);
			}, arguments));

			// Taking the inner role out of the outer one takes its operations from the signed-in member at once.
			site.Run(a => { BXRoleManager.RemoveRoleFromRoles(a.Split('|')[1]); return null; }, arguments);
			// The same cookies are reused, so the change is seen without a new sign-in.
			Assert.Equal("[" + name + "|False|False|False||False]", Ask("op=" + operation + "&role=" + inner, cookies));

			site.Run(a =>
			{
				string[] p = a.Split('|');
				BXRoleManager.RemoveUserFromRole(p[0], null, p[1]);
				return null;
			}, arguments);
			// With the user also out of the outer role, every answer stays False.
			Assert.Equal("[" + name + "|False|False|False||False]", Ask("op=" + operation + "&role=" + inner, cookies));
		}

		[Fact]
		public void AGrantLimitedToAModuleObjectAnswersOnlyForThatObject()
		{
			string name = Unique("urScoped");
			string role = Unique("urForumMod"), operation = Unique("urForumOp");
			Assert.Equal("Success", CreateUser(name, "Secret!1"));
			site.Run(a =>
			{
				string[] p = a.Split('|');
				BXRoleOperationManager.Create(p[2], "forum");
				Roles.CreateRole(p[1]);
				Roles.AddUserToRole(p[0], p[1]);
				// The last two arguments limit the grant to the forum module's object 5.
				BXRoleManager.AddRolesToOperations(new[] { p[1] }, new[] { p[2] }, "forum", "5");
				return null;
			}, string.Join("|", name, role, operation));

			// The member holds the operation only for forum 5: False globally, True for 5, False
			// for 6, and 5 as the only external id. Admin holds it everywhere, with 0 listed.
			Assert.Equal("[" + name + "|False|True|False|5]", Ask("op=" + operation, SignIn(name, "Secret!1")));
			Assert.Equal("[admin|True|True|True|0]", Ask("op=" + operation, SignIn("admin", "Nordenex!1")));
		}

		[Fact]
		public void RoleManagersRefuseWithTheirMessages()
		{
			string role = Unique("urBusy"), name = Unique("urBusyUser"), operation = Unique("urOpTwice"), task = Unique("urTaskTwice"), veto = Unique("urVeto");
			Assert.Equal("Success", CreateUser(name, "Secret!1"));
			string messages = site.Run(a =>
			{
				string[] p = a.Split('|');
				List<string> result = new List<string>();
				// refused runs an action and returns its exception message, or "done" if nothing
				// is thrown, so each step becomes one line of the result.
				Func<Action, string> refused = action =>
				{
					try
					{
						action();
						return "done";
					}
					catch (Exception e)
					{
						return e.Message;
					}
				};
				BXRoleManager.Create(p[0]);
				BXRoleManager.AddUserToRole(p[1], null, p[0], null, null);
				BXRoleOperationManager.Create(p[2], "urTest");
				BXRoleTaskManager.Create(p[3]);
				BXRoleManager.Create(p[4]);
				// The lines are checked in order: a role name in another case, a repeated
				// membership, deleting a role with users when the second argument is true, a
				// system role, an unknown operation in a list, duplicate operation and task names,
				// and the listener's veto for the urVeto role.
				result.Add(refused(() => BXRoleManager.Create(p[0].ToUpperInvariant())));
				result.Add(refused(() => BXRoleManager.AddUserToRole(p[1], null, p[0], null, null)));
				result.Add(refused(() => BXRoleManager.Delete(BXRoleManager.GetByName(p[0]).RoleId, true)));
				result.Add(refused(() => BXRoleManager.Delete(2)));
				result.Add(refused(() => BXRoleManager.AddRolesToOperations(new[] { p[0] }, new[] { p[2], "urNoSuchOp" })));
				result.Add(refused(() => BXRoleOperationManager.Create(p[2], "urTest")));
				result.Add(refused(() => BXRoleTaskManager.Create(p[3])));
				result.Add(refused(() => BXRoleManager.Delete(BXRoleManager.GetByName(p[4]).RoleId)));
				// The second argument decides whether users block the delete: with false, the
				// delete goes through although the role has a user.
				result.Add(refused(() => BXRoleManager.Delete(BXRoleManager.GetByName(p[0]).RoleId, false)));
				// The last line shows that the vetoed role still exists and that the busy role is
				// gone.
				return string.Join("\n", result.ToArray()) + "\n" + (BXRoleManager.GetByName(p[4]) != null) + "|" + (BXRoleManager.GetByName(p[0]) != null);
			}, string.Join("|", role, name, operation, task, veto));
			Assert.Equal(string.Join("\n", new[]
			{
				"A role with this name already exists",
				"The user is already in this role",
				"The role still has users",
				"A system role cannot be deleted",
				"The operation is not found: , urNoSuchOp",
				"An operation with this name already exists",
				"A task with this name already exists",
				"kept by the test listener",
				"done",
				"True|False"
			}), messages);
		}

		[Fact]
		public void AnOperationReachesARoleThroughNestedTasksUntilTheNestingIsUndone()
		{
			string role = Unique("urEdit"), task = Unique("urEditTask"), sub = Unique("urSubTask"), operation = Unique("urEditOp");
			// Expected: titles and comments read back after Update, one nested task, one task on
			// the role, the operation reached through the sub task, no grant once the nesting is
			// undone, and all three records gone after cleanup.
			Assert.Equal("Renamed title|Role comment|Task title|1|1|Op comment|True|False|gone", site.Run(a =>
			{
				string[] p = a.Split('|');
				BXRole created = BXRoleManager.Create(p[0], "Title", true, null);
				created.RoleTitle = "Renamed title";
				created.Comment = "Role comment";
				BXRoleManager.Update(created);
				BXRoleOperation op = BXRoleOperationManager.Create(p[3], "urTest");
				op.Comment = "Op comment";
				BXRoleOperationManager.Update(op);
				BXRoleTaskManager.Create(p[1], "Task title", null);
				BXRoleTaskManager.Create(p[2]);
				BXRoleTaskManager.AddTasksToOperations(new[] { p[2] }, new[] { p[3] });
				BXRoleTaskManager.AddTasksToTask(p[1], new[] { p[2] });
				BXRoleManager.AddRolesToTasks(new[] { p[0] }, new[] { p[1] });

				BXRole read = BXRoleManager.GetById(created.RoleId);
				BXRoleTask outer = BXRoleTaskManager.GetByName(p[1]);
				string listed = read.RoleTitle + "|" + read.Comment + "|" + outer.TaskTitle + "|" + outer.TasksCount + "|" + read.GetTasks().Count
					+ "|" + BXRoleOperationManager.GetByName(p[3]).Comment;
				bool granted = Array.IndexOf(BXRoleManager.GetAllRolesForOperation(p[3], null, null).ToStringArray(), p[0]) >= 0;
				// RemoveTaskFromTasks is given the outer task's name, and afterward the role no
				// longer reaches the operation.
				BXRoleTaskManager.RemoveTaskFromTasks(p[1]);
				bool stillGranted = Array.IndexOf(BXRoleManager.GetAllRolesForOperation(p[3], null, null).ToStringArray(), p[0]) >= 0;

				// Cleanup uses the one-argument role Delete, which succeeds because the role has
				// no users.
				BXRoleTaskManager.Delete(outer.TaskId);
				BXRoleOperationManager.Delete(op.OperationId);
				BXRoleManager.Delete(read.RoleId);
				return listed + "|" + granted + "|" + stillGranted + "|" + (BXRoleManager.GetByName(p[0]) == null && BXRoleTaskManager.GetByName(p[1]) == null && BXRoleOperationManager.GetByName(p[3]) == null ? "gone" : "left");
			}, string.Join("|", role, task, sub, operation)));
		}

		#endregion

		#region Options

		[Fact]
		public void SiteAndGlobalOptionsAreStoredApartAndReadBack()
		{
			string entity = Unique("urEntity");
			// An unknown site id, xx, falls back to the default and not to the global value. After
			// the site value is deleted, the site read gives "none" rather than the global
			// "changed". Deleting the whole entity also removes Count.
			Assert.Equal("global|site|none|7|changed|none|True|none", site.Run(e =>
			{
				BXOptionManager.SetOptionString(e, "Greeting", "global");
				BXOptionManager.SetOptionString(e, "Greeting", "site", "en");
				BXOptionManager.SetOptionInt(e, "Count", 7, "en", "A number");
				string stored = BXOptionManager.GetOptionString(e, "Greeting", "none") + "|" + BXOptionManager.GetOptionString(e, "Greeting", "none", "en")
					+ "|" + BXOptionManager.GetOptionString(e, "Greeting", "none", "xx") + "|" + BXOptionManager.GetOptionInt(e, "Count", 0, "en");
				BXOptionManager.SetOptionString(e, "Greeting", "changed");
				BXOptionManager.DeleteOption(e, "Greeting", "en");
				string changed = BXOptionManager.GetOptionString(e, "Greeting", "none") + "|" + BXOptionManager.GetOptionString(e, "Greeting", "none", "en");
				bool listed = Array.IndexOf(BXOptionManager.GetEntityList(), e) >= 0;
				// DeleteOption with only the entity removes every option it has, including Count
				// on site en.
				BXOptionManager.DeleteOption(e);
				return stored + "|" + changed + "|" + listed + "|" + BXOptionManager.GetOptionString(e, "Count", "none", "en");
			}, entity));
		}

		[Fact]
		public void AnOptionIsReadFromTheCacheUntilAnOptionIsWritten()
		{
			string entity = Unique("urCached");
			Assert.Equal("first", site.Run(e =>
			{
				BXOptionManager.SetOptionString(e, "Value", "first", "en", "Described");
				return BXOptionManager.GetOptionString(e, "Value", "none", "en");
			}, entity));
			Assert.Equal("Described", site.Scalar("SELECT Description FROM b_Options WHERE EntityId = '" + entity + "' AND SiteId = 'en'"));
			// The value is changed in the table, bypassing the manager, so a read that still gives
			// "first" must come from the cache. The stored value wraps the text in markup, hence
			// the >first< pattern.
			site.Scalar("UPDATE b_Options SET Value = REPLACE(Value, '>first<', '>second<') WHERE EntityId = '" + entity + "'");

			Assert.Equal("first|second", site.Run(e =>
			{
				string cached = BXOptionManager.GetOptionString(e, "Value", "none", "en");
				// Writing any option, even another name at global scope, drops the cache, so the
				// next read sees "second".
				BXOptionManager.SetOptionString(e, "Other", "x");
				return cached + "|" + BXOptionManager.GetOptionString(e, "Value", "none", "en");
			}, entity));
		}

		[Fact]
		public void EachUserReadsHisOwnProfileOptionsThenTheCommonOnesKeptInHisSession()
		{
			string first = Unique("urProfileA"), second = Unique("urProfileB");
			Assert.Equal("Success", CreateUser(first, "Secret!1"));
			Assert.Equal("Success", CreateUser(second, "Secret!1"));
			string firstCookies = SignIn(first, "Secret!1"), secondCookies = SignIn(second, "Secret!1");
			string layout = Unique("Layout");

			// Theme is saved for this user only; its Common column reads N, as checked below.
			Assert.Equal("[" + first + "|dark]", Ask("set=Theme&value=dark&get=Theme", ref firstCookies));
			// With common=Y the layout is saved as a common option. When it is set again without
			// that flag, the user's own value, narrow, wins over the common wide for him.
			Assert.Equal("[" + first + "|wide]", Ask("set=" + layout + "&common=Y&value=wide&get=" + layout, ref firstCookies));
			Assert.Equal("[" + first + "|narrow]", Ask("set=" + layout + "&value=narrow&get=" + layout, ref firstCookies));
			Assert.Equal("N", site.Scalar("SELECT uo.Common FROM b_UsersOptions uo INNER JOIN b_Users u ON u.ID = uo.UserID WHERE u.UserName = '" + first + "' AND uo.Name = 'Theme'"));

			// The second user does not see the first user's Theme but does see the common layout.
			Assert.Equal("[" + second + "|none]", Ask("get=Theme", ref secondCookies));
			Assert.Equal("[" + second + "|wide]", Ask("get=" + layout, ref secondCookies));

			// A change made in the table is not seen in the first session, which keeps the options
			// it has loaded; a new sign-in starts a new session and reads "light".
			site.Scalar("UPDATE b_UsersOptions SET Value = REPLACE(Value, '>dark<', '>light<') WHERE Name = 'Theme' AND UserID IN (SELECT ID FROM b_Users WHERE UserName = '" + first + "')");
			Assert.Equal("[" + first + "|dark]", Ask("get=Theme", ref firstCookies));
			string firstAgain = SignIn(first, "Secret!1");
			Assert.Equal("[" + first + "|light]", Ask("get=Theme", ref firstAgain));

			// Deleting removes the option from both the session and the table, so a fresh session
			// also gets "none".
			Assert.Equal("[" + first + "|none]", Ask("delete=Theme&get=Theme", ref firstCookies));
			firstAgain = SignIn(first, "Secret!1");
			Assert.Equal("[" + first + "|none]", Ask("get=Theme", ref firstAgain));
		}

		#endregion
	}

	/// <summary>
	/// Hears the commands of users in the site's domain, stops the delete of a user whose name
	/// starts with "urKeep" and cancels the delete of a role whose name starts with "urVeto".
	/// </summary>
	public sealed class UsersRolesOptionsListener : IBXMessageReceiver
	{
		/// <summary>
		/// Tests read and clear Heard through site.Run; locking on Heard guards it and Tracked.
		/// </summary>
		public static readonly List<string> Heard = new List<string>();
		/// <summary>
		/// Tracked remembers users by id, so later events that carry only a UserId can still be
		/// matched to a name.
		/// </summary>
		private static readonly Dictionary<int, BXUser> Tracked = new Dictionary<int, BXUser>();
		private static bool registered;

		public static void Register()
		{
			if (registered)
				return;
			registered = true;
			UsersRolesOptionsListener listener = new UsersRolesOptionsListener();
			BXEventManager.AddEventListener("Nordenex.Security", listener);
			BXEventManager.AddEventListener("Nordenex.Main.User", listener);
		}

		public void ReceiveMessage(BXCommand command)
		{
			// Role deletes are handled first: a role whose name starts with urVeto gets a Cancel
			// result with the message, which the role manager then throws, as the refusal test
			// expects.
			if (command.Action == "Nordenex.Security.OnBeforeDeleteRole")
			{
				BXRole role = BXRoleManager.GetById((int)command.Parameters["RoleId"]);
				if (role.RoleName.StartsWith("urVeto"))
					command.AddCommandResult("urTest", new BXCommandResult(BXCommandResultType.Cancel, "kept by the test listener"));
				return;
			}
			// The user comes from the Entity parameter, or else from a positive int UserId, looked
			// up first in Tracked and then in the database.
			BXUser user = command.Parameters.ContainsKey("Entity") ? command.Parameters["Entity"] as BXUser : null;
			object userId;
			if (user == null && command.Parameters.TryGetValue("UserId", out userId) && userId is int && (int)userId > 0)
			{
				lock (Heard)
				{
					// Tracked is tried before the database, so a user seen earlier in the same
					// sequence is still recognised by name.
					if (Tracked.ContainsKey((int)userId))
						user = Tracked[(int)userId];
				}
				if (user == null)
					user = BXUserManager.GetById((int)userId, false);
			}
			// Only users whose names start with urUser or urKeep are recorded, which keeps events
			// from other tests out of Heard.
			if (user == null || !user.UserName.StartsWith("urUser") && !user.UserName.StartsWith("urKeep"))
				return;
			lock (Heard)
			{
				// A user without a positive id is recorded but not tracked.
				if (user.UserId > 0)
					Tracked[user.UserId] = user;
				Heard.Add(command.Action);
			}
			// An Error result on the before-delete step stops the delete; the manager throws
			// BXEventException with this message, as AListenerErrorBeforeTheDeleteKeepsTheUser
			// expects.
			if (command.Action == "Nordenex.Security.OnBeforeDeleteUser" && user.UserName.StartsWith("urKeep"))
				command.AddCommandResult("urTest", new BXCommandResult(BXCommandResultType.Error, "kept by the test listener"));
		}
	}
}
