using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a collection of banners.
	/// </summary>
	public class BXAdvertisingBannerCollection : BXEntityCollection<BXAdvertisingBanner, BXAdvertisingBannerCollection, BXAdvertisingBanner.Scheme>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXAdvertisingBannerCollection"/> class.
		/// </summary>
		public BXAdvertisingBannerCollection() { }
	}
}
