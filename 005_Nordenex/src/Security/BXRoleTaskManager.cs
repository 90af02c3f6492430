/*
 * Reads and maintains role tasks in the b_RolesTasks table, along with their nesting in other
 * tasks and their links to operations, on a SQL Server database. Lookups go through GetList and
 * Count. Both pass a BXFormFilter to MakeFilter, which splits the conditions into a main WHERE and
 * three subquery groups, and then to MakeSql, which assembles one SELECT; GetById and GetByName
 * are thin filters over GetList. Writes call stored procedures, turn a nonzero return value into a
 * ProviderException through GetExceptionText, and call BXUserDependency.Reset only after success.
 * Create and Delete raise named BXCommand events around the database step, and the bulk-link
 * methods send long name lists as comma-joined batches under 4000 characters, inside one
 * transaction when several batches are needed.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Configuration.Provider;
using System.Text;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Security
{
    /// <summary>
    /// The only shared state is the field map, which is filled before first use and only read
    /// afterwards. Every database call creates its own command or connection, so callers need no
    /// set-up order.
    /// </summary>
    public static class BXRoleTaskManager
    {
        /// <summary>
        /// Список полей, которые доступны для фильтрации в БД
        /// </summary>
        static Dictionary<string, BXFieldDescription> fields = new Dictionary<string, BXFieldDescription>();

        /// <summary>
        /// Fills the field map once, before any member is first used. Keys are lowercase dotted
        /// filter names, because MakeFilter lowercases each incoming name before lookup; each value
        /// pairs an SQL column or alias with its parameter type. A key's prefix (operation., role.,
        /// parent.) decides which subquery its condition lands in. The table aliases in the values
        /// (ro, rit, r, prt) exist only inside that subquery in MakeSql, so a new key must use the
        /// alias of its group.
        /// </summary>
        static BXRoleTaskManager()
        {
            fields.Add("id", new BXFieldDescription("rt.ID", SqlDbType.Int));
            fields.Add("taskname", new BXFieldDescription("rt.LoweredTaskName", SqlDbType.NVarChar));
            fields.Add("tasktitle", new BXFieldDescription("rt.Title", SqlDbType.NVarChar));
            fields.Add("comment", new BXFieldDescription("rt.Comment", SqlDbType.NText));
            // TasksCount and OperationsCount are the aliases of the two COUNT subqueries in
            // GetList's select list, not stored columns.
            fields.Add("taskscount", new BXFieldDescription("TasksCount", SqlDbType.Int));
            fields.Add("operationscount", new BXFieldDescription("OperationsCount", SqlDbType.Int));
            // These keys point at rit and r, aliases that are defined only in the role subquery
            // MakeSql builds.
            fields.Add("role.id", new BXFieldDescription("rit.RoleID", SqlDbType.Int));
            fields.Add("role.moduleid", new BXFieldDescription("rit.ModuleID", SqlDbType.VarChar));
            fields.Add("role.externalid", new BXFieldDescription("rit.ExternalId", SqlDbType.VarChar));
            fields.Add("role.rolename", new BXFieldDescription("r.RoleName", SqlDbType.VarChar));
            // These keys use ro, the operations alias joined inside the operation subquery.
            fields.Add("operation.id", new BXFieldDescription("ro.ID", SqlDbType.Int));
            fields.Add("operation.operationname", new BXFieldDescription("ro.LoweredOperationName", SqlDbType.NVarChar));
            fields.Add("operation.operationtype", new BXFieldDescription("ro.OperationType", SqlDbType.NVarChar));
            fields.Add("operation.moduleid", new BXFieldDescription("ro.ModuleId", SqlDbType.NVarChar));
            fields.Add("operation.comment", new BXFieldDescription("ro.Comment", SqlDbType.NText));
            // These keys use prt, the parent-task alias of the third subquery, so they select
            // tasks nested under a matching parent.
            fields.Add("parent.id", new BXFieldDescription("prt.ID", SqlDbType.Int));
            fields.Add("parent.taskname", new BXFieldDescription("prt.LoweredTaskName", SqlDbType.NVarChar));
            fields.Add("parent.tasktitle", new BXFieldDescription("prt.Title", SqlDbType.NVarChar));
            fields.Add("parent.comment", new BXFieldDescription("prt.Comment", SqlDbType.NText));
        }

        /// <summary>
        /// Maps one row by column position, so it depends on the exact order of GetList's select
        /// list: 0 ID, 1 TaskName, 2 Comment, 3 Title, 4 TasksCount, 5 OperationsCount. The local
        /// named title receives column 2 (Comment) and the local comment receives column 3 (Title).
        /// The constructor therefore gets the Title column as its third argument and the Comment
        /// column as its fourth. Reordering either the select list or these reads shifts values
        /// between properties.
        /// </summary>
        static BXRoleTask FillTaskFromReader(BXSqlDataReader reader)
        {
            int id = reader.GetInt32(0);
            string taskName = reader.ValueRaw<string>(1);
            string title = reader.ValueRaw<string>(2);
            string comment = reader.ValueRaw<string>(3);
            int taskCounts = reader.GetInt32(4);
            int operCount = reader.GetInt32(5);
            return new BXRoleTask(id, taskName, comment, title, taskCounts, operCount);
        }

        /// <summary>
        /// Unlimited variant: a row count of 0 means MakeSql writes no TOP clause.
        /// </summary>
        public static BXRoleTaskCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
        {
            return GetList(filter, sortOrder, 0);
        }


        /// <summary>
        /// Builds and runs one SELECT over b_RolesTasks. MakeFilter turns the filter into
        /// FROM/WHERE fragments and parameter arrays, GetOrderBy turns sortOrder into an ORDER BY
        /// list using the same field map, and MakeSql joins them into the command. Each row becomes
        /// a BXRoleTask through FillTaskFromReader. A null filter returns every task, and a
        /// numberOfRows above zero caps the result; for example, 5 yields SELECT TOP 5.
        /// </summary>
        public static BXRoleTaskCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
        {
            BXRoleTaskCollection col = new BXRoleTaskCollection();

            // This column order is the contract that FillTaskFromReader reads by index. The two
            // correlated subqueries count, for each task, its rows in b_RolesTasksInTasks and in
            // b_RolesTasksInOperations, matched on TaskID.
            string commandTextSelect = "rt.ID, rt.TaskName, rt.Comment, rt.Title, (SELECT COUNT(*) FROM b_RolesTasksInTasks uir WHERE uir.TaskID = rt.ID) as TasksCount, (SELECT COUNT(*) FROM b_RolesTasksInOperations rir WHERE rir.TaskID = rt.ID) as OperationsCount";
            string commandTextFrom, commandTextWhere, commandTextFromOperation, commandTextWhereOperation, commandTextFromRole, commandTextWhereRole, commandTextFromParent, commandTextWhereParent;
            SqlParameter[] commandTextWhereParam = null;
            SqlParameter[] commandTextWhereOperationParam = null;
            SqlParameter[] commandTextWhereRoleParam = null;
            SqlParameter[] commandTextWhereParentParam = null;
            string commandTextOrderBy = "";

            MakeFilter(filter, out commandTextFrom, out commandTextWhere, out commandTextWhereParam, out commandTextFromOperation, out commandTextWhereOperation, out commandTextWhereOperationParam, out commandTextFromRole, out commandTextWhereRole, out commandTextWhereRoleParam, out commandTextFromParent, out commandTextWhereParent, out commandTextWhereParentParam);

            commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, fields);

            using (BXSqlCommand qcmd = new BXSqlCommand())
            {
                // Fragments and parameter arrays are passed in the order of MakeSql's signature;
                // swapping a pair would attach parameters to the wrong clause.
                MakeSql(qcmd, numberOfRows, commandTextSelect, commandTextOrderBy, commandTextFrom, commandTextWhere, commandTextWhereParam, commandTextFromOperation, commandTextWhereOperation, commandTextWhereOperationParam, commandTextFromRole, commandTextWhereRole, commandTextWhereRoleParam, commandTextFromParent, commandTextWhereParent, commandTextWhereParentParam);

                using (BXSqlDataReader reader = qcmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        col.Add(FillTaskFromReader(reader));
                    }
                }
            }
            return col;
        }

        /// <summary>
        /// Lists every task (the filter is null), sorted by TaskName ascending; the collection's
        /// ToStringArray does the conversion to strings.
        /// </summary>
        public static string[] GetAllTasks()
        {
            return BXRoleTaskManager.GetList(null, new BXOrderBy_old(new string[2] {  "TaskName", "Asc" })).ToStringArray();
        }

        /// <summary>
        /// Uses the same filter path as GetList but selects COUNT(rt.ID), with no ORDER BY and no
        /// row limit. The FROM and WHERE are therefore the same as those of an unlimited GetList
        /// with the same filter.
        /// </summary>
        public static int Count(BXFormFilter filter)
        {
            int count = 0;

            string commandTextSelect = "COUNT(rt.ID)";
            string commandTextFrom, commandTextWhere, commandTextFromOperation, commandTextWhereOperation, commandTextFromRole, commandTextWhereRole, commandTextFromParent, commandTextWhereParent;
            SqlParameter[] commandTextWhereParam = null;
            SqlParameter[] commandTextWhereOperationParam = null;
            SqlParameter[] commandTextWhereRoleParam = null;
            SqlParameter[] commandTextWhereParentParam = null;

            MakeFilter(filter, out commandTextFrom, out commandTextWhere, out commandTextWhereParam, out commandTextFromOperation, out commandTextWhereOperation, out commandTextWhereOperationParam, out commandTextFromRole, out commandTextWhereRole, out commandTextWhereRoleParam, out commandTextFromParent, out commandTextWhereParent, out commandTextWhereParentParam);

            using (BXSqlCommand qcmd = new BXSqlCommand())
            {
                MakeSql(qcmd, 0, commandTextSelect, null, commandTextFrom, commandTextWhere, commandTextWhereParam, commandTextFromOperation, commandTextWhereOperation, commandTextWhereOperationParam, commandTextFromRole, commandTextWhereRole, commandTextWhereRoleParam, commandTextFromParent, commandTextWhereParent, commandTextWhereParentParam);

                using (BXSqlDataReader reader = qcmd.ExecuteReader())
                {
                    // An aggregate without GROUP BY returns one row; if no row comes back, the
                    // result stays 0.
                    if (reader.Read())
                        count = reader.GetInt32(0);
                }
            }

            return count;
        }

        /// <summary>
        /// Splits the filter into four groups by key prefix. Plain keys go to the main WHERE on rt;
        /// operation., role. and parent. keys each get their own WHERE, which MakeSql places inside
        /// an IN subquery. Every out value starts empty or null, so a null filter, or one whose
        /// items match no known key, leaves MakeSql with just FROM b_RolesTasks rt. Conditions
        /// within one group are combined with AND.
        /// </summary>
        static void MakeFilter(
            BXFormFilter filter,
            out string commandTextFrom,
            out string commandTextWhere,
            out SqlParameter[] commandTextWhereParam,
            out string commandTextFromOperation,
            out string commandTextWhereOperation,
            out SqlParameter[] commandTextWhereOperationParam,
            out string commandTextFromRole,
            out string commandTextWhereRole,
            out SqlParameter[] commandTextWhereRoleParam,
            out string commandTextFromParent,
            out string commandTextWhereParent,
            out SqlParameter[] commandTextWhereParentParam)
        {
            // rt is the base alias that every main-group column and every IN subquery in MakeSql
            // refers to.
            commandTextFrom = "b_RolesTasks rt";

            commandTextWhere = "";
            commandTextWhereParam = null;

            commandTextFromOperation = "";
            commandTextWhereOperation = "";
            commandTextWhereOperationParam = null;

            commandTextFromRole = "";
            commandTextWhereRole = "";
            commandTextWhereRoleParam = null;

            commandTextFromParent = "";
            commandTextWhereParent = "";
            commandTextWhereParentParam = null;

            if (filter != null)
            {
                BXSqlFilterCollection filters = new BXSqlFilterCollection();
                BXSqlFilterCollection filtersOperation = new BXSqlFilterCollection();
                BXSqlFilterCollection filtersRole = new BXSqlFilterCollection();
                BXSqlFilterCollection filtersParent = new BXSqlFilterCollection();

                foreach (BXFormFilterItem fi in filter)
                {
                    // Lowercasing lets 'TaskName' and 'taskname' hit the same key. Items with
                    // unknown names are skipped without error.
                    string filterName = fi.filterName.ToLowerInvariant();
                    if (fields.ContainsKey(filterName))
                    {
                        // The prefixes are disjoint, so each known key matches at most one branch.
                        if (filterName.StartsWith("operation.", StringComparison.InvariantCultureIgnoreCase))
                        {
                            filtersOperation.Add(new BXSqlFilter(fields[filterName].fieldName, fi.filterOperator, fi.filterValue, fields[filterName].fieldType));
                            // A field may carry an extra FROM fragment. It is appended only if
                            // that text is not already in the group's FROM string, so two filters
                            // on the same joined table add the join once.
                            if (!String.IsNullOrEmpty(fields[filterName].fromString) && !commandTextFromOperation.Contains(fields[filterName].fromString))
                                commandTextFromOperation += " " + fields[filterName].fromString;
                        }
                        else if (filterName.StartsWith("role.", StringComparison.InvariantCultureIgnoreCase))
                        {
                            filtersRole.Add(new BXSqlFilter(fields[filterName].fieldName, fi.filterOperator, fi.filterValue, fields[filterName].fieldType));
                            if (!String.IsNullOrEmpty(fields[filterName].fromString) && !commandTextFromRole.Contains(fields[filterName].fromString))
                                commandTextFromRole += " " + fields[filterName].fromString;
                        }
                        else if (filterName.StartsWith("parent.", StringComparison.InvariantCultureIgnoreCase))
                        {
                            filtersParent.Add(new BXSqlFilter(fields[filterName].fieldName, fi.filterOperator, fi.filterValue, fields[filterName].fieldType));
                            if (!String.IsNullOrEmpty(fields[filterName].fromString) && !commandTextFromParent.Contains(fields[filterName].fromString))
                                commandTextFromParent += " " + fields[filterName].fromString;
                        }
                        else
                        {
                            // Keys without a known prefix, such as id, taskname or comment, filter
                            // rt directly in the main WHERE.
                            filters.Add(new BXSqlFilter(fields[filterName].fieldName, fi.filterOperator, fi.filterValue, fields[filterName].fieldType));
                            if (!String.IsNullOrEmpty(fields[filterName].fromString) && !commandTextFrom.Contains(fields[filterName].fromString))
                                commandTextFrom += " " + fields[filterName].fromString;
                        }
                    }
                }

                // BXSqlFilterAnd joins each group's conditions with AND and supplies the matching
                // SqlParameter array. MakeSql treats a null or empty FilterString as no condition
                // for that group.
                BXSqlFilterAnd sqlFilter = new BXSqlFilterAnd(filters);
                commandTextWhere = sqlFilter.FilterString;
                commandTextWhereParam = sqlFilter.FilterParameter;

                sqlFilter = new BXSqlFilterAnd(filtersOperation);
                commandTextWhereOperation = sqlFilter.FilterString;
                commandTextWhereOperationParam = sqlFilter.FilterParameter;

                sqlFilter = new BXSqlFilterAnd(filtersRole);
                commandTextWhereRole = sqlFilter.FilterString;
                commandTextWhereRoleParam = sqlFilter.FilterParameter;

                sqlFilter = new BXSqlFilterAnd(filtersParent);
                commandTextWhereParent = sqlFilter.FilterString;
                commandTextWhereParentParam = sqlFilter.FilterParameter;
            }
        }

        /// <summary>
        /// Assembles the final text in a fixed order: SELECT [TOP n] columns FROM base, then the
        /// main WHERE, then one IN subquery for each non-empty extra group (operations, roles,
        /// parent tasks), then ORDER BY. A parameter array is added only when its clause is
        /// written.
        /// </summary>
        static void MakeSql(
            BXSqlCommand qcmd,
            int numberOfRows,
            string commandTextSelect,
            string commandTextOrderBy,
            string commandTextFrom,
            string commandTextWhere,
            System.Data.SqlClient.SqlParameter[] commandTextWhereParam,
            string commandTextFromOperation,
            string commandTextWhereOperation,
            System.Data.SqlClient.SqlParameter[] commandTextWhereOperationParam,
            string commandTextFromRole,
            string commandTextWhereRole,
            System.Data.SqlClient.SqlParameter[] commandTextWhereRoleParam,
            string commandTextFromParent,
            string commandTextWhereParent,
            System.Data.SqlClient.SqlParameter[] commandTextWhereParentParam)
        {
            // With numberOfRows 10, this gives 'SELECT TOP 10 rt.ID, ... FROM b_RolesTasks rt '.
            // Later fragments rely on the trailing space and add no separator of their own.
            qcmd.CommandText = String.Format("SELECT {0}{1} FROM {2} ",
                numberOfRows > 0 ? String.Format("TOP {0} ", numberOfRows) : "",
                commandTextSelect, commandTextFrom);

            if (!String.IsNullOrEmpty(commandTextWhere))
            {
                qcmd.CommandText += String.Format("WHERE {0} ", commandTextWhere);
                // The array is iterated only when the matching WHERE text is non-empty, which is
                // when MakeFilter produced it together with its parameters.
                foreach (SqlParameter param in commandTextWhereParam)
                    qcmd.Parameters.Add(param);
            }

            if (!String.IsNullOrEmpty(commandTextWhereOperation))
            {
                // The connecting keyword depends on what is already written: AND if the main WHERE
                // was added, otherwise this clause opens the WHERE.
                if (!String.IsNullOrEmpty(commandTextWhere))
                    qcmd.CommandText += "AND ";
                else
                    qcmd.CommandText += "WHERE ";
                // Keeps tasks that are linked, through b_RolesTasksInOperations, to at least one
                // operation matching the operation.* conditions; ro is the alias those conditions
                // use.
                qcmd.CommandText += String.Format("rt.ID IN (SELECT rto.TaskId FROM b_RolesTasksInOperations rto INNER JOIN b_RolesOperations ro ON (rto.OperationId = ro.ID) {0} WHERE {1}) ", commandTextFromOperation, commandTextWhereOperation);
                foreach (SqlParameter param in commandTextWhereOperationParam)
                    qcmd.Parameters.Add(param);
            }

            if (!String.IsNullOrEmpty(commandTextWhereRole))
            {
                // Any earlier non-empty clause means a WHERE already exists. With only a role
                // filter the text becomes WHERE rt.ID IN (...); with a main and a role filter it
                // becomes WHERE main AND rt.ID IN (...).
                if (!String.IsNullOrEmpty(commandTextWhere) || !String.IsNullOrEmpty(commandTextWhereOperation))
                    qcmd.CommandText += "AND ";
                else
                    qcmd.CommandText += "WHERE ";
                // Keeps tasks that are assigned, through b_RolesInTasks, to a role matching the
                // role.* conditions.
                qcmd.CommandText += String.Format("rt.ID IN (SELECT rit.TaskID FROM b_RolesInTasks rit INNER JOIN b_Roles r ON (rit.RoleID = r.ID) {0} WHERE {1}) ", commandTextFromRole, commandTextWhereRole);
                foreach (SqlParameter param in commandTextWhereRoleParam)
                    qcmd.Parameters.Add(param);
            }

            if (!String.IsNullOrEmpty(commandTextWhereParent))
            {
                // All three earlier groups are checked, since any of them may have opened the
                // WHERE.
                if (!String.IsNullOrEmpty(commandTextWhere) || !String.IsNullOrEmpty(commandTextWhereOperation) || !String.IsNullOrEmpty(commandTextWhereRole))
                    qcmd.CommandText += "AND ";
                else
                    qcmd.CommandText += "WHERE ";
                // Matches parent tasks prt by the parent.* conditions and returns their SubTaskID
                // values. The result is the tasks nested directly under a matching parent, not the
                // parents themselves.
                qcmd.CommandText += String.Format("rt.ID IN (SELECT rtit.SubTaskID FROM b_RolesTasksInTasks rtit INNER JOIN b_RolesTasks prt ON (rtit.TaskID = prt.ID) {0} WHERE {1}) ", commandTextFromParent, commandTextWhereParent);
                foreach (SqlParameter param in commandTextWhereParentParam)
                    qcmd.Parameters.Add(param);
            }

            // Count passes null here, so its aggregate query never gets an ORDER BY.
            if (!String.IsNullOrEmpty(commandTextOrderBy))
                qcmd.CommandText += String.Format("ORDER BY {0} ", commandTextOrderBy);
        }

        /// <summary>
        /// Метод возвращает задание по идентификатору
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns>Возвращает объект OperationTask имеющий идентификатор taskId</returns>
        public static BXRoleTask GetTask(int taskId)
        {
            // Behaves exactly as GetById, including the exception for a non-positive id.
            return GetById(taskId);
        }

        /// <summary>
        /// Метод возвращает задание по названию
        /// </summary>
        /// <param name="taskName">Название задания</param>
        /// <returns>Возвращает объект OperationTask с именем TaskName</returns>
        public static BXRoleTask GetTask(string taskName)
        {
            // Behaves exactly as GetByName, including its name check.
            return GetByName(taskName);
        }

        /// <summary>
        /// Метод возвращает задание по идентификатору
        /// </summary>
        /// <param name="taskId">Идентификатор задания</param>
        /// <returns>Возвращает объект OperationTask имеющий идентификатор taskId</returns>
        public static BXRoleTask GetById(int taskId)
        {
            // Ids of zero or below are rejected before any query. Callers catching by type must
            // expect ArgumentNullException here.
            if (taskId <= 0)
            {
                throw new ArgumentNullException("taskId");
            }
            // The filter name 'ID' is lowercased to the id key, giving rt.ID equal to a parameter.
            // No sort is given, and only the first row is used.
            BXRoleTaskCollection roleTask = GetList(new BXFormFilter(new BXFormFilterItem("ID", taskId, BXSqlFilterOperators.Equal)), null);

            if (roleTask.Count > 0)
            {
                return roleTask[0];
            }
            return null;
        }

        /// <summary>
        /// Метод возвращает задание по названию
        /// </summary>
        /// <param name="taskName">Название задания</param>
        /// <returns>Возвращает объект OperationTask с именем TaskName</returns>
        public static BXRoleTask GetByName(string taskName)
        {
            // The name is checked with a limit of 128. CheckParameter takes it by ref, so whatever
            // value it leaves is the one used in the filter.
            BXParamUtility.CheckParameter(ref taskName, true, false, true, 128, "taskName");
            // 'TaskName' maps to rt.LoweredTaskName, so the comparison runs against the lowered
            // name column.
            BXRoleTaskCollection roleTask = GetList(new BXFormFilter(new BXFormFilterItem("TaskName", taskName, BXSqlFilterOperators.Equal)), null);

            if (roleTask.Count > 0)
            {
                return roleTask[0];
            }
            return null;
        }

        /// <summary>
        /// Метод дорбавляет новое задание
        /// </summary>
        /// <param name="taskName">Название задания, например 'PhotoVote'</param>
        /// <returns>Возращает объект созданного задания</returns>
        public static BXRoleTask Create(string taskName)
        {
            // Goes through Create(taskName, comment) with a null comment, which in turn passes a
            // null title.
            return Create(taskName, null);
        }

        /// <summary>
        /// Метод делает подготовку текста сообщения для исключения
        /// </summary>
        /// <param name="status">Целое число возвращённое при ошибке</param>
        /// <returns>Соответствующая сообщению ошибка</returns>
        static string GetExceptionText(int status)
        {
            // Passes an empty info string, so no suffix is appended to the message.
            return GetExceptionText(status, "");
        }

        /// <summary>
        /// Метод делает подготовку текста сообщения для исключения
        /// </summary>
        /// <param name="status">Целое число возвращённое при ошибке</param>
        /// <param name="info">Дополнительная информация</param>
        /// <returns>Соответствующая сообщению ошибка</returns>
        static string GetExceptionText(int status, string info)
        {
            string message;

            // Maps a stored-procedure status code to a localized message from the main module. 0
            // means success and returns an empty string with no suffix. Codes 1 to 14 and 50 each
            // have their own message. Every other value, including the -1 used when no return
            // value arrived, falls to the generic provider error.
            switch (status)
            {
                case 0: return String.Empty;
                case 1:
                    message = BXLoc.GetModuleMessage("main", "Authentication.Exception.UserIsNotFound");
                    break;
                case 2:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleNotFound");
                    break;
                case 3:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserIsAlreadyIncludedInRole");
                    break;
                case 4:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleAlreadyExists");
                    break;
                case 5:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleIsNotEmpty");
                    break;
                case 6:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.UserIsAlreadyNotInRole");
                    break;
                case 7:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleIsAlreadyInRole");
                    break;
                case 8:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskAlreadyExists");
                    break;
                case 9:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskNotFound");
                    break;
                case 10:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.TaskIsAlreadyInTask");
                    break;
                case 11:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationAlreadyExists");
                    break;
                case 12:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationNotFound");
                    break;
                case 13:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.OperationIsAlreadyInTask");
                    break;
                case 14:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.RoleHasAlreadyGotOperation");
                    break;
                case 50:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.UnableToDeleteSystemRole");
                    break;
                default:
                    message = BXLoc.GetModuleMessage("main", "Authorization.Exception.ProviderError");
                    break;
            }

            // Non-empty info is appended after a colon: code 9 with info X gives the TaskNotFound
            // message followed by ': X'. info must not be null, because its Length is read.
            return message + (info.Length > 0 ? ": " + info : "");
        }

        /// <summary>
        /// Метод дорбавляет новое задание
        /// </summary>
        /// <param name="taskName">Название задания, например 'PhotoVote'</param>
        /// <param name="comment">Комментарий</param>
        /// <returns>Возращает объект созданного задания</returns>
        public static BXRoleTask Create(string taskName, string taskTitle, string comment)
        {
            // Runs Roles_CreateTask with the name, title and comment. It reads the new id from an
            // output parameter and the status from the return value, raises OnAfterCreateTask, and
            // then reloads the task through GetById, so the caller gets the stored row including
            // its counts.
            int taskId = 0;

            BXParamUtility.CheckParameter(ref taskName, true, true, true, 128, "taskName");

            int status = -1;
            using (BXSqlCommand qcmd = new BXSqlCommand("Roles_CreateTask"))
            {
                qcmd.CommandType = System.Data.CommandType.StoredProcedure;
                qcmd.AddParameter("@TaskName", SqlDbType.NVarChar, taskName);
                qcmd.AddParameter("@TaskTitle", SqlDbType.NVarChar, taskTitle);
                qcmd.AddParameter("@Comment", SqlDbType.NText, comment);
                // The output parameter receives the new id; it is read only after ExecuteNonQuery
                // returns.
                SqlParameter spTaskId = new SqlParameter("@TaskId", SqlDbType.Int);
                spTaskId.Direction = ParameterDirection.Output;
                qcmd.Parameters.Add(spTaskId);
                // ReturnValue collects the procedure's RETURN status; 0 means success.
                SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
                spRetVal.Direction = ParameterDirection.ReturnValue;
                qcmd.Parameters.Add(spRetVal);
                qcmd.ExecuteNonQuery();

                // A missing or DBNull status becomes -1, which GetExceptionText reports as a
                // provider error.
                status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;
                // A missing or DBNull id becomes 0, which the check below rejects.
                taskId = Int32.Parse(spTaskId.Value == null || spTaskId.Value == DBNull.Value ? "0" : spTaskId.Value.ToString());
            }

            if (status != 0)
            {
                throw new ProviderException(GetExceptionText(status));
            }
            // A zero status without a positive id still counts as failure. 98 has no case of its
            // own in GetExceptionText, so it yields the generic provider error message.
            if (taskId <= 0)
            {
                throw new ProviderException(GetExceptionText(98));
            }

            #region Событие "После добавления задачи"
            // The event fires after the stored procedure has created the row. An Error result from
            // a handler therefore throws BXEventException while the new task remains in the table.
            List<string> exceptions = new List<string>();

            // Результаты выполнения команд
            BXCommand command = new BXCommand("Nordenex.Security.OnAfterCreateTask");
            command.Parameters.Add("TaskId", taskId);
            command.Send();
            // Every handler result of type Error adds its Result text. All results are collected
            // first and then thrown together in one exception.
            foreach (KeyValuePair<string, BXCommandResult> rKVP in command.CommandResultDictionary)
            {
                if (rKVP.Value.CommandResult == BXCommandResultType.Error)
                {
                    exceptions.Add(rKVP.Value.Result.ToString());
                }
            }

            if (exceptions.Count > 0)
            {
                throw new BXEventException(exceptions);
            }
            #endregion

            // Reloads by id and returns null if the row cannot be read back.
            return GetById(taskId);
        }

        /// <summary>
        /// Метод дорбавляет новое задание
        /// </summary>
        /// <param name="taskName">Название задания, например 'PhotoVote'</param>
        /// <param name="comment">Комментарий</param>
        /// <returns>Возращает объект созданного задания</returns>
        public static BXRoleTask Create(string taskName, string comment)
        {
            // The title is always null when this overload is used.
            return Create(taskName, null, comment);
        }

        /// <summary>
        /// Writes the name, title and comment of an existing task, found by its TaskId, through
        /// Roles_UpdateTask. A null task throws. A nonzero status becomes a ProviderException and
        /// skips the reset.
        /// </summary>
        public static void Update(BXRoleTask task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            string taskName = task.TaskName;

            // The check runs on a local copy because a property cannot be passed by ref.
            BXParamUtility.CheckParameter(ref taskName, true, true, true, 128, "TaskName");

            int status = -1;

            using (BXSqlCommand qcmd = new BXSqlCommand("Roles_UpdateTask"))
            {
                qcmd.CommandType = System.Data.CommandType.StoredProcedure;
                qcmd.AddParameter("@TaskId", SqlDbType.Int, task.TaskId);
                qcmd.AddParameter("@TaskName", SqlDbType.NVarChar, task.TaskName);
                qcmd.AddParameter("@TaskTitle", SqlDbType.NVarChar, task.TaskTitle);
                qcmd.AddParameter("@Comment", SqlDbType.NText, task.Comment);
                SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
                spRetVal.Direction = ParameterDirection.ReturnValue;
                qcmd.Parameters.Add(spRetVal);
                qcmd.ExecuteNonQuery();
                // A missing status becomes -1 and so fails the check below.
                status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;
            }

            if (status != 0)
            {
                throw new ProviderException(GetExceptionText(status));
            }

            // Called only after a zero status, as in every other write in this class.
            BXUserDependency.Reset();
        }

        /// <summary>
        /// Метод удаляет задание по идентификатору
        /// </summary>
        /// <param name="taskId">Идентификатор задачи, ID записи в таблице b_RolesTasks</param>
        public static bool Delete(int taskId)
        {
            #region Проверка входных параметров
            // Returns false for an id that has no task, and true once the task is deleted; every
            // other outcome is an exception. Order: validate, load, OnBeforeDeleteTask (any Cancel
            // aborts), OnDeleteTask (any Error aborts), Roles_DeleteTask, reset, OnAfterDeleteTask
            // (any Error throws even though the row is gone).
            if (taskId <= 0)
            {
                throw new ArgumentOutOfRangeException("taskId");
            }

            // Loading first turns a missing task into a plain false result instead of a
            // stored-procedure error. It also runs before any event, so handlers only ever see
            // existing ids.
            BXRoleTask task = GetById(taskId);
            if (task == null)
            {
                return false;
            }
            #endregion

            List<string> exceptions = new List<string>();

            #region Событие "Перед удалением задачи"
            // Результаты выполнения команд
            BXCommand command = new BXCommand("Nordenex.Security.OnBeforeDeleteTask");
            command.Parameters.Add("TaskId", taskId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> rKVP in command.CommandResultDictionary)
            {
                // Only Cancel results count for this event; Error results from it are ignored.
                if (rKVP.Value.CommandResult == BXCommandResultType.Cancel)
                {
                    exceptions.Add(rKVP.Value.Result.ToString());
                }
            }

            // Throwing here leaves the task untouched, since no delete has run yet.
            if (exceptions.Count > 0)
            {
                throw new BXEventException(exceptions);
            }
            #endregion

            #region Событие "При удалении задачи"
            // Результаты выполнения команд
            command = new BXCommand("Nordenex.Security.OnDeleteTask");
            // The exceptions list is still empty at this point, because a non-empty list would
            // have thrown above.
            command.Parameters.Add("TaskId", taskId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> rKVP in command.CommandResultDictionary)
            {
                if (rKVP.Value.CommandResult == BXCommandResultType.Error)
                {
                    exceptions.Add(rKVP.Value.Result.ToString());
                }
            }

            // An Error from OnDeleteTask also aborts before the database delete.
            if (exceptions.Count > 0)
            {
                throw new BXEventException(exceptions);
            }
            #endregion

            int status = -1;

            using (BXSqlCommand qcmd = new BXSqlCommand("Roles_DeleteTask"))
            {
                qcmd.CommandType = System.Data.CommandType.StoredProcedure;
                qcmd.AddParameter("@TaskId", SqlDbType.Int, taskId);
                SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
                spRetVal.Direction = ParameterDirection.ReturnValue;
                qcmd.Parameters.Add(spRetVal);
                qcmd.ExecuteNonQuery();
                // A missing status becomes -1, which fails the check below.
                status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;
            }

            if (status != 0)
            {
                throw new ProviderException(GetExceptionText(status));
            }

            // The reset follows the successful delete and comes before the after-event.
            BXUserDependency.Reset();

            #region Событие "После удаления задачи"
            // Результаты выполнения команд
            command = new BXCommand("Nordenex.Security.OnAfterDeleteTask");
            command.Parameters.Add("TaskId", taskId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> rKVP in command.CommandResultDictionary)
            {
                if (rKVP.Value.CommandResult == BXCommandResultType.Error)
                {
                    exceptions.Add(rKVP.Value.Result.ToString());
                }
            }

            // Errors here are thrown after the row is gone, so the caller sees an exception for a
            // delete that did happen.
            if (exceptions.Count > 0)
            {
                throw new BXEventException(exceptions);
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Метод добавляет задания к заданию
        /// </summary>
        /// <param name="taskName">Имя задания, например 'PhotoVote'</param>
        /// <param name="subTaskNames">Массив имён заданий, например 'AdminAccess'</param>
        public static void AddTasksToTask(string taskName, string[] subTaskNames)
        {
            // Nests each named task under taskName. Names are joined with commas into strings kept
            // under 4000 characters, and each string is sent in one Roles_AddTasksToTask call over
            // a single connection. When more than one call is needed, all calls share one
            // transaction, so a failure also rolls back the earlier batches.
            BXParamUtility.CheckParameter(ref taskName, true, true, true, 128, "taskName");
            BXParamUtility.CheckArrayParameter(ref subTaskNames, true, true, true, 128, "subTaskNames");

            // Tracks whether a transaction is open and still needs Commit or Rollback.
            bool useTransaction = false;
            BXSqlConnection conn = null;
            BXSqlTransaction tran = null;
            try
            {
                conn = new BXSqlConnection();
                conn.Open();
                // subTaskCount counts the names not yet placed in a batch; the next unplaced index
                // is Length minus that count.
                int subTaskCount = subTaskNames.Length;
                while (subTaskCount > 0)
                {
                    StringBuilder subTasksString = new StringBuilder();
                    // The first name of a batch is always taken, even if it alone reaches 4000
                    // characters, so the loop always makes progress.
                    subTasksString.Append(subTaskNames[subTaskNames.Length - subTaskCount]);
                    subTaskCount--;
                    for (int i = (subTaskNames.Length - subTaskCount); i < subTaskNames.Length; i++)
                    {
                        // Stops the batch before the joined text, including its comma, would reach
                        // 4000. With names of 1500 characters: the first gives 1500, the second
                        // gives 1500+1500+1 = 3001 and fits, the third would give 3001+1500+1 =
                        // 4502 and does not. Three names therefore make two batches.
                        if (subTasksString.ToString().Length + subTaskNames[i].Length + 1 >= 4000)
                            break;
                        subTasksString.Append(",");
                        subTasksString.Append(subTaskNames[i]);
                        subTaskCount--;
                    }
                    // The transaction starts as soon as the first batch leaves names over, which
                    // is before that batch's own call, so every call of a multi-batch run is
                    // inside it. A single batch runs without a transaction.
                    if (!useTransaction && subTaskCount > 0)
                    {
                        tran = conn.BeginTransaction();
                        useTransaction = true;
                    }
                    // Every call uses the shared open connection, on which the transaction was
                    // begun.
                    AddTasksToTaskCore(conn, taskName, subTasksString.ToString());
                }
                // Commit happens only after every batch has succeeded.
                if (useTransaction)
                {
                    tran.Commit();
                    useTransaction = false;
                }
            }
            catch
            {
                if (useTransaction)
                {
                    try
                    {
                        // Rollback errors are swallowed so that the original exception is the one
                        // rethrown.
                        tran.Rollback();
                    }
                    catch
                    {
                    }
                    useTransaction = false;
                }
                throw;
            }
            finally
            {
                // The connection is closed whether the work succeeded or failed.
                if (conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }
        }

        /// <summary>
        /// Метод добавляет задания к заданию
        /// </summary>
        /// <param name="taskName">Имя задания, например 'PhotoVote'</param>
        /// <param name="subTaskNames">Массив имён заданий, например 'AdminAccess'</param>
        static void AddTasksToTaskCore(BXSqlConnection conn, string taskName, string subTaskNames)
        {
            // Runs one batch. The procedure receives the parent name, the comma-joined child names
            // and the current UTC time. It may return a single row whose first column is a text
            // detail, which becomes the suffix of the error message.
            BXSqlCommand qcmd = new BXSqlCommand("Roles_AddTasksToTask", conn);
            qcmd.CommandType = System.Data.CommandType.StoredProcedure;
            BXSqlDataReader reader = null;
            int status;
            string res = String.Empty;

            qcmd.AddParameter("@TaskName", SqlDbType.NVarChar, taskName);
            qcmd.AddParameter("@SubTaskNames", SqlDbType.NVarChar, subTaskNames);
            qcmd.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow); //Время в UTC (зимнее)
            SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
            spRetVal.Direction = ParameterDirection.ReturnValue;
            qcmd.Parameters.Add(spRetVal);

            try
            {
                // The return value parameter is filled only once the reader is closed, which is
                // why the status is read after the finally block.
                reader = qcmd.ExecuteReader(CommandBehavior.SingleRow);
                // With no row, or a row without columns, the detail stays empty.
                if (reader.Read() && reader.FieldCount > 0)
                    res = reader.GetString(0);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;

            if (status != 0)
            {
                throw new ProviderException(GetExceptionText(status, res));
            }

            // The reset runs once per successful batch, before the outer method commits.
            BXUserDependency.Reset();
        }

        /// <summary>
        /// Метод добавляет операции к заданию
        /// </summary>
        /// <param name="taskNames">Массив имён заданий, например 'PhotoVoteEdit'</param>
        /// <param name="operationNames">Массив имён операций, например 'ChangeOwner'</param>
        public static void AddTasksToOperations(string[] taskNames, string[] operationNames)
        {
            // Links each named task to each named operation. Both lists are split into
            // comma-joined strings under 4000 characters, in the same way as AddTasksToTask, and
            // every task batch is sent with every operation batch. For example, 2 task batches and
            // 3 operation batches make 6 calls.
            BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");
            BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");

            bool useTransaction = false;
            BXSqlConnection conn = null;
            BXSqlTransaction tran = null;
            try
            {
                conn = new BXSqlConnection();
                conn.Open();

                int taskCount = taskNames.Length;
                while (taskCount > 0)
                {
                    StringBuilder tasksString = new StringBuilder();
                    tasksString.Append(taskNames[taskNames.Length - taskCount]);
                    taskCount--;
                    for (int i = (taskNames.Length - taskCount); i < taskNames.Length; i++)
                    {
                        if (tasksString.ToString().Length + taskNames[i].Length + 1 >= 4000)
                            break;
                        tasksString.Append(",");
                        tasksString.Append(taskNames[i]);
                        taskCount--;
                    }

                    //Выполнение в цикле по 4000 символов
                    int operationCount = operationNames.Length;
                    // The operation list is split again from its start for every task batch,
                    // because operationCount is reset on each outer pass.
                    while (operationCount > 0)
                    {
                        StringBuilder operationsString = new StringBuilder();
                        operationsString.Append(operationNames[operationNames.Length - operationCount]);
                        operationCount--;
                        for (int i = (operationNames.Length - operationCount); i < operationNames.Length; i++)
                        {
                            if (operationsString.ToString().Length + operationNames[i].Length + 1 >= 4000)
                                break;
                            operationsString.Append(",");
                            operationsString.Append(operationNames[i]);
                            operationCount--;
                        }

                        if (!useTransaction)
                        {
                            // A transaction is opened the first time any work remains after the
                            // current pair, in either list. With one task batch and one operation
                            // batch there is a single call and no transaction.
                            if (taskCount > 0 || operationCount > 0)
                            {
                                tran = conn.BeginTransaction();
                                useTransaction = true;
                            }
                        }
                        // Each pair of batches goes out on the shared connection, inside the
                        // transaction once one is open.
                        AddTasksToOperationsCore(conn, tasksString.ToString(), operationsString.ToString());
                    }
                }
                if (useTransaction)
                {
                    tran.Commit();
                    useTransaction = false;
                }
            }
            catch
            {
                if (useTransaction)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch
                    {
                    }
                    useTransaction = false;
                }
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }
        }

        /// <summary>
        /// Метод добавляет операции к заданию
        /// </summary>
        /// <param name="taskNames">Массив имён заданий, например 'PhotoVoteEdit'</param>
        /// <param name="operationNames">Массив имён операций, например 'ChangeOwner'</param>
        private static void AddTasksToOperationsCore(BXSqlConnection conn, string taskNames, string operationNames)
        {
            // Runs one pairing of a task batch and an operation batch. The procedure can return up
            // to two text columns in one row, which are joined with ', ' to form the error detail.
            BXSqlCommand qcmd = new BXSqlCommand("Roles_AddTasksToOperations", conn);
            qcmd.CommandType = System.Data.CommandType.StoredProcedure;
            BXSqlDataReader reader = null;
            int status;
            string res1 = string.Empty;
            string res2 = string.Empty;

            qcmd.AddParameter("@TaskNames", SqlDbType.NVarChar, taskNames);
            qcmd.AddParameter("@OperationNames", SqlDbType.NVarChar, operationNames);
            qcmd.AddParameter("@CurrentTimeUtc", SqlDbType.DateTime, DateTime.UtcNow); //Время в UTC (зимнее)
            SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
            spRetVal.Direction = ParameterDirection.ReturnValue;
            qcmd.Parameters.Add(spRetVal);

            try
            {
                // SingleRow means at most one row is read.
                reader = qcmd.ExecuteReader(CommandBehavior.SingleRow);
                if (reader.Read())
                {
                    if (reader.FieldCount > 0)
                        res1 = reader.GetString(0);
                    if (reader.FieldCount > 1)
                        res2 = reader.GetString(1);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            // The status is read only after the reader is closed in finally, once the return value
            // has arrived.
            status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;

            if (status != 0)
            {
                // Detail columns A and B give the mapped message followed by ': A, B'. With no
                // row, info is ', ', so the suffix is ': , '.
                throw new ProviderException(GetExceptionText(status, res1 + ", " + res2));
            }

            // The reset runs once per successful pairing, before the outer method commits.
            BXUserDependency.Reset();
        }

        /// <summary>
        /// Метод удаляет задание из заданий
        /// </summary>
        /// <param name="taskName">Имя задания, например 'PhotoVoteEdit'</param>
        public static void RemoveTaskFromTasks(string taskName)
        {
            // Runs Roles_RemoveTaskFromTasks for the named task, whose name is checked with a
            // limit of 256. A nonzero status becomes a ProviderException and skips the reset.
            BXParamUtility.CheckParameter(ref taskName, true, true, true, 256, "taskName");

            int status = -1;

            using (BXSqlCommand qcmd = new BXSqlCommand("Roles_RemoveTaskFromTasks"))
            {
                qcmd.CommandType = System.Data.CommandType.StoredProcedure;
                qcmd.AddParameter("@TaskName", SqlDbType.NVarChar, taskName);
                SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
                spRetVal.Direction = ParameterDirection.ReturnValue;
                qcmd.Parameters.Add(spRetVal);
                qcmd.ExecuteNonQuery();
                // A missing status becomes -1, which GetExceptionText reports as a provider error.
                status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;
            }

            if (status != 0)
            {
                throw new ProviderException(GetExceptionText(status));
            }

            BXUserDependency.Reset();
        }

        /// <summary>
        /// Метод удаляет задание из операций
        /// </summary>
        /// <param name="taskName">Имя задания, например 'PhotoVoteEdit'</param>
        public static void RemoveTaskFromOperations(string taskName)
        {
            // Runs Roles_RemoveTaskFromOperations for the named task, whose name is checked with a
            // limit of 256. A nonzero status becomes a ProviderException and skips the reset.
            BXParamUtility.CheckParameter(ref taskName, true, true, true, 256, "taskName");

            int status = -1;

            using (BXSqlCommand qcmd = new BXSqlCommand("Roles_RemoveTaskFromOperations"))
            {
                qcmd.CommandType = System.Data.CommandType.StoredProcedure;
                qcmd.AddParameter("@TaskName", SqlDbType.NVarChar, taskName);
                SqlParameter spRetVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
                spRetVal.Direction = ParameterDirection.ReturnValue;
                qcmd.Parameters.Add(spRetVal);
                qcmd.ExecuteNonQuery();
                // A missing status becomes -1, which GetExceptionText reports as a provider error.
                status = (spRetVal.Value != null && spRetVal.Value != DBNull.Value) ? (int)spRetVal.Value : -1;
            }

            if (status != 0)
            {
                throw new ProviderException(GetExceptionText(status));
            }

            // Called only after a zero status.
            BXUserDependency.Reset();
        }
    }
}
