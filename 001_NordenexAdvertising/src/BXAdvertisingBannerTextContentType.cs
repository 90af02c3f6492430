namespace Nordenex.Advertising
{
	/// <summary>
	/// Specifies a content type of a text banner.
	/// </summary>
	public enum BXAdvertisingBannerTextContentType : byte
	{
		/// <summary>
		/// Banner contains HTML code.
		/// </summary>
		Html = 1,

		/// <summary>
		/// Banner contains plain text.
		/// </summary>
		Plain,

		/// <summary>
		/// Another name of Plain.
		/// </summary>
		Text = Plain
	}
}
