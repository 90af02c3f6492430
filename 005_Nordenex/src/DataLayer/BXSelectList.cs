/*
 * Stores select items keyed by alias. The dictionary gives lookup and uniqueness, and a parallel
 * list keeps insertion order, which becomes the column order of the SELECT. Both are created
 * lazily and every change updates both together.
 */
namespace Nordenex.DataLayer
{
	using System;
	using System.Collections;
	using System.Collections.Generic;

	public class BXSelectList : IEnumerable<IBXSelectListItem>
	{
		private Dictionary<string, IBXSelectListItem> _itemDictionary;
		private List<IBXSelectListItem> _itemList;

		public BXSelectList()
		{
		}

		protected Dictionary<string, IBXSelectListItem> InernalItemDictionary
		{
			get { return _itemDictionary ?? (_itemDictionary = new Dictionary<string, IBXSelectListItem>()); }
		}

		protected List<IBXSelectListItem> InernalItemList
		{
			get { return _itemList ?? (_itemList = new List<IBXSelectListItem>()); }
		}

		public BXSelectList Add(IBXSelectListItem item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			// A duplicate alias throws here, whereas AddIfNotContains keeps the first item and
			// silently ignores the new one.
			if (InernalItemDictionary.ContainsKey(item.Alias))
			{
				throw new InvalidOperationException(string.Format("Item '{0}' already exists!", item.Alias));
			}

			InernalItemDictionary.Add(item.Alias, item);
			InernalItemList.Add(item);

			return this;
		}

		public BXSelectList AddIfNotContains(IBXSelectListItem item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			if (!InernalItemDictionary.ContainsKey(item.Alias))
			{
				InernalItemDictionary.Add(item.Alias, item);
				InernalItemList.Add(item);
			}

			return this;
		}

		public BXSelectList Remove(string alias)
		{
			if (alias == null)
			{
				throw new ArgumentNullException("alias");
			}

			IBXSelectListItem item;
			// An unknown alias is ignored, so removal never throws for a non-null alias.
			if (InernalItemDictionary.TryGetValue(alias, out item))
			{
				InernalItemDictionary.Remove(alias);
				InernalItemList.Remove(item);
			}

			return this;
		}

		public bool Contains(string alias)
		{
			// A null alias makes the dictionary throw ArgumentNullException, here and in Get.
			return InernalItemDictionary.ContainsKey(alias);
		}

		public IBXSelectListItem Get(string alias)
		{
			IBXSelectListItem result;
			if (!InernalItemDictionary.TryGetValue(alias, out result))
			{
				return null;
			}
			return result;
		}

		public IEnumerator<IBXSelectListItem> GetEnumerator()
		{
			return InernalItemList.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return InernalItemList.GetEnumerator();
		}
	}
}
