/*
 * Orders banner display entries by expiration date through one shared comparer instance, which
 * ToArraySortedByExpirationDate passes to Array.Sort so the soonest-expiring entries come first.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.Advertising
{
	public abstract class BXPersistentBannerDisplayInfoComparer : IComparer<BXPersistentBannerDisplayInfo>
	{
		#region Comparers

		public static BXPersistentBannerDisplayInfoComparer ExpirationDate
		{
			get { return _expirationDate; }
		}

		#endregion

		public abstract int Compare(BXPersistentBannerDisplayInfo x, BXPersistentBannerDisplayInfo y);

		private static readonly BXPersistentBannerDisplayInfoComparer _expirationDate = new BXPersistentBannerDisplayInfoComparerExpirationDate();
	}

	internal sealed class BXPersistentBannerDisplayInfoComparerExpirationDate : BXPersistentBannerDisplayInfoComparer
	{
		public override int Compare(BXPersistentBannerDisplayInfo x, BXPersistentBannerDisplayInfo y)
		{
			// Entries that expire on the same day compare as equal, because ExpirationDate holds
			// only a date with no time part.
			return DateTime.Compare(x.ExpirationDate, y.ExpirationDate);
		}
	}
}
