/*
 * Extends a role with a pair of work-active bounds kept as strings, and BXRoleWorkCollection is a
 * plain list of such roles. The bounds are set only through the constructors and read back
 * unchanged; nothing here parses them or compares them.
 */
using System.Collections.Generic;
using System.Web;
using System.Security.Permissions;
using Nordenex.DataLayer;
using Nordenex.DataTypes;

namespace Nordenex.Security
{
	/// <summary>
	/// The role class that includes information about work of users
	/// </summary>
	public class BXRoleWork : BXRole
	{
		#region Fields

		/// <summary>
		/// Stored as given, null included, with no check that from comes before to.
		/// </summary>
		private string _workActiveFrom;
		private string _workActiveTo;

		#endregion

		#region Constructors
		// -------------------------------------------
		// --- middle level

		public BXRoleWork(int roleId, string roleName, bool active, string comment, string policy, string effectivePolicy, string workActiveFrom, string workActiveTo)
			: base(roleId, roleName, active, comment, policy, effectivePolicy)
		{
			_workActiveFrom = workActiveFrom;
			_workActiveTo = workActiveTo;
		}

		// -------------------------------------------
		// --- full level

		public BXRoleWork(int roleId, string roleName, string roleTitle, bool active, string comment, string policy, string effectivePolicy, string workActiveFrom, string workActiveTo)
			: base(roleId, roleName, roleTitle, active, comment, policy, effectivePolicy)
		{
			_workActiveFrom = workActiveFrom;
			_workActiveTo = workActiveTo;
		}

		#endregion

		#region Properties

		public string WorkActiveFrom
		{
			get
			{
				return _workActiveFrom;
			}
		}

		public string WorkActiveTo
		{
			get
			{
				return _workActiveTo;
			}
		}
		#endregion
	}

	/// <summary>
	/// Adds no members to List; it only gives the list a type of its own.
	/// </summary>
	public class BXRoleWorkCollection : List<BXRoleWork>
	{
	}
}
