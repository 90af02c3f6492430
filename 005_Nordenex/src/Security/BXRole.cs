/*
 * Holds one role's stored fields in memory and passes changes on to BXRoleManager,
 * BXRoleTaskManager and BXRoleOperationManager. Update and the sub-role changes reload the fields
 * by id through UpdateSelf, so the object shows what was saved; the task and operation changes do
 * not reload. The provider name and the provider-side role name come from splitting RoleName, done
 * lazily and cached. The Get methods filter on this role's id and return lists sorted by name,
 * ascending.
 */
using System;
using System.Web;
using System.Security.Permissions;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex;

namespace Nordenex.Security
{
	/// <summary>
	/// The role class
	/// </summary>
	[Serializable]
	[AspNetHostingPermission(System.Security.Permissions.SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	[AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXRole
	{
		#region Fields

		private int _roleId;
		private string _roleName;
		private string _roleTitle;
		private bool _active;
		private string _comment;
		private string _policy;
		private string _effectivePolicy;
		private int _usersCount;
		private int _rolesCount;

		/// <summary>
		/// Both stay null until ProviderName or ProviderRoleName is first read, which fills them
		/// from RoleName.
		/// </summary>
		private string _providerName = null;
		private string _providerRoleName = null;

		#endregion

		#region Constructors

		public BXRole()
		{
		}

		// -------------------------------------------
		// --- middle level

		public BXRole(int roleId, string roleName, bool active, string comment, string policy, string effectivePolicy)
			: this()
		{
			_active = active;
			_comment = comment;
			_effectivePolicy = effectivePolicy;
			_policy = policy;
			_roleId = roleId;
			_roleName = roleName;
		}

		/// <summary>
		/// Sets the title after the six-argument constructor has filled the other fields.
		/// </summary>
		public BXRole(int roleId, string roleName, string roleTitle, bool active, string comment, string policy, string effectivePolicy)
			: this(roleId, roleName, active, comment, policy, effectivePolicy)
		{
			_roleTitle = roleTitle;
		}

		// -------------------------------------------
		// --- full level

		public BXRole(int roleId, string roleName, bool active, string comment, string policy, string effectivePolicy, int usersCount, int rolesCount)
			: this(roleId, roleName, active, comment, policy, effectivePolicy)
		{
			_usersCount = usersCount;
			_rolesCount = rolesCount;
		}

		/// <summary>
		/// Chains through the counts constructor, which chains to the six-argument one, and then
		/// adds the title.
		/// </summary>
		public BXRole(int roleId, string roleName, string roleTitle, bool active, string comment, string policy, string effectivePolicy, int usersCount, int rolesCount)
			: this(roleId, roleName, active, comment, policy, effectivePolicy, usersCount, rolesCount)
		{
			_roleTitle = roleTitle;
		}

		#endregion

		#region Properties

		public int RoleId
		{
			get
			{
				return _roleId;
			}
		}

		public string RoleName
		{
			get
			{
				return _roleName;
			}
			set
			{
				_roleName = value;
			}
		}

		public string RoleTitle
		{
			get
			{
				return _roleTitle;
			}
			set
			{
				_roleTitle = value;
			}
		}

		/// <summary>
		/// Display name that falls back to RoleName: a role named "admins" with an empty title
		/// shows "admins", and with the title "Administrators" it shows that.
		/// </summary>
		public string Title
		{
			get
			{
				return (string.IsNullOrEmpty(_roleTitle) ? _roleName : _roleTitle);
			}
		}

		public bool Active
		{
			get
			{
				return _active;
			}
			set
			{
				_active = value;
			}
		}

		public string Comment
		{
			get
			{
				return _comment;
			}
			set
			{
				_comment = value;
			}
		}

		public string Policy
		{
			get
			{
				return _policy;
			}
			set
			{
				_policy = value;
			}
		}

		/// <summary>
		/// Has no setter; it changes only through the constructors or a reload in UpdateSelf, like
		/// UsersCount and RolesCount.
		/// </summary>
		public string EffectivePolicy
		{
			get
			{
				return _effectivePolicy;
			}
		}

		public int UsersCount
		{
			get
			{
				return _usersCount;
			}
		}

		public int RolesCount
		{
			get
			{
				return _rolesCount;
			}
		}

		public string ProviderName
		{
			get
			{
				this.InitProviderName();
				return _providerName;
			}
		}

		public string ProviderRoleName
		{
			get
			{
				this.InitProviderName();
				return _providerRoleName;
			}
		}

		/// <summary>
		/// The split runs only while the cached provider role name is null or empty. After a
		/// non-empty result, later reads reuse the cache even if RoleName is set again. An empty
		/// result makes every read split again.
		/// </summary>
		private void InitProviderName()
		{
			if (string.IsNullOrEmpty(_providerRoleName))
			{
				string providerName = "";
				// These starting values are replaced, since SplitRoleName fills both through out
				// parameters.
				string roleName = this.RoleName;
				BXRoleManager.SplitRoleName(this.RoleName, out providerName, out roleName);

				_providerName = providerName;
				_providerRoleName = roleName;
			}
		}
		#endregion

		#region Methods AddToSubRoles, AddToTasks, AddToOperations, Update, RemoveFromSubRoles, RemoveFromTasks, RemoveFromOperations, GetSubRoles, GetTasks, GetOperations

		public void AddToSubRoles(string[] subRoles)
		{
			// The array is checked before any store call; it is passed by ref, so whatever the
			// checker leaves in it is what gets sent on.
			BXParamUtility.CheckArrayParameter(ref subRoles, true, true, true, 128, "subRoles");

			BXRoleManager.AddRolesToRole(this.RoleName, subRoles);

			// Reloads the fields by id so this object matches the stored record after the change.
			this.UpdateSelf();
		}

		public void AddToTasks(string[] taskNames)
		{
			BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");

			BXRoleManager.AddRolesToTasks(new string[] { this.RoleName }, taskNames);
		}

		public void AddToOperations(string[] operationNames)
		{
			BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");

			BXRoleManager.AddRolesToOperations(new string[] { this.RoleName }, operationNames);
		}

		private void UpdateSelf()
		{
			// A null result, meaning no role has this id, leaves every field as it was.
			BXRole role = BXRoleManager.GetById(this.RoleId);
			if (role != null)
			{
				_roleId = role.RoleId;
				_roleName = role.RoleName;
				_roleTitle = role.RoleTitle;
				_active = role.Active;
				_comment = role.Comment;
				_policy = role.Policy;
				_effectivePolicy = role.EffectivePolicy;
				_usersCount = role.UsersCount;
				_rolesCount = role.RolesCount;
			}
		}

		/// <summary>
		/// Saves this object's fields, then reloads them so the fields with no setter, such as
		/// EffectivePolicy, UsersCount and RolesCount, take their stored values.
		/// </summary>
		public void Update()
		{
			BXRoleManager.Update(this);
			this.UpdateSelf();
		}

		public void RemoveFromSubRoles()
		{
			BXRoleManager.RemoveRoleFromRoles(this.RoleName);
			this.UpdateSelf();
		}

		public void RemoveFromTasks()
		{
			BXRoleManager.RemoveRoleFromTasks(this.RoleName);
		}

		public void RemoveFromOperations()
		{
			BXRoleManager.RemoveRoleFromOperations(this.RoleName);
		}

		public BXRoleCollection GetSubRoles()
		{
			// Roles whose Parent.Id equals this role's id, sorted by RoleName ascending.
			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("Parent.Id", this.RoleId, BXSqlFilterOperators.Equal)
			);

			return BXRoleManager.GetList(filter, new BXOrderBy_old("RoleName", "Asc"));
		}

		public BXRoleTaskCollection GetTasks()
		{
			// The ModuleId condition with an empty string limits the list to tasks with an empty
			// module id; the two-argument overload gives module-specific tasks.
			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("Role.Id", this.RoleId, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("Role.ModuleId", "", BXSqlFilterOperators.Equal)
			);

			return BXRoleTaskManager.GetList(filter, new BXOrderBy_old("TaskName", "Asc"));
		}

		/// <summary>
		/// Unlike GetOperations with the same arguments, ExternalId is always part of this filter,
		/// even when it is null or empty.
		/// </summary>
		public BXRoleTaskCollection GetTasks(string moduleId, string externalId)
		{
			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("Role.Id", this.RoleId, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("Role.ModuleId", moduleId, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("Role.ExternalId", externalId, BXSqlFilterOperators.Equal)
			);

			return BXRoleTaskManager.GetList(filter, new BXOrderBy_old("TaskName", "Asc"));
		}

		public BXRoleOperationCollection GetOperations()
		{
			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("Role.Id", this.RoleId, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("Role.ModuleId", "", BXSqlFilterOperators.Equal)
			);

			return BXRoleOperationManager.GetList(filter, new BXOrderBy_old("OperationName", "Asc"));
		}

		public BXRoleOperationCollection GetOperations(string moduleId, string externalId)
		{
			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("Role.Id", this.RoleId, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("Role.ModuleId", moduleId, BXSqlFilterOperators.Equal)
			);

			// A null or empty externalId drops the ExternalId condition, so operations of that
			// module with any external id match.
			if (!string.IsNullOrEmpty(externalId))
			{
				filter.Add(new BXFormFilterItem("Role.ExternalId", externalId, BXSqlFilterOperators.Equal));
			}

			return BXRoleOperationManager.GetList(filter, new BXOrderBy_old("OperationName", "Asc"));
		}
		#endregion
	}
}
