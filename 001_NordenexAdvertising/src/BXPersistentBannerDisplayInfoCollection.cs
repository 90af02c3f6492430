using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a dictionary of <see cref="BXPersistentBannerDisplayInfo"/> instances.
	/// </summary>
	public sealed class BXPersistentBannerDisplayInfoCollection : ICollection<BXPersistentBannerDisplayInfo>
	{
		#region Private fields

		/// <summary>
		/// Keyed by banner ID, so there is at most one entry per banner and enumeration runs in
		/// ascending banner ID order.
		/// </summary>
		private SortedList<int, BXPersistentBannerDisplayInfo> _items;

		private SortedList<int, BXPersistentBannerDisplayInfo> InternalItems
		{
			// The list is created lazily on first access.
			get { return _items ?? (_items = new SortedList<int, BXPersistentBannerDisplayInfo>()); }
		}
		
		#endregion

		#region Public methods

		/// <summary>
		/// Finds the <see cref="BXPersistentBannerDisplayInfo"/> item matches banner with <see cref="id"/>.
		/// </summary>
		/// <param name="id">The banner ID.</param>
		/// <returns></returns>
		public BXPersistentBannerDisplayInfo FindById(int id)
		{
			BXPersistentBannerDisplayInfo item;
			InternalItems.TryGetValue(id, out item);
			return item;
		}

		/// <summary>
		/// Copies items to the array.
		/// </summary>
		/// <returns>A copy.</returns>
		public BXPersistentBannerDisplayInfo[] ToArray()
		{
			var items = InternalItems.Values;
			var copy = new BXPersistentBannerDisplayInfo[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				copy[i] = items[i];
			}
			return copy;
		}

		/// <summary>
		/// Copies items to the array sorted by expiration date.
		/// </summary>
		/// <returns>A copy.</returns>
		public BXPersistentBannerDisplayInfo[] ToArraySortedByExpirationDate()
		{
			var copy = ToArray();
			// Array.Sort is not stable, so entries with the same expiration date may come out in
			// any order.
			Array.Sort(copy, BXPersistentBannerDisplayInfoComparer.ExpirationDate);
			return copy;
		}
		#endregion

		#region ICollection<BXPersistentBannerDisplayInfo> Members

		/// <summary>
		/// Adds the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		public void Add(BXPersistentBannerDisplayInfo item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			// SortedList.Add throws ArgumentException when an entry for the same banner ID already
			// exists.
			InternalItems.Add(item.BannerId, item);
		}

		/// <summary>
		/// Clears this instance.
		/// </summary>
		public void Clear()
		{
			InternalItems.Clear();
		}

		/// <summary>
		/// Determines whether a gfiven collection contains a specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>
		/// 	<c>true</c> if the given collection contains item; otherwise, <c>false</c>.
		/// </returns>
		public bool Contains(BXPersistentBannerDisplayInfo item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			// Membership is decided by banner ID alone, not by reference.
			return InternalItems.ContainsKey(item.BannerId);
		}

		/// <summary>
		/// Copies to.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <param name="arrayIndex">Index of the array.</param>
		public void CopyTo(BXPersistentBannerDisplayInfo[] array, int arrayIndex)
		{
			InternalItems.Values.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Gets the number of banner display info in the collection.
		/// </summary>
		public int Count
		{
			get { return InternalItems.Count; }
		}

		/// <summary>
		/// Gets a value indicating whether the collection is read only.
		/// </summary>
		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Removes the specified item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns></returns>
		public bool Remove(BXPersistentBannerDisplayInfo item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			// Removes whatever entry has the same banner ID, even a different instance.
			return InternalItems.Remove(item.BannerId);
		}

		#endregion

		#region IEnumerable<BXPersistentBannerDisplayInfo> Members

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>A <see cref="T:System.Collections.Generic.IEnumerator`1"></see> that can be used to iterate through the collection.</returns>
		public IEnumerator<BXPersistentBannerDisplayInfo> GetEnumerator()
		{
			return InternalItems.Values.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>An <see cref="T:System.Collections.IEnumerator"></see> object that can be used to iterate through the collection.</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return InternalItems.Values.GetEnumerator();
		}

		#endregion
	}
}
