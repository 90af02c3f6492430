/*
 * Builds authorization rules in memory, runs them through the non-public GetUserAccessType of
 * BXFileAuthorizationManager for a GenericPrincipal and an HTTP verb, and reads back which
 * operations stay granted. The show-mode helpers are called directly, with no request present.
 * Invoke unwraps the TargetInvocationException that reflection throws, so Assert.Throws sees the
 * exception the rule pass itself raised.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Security.Principal;
using Nordenex.Configuration;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests.Core
{
	/// <summary>
	/// authorization.config rule matching and show-mode rules. The per-folder rule pass has no
	/// public entry that works without a hosted site, so it is reached through reflection.
	/// </summary>
	public class SecurityRulesTests
	{
		private static object Invoke(Type type, string method, object target, params object[] args)
		{
			// Only non-public members are searched, static or instance. A public method with this
			// name would not be found, leaving info null.
			MethodInfo info = type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
			try
			{
				return info.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				// Rethrowing InnerException hands the test the real exception type; its stack
				// trace starts again here.
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Anonymous has an empty name, which the "?" rule treats as not signed in. Ann has two
		/// roles and Bob has only Writers, so the role tests can tell them apart.
		/// </summary>
		private static readonly IPrincipal Anonymous = new GenericPrincipal(new GenericIdentity(""), new string[0]);
		private static readonly IPrincipal Ann = new GenericPrincipal(new GenericIdentity("ann"), new[] { "Editors", "Writers" });
		private static readonly IPrincipal Bob = new GenericPrincipal(new GenericIdentity("bob"), new[] { "Writers" });

		/// <summary>
		/// users, roles and verbs are comma-separated strings, as written in the config file; null
		/// leaves that list unset.
		/// </summary>
		private static BXAuthorizationConfigElement Rule(BXAuthorizationConfigAction action, string type, string users, string roles, string verbs)
		{
			BXAuthorizationConfigElement rule = new BXAuthorizationConfigElement(action);
			rule.Type = type;
			rule.UsersString = users;
			rule.RolesString = roles;
			rule.VerbsString = verbs;
			return rule;
		}

		private static BXAuthorizationConfigElement Allow(string type, string users, string roles, string verbs = null)
		{
			return Rule(BXAuthorizationConfigAction.Allow, type, users, roles, verbs);
		}

		private static BXAuthorizationConfigElement Deny(string type, string users, string roles, string verbs = null)
		{
			return Rule(BXAuthorizationConfigAction.Deny, type, users, roles, verbs);
		}

		/// <summary>
		/// Operations left to the user after one folder's rules, in file order, as
		/// BXFileAuthorizationManager applies them.
		/// </summary>
		private static List<string> Operations(IPrincipal user, string verb, params BXAuthorizationConfigElement[] rules)
		{
			// The rule pass fills granted. The same operation can appear under several keys, so
			// the values are de-duplicated and sorted ordinally before they are compared with
			// fixed arrays.
			Dictionary<string, string> granted = new Dictionary<string, string>();
			// The target is null because the method is called as a static one. The arguments
			// follow its parameter order: rules, principal, verb, then the map to fill.
			Invoke(typeof(BXFileAuthorizationManager), "GetUserAccessType", null, new List<BXAuthorizationConfigElement>(rules), user, verb, granted);
			List<string> operations = new List<string>();
			foreach (string operation in granted.Values)
				if (!operations.Contains(operation))
					operations.Add(operation);
			operations.Sort(StringComparer.Ordinal);
			return operations;
		}

		[Fact]
		public void UserRulesMatchEveryoneAnonymousOrANamedUserAndALaterDenyWins()
		{
			BXAuthorizationConfigElement[] rules =
			{
				Allow("View", "*", null),
				Deny("View", "?", null),
				Allow("Security", "ANN", null)
			};
			// "*" grants View to everyone, and the later "?" rule takes it back from the anonymous
			// user only. The rule for "ANN" matches the identity "ann", so user names are compared
			// without regard to case.
			Assert.Empty(Operations(Anonymous, "GET", rules));
			Assert.Equal(new[] { "Security", "View" }, Operations(Ann, "GET", rules));
			Assert.Equal(new[] { "View" }, Operations(Bob, "GET", rules));

			// The later Deny for everyone removes the List grant that Ann got through Editors.
			Assert.Empty(Operations(Ann, "GET", Allow("List", null, "Editors"), Deny("List", "*", null)));
		}

		[Fact]
		public void RoleRulesGrantPerRoleSoADenyForOneRoleLeavesTheGrantThroughAnother()
		{
			BXAuthorizationConfigElement[] rules =
			{
				Allow("FileManage", null, "Editors, Writers"),
				Deny("FileManage", null, "Writers")
			};
			// Ann keeps FileManage through Editors after Writers is denied; Bob, who is only in
			// Writers, loses it.
			Assert.Equal(new[] { "FileManage" }, Operations(Ann, "GET", rules));
			Assert.Empty(Operations(Bob, "GET", rules));
		}

		[Fact]
		public void VerbsLimitARuleAndARuleWithoutUsersOrRolesIsRefused()
		{
			BXAuthorizationConfigElement upload = Allow("UploadNonExecutable", "*", null, "POST");
			// A rule limited to POST does not apply to GET. The verb is compared without regard to
			// case, so "post" matches.
			Assert.Empty(Operations(Ann, "GET", upload));
			Assert.Equal(new[] { "UploadNonExecutable" }, Operations(Ann, "post", upload));

			// Empty users, plus roles made only of blanks and commas, leave the rule with nobody
			// to cover, and the rule pass rejects it as a configuration error.
			Assert.Throws<ConfigurationErrorsException>(() => Operations(Ann, "GET", Allow("View", "", " , ")));
		}

		[Fact]
		public void ShowModeParameterValuesAndViewOutsideARequest()
		{
			Assert.Equal("view", BXConfigurationUtility.GetShowModeParamValue(BXShowMode.View));
			Assert.Equal("edit", BXConfigurationUtility.GetShowModeParamValue(BXShowMode.Editor));
			Assert.Equal("configure", BXConfigurationUtility.GetShowModeParamValue(BXShowMode.Configurator));
			// NonView has no parameter value and throws.
			Assert.Throws<InvalidOperationException>(() => BXConfigurationUtility.GetShowModeParamValue(BXShowMode.NonView));
			// Outside an HTTP request, GetShowMode returns View for this page path.
			Assert.Equal(BXShowMode.View, BXConfigurationUtility.GetShowMode("~/about/index.aspx"));
		}
	}
}
