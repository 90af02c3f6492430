using System.Collections.Generic;

namespace Nordenex.Security
{
	/// <summary>
	/// The operation class with the scope of one grant: the module and external id it is granted
	/// for, both empty for a grant that covers everything.
	/// </summary>
	public class BXRoleOperationWork : BXRoleOperation
	{
		#region Fields

		private string _workModuleId;
		private string _workExternalId;

		#endregion

		#region Constructors

		public BXRoleOperationWork(int operationId, string operationName, string operationType, string moduleId, string comment, string workModuleId, string workExternalId)
			: base(operationId, operationName, operationType, moduleId, comment)
		{
			_workModuleId = workModuleId;
			_workExternalId = workExternalId;
		}

		#endregion

		#region Properties

		public string WorkModuleId
		{
			get
			{
				return _workModuleId;
			}
		}

		public string WorkExternalId
		{
			get
			{
				return _workExternalId;
			}
		}

		#endregion
	}

	public class BXRoleOperationWorkCollection : List<BXRoleOperationWork>
	{
	}
}
