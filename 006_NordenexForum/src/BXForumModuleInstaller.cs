/*
 * Sets up and removes the forum module's permission model when the module is installed or
 * uninstalled. InstallDB creates a role operation for each forum operation name that is missing,
 * then runs the base install. UninstallDB deletes every operation tagged with the forum module id,
 * then runs the base uninstall. InstallData builds four tasks mapped to operation sets and an
 * admin role linked to the admin task, and adds the current user to that role. Each of these steps
 * looks for an existing record first, so a repeated run does not create duplicates.
 */
using System;
using System.Collections.Generic;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Security;
using System.IO;

namespace Nordenex.Forum
{
	public class BXForumModuleInstaller: BXModuleInstaller
	{
		public BXForumModuleInstaller(BXModule module) : base(module) { }

		public override void InstallDB()
		{
			string[] operationNames = BXForum.Operations.GetNames();
			foreach (string operationName in operationNames)
			{
				// Names that already exist are skipped. A new operation is tagged with the forum
				// module id, which is the value UninstallDB later filters on.
				if (BXRoleOperationManager.GetByName(operationName) == null)
				{
					BXRoleOperationManager.Create(operationName, BXForumModuleConfiguration.Id);
				}
			}

			base.InstallDB();
		}

		public override void UninstallDB()
		{
			BXFormFilter opFilter = new BXFormFilter(
				new BXFormFilterItem("ModuleId", BXForumModuleConfiguration.Id, BXSqlFilterOperators.Equal));
			BXRoleOperationCollection operations = BXRoleOperationManager.GetList(opFilter,
				new BXOrderBy_old("OperationName", "Asc"));
			foreach (BXRoleOperation operation in operations)
			{
				BXRoleOperationManager.Delete(operation.OperationId);
			}

			base.UninstallDB();
		}

		public override void InstallData()
		{
			string adminName = "BXForumAdmin";
			string moderatorName = "BXForumModerator";
			string memberName = "BXForumMember";
			string guestName = "BXForumGuest";

			// The capacity of 3 is only an initial size; the dictionary grows to hold all four
			// entries.
			Dictionary<string, string[]> taskOperations = new Dictionary<string, string[]>(3);
			taskOperations[adminName] = BXForum.Operations.GetNames();
			// Moderators get every forum operation except ForumAdminManage. For example, operation
			// names A, B and ForumAdminManage give the moderator task A and B.
			taskOperations[moderatorName] = Array.FindAll(BXForum.Operations.GetNames(), delegate(string op) { return op != "ForumAdminManage"; });
			taskOperations[memberName] = new string[] { "ForumPublicRead", "ForumTopicReply", "ForumTopicCreate", "ForumOwnTopicEdit", "ForumOwnPostEdit" };
			taskOperations[guestName] = new string[] { "ForumPublicRead" };

			foreach (KeyValuePair<string, string[]> pair in taskOperations)
			{
				BXRoleTask task;
				if ((task = BXRoleTaskManager.GetByName(pair.Key)) == null)
				{
					task = BXRoleTaskManager.Create(pair.Key, BXForumModule.GetMessage("Task." + pair.Key + ".Title"), null);
				}
				// Operations are attached only to a task that has none. A task that already holds
				// operations keeps its current set.
				if (task != null && task.GetOperations().Count == 0)
				{
					BXRoleTaskManager.AddTasksToOperations(new string[] { pair.Key }, pair.Value);
				}
			}

			BXRole adminRole;
			if ((adminRole = BXRoleManager.GetByName(adminName)) == null)
			{
				adminRole = BXRoleManager.Create(adminName, BXForumModule.GetMessage("Role." + adminName + ".Title"), true, null);
			}
			// The admin role is linked to the admin task only when that task exists and the role
			// does not already hold it.
			if (adminRole != null && BXRoleTaskManager.GetByName(adminName) != null && !adminRole.GetTasks().Exists(delegate(BXRoleTask task) { return string.Equals(task.TaskName, adminName); }))
			{
				BXRoleManager.AddRolesToTasks(new string[] { adminName }, new string[] { adminName });
			}

			// The user running the install, if there is one, joins the admin role unless already a
			// member. With no identity this step is skipped.
			BXIdentity identity = BXPrincipal.Current.GetIdentity();
			if (adminRole != null && identity != null && !identity.User.GetRoles().Exists(delegate(BXRole role) { return role.RoleName == adminRole.RoleName; }))
			{
				identity.User.AddToRole(adminRole.RoleName, null, null);
			}

			base.InstallData();
		}
	}
}
