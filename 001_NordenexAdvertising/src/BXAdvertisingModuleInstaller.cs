using System;
using System.Collections.Generic;

using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Implements infrastructural mechanism for installing and uninstalling of <see cref="BXAdvertisingModule"/>. 
	/// </summary>
	public class BXAdvertisingModuleInstaller : BXModuleInstaller
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingModuleInstaller"/> class.
		/// </summary>
		/// <param name="module">The <see cref="BXModule"/> installation and uninstallation of that is implemented by current class.</param>
		public BXAdvertisingModuleInstaller(BXModule module)
			: base(module)
		{
		}
		#endregion

		#region Installation & Uninstallation
		/// <summary>
		/// Creates database infrastructure required to manage the entities of module.
		/// </summary>
		public override void InstallDB()
		{
			// Operations are created only when missing, so running the install again does not
			// duplicate them.
			string[] names = BXAdvertisingModule.Operations.GetNames();
			foreach (string name in names)
			{
				if (BXRoleOperationManager.GetByName(name) == null)
				{
					BXRoleOperationManager.Create(name, BXAdvertisingModuleConfiguration.Id);
				}
			}
			// The base install runs after the operations exist.
			base.InstallDB();
		}

		/// <summary>
		/// Removes the database infrastructure required to manage the entities of module.
		/// </summary>
		public override void UninstallDB()
		{
			// Every operation registered under this module ID is deleted, not only the ones listed
			// in Operations.
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem[] { new BXFormFilterItem("ModuleId", BXAdvertisingModuleConfiguration.Id, BXSqlFilterOperators.Equal) });
			BXRoleOperationCollection operations = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
			foreach (BXRoleOperation operation in operations)
			{
				BXRoleOperationManager.Delete(operation.OperationId);
			}
			base.UninstallDB();
		}

		/// <summary>
		/// Installs the module specific entities to the module infrastructure.
		/// </summary>
		/// <remarks>If there is no need than the method may be empty.</remarks>
		public override void InstallData()
		{
			#region Create security tasks
			string roleNameAdmin = "BXAdvertisingAdmin";
			string roleNameEditor = "BXAdvertisingEditor";
			Dictionary<string, string[]> dicTask2Operations = new Dictionary<string, string[]>(2);
			dicTask2Operations[roleNameAdmin] = BXAdvertisingModule.Operations.GetNames();
			// The editor task gets banner management only; the admin task gets every operation.
			dicTask2Operations[roleNameEditor] = new string[] { BXAdvertisingModule.Operations.BannerManagement };
			foreach (KeyValuePair<string, string[]> kvp in dicTask2Operations)
			{
				BXRoleTask task = BXRoleTaskManager.GetByName(kvp.Key);
				if (task == null)
				{
					task = BXRoleTaskManager.Create(
						kvp.Key,
						BXAdvertisingModule.GetMessage("Task." + kvp.Key + ".Title"),
						null);
				}
				if (task != null)
				{
					// Operations are attached only to a task that has none, so a task an
					// administrator has already edited is left as it is.
					if (task.GetOperations().Count == 0)
					{
						BXRoleTaskManager.AddTasksToOperations(new string[] { kvp.Key }, kvp.Value);
					}
				}
			}
			#endregion

			#region Create security roles
			BXRole roleAdmin = BXRoleManager.GetByName(roleNameAdmin);
			if (roleAdmin == null)
			{
				roleAdmin = BXRoleManager.Create(roleNameAdmin,
					BXAdvertisingModule.GetMessage("Role." + roleNameAdmin + ".Title"),
					true,
					null);
			}
			if (roleAdmin != null)
			{
				// The installing user joins the admin role so that the admin menu shows right
				// after installation.
				BXIdentity identity = BXPrincipal.Current.GetIdentity();
				if (identity != null)
				{
					if (!identity.User.GetRoles().Exists(delegate(BXRole role) { return string.Equals(role.RoleName, roleNameAdmin, StringComparison.InvariantCulture); } ))
					{
						identity.User.AddToRole(roleNameAdmin, null, null);
					}
				}
			}
			#endregion

			#region Assign security tasks to security roles
			// Only the admin role is bound to a task here. The editor task is created, but no role
			// is assigned to it.
			Dictionary<string, string> dicRole2Task = new Dictionary<string, string>(1);
			dicRole2Task[roleNameAdmin] = roleNameAdmin;
			foreach (KeyValuePair<string, string> kvp in dicRole2Task)
			{
				string roleName = kvp.Key;
				string taskName = kvp.Value;
				BXRole role = BXRoleManager.GetByName(roleName);
				if (role != null)
				{
					if (BXRoleTaskManager.GetByName(taskName) != null)
					{
						if (!role.GetTasks().Exists(delegate(BXRoleTask task) { return string.Equals(task.TaskName, taskName, StringComparison.InvariantCulture); } ))
						{
							BXRoleManager.AddRolesToTasks(new string[] { roleName }, new string[] { taskName });
						}
					}
				}
			}
			#endregion

			base.InstallData();
		}
		#endregion
	}
}
