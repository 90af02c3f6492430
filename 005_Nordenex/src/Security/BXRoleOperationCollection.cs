using System.Collections.Generic;

namespace Nordenex.Security
{
	public class BXRoleOperationCollection : List<BXRoleOperation>
	{
		/// <summary>
		/// Returns the operation names in list order.
		/// </summary>
		public string[] ToStringArray()
		{
			List<string> list = new List<string>();

			foreach (BXRoleOperation operation in this)
			{
				list.Add(operation.OperationName);
			}

			return list.ToArray();
		}
	}
}
