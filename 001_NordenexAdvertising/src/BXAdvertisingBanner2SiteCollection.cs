using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a collection of banner-site relations.
	/// </summary>
	public class BXAdvertisingBanner2SiteCollection : BXEntityCollection<BXAdvertisingBanner2Site, BXAdvertisingBanner2SiteCollection, BXAdvertisingBanner2Site.Scheme>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBanner2SiteCollection"/> class.
		/// </summary>
		public BXAdvertisingBanner2SiteCollection() { }
	}
}
