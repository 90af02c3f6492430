using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Security
{
	/// <summary>
	/// Rights of users taken from their roles: the security policy that the roles impose and the
	/// operations granted to them (b_RolesOperationsCache).
	/// </summary>
	public static class BXAuthorizationManager
	{
		/// <summary>
		/// Role every visitor holds, anonymous ones included.
		/// </summary>
		internal const int GuestRoleId = 2;
		/// <summary>
		/// Role every signed-in user holds besides GuestRoleId.
		/// </summary>
		internal const int UserRoleId = 3;

		#region GetCachedSecurityPolicy

		/// <summary>
		/// Security policy of the user: the strictest value of each setting over the effective
		/// policies of all the user's roles. Cached until the user's data or any role changes.
		/// </summary>
		public static BXSecurityPolicy GetCachedSecurityPolicy(string userName, string providerName)
		{
			providerName = BXUserManager.GetProviderName(providerName);
			string cacheKey = "BXSecurityPolicy," + providerName + "," + userName;
			BXSecurityPolicy policy = (BXSecurityPolicy)BXDataCache.GetCache(cacheKey);
			if (policy == null)
			{
				policy = MergePolicies(GetUserRoles(userName, providerName));
				BXDataCache.SetCache(cacheKey, policy, new BXUserDependency(userName, providerName), DateTime.Now.AddMinutes(BXUserManager.Provider.CacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
			}
			return policy;
		}

		/// <summary>
		/// An unknown user id throws, like BXRoleManager.GetRolesForUser.
		/// </summary>
		public static BXSecurityPolicy GetCachedSecurityPolicy(int userId)
		{
			BXUser user = BXUserManager.GetById(userId, false);
			if (user == null)
				throw new Exception(string.Format("User #{0} is not found", userId));

			return GetCachedSecurityPolicy(user.UserName, user.ProviderName);
		}

		/// <summary>
		/// Per setting, the smallest positive number and the mask with the most bits set win; a
		/// setting that no role sets stays unset, so its default applies.
		/// </summary>
		internal static BXSecurityPolicy MergePolicies(BXRoleCollection roles)
		{
			int sessionTimeout = 0;
			string sessionIPMask = null;
			int maxStoreNum = 0;
			string storeIPMask = null;
			int storeTimeout = 0;
			int checkwordTimeout = 0;

			foreach (BXRole role in roles)
			{
				BXSecurityPolicy policy = new BXSecurityPolicy(role.EffectivePolicy);
				sessionTimeout = MinPositive(sessionTimeout, policy.SessionTimeoutDraft);
				sessionIPMask = StricterMask(sessionIPMask, policy.SessionIPMaskDraft);
				maxStoreNum = MinPositive(maxStoreNum, policy.MaxStoreNumDraft);
				storeIPMask = StricterMask(storeIPMask, policy.StoreIPMaskDraft);
				storeTimeout = MinPositive(storeTimeout, policy.StoreTimeoutDraft);
				checkwordTimeout = MinPositive(checkwordTimeout, policy.CheckwordTimeoutDraft);
			}

			return new BXSecurityPolicy(sessionTimeout, sessionIPMask, maxStoreNum, storeIPMask, storeTimeout, checkwordTimeout);
		}

		private static int MinPositive(int current, int value)
		{
			if (value <= 0)
				return current;
			return (current <= 0 || value < current) ? value : current;
		}

		private static string StricterMask(string current, string value)
		{
			if (string.IsNullOrEmpty(value))
				return current;
			if (string.IsNullOrEmpty(current))
				return value;
			return BXParamUtility.IPAddressToLong(value) > BXParamUtility.IPAddressToLong(current) ? value : current;
		}

		#endregion

		#region Roles and operations

		/// <summary>
		/// Active roles of a user, sub-roles included, together with the roles every user holds.
		/// An empty userName stands for an anonymous visitor, who holds only GuestRoleId.
		/// </summary>
		internal static BXRoleCollection GetUserRoles(string userName, string providerName)
		{
			BXRoleCollection roles = new BXRoleCollection();
			if (!string.IsNullOrEmpty(userName))
			{
				foreach (BXRole role in BXRoleManager.GetRolesForUser(userName, providerName, true))
				{
					if (role.Active)
						roles.Add(role);
				}
				AddImplicitRole(roles, UserRoleId);
			}
			AddImplicitRole(roles, GuestRoleId);

			return roles;
		}

		private static void AddImplicitRole(BXRoleCollection roles, int roleId)
		{
			if (roles.Exists(delegate(BXRole item) { return item.RoleId == roleId; }))
				return;

			BXRole role = BXRoleManager.GetById(roleId);
			if (role != null && role.Active)
				roles.Add(role);
		}

		/// <summary>
		/// Grants of the given roles (a grant held through two roles comes twice); operationNames
		/// limits them to these operations (any letter case), null gives all grants.
		/// </summary>
		internal static BXRoleOperationWorkCollection GetRolesOperations(BXRoleCollection roles, string[] operationNames)
		{
			BXRoleOperationWorkCollection result = new BXRoleOperationWorkCollection();
			if (roles.Count == 0 || (operationNames != null && operationNames.Length == 0))
				return result;

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				StringBuilder roleList = new StringBuilder();
				for (int i = 0; i < roles.Count; i++)
				{
					string paramName = "@RoleId" + i;
					roleList.Append(i > 0 ? ", " : "").Append(paramName);
					cmd.PushParam(paramName, SqlDbType.Int, roles[i].RoleId);
				}

				StringBuilder commandText = new StringBuilder();
				commandText.Append("SELECT ro.ID, ro.OperationName, ro.OperationType, ro.ModuleId, ro.Comment, c.ModuleID, c.ExternalID ");
				commandText.Append("FROM b_RolesOperationsCache c INNER JOIN b_RolesOperations ro ON c.OperationID = ro.ID ");
				commandText.AppendFormat("WHERE c.RoleID IN ({0})", roleList);

				if (operationNames != null)
				{
					StringBuilder operationList = new StringBuilder();
					for (int i = 0; i < operationNames.Length; i++)
					{
						string paramName = "@OperationName" + i;
						operationList.Append(i > 0 ? ", " : "").Append(paramName);
						cmd.PushParam(paramName, SqlDbType.NVarChar, operationNames[i].ToLowerInvariant());
					}
					commandText.AppendFormat(" AND ro.LoweredOperationName IN ({0})", operationList);
				}
				cmd.CommandText = commandText.ToString();

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						result.Add(new BXRoleOperationWork(
							reader.GetInt32(0),
							reader.ValueRaw<string>(1),
							reader.ValueRaw<string>(2),
							reader.ValueRaw<string>(3),
							reader.ValueRaw<string>(4),
							reader.ValueRaw<string>(5) ?? "",
							reader.ValueRaw<string>(6) ?? ""));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Grants of the listed operations held by the user with this id through his roles; an id
		/// of 0 or less stands for an anonymous visitor. A grant with an empty WorkModuleId and
		/// WorkExternalId covers everything.
		/// </summary>
		public static BXRoleOperationWorkCollection GetUserOperationsList(int userId, string[] operationNames)
		{
			if (operationNames == null)
				throw new ArgumentNullException("operationNames");

			BXRoleCollection roles;
			if (userId > 0)
			{
				BXUser user = BXUserManager.GetById(userId, false);
				if (user == null)
					throw new Exception(string.Format("User #{0} is not found", userId));
				roles = GetUserRoles(user.UserName, user.ProviderName);
			}
			else
			{
				roles = GetUserRoles(null, null);
			}

			return GetRolesOperations(roles, operationNames);
		}

		#endregion
	}
}
