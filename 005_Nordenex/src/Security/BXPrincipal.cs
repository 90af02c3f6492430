using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web;

using Nordenex.Services;

namespace Nordenex.Security
{
	/// <summary>
	/// The request's principal over a BXIdentity. Roles and operation grants of the user are loaded
	/// on first use and cached per user until his data or any role changes; user 1 is the
	/// super-administrator who may do everything.
	/// </summary>
	[Serializable]
	public class BXPrincipal : IPrincipal
	{
		/// <summary>
		/// Roles and operation grants of one user, as cached.
		/// </summary>
		private sealed class BXUserRights
		{
			public BXRoleCollection Roles;
			public BXRoleOperationWorkCollection Operations;
		}

		#region Fields

		private IIdentity _identity;
		private IPrincipal _original;
		[NonSerialized]
		private BXUserRights _rights;

		#endregion

		#region Constructors

		public BXPrincipal(IIdentity identity)
			: this(identity, null)
		{
		}

		/// <summary>
		/// original is the principal the request had before, e.g. the one of forms authentication;
		/// its roles count as well.
		/// </summary>
		public BXPrincipal(IIdentity identity, IPrincipal original)
		{
			if (identity == null)
				throw new ArgumentNullException("identity");

			_identity = identity;
			_original = original;
		}

		#endregion

		#region Properties

		/// <summary>
		/// The principal of the current request.
		/// </summary>
		public static BXPrincipal Current
		{
			get
			{
				return HttpContext.Current.User as BXPrincipal;
			}
		}

		public IIdentity Identity
		{
			get
			{
				return _identity;
			}
		}

		private bool IsSuperUser
		{
			get
			{
				BXIdentity identity = _identity as BXIdentity;
				return identity != null && identity.IsAuthenticated && identity.Id == 1;
			}
		}

		/// <summary>
		/// An anonymous visitor shares one cache entry with all others.
		/// </summary>
		private BXUserRights Rights
		{
			get
			{
				if (_rights == null)
				{
					string userName = _identity.IsAuthenticated ? _identity.Name : "";
					BXIdentity identity = _identity as BXIdentity;
					string providerName = BXUserManager.GetProviderName(identity != null ? identity.ProviderName : null);

					string cacheKey = "BXPrincipal," + providerName + "," + userName;
					BXUserRights rights = (BXUserRights)BXDataCache.GetCache(cacheKey);
					if (rights == null)
					{
						rights = new BXUserRights();
						rights.Roles = BXAuthorizationManager.GetUserRoles(userName, providerName);
						rights.Operations = BXAuthorizationManager.GetRolesOperations(rights.Roles, null);
						BXDataCache.SetCache(cacheKey, rights, new BXUserDependency(userName, providerName), DateTime.Now.AddMinutes(BXUserManager.Provider.CacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
					}
					_rights = rights;
				}
				return _rights;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// The identity as a BXIdentity when the user is signed in, otherwise null.
		/// </summary>
		public BXIdentity GetIdentity()
		{
			return _identity.IsAuthenticated ? _identity as BXIdentity : null;
		}

		/// <summary>
		/// Role names compare in any letter case.
		/// </summary>
		public bool IsInRole(string role)
		{
			foreach (BXRole item in Rights.Roles)
			{
				if (string.Equals(item.RoleName, role, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}

			return _original != null && _original.IsInRole(role);
		}

		/// <summary>
		/// Names of all roles of the user, sub-roles and the roles every user holds included.
		/// </summary>
		public string[] GetAllRoles()
		{
			return Rights.Roles.ToStringArray();
		}

		/// <summary>
		/// True when the operation is granted without a limit to a module or an object.
		/// </summary>
		public bool IsCanOperate(string operation)
		{
			return IsCanOperate(operation, null, null);
		}

		/// <summary>
		/// True when the operation is granted for everything, for the whole module or for this
		/// object of the module.
		/// </summary>
		public bool IsCanOperate(string operation, string moduleId, int externalId)
		{
			return IsCanOperate(operation, moduleId, externalId.ToString());
		}

		private bool IsCanOperate(string operation, string moduleId, string externalId)
		{
			if (IsSuperUser)
				return true;

			foreach (BXRoleOperationWork work in Rights.Operations)
			{
				if (!string.Equals(work.OperationName, operation, StringComparison.InvariantCultureIgnoreCase))
					continue;
				if (work.WorkModuleId.Length > 0 && !string.Equals(work.WorkModuleId, moduleId, StringComparison.InvariantCultureIgnoreCase))
					continue;
				if (work.WorkExternalId.Length > 0 && !string.Equals(work.WorkExternalId, externalId, StringComparison.InvariantCultureIgnoreCase))
					continue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Folder rights from the authorization.config files along the path.
		/// </summary>
		public bool IsCanOperateFile(string path, string operation)
		{
			return BXFileAuthorizationManager.IsUserCanOperateFile(path, this, "", operation);
		}

		/// <summary>
		/// External ids of the objects on which any of the operations is granted; the single id
		/// "0" means a grant without a limit, so every object.
		/// </summary>
		public string[] GetOperatableExternalIds(string[] operationNames)
		{
			if (operationNames == null)
				throw new ArgumentNullException("operationNames");

			if (IsSuperUser)
				return new string[] { "0" };

			List<string> ids = new List<string>();
			foreach (BXRoleOperationWork work in Rights.Operations)
			{
				if (Array.FindIndex(operationNames, delegate(string name) { return string.Equals(name, work.OperationName, StringComparison.InvariantCultureIgnoreCase); }) < 0)
					continue;
				if (work.WorkModuleId.Length == 0 && work.WorkExternalId.Length == 0)
					return new string[] { "0" };
				if (work.WorkExternalId.Length > 0 && !ids.Contains(work.WorkExternalId))
					ids.Add(work.WorkExternalId);
			}
			return ids.ToArray();
		}

		#endregion
	}
}
