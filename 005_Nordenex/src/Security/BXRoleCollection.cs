/*
 * Lists roles and turns them into arrays of names or of ids, in list order; an empty list gives
 * empty arrays.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using Nordenex.DataTypes;

namespace Nordenex.Security
{
	public class BXRoleCollection : List<BXRole>
	{
		public string[] ToStringArray()
		{
			List<string> list = new List<string>();

			foreach (BXRole role in this)
			{
				list.Add(role.RoleName);
			}

			return list.ToArray();
		}

		public int[] ToIntArray()
		{
			List<int> list = new List<int>();

			foreach (BXRole role in this)
			{
				list.Add(role.RoleId);
			}

			return list.ToArray();
		}
	}
}
