using System;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Contains static methods for accessing additional information about enumeration values.
	/// </summary>
	public static class BXAdvertisingEnumHelper
	{
		/// <summary>
		/// Gets the name of the banner content type.
		/// </summary>
		/// <param name="item">The member of the <see cref="BXAdvertisingBannerContentType"/> enumeration.</param>
		public static string GetBannerContentTypeName(BXAdvertisingBannerContentType item)
		{
			switch (item)
			{
				case BXAdvertisingBannerContentType.Image:
					return BXAdvertisingModule.GetMessage("BannerContentType.Image");
				case BXAdvertisingBannerContentType.Flash:
					return BXAdvertisingModule.GetMessage("BannerContentType.Flash");
				case BXAdvertisingBannerContentType.TextOnly:
					return BXAdvertisingModule.GetMessage("BannerContentType.TextOnly");
				default:
					// Any value outside the three defined members, such as a cast from an unknown
					// byte, throws instead of returning an empty name.
					throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", item.ToString("G")));
			}
		}
	}
}
