/*
 * Keeps the role tables in SQL Server and any ASP.NET role providers in step. Reads go from a
 * BXFormFilter through MakeFilter, which sorts items into three condition groups using the shared
 * fields table; MakeSql then writes the SELECT, and FillRoleFromReader turns each row into a
 * BXRole. Writes call stored procedures and turn a non-zero return status into a localized
 * ProviderException. Role names of the form provider\role are split by SplitRoleName and also
 * changed in that provider. After a change, the code calls BXUserDependency.Reset and sends
 * BXCommand events, whose Cancel or Error results can stop the call or make it throw.
 */
namespace Nordenex.Security
{
	#region \using
	using System;
	using System.Collections.Generic;
	using System.Configuration.Provider;
	using System.Data;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using System.Text;
	using System.Web.Security;
	using System.Xml;
	using Nordenex;
	using Nordenex.DataLayer;
	using Nordenex.Modules;
	using Nordenex.Security;
	using Nordenex.Services;
	#endregion

	public static class BXRoleManager
	{
		#region \variables
		/// <summary>
		/// Maps lower-case filter and sort keys to SQL column expressions and parameter types.
		/// MakeFilter and BXDatabaseHelper.GetOrderBy both read this table, and MakeFilter drops
		/// any filter item whose key is missing here. The aliases r, pr, u and uir must match the
		/// aliases in the SQL that GetList and MakeSql write.
		/// </summary>
		static Dictionary<string, BXFieldDescription> fields;
		#endregion

		/// <summary>
		/// Runs once per AppDomain, before the class is first used. Keys starting 'parent.' point
		/// at the pr alias of MakeSql's parent subquery, keys starting 'user.' point at the u and
		/// uir aliases of its user subquery, and all other keys point at alias r. userscount and
		/// rolescount name the computed aliases in GetList's select list, not table columns.
		/// </summary>
		static BXRoleManager()
		{
			fields = new Dictionary<string, BXFieldDescription>();

			fields.Add("id", new BXFieldDescription("r.ID", SqlDbType.Int));
			fields.Add("rolename", new BXFieldDescription("r.LoweredRoleName", SqlDbType.NVarChar));
			fields.Add("roletitle", new BXFieldDescription("r.Title", SqlDbType.NVarChar));
			fields.Add("active", new BXFieldDescription("r.Active", SqlDbType.Bit));
			fields.Add("comment", new BXFieldDescription("r.Comment", SqlDbType.NText));
			fields.Add("policy", new BXFieldDescription("r.Policy", SqlDbType.Xml));
			fields.Add("effectivepolicy", new BXFieldDescription("r.EffectivePolicy", SqlDbType.Xml));
			fields.Add("userscount", new BXFieldDescription("UsersCount", SqlDbType.Int));
			fields.Add("rolescount", new BXFieldDescription("RolesCount", SqlDbType.Int));

			fields.Add("parent.id", new BXFieldDescription("pr.ID", SqlDbType.Int));
			fields.Add("parent.rolename", new BXFieldDescription("pr.LoweredRoleName", SqlDbType.NVarChar));
			fields.Add("parent.roletitle", new BXFieldDescription("pr.Title", SqlDbType.NVarChar));
			fields.Add("parent.active", new BXFieldDescription("pr.Active", SqlDbType.Bit));
			fields.Add("parent.comment", new BXFieldDescription("pr.Comment", SqlDbType.NText));
			fields.Add("parent.policy", new BXFieldDescription("pr.Policy", SqlDbType.Xml));
			fields.Add("parent.effectivepolicy", new BXFieldDescription("pr.EffectivePolicy", SqlDbType.Xml));

			fields.Add("user.id", new BXFieldDescription("u.ID", SqlDbType.Int));
			fields.Add("user.username", new BXFieldDescription("u.LoweredUserName", SqlDbType.NVarChar));
			fields.Add("user.providername", new BXFieldDescription("u.LoweredProviderName", SqlDbType.NVarChar));
			fields.Add("user.lastactivitydate", new BXFieldDescription("u.LastActivityDate", SqlDbType.DateTime));
			fields.Add("user.email", new BXFieldDescription("u.LoweredEmail", SqlDbType.NVarChar));
			fields.Add("user.isapproved", new BXFieldDescription("u.IsApproved", SqlDbType.Bit));
			fields.Add("user.islockedout", new BXFieldDescription("u.IsLockedOut", SqlDbType.Bit));
			fields.Add("user.creationdate", new BXFieldDescription("u.CreationDate", SqlDbType.DateTime));
			fields.Add("user.lastlogindate", new BXFieldDescription("u.LastLoginDate", SqlDbType.DateTime));
			fields.Add("user.lastpasswordchangeddate", new BXFieldDescription("u.LastPasswordChangedDate", SqlDbType.DateTime));
			fields.Add("user.siteid", new BXFieldDescription("u.SiteID", SqlDbType.VarChar));
			fields.Add("user.activefrom", new BXFieldDescription("uir.ActiveFrom", SqlDbType.DateTime));
			fields.Add("user.activeto", new BXFieldDescription("uir.ActiveTo", SqlDbType.DateTime));
		}

		#region internal methods
		/// <summary>
		/// Reads the current row by ordinal, so every query that feeds it must return these columns
		/// in this order: ID, role name, title, active flag, comment, policy, effective policy,
		/// user count and sub-role count. GetList, GetAllRolesForOperation and GetRolesForUser all
		/// depend on this layout.
		/// </summary>
		static BXRole FillRoleFromReader(BXSqlDataReader reader)
		{
			int roleID = reader.GetInt32(0);
			string roleName = reader.ValueRaw<string>(1);
			string roleTitle = reader.ValueRaw<string>(2);
			bool active = reader.GetBoolean(3);
			string comment = reader.ValueRaw<string>(4);
			string policy = reader.ValueRaw<string>(5);
			string effectivePolicy = reader.ValueRaw<string>(6);
			int usersCount = reader.GetInt32(7);
			int rolesCount = reader.GetInt32(8);

			return new BXRole(roleID, roleName, roleTitle, active, comment, policy, effectivePolicy, usersCount, rolesCount);
		}
		#endregion

		#region BXRoleCollection GetList
		/// <param name="sortOrder"><code>Order1, Order1Dir, Order2, Order2Dir, ..., OrderN, OrderNDir</code></param>
		public static BXRoleCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			// A row limit of 0 adds no TOP clause, so every matching role is returned.
			return GetList(filter, sortOrder, 0);
		}

