/*
 * Holds a serializable pair of a banner id and a display count. The one-argument constructor
 * leaves the count at 0.
 */
using System;
using System.Web;

namespace Nordenex.Advertising
{
	[Serializable]
	public sealed class BXBannerDisplayInfo
	{
		int _bannerId;
		int _displayCount;

		public BXBannerDisplayInfo (int bannerId)
		{
			this.BannerId = bannerId;
		}

		public BXBannerDisplayInfo (int bannerId, int displayCount)
		{
			this.BannerId = bannerId;
			this.DisplayCount = displayCount;
		}

		public int BannerId
		{
			get { return _bannerId; }
			set { _bannerId = value; }
		}

		public int DisplayCount
		{
			get { return _displayCount; }
			set { _displayCount = value; }
		}
	}
}
