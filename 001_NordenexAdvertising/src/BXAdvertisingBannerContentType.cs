namespace Nordenex.Advertising
{
	/// <summary>
	/// Specifies a content type of a banner.
	/// </summary>
	public enum BXAdvertisingBannerContentType : byte
	{
		/// <summary>
		/// The banner is image based.
		/// </summary>
		Image = 1,

		/// <summary>
		/// The banner is flash based.
		/// </summary>
		Flash,

		/// <summary>
		/// The banner is text based.
		/// </summary>
		TextOnly
	}
}
