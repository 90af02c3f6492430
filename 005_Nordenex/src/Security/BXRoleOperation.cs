/*
 * Holds one role operation in memory: its id, name, type, module and comment, all set together by
 * the constructor. Only the id is fixed once built; the other four properties can be changed in
 * place. The class is marked serializable, so instances can be stored or copied by serialization.
 */
using System;
using System.Security.Permissions;
using System.Web;

namespace Nordenex.Security
{
	/// <summary>
	/// The operation class: one row of b_RolesOperations, written back through
	/// BXRoleOperationManager.
	/// </summary>
	[Serializable]
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	[AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXRoleOperation
	{
		#region Fields

		private int _operationId;
		private string _operationName;
		private string _operationType;
		private string _moduleId;
		private string _comment;

		#endregion

		#region Constructors

		public BXRoleOperation(int operationId, string operationName, string operationType, string moduleId, string comment)
		{
			_operationId = operationId;
			_operationName = operationName;
			_operationType = operationType;
			_moduleId = moduleId;
			_comment = comment;
		}

		#endregion

		#region Properties

		/// <summary>
		/// There is no setter, so the id stays the value given to the constructor for the whole
		/// life of the object.
		/// </summary>
		public int OperationId
		{
			get
			{
				return _operationId;
			}
		}

		public string OperationName
		{
			get
			{
				return _operationName;
			}
			set
			{
				_operationName = value;
			}
		}

		public string OperationType
		{
			get
			{
				return _operationType;
			}
			set
			{
				_operationType = value;
			}
		}

		public string ModuleId
		{
			get
			{
				return _moduleId;
			}
			set
			{
				_moduleId = value;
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

		#endregion
	}
}
