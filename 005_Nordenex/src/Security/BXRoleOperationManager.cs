/*
 * Reads and changes role operations stored in SQL tables, with tasks and roles linked to them.
 * GetList and Count build their query the same way: MakeFilter sorts the form filter items into
 * three groups (operation columns, task columns, role columns) through the static fields map, and
 * MakeSql joins those groups into one SELECT in which task and role conditions become `ro.ID IN
 * (...)` subqueries. GetById and GetByName are GetList with a single Equal filter. Create, Update
 * and Delete call stored procedures and turn a non-zero return status into a localized exception.
 * Create and Delete also send BXCommand events, and handler errors are gathered into a
 * BXEventException.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Nordenex.Services;
using Nordenex.UI;
using Nordenex.Modules;
using Nordenex.DataLayer;
using Nordenex.Configuration;

using System.Data.SqlClient;

namespace Nordenex.Security
{
	public static class BXRoleOperationManager
    {
		/// <summary>
		/// Maps lower-case filter and sort keys to qualified columns and SQL types. The alias
		/// decides where a column can appear: `ro` is the main table, `rt` exists only inside the
		/// task subquery, and `rio` and `r` exist only inside the role subquery. The key prefix
		/// "task." or "role." is what sends an entry to the matching subquery.
		/// </summary>
		private static Dictionary<string, BXFieldDescription> fields;

		static BXRoleOperationManager()
		{
			fields = new Dictionary<string, BXFieldDescription>();
			fields.Add("id", new BXFieldDescription("ro.ID", SqlDbType.Int));
			// The name filter compares against the lowered name column, while the select list
			// reads `ro.OperationName`.
			fields.Add("operationname", new BXFieldDescription("ro.LoweredOperationName", SqlDbType.NVarChar));
			fields.Add("operationtype", new BXFieldDescription("ro.OperationType", SqlDbType.NVarChar));
			fields.Add("moduleid", new BXFieldDescription("ro.ModuleId", SqlDbType.NVarChar));
			fields.Add("comment", new BXFieldDescription("ro.Comment", SqlDbType.NText));
			

			// These aliases are valid only because MakeFilter routes every "role." key into the
			// role subquery that MakeSql writes.
			fields.Add("role.id", new BXFieldDescription("rio.RoleID", SqlDbType.Int));
			fields.Add("role.moduleid", new BXFieldDescription("rio.ModuleID", SqlDbType.VarChar));
			fields.Add("role.externalid", new BXFieldDescription("rio.ExternalId", SqlDbType.VarChar));
			fields.Add("role.rolename", new BXFieldDescription("r.RoleName", SqlDbType.VarChar));

			fields.Add("task.id", new BXFieldDescription("rt.ID", SqlDbType.Int));
			fields.Add("task.taskname", new BXFieldDescription("rt.LoweredTaskName", SqlDbType.NVarChar));
			fields.Add("task.comment", new BXFieldDescription("rt.Comment", SqlDbType.NText));
		}

		/// <summary>
		/// Reads columns by position, so the indexes must match the column order of
		/// commandTextSelect in GetList (ID, OperationName, OperationType, ModuleId, Comment).
		/// </summary>
		private static BXRoleOperation FillOperationFromReader(BXSqlDataReader reader)
		{
			int id = reader.GetInt32(0);

			string operationname = reader.ValueRaw<string>(1);
			string operationtype = reader.ValueRaw<string>(2);
			string moduleid = reader.ValueRaw<string>(3);
			string comment = reader.ValueRaw<string>(4);

			return new BXRoleOperation(id, operationname, operationtype, moduleid, comment);
		}

		public static BXRoleOperationCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			// Passing zero rows makes MakeSql leave out the TOP clause, so every matching row is
			// returned.
			return GetList(filter, sortOrder, 0);
		}

		public static BXRoleOperationCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
		{
			BXRoleOperationCollection result = new BXRoleOperationCollection();
			// The column order here is the order FillOperationFromReader relies on when it reads
			// by index.
			string commandTextSelect = "ro.ID, ro.OperationName, ro.OperationType, ro.ModuleId, ro.Comment";

			// These initial values are replaced, because MakeFilter assigns all nine out
			// parameters before it reads the filter.
			string commandTextFrom = "b_RolesOperations ro";
			string commandTextFromTask = "";
			string commandTextFromRole = "";

			string commandTextWhere = "";
			string commandTextWhereTask = "";
			string commandTextWhereRole = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereTaskParam = null;
			SqlParameter[] commandTextWhereRoleParam = null;

			string commandTextOrderBy = "";

			MakeFilter(filter,
				out commandTextFrom, out commandTextWhere, out commandTextWhereParam,
				out commandTextFromTask, out commandTextWhereTask, out commandTextWhereTaskParam,
				out commandTextFromRole, out commandTextWhereRole, out commandTextWhereRoleParam);

			// When this comes back empty, MakeSql writes no ORDER BY clause.
			commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, fields);
			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				MakeSql(qcmd, numberOfRows, commandTextSelect, commandTextOrderBy,
					commandTextFrom, commandTextWhere, commandTextWhereParam,
					commandTextFromTask, commandTextWhereTask, commandTextWhereTaskParam,
					commandTextFromRole, commandTextWhereRole, commandTextWhereRoleParam);

				using (BXSqlDataReader qreader = qcmd.ExecuteReader())
				{
					while (qreader.Read())
						result.Add(FillOperationFromReader(qreader));
				}
			}

			return result;
		}

		public static string[] GetAllOperations()
		{
			// The null filter leaves every WHERE part empty, so all operations are listed, sorted
			// by name ascending.
			return GetList(null, new BXOrderBy_old(new string[] { "OperationName", "Asc" })).ToStringArray();
		}

		public static int Count(BXFormFilter filter)
		{
			int count = 0;
			// Reuses the same filter building as GetList but passes no ORDER BY. The result is the
			// first column of the first row, and it stays 0 if no row is read.
			string commandTextSelect = "COUNT(ro.ID)";

			string commandTextFrom = "b_RolesOperations ro";
			string commandTextFromTask = "";
			string commandTextFromRole = "";

			string commandTextWhere = "";
			string commandTextWhereTask = "";
			string commandTextWhereRole = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereTaskParam = null;
			SqlParameter[] commandTextWhereRoleParam = null;

			MakeFilter(filter,
				out commandTextFrom, out commandTextWhere, out commandTextWhereParam,
				out commandTextFromTask, out commandTextWhereTask, out commandTextWhereTaskParam,
				out commandTextFromRole, out commandTextWhereRole, out commandTextWhereRoleParam);
			using (BXSqlCommand qcmd = new BXSqlCommand())
			{

				MakeSql(qcmd, 0, commandTextSelect, null,
					commandTextFrom, commandTextWhere, commandTextWhereParam,
					commandTextFromTask, commandTextWhereTask, commandTextWhereTaskParam,
					commandTextFromRole, commandTextWhereRole, commandTextWhereRoleParam);

				using (BXSqlDataReader qreader = qcmd.ExecuteReader())
				{
					if (qreader.Read())
						count = qreader.GetInt32(0);
				}
			}

			return count;
		}

		/// <summary>
		/// Resets all outputs to their defaults so that a null filter yields an unfiltered query on
		/// the main table. Filter keys missing from fields are skipped without error. The items in
		/// each group are combined with AND. A field's extra FROM fragment is appended to its
		/// group's FROM text at most once, because of the Contains check.
		/// </summary>
		private static void MakeFilter(BXFormFilter filter,
			out string commandTextFrom,
			out string commandTextWhere, out SqlParameter[] commandTextWhereParam,
			out string commandTextFromTask,
			out string commandTextWhereTask, out SqlParameter[] commandTextWhereTaskParam,
			out string commandTextFromRole,
			out string commandTextWhereRole, out SqlParameter[] commandTextWhereRoleParam)
		{
			commandTextFrom = "b_RolesOperations ro";
			commandTextWhere = "";
			commandTextWhereParam = null;

			commandTextFromTask = "";
			commandTextWhereTask = "";
			commandTextWhereTaskParam = null;

			commandTextFromRole = "";
			commandTextWhereRole = "";
			commandTextWhereRoleParam = null;

			if (filter != null)
			{
				BXSqlFilterCollection bxcollection = new BXSqlFilterCollection();
				BXSqlFilterCollection bxcollectionTask = new BXSqlFilterCollection();
				BXSqlFilterCollection bxcollectionRole = new BXSqlFilterCollection();

				foreach (BXFormFilterItem filterItem in filter)
				{
					// Lowering the key first makes matching case-insensitive: "OperationName" and
					// "operationname" both find the same entry.
					string fieldNameLower = filterItem.filterName.ToLowerInvariant();

					if (fields.ContainsKey(fieldNameLower))
					{
						// For example "task.taskname" goes to the task group, "role.id" to the
						// role group, and "comment" to the main group.
						if (fieldNameLower.StartsWith("task.", StringComparison.InvariantCultureIgnoreCase))
						{
							bxcollectionTask.Add(new BXSqlFilter(fields[fieldNameLower].fieldName,
								filterItem.filterOperator, filterItem.filterValue, fields[fieldNameLower].fieldType));

							if (!string.IsNullOrEmpty(fields[fieldNameLower].fromString) &&
								!commandTextFromTask.Contains(fields[fieldNameLower].fromString))
								commandTextFromTask += " " + fields[fieldNameLower].fromString;
						}
						else if (fieldNameLower.StartsWith("role.", StringComparison.InvariantCultureIgnoreCase))
						{
							bxcollectionRole.Add(new BXSqlFilter(fields[fieldNameLower].fieldName,
								filterItem.filterOperator, filterItem.filterValue, fields[fieldNameLower].fieldType));

							if (!string.IsNullOrEmpty(fields[fieldNameLower].fromString) &&
								!commandTextFromRole.Contains(fields[fieldNameLower].fromString))
								commandTextFromRole += " " + fields[fieldNameLower].fromString;
						}
						else
						{
							bxcollection.Add(new BXSqlFilter(fields[fieldNameLower].fieldName,
								filterItem.filterOperator, filterItem.filterValue, fields[fieldNameLower].fieldType));

							if (!string.IsNullOrEmpty(fields[fieldNameLower].fromString) &&
								!commandTextFrom.Contains(fields[fieldNameLower].fromString))
								commandTextFrom += " " + fields[fieldNameLower].fromString;
						}
					}
				}

				// MakeSql writes a clause for a group only when its FilterString is non-empty, and
				// only then adds that group's parameters.
				BXSqlFilterAnd and = new BXSqlFilterAnd(bxcollection);
				commandTextWhere = and.FilterString;
				commandTextWhereParam = and.FilterParameter;

				and = new BXSqlFilterAnd(bxcollectionTask);
				commandTextWhereTask = and.FilterString;
				commandTextWhereTaskParam = and.FilterParameter;

				and = new BXSqlFilterAnd(bxcollectionRole);
				commandTextWhereRole = and.FilterString;
				commandTextWhereRoleParam = and.FilterParameter;
			}
		}
		/// <summary>
		/// Produces `SELECT [TOP n] cols FROM from [WHERE main] [AND|WHERE task IN] [AND|WHERE role
		/// IN] [ORDER BY]`. Every fragment ends with a space so the next one can be appended
		/// directly. For example, a lone role.id filter gives `... FROM b_RolesOperations ro WHERE
		/// ro.ID IN (SELECT rio.OperationId FROM b_RolesInOperations rio INNER JOIN b_Roles r ON
		/// (rio.RoleId = r.ID) WHERE &lt;cond&gt;) `.
		/// </summary>
		private static void MakeSql(BXSqlCommand qcmd, int numberOfRows, string commandTextSelect, string commandTextOrderBy,
			string commandTextFrom, string commandTextWhere, SqlParameter[] commandTextWhereParam,
			string commandTextFromTask, string commandTextWhereTask, SqlParameter[] commandTextWhereTaskParam,
			string commandTextFromRole, string commandTextWhereRole, SqlParameter[] commandTextWhereRoleParam)
		{
			// With numberOfRows = 10 this starts as "SELECT TOP 10 ro.ID, ..."; with 0 there is no
			// TOP.
			qcmd.CommandText = string.Format("SELECT {0}{1} FROM {2} ",
			(numberOfRows > 0 ? string.Format("TOP {0} ", numberOfRows) : ""),
			commandTextSelect, commandTextFrom);

			if (!string.IsNullOrEmpty(commandTextWhere))
			{
				qcmd.CommandText += string.Format("WHERE {0} ", commandTextWhere);
				foreach (SqlParameter param in commandTextWhereParam)
					qcmd.Parameters.Add(param);
			}

			if (!string.IsNullOrEmpty(commandTextWhereTask))
			{
				// Uses AND only when a main WHERE clause has already been written; otherwise this
				// subquery opens the WHERE clause.
				if (!string.IsNullOrEmpty(commandTextWhere))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";

				// The task conditions are tested inside the subquery, so an operation matches when
				// any linked task meets them. The join also cannot add duplicate rows of `ro` to
				// the outer result.
				qcmd.CommandText += string.Format(
					"ro.ID IN (SELECT rto.OperationId FROM b_RolesTasksInOperations rto INNER JOIN b_RolesTasks rt ON (rto.TaskId = rt.ID) {0} WHERE {1}) ",
					commandTextFromTask, commandTextWhereTask);

				foreach (SqlParameter param in commandTextWhereTaskParam)
					qcmd.Parameters.Add(param);

			}
			if (!string.IsNullOrEmpty(commandTextWhereRole))
			{
				// A WHERE clause already exists if either the main group or the task group wrote
				// one.
				if (!string.IsNullOrEmpty(commandTextWhere) || !string.IsNullOrEmpty(commandTextWhereTask))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";

				qcmd.CommandText += string.Format(
					"ro.ID IN (SELECT rio.OperationId FROM b_RolesInOperations rio INNER JOIN b_Roles r ON (rio.RoleId = r.ID) {0} WHERE {1}) ",
					commandTextFromRole, commandTextWhereRole);

				foreach (SqlParameter param in commandTextWhereRoleParam)
					qcmd.Parameters.Add(param);

			}
			if (!string.IsNullOrEmpty(commandTextOrderBy))
				qcmd.CommandText += string.Format("ORDER BY {0} ", commandTextOrderBy);
		}

		/// <summary>
		/// Same as GetById.
		/// </summary>
		public static BXRoleOperation GetOperation(int operationId)
		{
			return GetById(operationId);
		}

		/// <summary>
		/// Same as GetByName.
		/// </summary>
		public static BXRoleOperation GetOperation(string operationName)
		{
			return GetByName(operationName);
		}

		public static BXRoleOperation GetById(int operationId)
		{
			// Zero and negative IDs are rejected before any query runs.
			if (operationId <= 0)
				throw new ArgumentNullException("operationId");

			// The "ID" key is lowered to "id" in MakeFilter and maps to ro.ID. The first row is
			// returned, or null when nothing matches.
			BXRoleOperationCollection list =
				GetList(new BXFormFilter(new BXFormFilterItem("ID", operationId,
					BXSqlFilterOperators.Equal)), null
				);

			if (list.Count > 0)
				return list[0];

			return null;
		}
		public static BXRoleOperation GetByName(string operationName)
		{
			// The name is validated with a 128-character limit before lookup; the "OperationName"
			// filter is matched against the lowered name column.
			BXParamUtility.CheckParameter(ref operationName, true, false, true, 128, "operationName");

			BXRoleOperationCollection list =
				GetList(new BXFormFilter(new BXFormFilterItem("OperationName", operationName,
					BXSqlFilterOperators.Equal)), null
				);

			if (list.Count > 0)
				return list[0];

			return null;
		}

		public static BXRoleOperation Create(string operationName, string moduleId)
		{
			// Creates an operation with no type and no comment.
			return Create(operationName, null, moduleId, null);
		}

		private static string GetExceptionText(int status)
		{
			return GetExceptionText(status, "");
		}

		/// <summary>
		/// Turns a stored-procedure status into a localized message. Status 0 gives an empty
		/// string. Any code not listed, including 98 from Create and the -1 used when no return
		/// value came back, gives the generic provider-error message. A non-empty info is appended
		/// after ": ".
		/// </summary>
		private static string GetExceptionText(int status, string info)
		{
			string res;
			switch (status)
			{
				case 0:
					return string.Empty;
				case 1:
					res = BXLoc.GetModuleMessage("main", "Authentication.Exception.UserIsNotFound");
					break;
				case 2:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleNotFound");
					break;
				case 3:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserIsAlreadyIncludedInRole");
					break;
				case 4:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleAlreadyExists");
					break;
				case 5:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleIsNotEmpty");
					break;
				case 6:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserIsAlreadyNotInRole");
					break;
				case 7:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleIsAlreadyInRole");
					break;
				case 8:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskAlreadyExists");
					break;
				case 9:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskNotFound");
					break;
				case 10:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskIsAlreadyInTask");
					break;
				case 11:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationAlreadyExists");
					break;
				case 12:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationNotFound");
					break;
				case 13:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationIsAlreadyInTask");
					break;
				case 14:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleHasAlreadyGotOperation");
					break;
				case 50:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.UnableToDeleteSystemRole");
					break;
				default:
					res = BXLoc.GetModuleMessage("main", "Authorization.Exception.ProviderError");
					break;
			}
			return res + (info.Length > 0 ? ": " + info : "");
		}

		public static BXRoleOperation Create(string operationName, string operationType, string moduleId, string comment)
		{
			int operationId = 0;
			// Checks the name against the same 128-character limit used by GetByName.
			BXParamUtility.CheckParameter(ref operationName, true, true, true, 128, "operationName");

			int status = -1;
			using (BXSqlCommand qcmd = new BXSqlCommand("Roles_CreateOperation"))
			{
				qcmd.CommandType = CommandType.StoredProcedure;
				qcmd.AddParameter("@OperationName", SqlDbType.NVarChar, operationName);
				qcmd.AddParameter("@OperationType", SqlDbType.NVarChar, operationType);
				qcmd.AddParameter("@ModuleId", SqlDbType.NVarChar, moduleId);
				qcmd.AddParameter("@Comment", SqlDbType.NText, comment);

				SqlParameter param = new SqlParameter("@OperationId", SqlDbType.Int);
				param.Direction = ParameterDirection.Output;
				qcmd.Parameters.Add(param);

				SqlParameter returnParam = new SqlParameter("@ReturnValue", SqlDbType.Int);
				returnParam.Direction = ParameterDirection.ReturnValue;
				qcmd.Parameters.Add(returnParam);

				qcmd.ExecuteNonQuery();

				// A missing or DBNull return value becomes -1, so it counts as a failure and
				// reports the generic provider-error message.
				status = (int)(returnParam.Value != null && !Convert.IsDBNull(returnParam.Value) ? returnParam.Value : -1);
				// The new ID comes from the output parameter and is 0 when the procedure did not
				// set it.
				operationId = int.Parse(param.Value != null && !Convert.IsDBNull(param.Value) ? param.Value.ToString() : "0");
			}

			if (status != 0)
				throw new Exception(GetExceptionText(status));

			// A zero status with no usable ID is still treated as failure.
			if (operationId <= 0)
				throw new Exception(GetExceptionText(98));

			List<string> exceptions = new List<string>();

			// The row already exists when this event is sent, so a handler reporting Error causes
			// an exception after the insert has happened.
			BXCommand command = new BXCommand("Nordenex.Security.OnAfterCreateOperation");
			command.Parameters.Add("OperationId", operationId);

			command.Send();

			foreach(KeyValuePair<string,BXCommandResult> res in command.CommandResultDictionary)
				if(res.Value.CommandResult == BXCommandResultType.Error)
					exceptions.Add(res.Value.Result.ToString());

			if (exceptions.Count > 0)
				throw new BXEventException(exceptions);

			// Reads the new operation back so the caller gets the stored values.
			return GetById(operationId);
		}

		public static void Update(BXRoleOperation operation)
		{
			if (operation == null)
				throw new ArgumentNullException("operation");

			// The check runs on a copy, so any change CheckParameter makes through ref does not
			// reach the name sent at 873.
			string tmpStr = operation.OperationName;
			BXParamUtility.CheckParameter(ref tmpStr, true, true, true, 128, "OperationName");

			int status = -1;
			using (BXSqlCommand qcmd = new BXSqlCommand("Roles_UpdateOperation"))
			{
				qcmd.CommandType = CommandType.StoredProcedure;

				qcmd.AddParameter("@OperationId", SqlDbType.Int, operation.OperationId);
				qcmd.AddParameter("@OperationName", SqlDbType.NVarChar, operation.OperationName);
				qcmd.AddParameter("@OperationType", SqlDbType.NVarChar, operation.OperationType);
				qcmd.AddParameter("@ModuleId", SqlDbType.NVarChar, operation.ModuleId);
				qcmd.AddParameter("@Comment", SqlDbType.NText, operation.Comment);

				SqlParameter param = new SqlParameter("@ReturnValue", SqlDbType.Int);
				param.Direction = ParameterDirection.ReturnValue;
				qcmd.Parameters.Add(param);

				qcmd.ExecuteNonQuery();

				status = (int)(param.Value != null && !Convert.IsDBNull(param.Value) ? param.Value : -1);

				// This throws inside the using block, so the command is still disposed, and
				// BXUserDependency.Reset is skipped.
				if (status != 0)
					throw new Exception(GetExceptionText(status));
			}

			// Runs only after the procedure reports status 0.
			BXUserDependency.Reset();
		}

		public static bool Delete(int operationId)
		{
			if (operationId <= 0)
				throw new ArgumentOutOfRangeException("operationId");

			// An unknown ID returns false without sending any event.
			BXRoleOperation o = GetById(operationId);

			if (o == null)
				return false;

			List<string> exceptions = new List<string>();
			BXCommand com = new BXCommand("Nordenex.Security.OnBeforeDeleteOperation");
			com.Parameters.Add("OperationId", operationId);
			// Handlers can veto the delete: every Cancel result is collected and thrown before
			// anything is removed.
			com.Send();

			foreach (KeyValuePair<string, BXCommandResult> res in com.CommandResultDictionary)
				if (res.Value.CommandResult == BXCommandResultType.Cancel)
					exceptions.Add(res.Value.Result.ToString());

			if (exceptions.Count > 0)
				throw new BXEventException(exceptions);

			// The exceptions list is empty here, because any earlier entry would already have
			// caused a throw.
			com = new BXCommand("Nordenex.Security.OnDeleteOperation");
			com.Parameters.Add("OperationId", operationId);
			com.Send();

			// Errors from this event also stop the delete before the stored procedure runs.
			foreach (KeyValuePair<string, BXCommandResult> res in com.CommandResultDictionary)
				if (res.Value.CommandResult == BXCommandResultType.Error)
					exceptions.Add(res.Value.Result.ToString());

			if (exceptions.Count > 0)
				throw new BXEventException(exceptions);

			int status = -1;
			using (BXSqlCommand qcmd = new BXSqlCommand("Roles_DeleteOperation"))
			{
				qcmd.CommandType = CommandType.StoredProcedure;
				qcmd.AddParameter("@OperationId", SqlDbType.Int, operationId);
				SqlParameter param = new SqlParameter("@ReturnValue", SqlDbType.Int);
				param.Direction = ParameterDirection.ReturnValue;
				qcmd.Parameters.Add(param);

				qcmd.ExecuteNonQuery();

				status = (int)(param.Value != null && !Convert.IsDBNull(param.Value) ? param.Value : -1);
			}

			// A non-zero status throws before the reset and before the after-delete event.
			if (status != 0)
				throw new Exception(GetExceptionText(status));

			BXUserDependency.Reset();

			// Sent after the row is removed, so a handler error here throws although the delete
			// has already been carried out.
			com = new BXCommand("Nordenex.Security.OnAfterDeleteOperation");
			com.Parameters.Add("OperationId", operationId);
			com.Send();

			foreach (KeyValuePair<string, BXCommandResult> res in com.CommandResultDictionary)
				if (res.Value.CommandResult == BXCommandResultType.Error)
					exceptions.Add(res.Value.Result.ToString());

			if (exceptions.Count > 0)
				throw new BXEventException(exceptions);

			return true;
		}
    }
}
