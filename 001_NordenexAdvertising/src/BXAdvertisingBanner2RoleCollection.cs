using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a collection of banner-role relations.
	/// </summary>
	public class BXAdvertisingBanner2RoleCollection : BXEntityCollection<BXAdvertisingBanner2Role, BXAdvertisingBanner2RoleCollection, BXAdvertisingBanner2Role.Scheme>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2RoleCollection"/> class.
		/// </summary>
		public BXAdvertisingBanner2RoleCollection() { }
	}
}
