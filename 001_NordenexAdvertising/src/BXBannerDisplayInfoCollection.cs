/*
 * Holds a serializable, ordered list of banner display records under a Code string. The list is
 * created on first use, and lookups go by banner id. Adding does not check for repeats, so the
 * same banner can appear more than once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	[Serializable]
	public sealed class BXBannerDisplayInfoCollection : ICollection<BXBannerDisplayInfo>
	{
		string _code = string.Empty;
		List<BXBannerDisplayInfo> _items;

		List<BXBannerDisplayInfo> InternalItems
		{
			// Creates the list lazily, so a collection that was never filled still reports Count 0
			// and enumerates as empty.
			get { return _items ?? (_items = new List<BXBannerDisplayInfo> ()); }
		}

		public string Code
		{
			get { return _code; }
			set { _code = value; }
		}

		public BXBannerDisplayInfo FindByBannerId (int bannerId)
		{
			// Returns the first record whose BannerId matches, or null if there is none.
			int index = InternalItems.FindIndex (obj => obj.BannerId == bannerId);
			if (index < 0)
			{
				return null;
			}
			return InternalItems [index];
		}

		#region ICollection<BXBannerDisplayInfo> implementation

		public void Add (BXBannerDisplayInfo item)
		{
			// Add, Contains and Remove all throw on null rather than storing or searching for it.
			if (item == null)
			{
				throw new ArgumentNullException ("item");
			}

			InternalItems.Add (item);
		}

		public void Clear ()
		{
			InternalItems.Clear ();
		}

		public bool Contains (BXBannerDisplayInfo item)
		{
			if (item == null)
			{
				throw new ArgumentNullException ("item");
			}

			// BXBannerDisplayInfo does not override Equals, so Contains and Remove match the same
			// instance, not another record with an equal BannerId.
			return InternalItems.Contains (item);
		}

		public void CopyTo (BXBannerDisplayInfo[] array, int arrayIndex)
		{
			throw new Exception ("The method or operation is not implemented.");
		}

		public int Count
		{
			get { return InternalItems.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove (BXBannerDisplayInfo item)
		{
			if (item == null)
			{
				throw new ArgumentNullException ("item");
			}

			return InternalItems.Remove (item);
		}

		#endregion

		#region IEnumerable<BXBannerDisplayInfo> implementation

		public IEnumerator<BXBannerDisplayInfo> GetEnumerator ()
		{
			return ((IEnumerable<BXBannerDisplayInfo>)InternalItems).GetEnumerator();
		}

		#endregion

		#region IEnumerable implementation

		System.Collections.IEnumerator IEnumerable.GetEnumerator ()
		{
			return ((IEnumerable)InternalItems).GetEnumerator();
		}

		#endregion
	}
}
