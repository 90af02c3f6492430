namespace Nordenex.Advertising
{
	/// <summary>
	/// Specifies the status of a banner.
	/// </summary>
	public enum BXAdvertisingBannerStatus : byte
	{
		/// <summary>
		/// The banner is published.
		/// </summary>
		Published = 1,

		/// <summary>
		/// The banner is ready.
		/// </summary>
		Ready,

		/// <summary>
		/// The banner is rejected.
		/// </summary>
		Rejected,

		/// <summary>
		/// Another name of Ready.
		/// </summary>
		Read = Ready
	}
}
