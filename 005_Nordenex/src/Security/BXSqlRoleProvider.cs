/*
 * Maps the ASP.NET RoleProvider calls onto BXRoleManager's static methods, with a fixed
 * application name. RoleExists and IsUserInRole fetch name lists and test membership with exact
 * string equality, while DeleteRole looks the role up by name first.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.Security
{
	public class BXSqlRoleProvider : System.Web.Security.RoleProvider
	{
		/// <summary>
		/// Makes one BXRoleManager call per user-role pair, so 2 users and 3 roles give 6 calls.
		/// </summary>
		public override void AddUsersToRoles(string[] usernames, string[] roleNames)
		{
			for (int i = 0; i < usernames.Length; i++)
			{
				for (int j = 0; j < roleNames.Length; j++)
				{
					BXRoleManager.AddUserToRole(usernames[i], null, roleNames[j], null, null);
				}
			}
		}

		public override string ApplicationName
		{
			get
			{
				return "Nordenex";
			}
			// The name is fixed; any assignment throws NotSupportedException.
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void CreateRole(string roleName)
		{
			BXRoleManager.Create(roleName);
		}

		public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
		{
			BXRole role = BXRoleManager.GetByName(roleName);

			// An unknown role name returns false without a delete call.
			return role == null ? false : BXRoleManager.Delete(role.RoleId, throwOnPopulatedRole);
		}

		public override string[] FindUsersInRole(string roleName, string usernameToMatch)
		{
			throw new Exception("The method FindUsersInRole is not implemented.");
		}

		public override string[] GetAllRoles()
		{
			return BXRoleManager.GetAllRoles();
		}

		public override string[] GetRolesForUser(string username)
		{
			return BXRoleManager.GetRolesForUser(username, (string)null, false).ToStringArray();
		}

		public override string[] GetUsersInRole(string roleName)
		{
			throw new Exception("The method GetUsersInRole is not implemented.");
		}

		public override bool IsUserInRole(string username, string roleName)
		{
			// Unlike GetRolesForUser this passes true as the third argument, and the match is a
			// case-sensitive List.Contains.
			List<String> roles = new List<String>(BXRoleManager.GetRolesForUser(username, (string)null, true).ToStringArray());
			return roles.Contains(roleName);
		}

		public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
		{
			for (int i = 0; i < usernames.Length; i++)
			{
				for (int j = 0; j < roleNames.Length; j++)
				{
					BXRoleManager.RemoveUserFromRole(usernames[i], null, roleNames[j]);
				}
			}
		}

		public override bool RoleExists(string roleName)
		{
			// Loads every role name and scans the list linearly.
			List<String> roles = new List<String>(BXRoleManager.GetAllRoles());
			return roles.Contains(roleName);
		}
	}
}
