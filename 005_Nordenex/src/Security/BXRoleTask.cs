/*
 * Represents a role task: its id, name, optional display title, comment, and counts of tasks and
 * operations. The mutating methods pass TaskName to BXRoleTaskManager. All except the Remove
 * methods then reload every field from the stored task by TaskId, so the object mirrors what was
 * saved. GetSubTasks and GetOperations query by TaskId and sort by name, ascending.
 */
using System;
using System.Security.Permissions;
using System.Web;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Js;

namespace Nordenex.Security
{
    [Serializable]
    [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class BXRoleTask
    {
        #region Fields
        int _taskId;
        string _taskName;
        string _taskTitle;
        string _comment;
        /// <summary>
        /// These have no setters; only the constructors and UpdateSelf assign them.
        /// </summary>
        int _tasksCount;
        int _operationsCount;
        #endregion

        #region Constructors
        public BXRoleTask()
        {}

		/// <summary>
		/// Title and both counts keep their defaults (null, 0, 0) when this constructor is used.
		/// </summary>
		public BXRoleTask(int taskId, string taskName, string comment)
			:this()
		{
			_comment = comment;
			_taskId = taskId;
			_taskName = taskName;
		}

		public BXRoleTask(int taskId, string taskName, string taskTitle, string comment)
			: this(taskId, taskName, comment)
		{
			_taskTitle = taskTitle;
		}

        public BXRoleTask(int taskId, string taskName, string comment, int tasksCount, int operationsCount)
            :this(taskId, taskName, comment)
        {
            _tasksCount = tasksCount;
            _operationsCount = operationsCount;
        }

        public BXRoleTask(int taskId, string taskName, string taskTitle, string comment, int tasksCount, int operationsCount)
            : this(taskId, taskName, comment, tasksCount, operationsCount)
        {
            _taskTitle = taskTitle;
        }
        #endregion

        #region Public Properties
        public int TaskId
        {
            get
            {
                return _taskId;
            }
        }

        public string TaskName
        {
            get
            {
                return _taskName;
            }
			set
			{
				_taskName = value;
			}
        }

        public string TaskTitle
        {
            get
            {
                return _taskTitle;
            }
            set
            {
                _taskTitle = value;
            }
        }

        public string Title
        {
            get
            {
                // Falls back to the name when the title is null or empty; title "" with name
                // "admin" gives "admin".
                return (!String.IsNullOrEmpty(_taskTitle) ? _taskTitle : _taskName);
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

        public int TasksCount
        {
            get
            {
                return _tasksCount;
            }
        }

        public int OperationsCount
        {
            get
            {
                return _operationsCount;
            }
        }
        #endregion

        #region Public Methods
        public void AddToTasks(string[] taskNames)
        {
            // The array is validated by the shared parameter helper before anything is written.
            BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");

            BXRoleTaskManager.AddTasksToTask(this.TaskName, taskNames);
			this.UpdateSelf();
		}

		private void UpdateSelf()
		{
			// Reloads by TaskId. If the task is no longer found, the current field values are kept
			// as they are.
			BXRoleTask task = BXRoleTaskManager.GetById(this.TaskId);

			if (task != null)
			{
				this._taskId        = task._taskId;
				this._taskName      = task._taskName;
				this._taskTitle     = task._taskTitle;
				this._comment       = task._comment;
				this._tasksCount    = task._tasksCount;
				this._operationsCount = task._operationsCount;
			}
        }

        public void AddToOperations(string[] operationNames)
        {
            BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");

            // The manager takes several tasks, so this one is wrapped in a one-element array.
            BXRoleTaskManager.AddTasksToOperations(new String[] { this.TaskName }, operationNames);
			this.UpdateSelf();
		}

        public void Update()
        {
            // After saving, the fields are reloaded so they reflect the stored task.
            BXRoleTaskManager.Update(this);
			this.UpdateSelf();
		}

        public void RemoveFromTasks()
        {
			// The Remove methods do not call UpdateSelf, so the cached fields, including the
			// counts, are not reloaded.
			BXRoleTaskManager.RemoveTaskFromTasks(this.TaskName);
		}

        public void RemoveFromOperations()
        {
			BXRoleTaskManager.RemoveTaskFromOperations(this.TaskName);
		}

        public BXRoleTaskCollection GetSubTasks()
        {
            // Children are the tasks whose Parent.ID equals this TaskId, ordered by TaskName
            // ascending.
            BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("Parent.ID", this.TaskId, BXSqlFilterOperators.Equal));

            return
                BXRoleTaskManager.GetList(filter, new BXOrderBy_old(new string[] { "TaskName", "Asc" }));
        }

        public BXRoleOperationCollection GetOperations()
        {
            // Operations linked through Task.ID, ordered by OperationName ascending.
            BXFormFilter filter = new BXFormFilter(
                new BXFormFilterItem("Task.ID", this.TaskId, BXSqlFilterOperators.Equal));

            return
                BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new string[] { "OperationName", "Asc" }));
        }
        #endregion
    }
}