		/// <param name="sortOrder"><code>Order1, Order1Dir, Order2, Order2Dir, ..., OrderN, OrderNDir</code></param>
		public static BXRoleCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
		{
			BXRoleCollection roleCollection = new BXRoleCollection();

			// The two correlated subqueries count this role's direct rows in b_UsersInRoles and
			// the b_RolesInRoles rows whose RoleID is this role. They produce UsersCount and
			// RolesCount, which are read at ordinals 7 and 8.
			string commandText_Select = "r.ID, r.RoleName, r.Title, r.Active, r.Comment, r.Policy, r.EffectivePolicy, (SELECT COUNT(*) FROM b_UsersInRoles uir WHERE uir.RoleID = r.ID) as UsersCount, (SELECT COUNT(*) FROM b_RolesInRoles rir WHERE rir.RoleID = r.ID) as RolesCount";

			string commandText_From = "b_Roles r";
			string commandText_Where = "";
			string commandText_OrderBy = "";

			string commandText_FromUser = "";
			string commandText_WhereUser = "";
			
			string commandText_FromParent = "";
			string commandText_WhereParent = "";

			SqlParameter[] commandText_WhereParam = null;
			SqlParameter[] commandText_WhereUserParam = null;
			SqlParameter[] commandText_WhereParentParam = null;

			// MakeFilter assigns all nine outputs and replaces every value set above.
			MakeFilter(filter, out commandText_From, out commandText_Where, out commandText_WhereParam, out commandText_FromUser, out commandText_WhereUser, out commandText_WhereUserParam, out commandText_FromParent, out commandText_WhereParent, out commandText_WhereParentParam);

			// BXDatabaseHelper builds the ORDER BY fragment from the same fields table used for
			// filtering. GetById and GetByName pass a null sortOrder here.
			commandText_OrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, fields);

			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				// MakeSql writes the command text and attaches the parameters of each non-empty
				// condition group to qcmd before the command runs.
				MakeSql(qcmd, numberOfRows, commandText_Select, commandText_OrderBy, commandText_From, commandText_Where, commandText_WhereParam, commandText_FromUser, commandText_WhereUser, commandText_WhereUserParam, commandText_FromParent, commandText_WhereParent, commandText_WhereParentParam);

				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					while (reader.Read())
					{
						roleCollection.Add(FillRoleFromReader(reader));
					}
				}
			}

			return roleCollection;
		}

		/// <summary>
		/// Gets list of names of all roles
		/// </summary>
		public static string[] GetAllRoles()
		{
			// Lists only active roles. 'Active' is lowered to the 'active' key, and because the
			// value is already a Boolean it skips the string parsing in MakeFilter.
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("Active", true));

			// Sorts ascending by the RoleName key, then flattens the collection with its
			// ToStringArray.
			return GetList(filter, new BXOrderBy_old("RoleName", "Asc")).ToStringArray();
		}

		/// <summary>
		/// Gets list of names of all roles, which have permission to operation for roles
		/// </summary>
		public static BXRoleCollection GetAllRolesForOperation(string operation, string moduleId, string externalId)
		{
			// Only operation is required. A null or empty moduleId or externalId narrows the match
			// to cache rows whose column holds the empty string.
			if (operation == null)
				throw new ArgumentNullException("operation");

			BXRoleCollection roleCollection = new BXRoleCollection();
			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				// Returns full role rows for every role that has at least one matching
				// b_RolesOperationsCache row. DISTINCT in the derived table stops a role from
				// appearing twice when several cache rows match. The {0} slot receives the
				// formatted WHERE text.
				string commandText_Select = @"SELECT 
					r.ID, r.RoleName, r.Title, r.Active, r.Comment, r.Policy, r.EffectivePolicy,
					(SELECT COUNT(*) FROM b_UsersInRoles uir WHERE uir.RoleID = r.ID) as UsersCount,
					(SELECT COUNT(*) FROM b_RolesInRoles rir WHERE rir.RoleID = r.ID) as RolesCount
				FROM 
					b_Roles r 
				INNER JOIN 
				(SELECT DISTINCT c.RoleID FROM b_RolesOperationsCache c LEFT JOIN b_RolesOperations ro ON c.OperationID = ro.ID WHERE {0}) AS co 
				ON r.ID = co.RoleID";
				// String.Format leaves the doubled quotes alone, so each bracket always accepts
				// the empty string and can also accept one specific ID. Example: with moduleId
				// 'm1' and no externalId, the text becomes ro.LoweredOperationName =
				// @loweredOperationName AND (c.ModuleID = '' OR c.ModuleID = @moduleId) AND
				// (c.ExternalID = '').
				string commandText_Where = "ro.LoweredOperationName = @loweredOperationName AND (c.ModuleID = ''{0}) AND (c.ExternalID = ''{1})";

				// The name is lowered with the invariant culture before it is compared with
				// LoweredOperationName, so the match ignores case whatever the current culture is.
				cmd.PushParam("@loweredOperationName", SqlDbType.VarChar, operation.ToLowerInvariant());

				// Each optional clause and its parameter are added together, so the text never
				// refers to a parameter that was not pushed.
				string P1 = string.Empty;
				if (!string.IsNullOrEmpty(moduleId))
				{
					P1 = " OR c.ModuleID = @moduleId";
					cmd.PushParam("@moduleId", SqlDbType.VarChar, moduleId);
				}

				string P2 = string.Empty;
				if (!string.IsNullOrEmpty(externalId))
				{
					P2 = " OR c.ExternalID = @externalId";
					cmd.PushParam("@externalId", SqlDbType.VarChar, externalId);
				}

				// The WHERE text is formatted first and then placed inside the select. The
				// caller's values reach the query only as parameters and are never written into
				// the text.
				cmd.CommandText = string.Format(commandText_Select, string.Format(commandText_Where, P1, P2));

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						roleCollection.Add(FillRoleFromReader(reader));
				}
			}
			return roleCollection;
		}

		/// <summary>
		/// Gets list of id of all roles, which have permission to operation for roles
		/// </summary>
		public static int[] GetAllRoleIDForOperation(string operation, string moduleId, string externalId)
		{
			// Uses the same operation match as GetAllRolesForOperation but returns only the
			// distinct role IDs, without loading role rows.
			if (operation == null)
				throw new ArgumentNullException("operation");

			List<int> list = new List<int>();

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				string commandText_Select = "SELECT DISTINCT c.RoleID FROM b_RolesOperationsCache c LEFT JOIN b_RolesOperations ro ON c.OperationID = ro.ID WHERE {0}";
				string commandText_Where = "ro.LoweredOperationName = @loweredOperationName AND (c.ModuleID = ''{0}) AND (c.ExternalID = ''{1})";

				cmd.PushParam("@loweredOperationName", SqlDbType.VarChar, operation.ToLowerInvariant());

				string P1 = string.Empty;
				if (!string.IsNullOrEmpty(moduleId))
				{
					P1 = " OR c.ModuleID = @moduleId";
					cmd.PushParam("@moduleId", SqlDbType.VarChar, moduleId);
				}

				string P2 = string.Empty;
				if (!string.IsNullOrEmpty(externalId))
				{
					P2 = " OR c.ExternalID = @externalId";
					cmd.PushParam("@externalId", SqlDbType.VarChar, externalId);
				}

				cmd.CommandText = string.Format(commandText_Select, string.Format(commandText_Where, P1, P2));

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						list.Add(reader.Value<int>("RoleID"));
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Counts roles with the same filter rules as GetList. MakeSql adds no ORDER BY for the
		/// null order and no TOP for the zero row count.
		/// </summary>
		public static int Count(BXFormFilter filter)
		{
			int count = 0;

			string commandText_Select = "COUNT(r.ID)";

			string commandText_From = "b_Roles r";
			string commandText_Where = "";
			string commandText_OrderBy = "";

			string commandText_FromUser = "";
			string commandText_WhereUser = "";

			string commandText_FromParent = "";
			string commandText_WhereParent = "";

			SqlParameter[] commandText_WhereParam = null;
			SqlParameter[] commandText_WhereUserParam = null;
			SqlParameter[] commandText_WhereParentParam = null;

			MakeFilter(filter, out commandText_From, out commandText_Where, out commandText_WhereParam, out commandText_FromUser, out commandText_WhereUser, out commandText_WhereUserParam, out commandText_FromParent, out commandText_WhereParent, out commandText_WhereParentParam);

			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				MakeSql(qcmd, 0, commandText_Select, null, commandText_From, commandText_Where, commandText_WhereParam, commandText_FromUser, commandText_WhereUser, commandText_WhereUserParam, commandText_FromParent, commandText_WhereParent, commandText_WhereParentParam);

				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					// The COUNT query returns one row; if no row is read, count stays 0.
					if (reader.Read())
						count = reader.GetInt32(0);
				}
			}

			return count;
		}

		/// <summary>
		/// Sorts each filter item into one of three groups by its key prefix. 'user.' items test
		/// the users in the role, 'parent.' items test the roles that contain this role, and all
		/// other items test the role row itself. Names are lowered with the invariant culture
		/// before lookup. With a null filter the outputs stay at FROM b_Roles r, empty conditions
		/// and null parameter arrays.
		/// </summary>
		private static void MakeFilter(BXFormFilter filter, out string commandTextFrom, out string commandTextWhere, out SqlParameter[] commandTextWhereParam, out string commandTextFromUser, out string commandTextWhereUser, out SqlParameter[] commandTextWhereUserParam, out string commandTextFromParent, out string commandTextWhereParent, out SqlParameter[] commandTextWhereParentParam)
		{
			commandTextFrom = "b_Roles r";
			commandTextWhere = "";
			commandTextWhereParam = null;

			commandTextFromUser = "";
			commandTextWhereUser = "";
			commandTextWhereUserParam = null;

			commandTextFromParent = "";
			commandTextWhereParent = "";
			commandTextWhereParentParam = null;

			if (filter != null)
			{
				BXSqlFilterCollection filterUsers = new BXSqlFilterCollection();
				BXSqlFilterCollection filterParents = new BXSqlFilterCollection();
				BXSqlFilterCollection filterRoles = new BXSqlFilterCollection();

				string fieldName = null;
				object V;
				foreach (BXFormFilterItem item in filter)
				{
					fieldName = item.filterName.ToLowerInvariant();

					if (fields.ContainsKey(fieldName))
					{
						if (fieldName.StartsWith("user.", StringComparison.InvariantCultureIgnoreCase))
						{
							filterUsers.Add(new BXSqlFilter(fields[fieldName].fieldName, item.filterOperator, item.filterValue, fields[fieldName].fieldType));
							// If a field description has a join fragment in fromString, it is
							// added to that group's FROM text at most once, using a substring
							// check on the text built so far.
							if (!string.IsNullOrEmpty(fields[fieldName].fromString) && (!commandTextFromUser.Contains(fields[fieldName].fromString)))
								commandTextFromUser += " " + fields[fieldName].fromString;
						}
						else if (fieldName.StartsWith("parent.", StringComparison.InvariantCultureIgnoreCase))
						{
							V = item.filterValue;

							// For parent.active, a value that is not already a Boolean goes
							// through bool.TryParse. 'true' or 'True' becomes true, and any other
							// text, such as '1' or 'yes', becomes false.
							if (fieldName.Equals("parent.active", StringComparison.InvariantCultureIgnoreCase) && !V.GetType().FullName.Equals(typeof(System.Boolean).FullName, StringComparison.InvariantCultureIgnoreCase))
							{
								bool vBoolParse;
								if (bool.TryParse(V.ToString(), out vBoolParse))
									V = vBoolParse;
								else
									V = false;
							}

							filterParents.Add(new BXSqlFilter(fields[fieldName].fieldName, item.filterOperator, V, fields[fieldName].fieldType));
							if (!string.IsNullOrEmpty(fields[fieldName].fromString) && (!commandTextFromParent.Contains(fields[fieldName].fromString)))
								commandTextFromParent += " " + fields[fieldName].fromString;
						}
						else
						{
							V = item.filterValue;

							// Applies the same rule to the role's own active flag, so the form
							// value 'True' filters with true and '1' filters with false.
							if (fieldName.Equals("active", StringComparison.InvariantCultureIgnoreCase) && !V.GetType().FullName.Equals(typeof(System.Boolean).FullName, StringComparison.InvariantCultureIgnoreCase))
							{
								bool vBoolParse;
								if (bool.TryParse(V.ToString(), out vBoolParse))
									V = vBoolParse;
								else
									V = false;
							}

							filterRoles.Add(new BXSqlFilter(fields[fieldName].fieldName, item.filterOperator, V, fields[fieldName].fieldType));
							if (!string.IsNullOrEmpty(fields[fieldName].fromString) && (!commandTextFrom.Contains(fields[fieldName].fromString)))
								commandTextFrom += " " + fields[fieldName].fromString;
						}
					}
				}

				{
					// Each group is joined with AND into its own fragment and parameter array.
					// MakeSql later decides whether each fragment opens the WHERE clause or is
					// joined to it with AND.
					BXSqlFilterAnd f = new BXSqlFilterAnd(filterRoles);
					commandTextWhere = f.FilterString;
					commandTextWhereParam = f.FilterParameter;

					f = new BXSqlFilterAnd(filterUsers);
					commandTextWhereUser = f.FilterString;
					commandTextWhereUserParam = f.FilterParameter;

					f = new BXSqlFilterAnd(filterParents);
					commandTextWhereParent = f.FilterString;
					commandTextWhereParentParam = f.FilterParameter;
				}
			}
		}

		/// <summary>
		/// Builds SELECT [TOP n] select FROM from, then up to three conditions and an optional
		/// ORDER BY. Each piece ends with a space so the next can be appended directly. Example: 5
		/// rows with a role filter and a parent filter gives SELECT TOP 5 ... FROM b_Roles r WHERE
		/// &lt;roles&gt; AND r.ID IN (SELECT rir.SubRoleID ...) ORDER BY ... . A group's parameters
		/// are added only when its text is non-empty, so a null array for an empty group is never
		/// read.
		/// </summary>
		private static void MakeSql(BXSqlCommand qcmd, int numberOfRows, string commandTextSelect, string commandTextOrderBy, string commandTextFrom, string commandTextWhere, SqlParameter[] commandTextWhereParam, string commandTextFromUser, string commandTextWhereUser, SqlParameter[] commandTextWhereUserParam, string commandTextFromParent, string commandTextWhereParent, SqlParameter[] commandTextWhereParentParam)
		{
			qcmd.CommandText = string.Format("SELECT {0}{1} FROM {2} ", (numberOfRows > 0 ? string.Format("TOP {0} ", numberOfRows) : ""), commandTextSelect, commandTextFrom);

			if (!string.IsNullOrEmpty(commandTextWhere))
			{
				qcmd.CommandText += string.Format("WHERE {0} ", commandTextWhere);

				foreach (SqlParameter param in commandTextWhereParam)
					qcmd.Parameters.Add(param);
			}

			// Keeps roles that have at least one member, through b_UsersInRoles joined to b_Users,
			// who matches every user filter. This condition opens the WHERE clause only when the
			// role filter is empty.
			if (!string.IsNullOrEmpty(commandTextWhereUser))
			{
				if (!string.IsNullOrEmpty(commandTextWhere))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";

				qcmd.CommandText += string.Format("r.ID IN (SELECT uir.RoleId FROM b_UsersInRoles uir INNER JOIN b_Users u ON (uir.UserID = u.ID) {0} WHERE {1}) ", commandTextFromUser, commandTextWhereUser);

				foreach (SqlParameter param in commandTextWhereUserParam)
					qcmd.Parameters.Add(param);
			}

			// Selects SubRoleID from b_RolesInRoles joined to the parent role pr, so it keeps
			// roles nested inside a role that matches every parent filter. The choice of AND or
			// WHERE looks at both earlier fragments.
			if (!string.IsNullOrEmpty(commandTextWhereParent))
			{
				if (!string.IsNullOrEmpty(commandTextWhere) || !string.IsNullOrEmpty(commandTextWhereUser))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";

				qcmd.CommandText += string.Format("r.ID IN (SELECT rir.SubRoleID FROM b_RolesInRoles rir INNER JOIN b_Roles pr ON (rir.RoleID = pr.ID) {0} WHERE {1}) ", commandTextFromParent, commandTextWhereParent);

				foreach (SqlParameter param in commandTextWhereParentParam)
					qcmd.Parameters.Add(param);
			}

			if (!string.IsNullOrEmpty(commandTextOrderBy))
				qcmd.CommandText += string.Format("ORDER BY {0} ", commandTextOrderBy);
		}
		#endregion

		#region public methods

		/// <summary>
		/// Gets an instance of the BXRole class by id.
		/// </summary>
		public static BXRole GetRole(int roleId)
		{
			// Same as GetById.
			return GetById(roleId);
		}

		/// <summary>
		/// Gets an instance of the BXRole class by name.
		/// </summary>
		public static BXRole GetRole(string roleName)
		{
			return GetByName(roleName);
		}

		/// <summary>
		/// Gets an instance of the BXRole class by id.
		/// </summary>
		public static BXRole GetById(int roleId)
		{
			// An ID of zero or less throws ArgumentNullException before any query runs.
			if (roleId <= 0)
				throw new ArgumentNullException("roleId");

			// Looks the role up through GetList with an ID filter and no sort, and returns the
			// first row, or null when nothing matches.
			BXRoleCollection roleCollection = GetList(new BXFormFilter(new BXFormFilterItem("ID", roleId)), null);
			if (roleCollection.Count > 0)
				return roleCollection[0];
			else
				return null;
		}

		public static BXRole GetByName(string roleName)
		{
			// roleName is passed by reference, so the filter below uses whatever value
			// CheckParameter leaves in it.
			BXParamUtility.CheckParameter(ref roleName, true, false, true, 128, "roleName");

			// The RoleName key maps to r.LoweredRoleName; the first matching row is returned.
			BXRoleCollection roleCollection = GetList(new BXFormFilter(new BXFormFilterItem("RoleName", roleName)), null);
			if (roleCollection.Count > 0)
				return roleCollection[0];

			return null;
		}

		/// <summary>
		/// Every shorter Create overload ends in the six-argument Create. Values not given default
		/// to active true, a null title, comment and policy, and isSystem false.
		/// </summary>
		public static BXRole Create(string roleName)
		{
			return Create(roleName, true, null);
		}

		public static BXRole Create(string roleName, bool active, string comment)
		{
			return Create(roleName, active, comment, null);
		}

		public static BXRole Create(string roleName, bool active, string comment, string policy)
		{
			return Create(roleName, null, active, comment, policy);
		}

		public static BXRole Create(string roleName, string roleTitle, bool active, string comment)
		{
			return Create(roleName, roleTitle, active, comment, null);
		}

		/// <summary>
		/// Creates an active role; a system role is one that Roles_DeleteRole refuses to delete.
		/// </summary>
		public static BXRole Create(string roleName, string roleTitle, bool isSystem)
		{
			return Create(roleName, roleTitle, true, null, null, isSystem);
		}

		public static BXRole Create(string roleName, string roleTitle, bool active, string comment, string policy)
		{
			return Create(roleName, roleTitle, active, comment, policy, false);
		}

		#region GetExceptionText by Status
		private static string GetExceptionText(int status)
		{
			return GetExceptionText(status, "");
		}

		/// <summary>
		/// Turns a stored-procedure status into a localized message from the main module. 0 gives
		/// an empty string and ignores info. Codes 1 to 14 and 50 have their own message keys; any
		/// other value, including the -1 callers use when no return value arrived, gets the
		/// ProviderError text. A non-empty info follows a colon: status 7 with 'x' gives the
		/// RoleIsAlreadyInRole text plus ': x'.
		/// </summary>
		private static string GetExceptionText(int status, string info)
		{
			string text;

			switch (status)
			{
				case 0:
					{
						return string.Empty;
					}
				case 1:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserNotFound");
						break;
					}
				case 2:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleNotFound");
						break;
					}
				case 3:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserIsAlreadyIncludedInRole");
						break;
					}
				case 4:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleAlreadyExists");
						break;
					}
				case 5:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleIsNotEmpty");
						break;
					}
				case 6:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserIsAlreadyNotInRole");
						break;
					}
				case 7:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleIsAlreadyInRole");
						break;
					}
				case 8:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskAlreadyExists");
						break;
					}
				case 9:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskNotFound");
						break;
					}
				case 10:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskIsAlreadyInTask");
						break;
					}
				case 11:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationAlreadyExists");
						break;
					}
				case 12:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationNotFound");
						break;
					}
				case 13:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationIsAlreadyInTask");
						break;
					}
				case 14:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleHasAlreadyGotOperation");
						break;
					}
				case 50:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.UnableToDeleteSystemRole");
						break;
					}
				default:
					{
						text = BXLoc.GetModuleMessage("main", "Authorization.Exception.ProviderError");
						break;
					}
			}
			return text + ((info.Length > 0) ? ": " + info : "");
		}
		#endregion

		#region SplitRoleName(string roleName, out string providerName, out string providerRoleName)
		/// <summary>
		/// Splits provider\role when the part before the first backslash names a registered ASP.NET
		/// role provider. Backslashes and whitespace, including non-breaking and zero-width spaces,
		/// are first trimmed from both ends. Example: with a provider 'Ext' registered,
		/// 'Ext\Editors' gives true, 'Ext' and 'Editors'. With no such provider, or for 'Editors'
		/// or '\Editors', it gives false, an empty providerName, and providerRoleName equal to the
		/// untrimmed input.
		/// </summary>
		internal static bool SplitRoleName(string roleName, out string providerName, out string providerRoleName)
		{
			providerName = "";
			providerRoleName = roleName;

			roleName = roleName.Trim(new char[] { '\\', '\t', '\n', '\v', '\f', '\r', ' ', '\u00a0', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200a', '\u200b', '\u3000', '\ufeff' });

			if (!string.IsNullOrEmpty(roleName))
			{
				int splitPos = roleName.IndexOf('\\');
				// splitPos > 0 requires a non-empty provider part before the backslash.
				if (splitPos > 0)
				{
					string providerNameValue = roleName.Substring(0, splitPos);
					// The Roles.Providers indexer returns null for an unknown name. That is how a
					// backslash inside an ordinary role name is told apart from a provider prefix.
					RoleProvider provider = Roles.Providers[providerNameValue];
					if (provider != null)
					{
						providerName = providerNameValue;
						providerRoleName = roleName.Substring(splitPos + 1);
						return true;
					}
				}
			}
			return false;
		}
		#endregion

		/// <exception cref="ArgumentNullException"/>
		/// <exception cref="NotSupportedException"/>
		public static BXRole Create(string roleName, string roleTitle, bool active, string comment, string policy, bool isSystem)
		{
			int RoleId = 0;

			// Trims the same characters as SplitRoleName, so the stored name and the provider
			// split agree. Example: ' Ext\Editors\ ' is stored as 'Ext\Editors'.
			roleName = roleName.Trim(new char[] { '\\', '\t', '\n', '\v', '\f', '\r', ' ', '\u00a0', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200a', '\u200b', '\u3000', '\ufeff' });
			BXParamUtility.CheckParameter(ref roleName, true, true, true, 128, "roleName");

			string providerName;
			string providerRoleName;

			// For a name with a provider prefix, the role is first created in that provider if it
			// does not already exist there. A NotSupportedException from the provider is rethrown,
			// and no database row is created.
			if (SplitRoleName(roleName, out providerName, out providerRoleName))
			{
				try
				{
					if (!Roles.Providers[providerName].RoleExists(providerRoleName))
						Roles.Providers[providerName].CreateRole(providerRoleName);
				}
				catch (NotSupportedException ex)
				{
					throw ex;
				}
			}

			// The procedure reports the new ID in the @RoleId output and a status in the return
			// value. A missing return value counts as -1 and a missing ID as 0.
			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_CreateRole"))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);
				cmd.AddParameter("@RoleTitle", SqlDbType.NVarChar, roleTitle);
				cmd.AddParameter("@Active", SqlDbType.Bit, active);
				cmd.AddParameter("@Comment", SqlDbType.NText, comment);
				cmd.AddParameter("@Policy", SqlDbType.NVarChar, policy);
				cmd.AddParameter("@IsSystem", SqlDbType.Bit, isSystem);

				SqlParameter returnParamRoleId = new SqlParameter("@RoleId", SqlDbType.Int);
				returnParamRoleId.Direction = ParameterDirection.Output;
				cmd.Parameters.Add(returnParamRoleId);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
				RoleId = int.Parse((returnParamRoleId.Value != null && !Convert.IsDBNull(returnParamRoleId.Value)) ? returnParamRoleId.Value.ToString() : "0");
			}

			// Any non-zero status stops the call with its message; for example, status 4 gives the
			// RoleAlreadyExists text. An ID of 0 after a zero status is reported as status 98,
			// which falls to the ProviderError text.
			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			if (RoleId <= 0)
				throw new ProviderException(GetExceptionText(98));

			if (RoleId > 0)
			{
				List<string> errorMessages = new List<string>();

				// OnAfterCreateRole is sent after the procedure has run. Any handler result of
				// type Error makes Create throw BXEventException, but the role already exists at
				// that point.
				BXCommand command = new BXCommand("Nordenex.Security.OnAfterCreateRole");
				command.Parameters.Add("RoleId", RoleId);
				command.Send();
				foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
					if (pair.Value.CommandResult == BXCommandResultType.Error)
						errorMessages.Add(pair.Value.Result.ToString());

				if (errorMessages.Count > 0)
					throw new BXEventException(errorMessages);

				// Reloads the role so the returned object holds the stored values and the member
				// counts that GetList computes.
				return GetById(RoleId);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Writes the name, title, active flag, comment and policy back by ID through
		/// Roles_UpdateRole. The name is checked on a local copy, and the procedure receives
		/// role.RoleName itself.
		/// </summary>
		public static void Update(BXRole role)
		{
			if (role == null)
				throw new ArgumentNullException("role");

			string roleName = role.RoleName;
			BXParamUtility.CheckParameter(ref roleName, true, true, true, 128, "RoleName");

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_UpdateRole"))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@RoleId", SqlDbType.Int, role.RoleId);
				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, role.RoleName);
				cmd.AddParameter("@RoleTitle", SqlDbType.NVarChar, role.RoleTitle);
				cmd.AddParameter("@Active", SqlDbType.Bit, role.Active);
				cmd.AddParameter("@Comment", SqlDbType.NText, role.Comment);
				cmd.AddParameter("@Policy", SqlDbType.NVarChar, role.Policy);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}

			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			// Reset is reached only after a zero status, because a failure throws first.
			BXUserDependency.Reset();
		}

		public static bool Delete(int roleId)
		{
			return Delete(roleId, false, true);
		}

		public static bool Delete(int roleId, bool deleteOnlyIfRoleIsEmpty)
		{
			return Delete(roleId, deleteOnlyIfRoleIsEmpty, true);
		}

		/// <summary>
		/// Deletes in a fixed order. It loads the role and returns false if it is missing.
		/// OnBeforeDeleteRole handlers may cancel and OnDeleteRole handlers may fail. Then the row
		/// is deleted, the external provider role is removed, Reset runs, and OnAfterDeleteRole is
		/// sent. A veto from either pre-delete event leaves everything untouched. An Error from the
		/// after event throws even though the role is already gone.
		/// </summary>
		public static bool Delete(int roleId, bool deleteOnlyIfRoleIsEmpty, bool deleteProviderRole)
		{
			if (roleId <= 0)
				throw new ArgumentOutOfRangeException("roleId");

			// The role is loaded first because its name is needed after deletion to find the
			// external provider role.
			BXRole role = GetById(roleId);

			if (role == null)
				return false;

			List<string> errorMessages = new List<string>();
			BXCommand command = new BXCommand("Nordenex.Security.OnBeforeDeleteRole");
			command.Parameters.Add("RoleId", roleId);
			command.Send();
			// Only Cancel results count here; results of any other type from these handlers are
			// ignored.
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Cancel)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);

			// errorMessages is reused. It is still empty here, because a non-empty list would have
			// thrown above.
			command = new BXCommand("Nordenex.Security.OnDeleteRole");
			command.Parameters.Add("RoleId", roleId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Error)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_DeleteRole"))
			{

				cmd.CommandType = CommandType.StoredProcedure;
				cmd.AddParameter("@RoleId", SqlDbType.Int, roleId);
				// The flag goes straight to the procedure. Any non-zero status it returns, such as
				// 5 (RoleIsNotEmpty text) or 50 (UnableToDeleteSystemRole text), throws before the
				// external role is touched.
				cmd.AddParameter("@DeleteOnlyIfRoleIsEmpty", SqlDbType.Bit, deleteOnlyIfRoleIsEmpty);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}


			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			string providerName;
			string providerRoleName;

			// The external role is deleted only after the database row is gone. The false argument
			// is RoleProvider.DeleteRole's throwOnPopulatedRole, so a provider role that still has
			// users is deleted anyway.
			if (deleteProviderRole && SplitRoleName(role.RoleName, out providerName, out providerRoleName))
			{
				try
				{
					Roles.Providers[providerName].DeleteRole(providerRoleName, false);
				}
				catch (NotSupportedException ex)
				{
					throw ex;
				}
			}

			BXUserDependency.Reset();

			command = new BXCommand("Nordenex.Security.OnAfterDeleteRole");
			command.Parameters.Add("RoleId", roleId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Error)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);

			return true;

		}

		#region AddRolesToOperations, AddRolesToOperationsCore
		public static void AddRolesToOperations(string[] roleNames, string[] operationNames)
		{
			AddRolesToOperations(roleNames, operationNames, null, null);
		}

		/// <summary>
		/// Grants every operation in operationNames to every role in roleNames, with an optional
		/// module ID and external ID. Both arrays are sent as comma-joined lists cut into chunks
		/// under 4000 characters. Each role chunk is paired with each operation chunk in one
		/// AddRolesToOperationsCore call. A transaction is opened only when more than one call is
		/// needed.
		/// </summary>
		public static void AddRolesToOperations(string[] roleNames, string[] operationNames, string moduleId, string externalId)
		{
			BXParamUtility.CheckArrayParameter(ref roleNames, true, true, true, 128, "roleNames");
			BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");

			bool transactionStarted = false;
			try
			{
				BXSqlConnection connection = null;
				BXSqlTransaction transaction = null;
				try
				{
					connection = new BXSqlConnection();
					connection.Open();

					// r counts the names not yet placed in a chunk. The first name always goes in;
					// further names are appended while the text, plus a comma and the next name,
					// stays below 4000. Example: 100 names of 100 characters give chunks of 39, 39
					// and 22 names, and the first chunk is 3938 characters long.
					int r = roleNames.Length;
					while (r > 0)
					{
						StringBuilder LRN = new StringBuilder();
						LRN.Append(roleNames[roleNames.Length - r]);
						r--;
						int f = roleNames.Length - r;
						for (; f < roleNames.Length; f++)
						{
							if ((LRN.ToString().Length + roleNames[f].Length + 1) >= 4000)
								break;
							LRN.Append(",");
							LRN.Append(roleNames[f]);
							r--;
						}

						// The operation list is chunked again from the start for every role chunk,
						// so 3 role chunks and 2 operation chunks mean 6 procedure calls.
						int o = operationNames.Length;
						while (o > 0)
						{
							StringBuilder LON = new StringBuilder();
							LON.Append(operationNames[operationNames.Length - o]);
							o--;

							f = operationNames.Length - o;
							for (; f < operationNames.Length; f++)
							{
								if ((LON.ToString().Length + operationNames[f].Length + 1) >= 4000)
									break;
								LON.Append(",");
								LON.Append(operationNames[f]);
								o--;
							}


							// This runs after both current chunks are built. If either list still
							// has names left, more calls will follow, so the transaction begins
							// before the first call. Once started it is never started again.
							if (!transactionStarted)
							{
								// если осталось еще что-то для обработки
								if (r > 0 || o > 0)
								{
									transaction = connection.BeginTransaction();
									transactionStarted = true;
								}
							}

							AddRolesToOperationsCore(connection, LRN.ToString(), LON.ToString(), moduleId, externalId);
						}
					}

					// Commit runs only after every chunk has succeeded.
					if (transactionStarted)
					{
						transaction.Commit();
						transactionStarted = false;
					}
				}
				catch
				{
					// On any failure a started transaction is rolled back. An error from Rollback
					// itself is swallowed, so the original exception is the one rethrown.
					if (transactionStarted)
					{
						try { transaction.Rollback(); }
						catch { }
						transactionStarted = false;
					}
					throw;
				}
				finally
				{
					// The connection is closed whether the work succeeded or failed.
					if (connection != null)
					{
						connection.Close();
						connection = null;
					}

				}

				// The after event is sent only when every call succeeded. It carries the original
				// arrays, and its handler results are not checked.
				BXCommand command = new BXCommand("Nordenex.Security.OnAfterAddRolesToOperations");
				command.Parameters.Add("roleNames", roleNames);
				command.Parameters.Add("operationNames", operationNames);
				command.Parameters.Add("moduleId", moduleId);
				command.Parameters.Add("externalId", externalId);
				command.Send();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Makes one Roles_AddRolesToOperations call on the shared connection. The procedure may
		/// return one row whose first two columns are read as role-name and operation-name error
		/// text. That text is added to the exception when the status is non-zero: status 2 with 'x'
		/// and '' gives the RoleNotFound text plus ': x, '.
		/// </summary>
		private static void AddRolesToOperationsCore(BXSqlConnection conn, string roleNames, string operationNames, string moduleId, string externalId)
		{
			BXSqlCommand cmd = new BXSqlCommand("Roles_AddRolesToOperations", conn);
			cmd.CommandType = CommandType.StoredProcedure;

			BXSqlDataReader reader = null;
			int retValue;

			string roleNameErrors = string.Empty;
			string operationNameErrors = string.Empty;

			cmd.AddParameter("@RoleNames", SqlDbType.NVarChar, roleNames);
			cmd.AddParameter("@OperationNames", SqlDbType.NVarChar, operationNames);
			cmd.AddParameter("@ModuleId", SqlDbType.VarChar, moduleId);
			cmd.AddParameter("@ExternalId", SqlDbType.VarChar, externalId);

			SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
			returnParam.Direction = ParameterDirection.ReturnValue;
			cmd.Parameters.Add(returnParam);

			try
			{
				// SingleRow tells the data provider that only the first row is needed.
				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

				if (reader.Read())
				{
					if (reader.FieldCount > 0)
						roleNameErrors = reader.GetString(0);

					if (reader.FieldCount > 1)
						operationNameErrors = reader.GetString(1);
				}

			}
			finally
			{
				// The reader must be closed before the return value is read, because ADO.NET fills
				// return and output parameters only after the result set is closed.
				if (reader != null)
					reader.Close();
			}

			retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue, roleNameErrors + ", " + operationNameErrors));

			BXUserDependency.Reset();
		}
		#endregion

		#region AddRolesToTasks, AddRolesToTasksCore
		public static void AddRolesToTasks(string[] roleNames, string[] taskNames)
		{
			AddRolesToTasks(roleNames, taskNames, null, null);
		}

		/// <summary>
		/// Uses the same chunking, transaction and event scheme as AddRolesToOperations, with task
		/// names in place of operation names and Roles_AddRolesToTasks as the procedure.
		/// </summary>
		public static void AddRolesToTasks(string[] roleNames, string[] taskNames, string moduleId, string externalId)
		{
			BXParamUtility.CheckArrayParameter(ref roleNames, true, true, true, 128, "roleNames");
			BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");

			bool transactionStarted = false;
			try
			{
				BXSqlConnection connection = null;
				BXSqlTransaction transaction = null;
				try
				{
					connection = new BXSqlConnection();
					connection.Open();

					int r = roleNames.Length;
					while (r > 0)
					{
						StringBuilder LRN = new StringBuilder();
						LRN.Append(roleNames[roleNames.Length - r]);
						r--;
						int f = roleNames.Length - r;
						for (; f < roleNames.Length; f++)
						{
							if ((LRN.ToString().Length + roleNames[f].Length + 1) >= 4000)
								break;
							LRN.Append(",");
							LRN.Append(roleNames[f]);
							r--;
						}

						int o = taskNames.Length;
						while (o > 0)
						{
							StringBuilder LON = new StringBuilder();
							LON.Append(taskNames[taskNames.Length - o]);
							o--;

							f = taskNames.Length - o;
							for (; f < taskNames.Length; f++)
							{
								if ((LON.ToString().Length + taskNames[f].Length + 1) >= 4000)
									break;
								LON.Append(",");
								LON.Append(taskNames[f]);
								o--;
							}


							if (!transactionStarted)
							{
								// если осталось еще что-то для обработки
								if (r > 0 || o > 0)
								{
									transaction = connection.BeginTransaction();
									transactionStarted = true;
								}
							}

							AddRolesToTasksCore(connection, LRN.ToString(), LON.ToString(), moduleId, externalId);
						}
					}

					if (transactionStarted)
					{
						transaction.Commit();
						transactionStarted = false;
					}
				}
				catch
				{
					if (transactionStarted)
					{
						try { transaction.Rollback(); }
						catch { }
						transactionStarted = false;
					}
					throw;
				}
				finally
				{
					if (connection != null)
					{
						connection.Close();
						connection = null;
					}

				}

				BXCommand command = new BXCommand("Nordenex.Security.OnAfterAddRolesToTasks");
				command.Parameters.Add("roleNames", roleNames);
				command.Parameters.Add("taskNames", taskNames);
				command.Parameters.Add("moduleId", moduleId);
				command.Parameters.Add("externalId", externalId);
				command.Send();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Task version of AddRolesToOperationsCore. The second column of the optional result row
		/// is read as task-name error text, and the return value is read only after the reader is
		/// closed.
		/// </summary>
		private static void AddRolesToTasksCore(BXSqlConnection conn, string roleNames, string taskNames, string moduleId, string externalId)
		{
			BXSqlCommand cmd = new BXSqlCommand("Roles_AddRolesToTasks", conn);
			cmd.CommandType = CommandType.StoredProcedure;

			BXSqlDataReader reader = null;
			int retValue;

			string roleNameErrors = string.Empty;
			string taskNameErrors = string.Empty;

			cmd.AddParameter("@RoleNames", SqlDbType.NVarChar, roleNames);
			cmd.AddParameter("@TaskNames", SqlDbType.NVarChar, taskNames);
			cmd.AddParameter("@ModuleId", SqlDbType.VarChar, moduleId);
			cmd.AddParameter("@ExternalId", SqlDbType.VarChar, externalId);

			SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
			returnParam.Direction = ParameterDirection.ReturnValue;
			cmd.Parameters.Add(returnParam);

			try
			{
				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

				if (reader.Read())
				{
					if (reader.FieldCount > 0)
						roleNameErrors = reader.GetString(0);

					if (reader.FieldCount > 1)
						taskNameErrors = reader.GetString(1);
				}

			}
			finally
			{
				if (reader != null)
					reader.Close();
			}

			retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue, roleNameErrors + ", " + taskNameErrors));

			BXUserDependency.Reset();
		}
		#endregion

		#region AddRolesToRole, AddRolesToRoleCore
		/// <summary>
		/// Nests each sub-role under roleName. Only the sub-role list is cut into chunks under 4000
		/// characters, and roleName goes unchanged into every call. A transaction is opened when
		/// more than one chunk is needed.
		/// </summary>
		public static void AddRolesToRole(string roleName, string[] subRoleNames)
		{
			BXParamUtility.CheckParameter(ref roleName, true, true, true, 128, "roleName");
			BXParamUtility.CheckArrayParameter(ref subRoleNames, true, true, true, 128, "subRoleNames");

			bool transactionStarted = false;
			try
			{
				BXSqlConnection connection = null;
				BXSqlTransaction transaction = null;
				try
				{
					connection = new BXSqlConnection();
					connection.Open();

					int r = subRoleNames.Length;
					while (r > 0)
					{
						StringBuilder LRN = new StringBuilder();
						LRN.Append(subRoleNames[subRoleNames.Length - r]);
						r--;
						int f = subRoleNames.Length - r;
						for (; f < subRoleNames.Length; f++)
						{
							if ((LRN.ToString().Length + subRoleNames[f].Length + 1) >= 4000)
								break;
							LRN.Append(",");
							LRN.Append(subRoleNames[f]);
							r--;
						}



						if (!transactionStarted)
						{
							// если осталось еще что-то для обработки
							if (r > 0)
							{
								transaction = connection.BeginTransaction();
								transactionStarted = true;
							}
						}

						AddRolesToRoleCore(connection, roleName, LRN.ToString());
					}

					if (transactionStarted)
					{
						transaction.Commit();
						transactionStarted = false;
					}
				}
				catch
				{
					if (transactionStarted)
					{
						try { transaction.Rollback(); }
						catch { }
						transactionStarted = false;
					}
					throw;
				}
				finally
				{
					if (connection != null)
					{
						connection.Close();
						connection = null;
					}

				}

				BXCommand command = new BXCommand("Nordenex.Security.OnAfterAddRolesToRole");
				command.Parameters.Add("roleName", roleName);
				command.Parameters.Add("subRoleNames", subRoleNames);
				command.Send();
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Makes one Roles_AddRolesToRole call. The optional first column of the first row is error
		/// text added to the message for a non-zero status.
		/// </summary>
		private static void AddRolesToRoleCore(BXSqlConnection conn, string roleName, string subRoleNames)
		{
			BXSqlCommand cmd = new BXSqlCommand("Roles_AddRolesToRole", conn);
			cmd.CommandType = CommandType.StoredProcedure;

			BXSqlDataReader reader = null;
			int retValue;

			string subRoleNameErrors = string.Empty;

			cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);
			cmd.AddParameter("@SubRoleNames", SqlDbType.NVarChar, subRoleNames);

			SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
			returnParam.Direction = ParameterDirection.ReturnValue;
			cmd.Parameters.Add(returnParam);

			try
			{
				reader = cmd.ExecuteReader(CommandBehavior.SingleRow);

				if (reader.Read() && reader.FieldCount > 0)
					subRoleNameErrors = reader.GetString(0);
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}

			retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue, subRoleNameErrors));

			BXUserDependency.Reset();
		}
		#endregion

		#region RemoveRoleFromRoles
		/// <summary>
		/// A non-zero status from Roles_RemoveRolesFromRole throws before Reset and the
		/// OnAfterRemoveRoleFromRoles event. The event's handler results are not checked.
		/// </summary>
		public static void RemoveRoleFromRoles(string roleName)
		{
			BXParamUtility.CheckParameter(ref roleName, true, true, true, 256, "roleName");

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_RemoveRolesFromRole"))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}

			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			BXUserDependency.Reset();

			BXCommand command = new BXCommand("Nordenex.Security.OnAfterRemoveRoleFromRoles");
			command.Parameters.Add("roleName", roleName);
			command.Send();
		}
		#endregion

		#region RemoveRoleFromTasks, RemoveRoleFromOperations
		/// <summary>
		/// This overload and the two-string one below differ only in how many arguments they take.
		/// One string is a role name; two strings are a module ID and an external ID.
		/// </summary>
		public static void RemoveRoleFromTasks(string roleName)
		{
			RemoveRoleFromTasks(roleName, null, null);
		}

		public static void RemoveRoleFromTasks(string moduleId, string externalId)
		{
			RemoveRoleFromTasks(null, moduleId, externalId);
		}

		/// <summary>
		/// roleName is checked with a false first flag. moduleId and externalId get a true first
		/// flag only when no role name was given, so their checks depend on whether the call names
		/// a role or a scope. All three values go to Roles_RemoveRoleFromTasks and into the event
		/// unchanged.
		/// </summary>
		private static void RemoveRoleFromTasks(string roleName, string moduleId, string externalId)
		{
			BXParamUtility.CheckParameter(ref roleName, false, true, true, 256, "roleName");

			bool paramsNull = string.IsNullOrEmpty(roleName);
			BXParamUtility.CheckParameter(ref moduleId, paramsNull, true, true, 128, "moduleId");
			BXParamUtility.CheckParameter(ref externalId, paramsNull, true, true, 128, "externalId");

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_RemoveRoleFromTasks"))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);
				cmd.AddParameter("@ModuleId", SqlDbType.VarChar, moduleId);
				cmd.AddParameter("@ExternalId", SqlDbType.VarChar, externalId);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}

			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			BXUserDependency.Reset();

			BXCommand command = new BXCommand("Nordenex.Security.OnAfterRemoveRoleFromTasks");
			command.Parameters.Add("roleName", roleName);
			command.Parameters.Add("moduleId", moduleId);
			command.Parameters.Add("externalId", externalId);
			command.Send();
		}

		public static void RemoveRoleFromOperations(string roleName)
		{
			RemoveRoleFromOperations(roleName, null, null);
		}

		public static void RemoveRoleFromOperations(string moduleId, string externalId)
		{
			RemoveRoleFromOperations(null, moduleId, externalId);
		}

		/// <summary>
		/// Operation version of the private RemoveRoleFromTasks, using
		/// Roles_RemoveRoleFromOperations and the OnAfterRemoveRoleFromOperations event.
		/// </summary>
		private static void RemoveRoleFromOperations(string roleName, string moduleId, string externalId)
		{
			BXParamUtility.CheckParameter(ref roleName, false, true, true, 256, "roleName");

			bool paramsNull = string.IsNullOrEmpty(roleName);
			BXParamUtility.CheckParameter(ref moduleId, paramsNull, true, true, 128, "moduleId");
			BXParamUtility.CheckParameter(ref externalId, paramsNull, true, true, 128, "externalId");

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_RemoveRoleFromOperations"))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);
				cmd.AddParameter("@ModuleId", SqlDbType.VarChar, moduleId);
				cmd.AddParameter("@ExternalId", SqlDbType.VarChar, externalId);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}

			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			BXUserDependency.Reset();

			BXCommand command = new BXCommand("Nordenex.Security.OnAfterRemoveRoleFromOperations");
			command.Parameters.Add("roleName", roleName);
			command.Parameters.Add("moduleId", moduleId);
			command.Parameters.Add("externalId", externalId);
			command.Send();
		}
		#endregion

		#region AddUserToRole
		/// <summary>
		/// Adds a user to a role in up to two places. If the role name has a provider prefix, the
		/// user is added in that provider first; then the database is updated through
		/// Roles_AddUserToRole. activeFrom and activeTo are optional date strings that bound the
		/// membership.
		/// </summary>
		public static void AddUserToRole(string username, string providerName, string roleName, string activeFrom, string activeTo)
		{
			BXParamUtility.CheckParameter(ref username, true, false, true, 256, "username");
			BXParamUtility.CheckParameter(ref providerName, false, true, true, 128, "providerName");
			BXParamUtility.CheckParameter(ref roleName, false, true, true, 128, "roleName");

			string roleProviderName;
			string providerRoleName = null;
			// A prefixed role requires the user's provider to match, compared ignoring case; a
			// null providerName never matches and leads to NotSupportedException. The provider add
			// happens before OnBeforeAddUserToRole, so a veto from that event does not undo it.
			if (SplitRoleName(roleName, out roleProviderName, out providerRoleName))
			{
				// Если у нас совпадают провайдеры, тогда можем далее работать с пользователем
				if (!roleProviderName.Equals(providerName, StringComparison.InvariantCultureIgnoreCase))
				{
					string exStr = string.Format(BXLoc.GetModuleMessage("main", "RoleManager.FormatException.ProviderUserCouldntBeAddedToProviderRole"), providerName, roleProviderName);
					throw new NotSupportedException(exStr);
				}
				else
				{
					try
					{
						// Добавляем пользователя в роль
						Roles.Providers[roleProviderName].AddUsersToRoles(new string[] { username }, new string[] { providerRoleName });
					}
					catch (NotSupportedException ex)
					{
						throw ex;
					}
				}
			}
			// else - даже если это просто роль управления сайтом, тоже добавляем

			DateTime dateFrom = DateTime.Now;
			// DateTime.TryParse uses the current culture. A non-empty string that does not parse
			// throws ArgumentOutOfRangeException; an empty one keeps the DateTime.Now placeholder,
			// which is never sent.
			if (!string.IsNullOrEmpty(activeFrom) && !DateTime.TryParse(activeFrom, out dateFrom))
				throw new ArgumentOutOfRangeException("activeFrom");

			DateTime dateTo = DateTime.Now;
			if (!string.IsNullOrEmpty(activeTo) && !DateTime.TryParse(activeTo, out dateTo))
				throw new ArgumentOutOfRangeException("activeTo");

			List<string> errorMessages = new List<string>();
			BXCommand command = new BXCommand("Nordenex.Security.OnBeforeAddUserToRole");
			command.Parameters.Add("UserName", username);
			command.Parameters.Add("ProviderName", providerName);
			command.Parameters.Add("RoleName", roleName);
			command.Parameters.Add("ActiveFrom", activeFrom);
			command.Parameters.Add("ActiveTo", activeTo);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Cancel)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_AddUserToRole"))
			{

				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@UserName", SqlDbType.NVarChar, username);
				// GetProviderName turns a missing provider name, or the main provider's name, into
				// 'self' for the procedure. The events and Reset still receive the caller's
				// providerName.
				cmd.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);

				// An empty bound is sent as null, not as the placeholder date.
				if (string.IsNullOrEmpty(activeFrom))
					cmd.AddParameter("@ActiveFrom", SqlDbType.DateTime, null);
				else
					cmd.AddParameter("@ActiveFrom", SqlDbType.DateTime, dateFrom);
				if (string.IsNullOrEmpty(activeTo))
					cmd.AddParameter("@ActiveTo", SqlDbType.DateTime, null);
				else
					cmd.AddParameter("@ActiveTo", SqlDbType.DateTime, dateTo);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}


			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));


			// Reset is called with this user and provider, unlike the calls without arguments
			// elsewhere in the class.
			BXUserDependency.Reset(username, providerName);

			// OnAddUserToRole is sent after the database change. A handler result of type Error
			// then throws BXEventException, with the membership already stored.
			command = new BXCommand("Nordenex.Security.OnAddUserToRole");
			command.Parameters.Add("UserName", username);
			command.Parameters.Add("ProviderName", providerName);
			command.Parameters.Add("RoleName", roleName);
			command.Parameters.Add("ActiveFrom", activeFrom);
			command.Parameters.Add("ActiveTo", activeTo);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Error)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);
		}
		#endregion

		#region RemoveUserFromRole
		/// <summary>
		/// Follows AddUserToRole without the dates. For a prefixed role the provider removal runs
		/// first, and unlike AddUserToRole it does not check that the user's provider matches. Then
		/// come the OnBeforeRemoveUserFromRole veto, Roles_RemoveUserFromRole, Reset and
		/// OnRemoveUserFromRole.
		/// </summary>
		public static void RemoveUserFromRole(string username, string providerName, string roleName)
		{
			BXParamUtility.CheckParameter(ref username, true, false, true, 256, "username");
			BXParamUtility.CheckParameter(ref providerName, false, true, true, 128, "providerName");
			BXParamUtility.CheckParameter(ref roleName, false, true, true, 128, "roleName");

			string roleProviderName;
			string providerRoleName = null;
			if (SplitRoleName(roleName, out roleProviderName, out providerRoleName))
			{
				try
				{
					Roles.Providers[roleProviderName].RemoveUsersFromRoles(new string[] { username }, new string[] { providerRoleName });
				}
				catch (NotSupportedException ex)
				{
					throw ex;
				}
			}

			List<string> errorMessages = new List<string>();
			BXCommand command = new BXCommand("Nordenex.Security.OnBeforeRemoveUserFromRole");
			command.Parameters.Add("UserName", username);
			command.Parameters.Add("ProviderName", providerName);
			command.Parameters.Add("RoleName", roleName);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Cancel)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);

			int retValue = -1;
			using (BXSqlCommand cmd = new BXSqlCommand("Roles_RemoveUserFromRole"))
			{

				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@UserName", SqlDbType.NVarChar, username);
				cmd.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
				cmd.AddParameter("@RoleName", SqlDbType.NVarChar, roleName);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				cmd.ExecuteNonQuery();

				retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
			}

			if (retValue != 0)
				throw new ProviderException(GetExceptionText(retValue));

			BXUserDependency.Reset(username, providerName);

			command = new BXCommand("Nordenex.Security.OnRemoveUserFromRole");
			command.Parameters.Add("UserName", username);
			command.Parameters.Add("ProviderName", providerName);
			command.Parameters.Add("RoleName", roleName);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> pair in command.CommandResultDictionary)
				if (pair.Value.CommandResult == BXCommandResultType.Error)
					errorMessages.Add(pair.Value.Result.ToString());
			if (errorMessages.Count > 0)
				throw new BXEventException(errorMessages);
		}
		#endregion

		#region GetProviderName
		/// <summary>
		/// Turns null, empty, or the main user provider's name in any case into 'self'; any other
		/// name passes through, so 'Ext' stays 'Ext'.
		/// </summary>
		private static string GetProviderName(string providerName)
		{
			if (string.IsNullOrEmpty(providerName))
				return "self";
			else
				if (providerName.Equals(BXUserManager.Provider.Name, StringComparison.InvariantCultureIgnoreCase))
					return "self";

			return providerName;
		}
		#endregion


		/// <summary>
		/// Обновляем роли внешнего пользователя
		/// </summary>
		/// <param name="userName"></param>
		/// <param name="providerName"></param>
		public static void SynchronizeProviderUserRoles(string userName, string providerName)
		{
			// Does nothing for the main user provider or for a name with no registered role
			// provider; only an empty name throws.
			if (string.IsNullOrEmpty(providerName))
				throw new ArgumentNullException("providerName");
			else if (!providerName.Equals(BXUserManager.Provider.Name, StringComparison.InvariantCultureIgnoreCase) && Roles.Providers[providerName] != null)
			{
				// The user's roles are fetched from the external provider and sent as one
				// comma-joined list. If the provider returns no roles, the database is not called,
				// so memberships stored earlier stay as they are.
				string[] providerRoles = Roles.Providers[providerName].GetRolesForUser(userName);
				if (providerRoles.Length > 0)
				{
					StringBuilder sbProviderRoles = new StringBuilder();
					sbProviderRoles.Append(providerRoles[0]);
					for (int i = 1; i < providerRoles.Length; i++)
					{
						sbProviderRoles.Append(",");
						sbProviderRoles.Append(providerRoles[i]);
					}

					int retValue = -1;
					using (BXSqlCommand cmd = new BXSqlCommand("Roles_SynchronizeProviderUserRoles"))
					{
						cmd.CommandType = CommandType.StoredProcedure;

						cmd.AddParameter("@UserName", SqlDbType.NVarChar, userName);
						cmd.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
						cmd.AddParameter("@RoleNames", SqlDbType.NVarChar, sbProviderRoles.ToString());

						SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
						returnParam.Direction = ParameterDirection.ReturnValue;
						cmd.Parameters.Add(returnParam);

						cmd.ExecuteNonQuery();

						retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
					}

					if (retValue != 0)
						throw new ProviderException(GetExceptionText(retValue));
				}
			}
		}


		/// <summary>
		/// Обновляем роли внешнего провайдера
		/// </summary>
		/// <param name="providerName"></param>
		public static void SynchronizeProviderRoles(string providerName)
		{
			// An empty name throws. The main provider or an unregistered name returns without
			// doing anything, and an empty role list skips the procedure.
			if (string.IsNullOrEmpty(providerName))
				throw new ArgumentNullException("providerName");

			if (providerName.Equals(BXUserManager.Provider.Name, StringComparison.InvariantCultureIgnoreCase))
				return;

			if (Roles.Providers[providerName] == null)
				return;

			string[] providerRoleNames = Roles.Providers[providerName].GetAllRoles();
			if (providerRoleNames.Length > 0)
			{
				StringBuilder sbProviderRoleNames = new StringBuilder();
				sbProviderRoleNames.Append(providerRoleNames[0]);
				for (int i = 1; i < providerRoleNames.Length; i++)
				{
					sbProviderRoleNames.Append(",");
					sbProviderRoleNames.Append(providerRoleNames[i]);
				}

				int retValue = -1;
				using (BXSqlCommand cmd = new BXSqlCommand("Roles_SynchronizeProviderRoles"))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
					cmd.AddParameter("@RoleNames", SqlDbType.NVarChar, sbProviderRoleNames.ToString());

					SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
					returnParam.Direction = ParameterDirection.ReturnValue;
					cmd.Parameters.Add(returnParam);

					cmd.ExecuteNonQuery();

					retValue = (returnParam.Value != null && !Convert.IsDBNull(returnParam.Value)) ? (int)returnParam.Value : -1;
				}

				if (retValue != 0)
					throw new ProviderException(GetExceptionText(retValue));
			}
		}


		/// <summary>
		/// Turns the ID into a user name and provider, then calls the name-based overload. An ID of
		/// zero or less throws ArgumentNullException; an unknown ID throws a plain Exception.
		/// </summary>
		public static BXRoleCollection GetRolesForUser(int userId, bool recursiveCheck)
		{
			if (userId <= 0)
				throw new ArgumentNullException("userId");

			BXUser user = BXUserManager.GetById(userId, false);

			if (user == null)
				throw new Exception(String.Format("User #{0} is not found", userId));

			return GetRolesForUser(user.UserName, user.ProviderName, recursiveCheck);
		}

		/// <summary>
		/// Возваращает роли пользователя
		/// </summary>
		/// <param name="username"></param>
		/// <param name="providerName"></param>
		/// <param name="recursiveCheck"></param>
		public static BXRoleCollection GetRolesForUser(string username, string providerName, bool recursiveCheck)
		{
			// Both names are optional here. External users are first synchronized from their role
			// provider, so Roles_GetUserRoles sees their current external roles. recursiveCheck
			// goes straight to the procedure, whose rows must follow FillRoleFromReader's column
			// order.
			BXParamUtility.CheckParameter(ref username, false, false, true, 256, "username");
			BXParamUtility.CheckParameter(ref providerName, false, false, true, 128, "providerName");

			BXRoleCollection roleCollection = new BXRoleCollection();

			// Если это внешний пользователь
			if (!string.IsNullOrEmpty(providerName) && !string.IsNullOrEmpty(username))
				if (!providerName.Equals(BXUserManager.Provider.Name, StringComparison.InvariantCultureIgnoreCase) && Roles.Providers[providerName] != null)
					SynchronizeProviderUserRoles(username, providerName);

			using (BXSqlCommand cmd = new BXSqlCommand("Roles_GetUserRoles"))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@UserName", SqlDbType.NVarChar, username);
				cmd.AddParameter("@ProviderName", SqlDbType.NVarChar, GetProviderName(providerName));
				cmd.AddParameter("@RecursiveCheck", SqlDbType.Bit, recursiveCheck);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						roleCollection.Add(FillRoleFromReader(reader));
					}
				}
			}
			return roleCollection;
		}

		public static BXRoleWorkCollection GetAllRolesForUser(int userId)
		{
			// Here an ID of zero or less throws ArgumentOutOfRangeException; an unknown user
			// throws a plain Exception, as in GetRolesForUser(int).
			if (userId <= 0)
				throw new ArgumentOutOfRangeException("userId");

			BXUser user = BXUserManager.GetById(userId, false);

			if (user == null)
				throw new Exception(String.Format("User #{0} is not found", userId));

			// Если это внешний пользователь
			if (!user.ProviderName.Equals(BXUserManager.Provider.Name, StringComparison.InvariantCultureIgnoreCase))
				if (Roles.Providers[user.ProviderName] != null)
					SynchronizeProviderUserRoles(user.UserName, user.ProviderName);

			BXRoleWorkCollection gaRoleCollection = new BXRoleWorkCollection();

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.CommandType = CommandType.Text;
				// The user filter sits in the JOIN condition, so roles 2 and 3 appear once, with
				// this user's ActiveFrom and ActiveTo or none.
				cmd.CommandText = "SELECT r.ID, r.RoleName, r.Title, r.Active, r.Comment, r.Policy, r.EffectivePolicy, ur.ActiveFrom, ur.ActiveTo FROM dbo.b_Roles r " +
					"\tLEFT JOIN dbo.b_UsersInRoles ur ON (r.ID = ur.RoleID AND ur.UserID = @UserId) WHERE r.Active = 1 " +
					"\tAND (r.ID IN (2, 3) OR ur.UserID IS NOT NULL) ORDER BY r.RoleName";
				cmd.AddParameter("@UserId", SqlDbType.Int, userId);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(returnParam);

				// SequentialAccess requires columns to be read in increasing ordinal order; the
				// reads below follow that order, and reordering them would fail.
				using (BXSqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
				{
					while (reader.Read())
					{
						int RoleId = reader.GetInt32(0);
						string RoleName = reader.ValueRaw<string>(1);
						string RoleTitle = reader.ValueRaw<string>(2);
						bool Active = reader.GetBoolean(3);
						string Comment = reader.ValueRaw<string>(4);
						string Policy = reader.ValueRaw<string>(5);
						string EffectivePolicy = reader.ValueRaw<string>(6);
						// A date read back as DateTime.MinValue becomes null in BXRoleWork. Any
						// other date is converted to text with DateTime.ToString under the current
						// culture.
						DateTime ActiveFrom = reader.ValueRaw<DateTime>(7);
						DateTime ActiveTo = reader.ValueRaw<DateTime>(8);

						BXRoleWork RoleObject = new BXRoleWork(RoleId, RoleName, RoleTitle, Active, Comment, Policy, EffectivePolicy, (ActiveFrom == DateTime.MinValue) ? null : ActiveFrom.ToString(), (ActiveTo == DateTime.MinValue) ? null : ActiveTo.ToString());
						gaRoleCollection.Add(RoleObject);
					}
				}
			}
			return gaRoleCollection;
		}

		#endregion
	}
}
