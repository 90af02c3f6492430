namespace Nordenex.Modules
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Represents the event listener cache.
	/// </summary>
	public class BXEventListenerCache : List<BXEventListenerCacheEntry>
	{
		/// <summary>
		/// Determines whether the specified event is event listener.
		/// </summary>
		/// <param name="listener">The listener.</param>
		/// <param name="inEvent">The in event.</param>
		/// <returns>
		/// 	<c>true</c> if the specified event is event listener; otherwise, <c>false</c>.
		/// </returns>
		public virtual bool IsEventListener(string listener, string inEvent)
		{
			// A key matches the event itself or any dotted descendant. "Page" matches "Page" and
			// "Page.Load" but not "PageLoad".
			if (inEvent.Equals(listener, StringComparison.OrdinalIgnoreCase))
				return true;
			if (inEvent.StartsWith(listener + ".", StringComparison.OrdinalIgnoreCase))
				return true;
			return false;
		}

		/// <summary>
		/// Finds the BX event handlers.
		/// </summary>
		/// <param name="inEvent">The in event.</param>
		/// <returns></returns>
		public virtual BXEventCollection FindEventHandlers(string inEvent)
		{
			return FindEventHandlers(inEvent, null);
		}

		/// <summary>
		/// Finds the BX event handlers.
		/// </summary>
		/// <param name="inEvent">The in event.</param>
		/// <param name="filter">The filter.</param>
		/// <returns></returns>
		public virtual BXEventCollection FindEventHandlers(string inEvent, string[] filter)
		{
			BXEventCollection ret = new BXEventCollection();
			for (int i = 0; i < this.Count; i++)
			{
				BXEventListenerCacheEntry entry = this[i];
				string listener = entry.Key;
				// Entries are sorted by key length, so once a key is longer than the event, no
				// later entry can match. This only holds if the list has been sorted.
				if (listener.Length > inEvent.Length)
					break;
				if (IsEventListener(listener, inEvent) && FilterEventHandlers(entry, filter))
					ret.Add(new BXEvent(i, inEvent, entry.Value));
			}
			return ret;
		}

		/// <summary>
		/// Filters the event handlers.
		/// </summary>
		/// <param name="entry">The entry.</param>
		/// <param name="filter">The filter.</param>
		/// <returns></returns>
		public virtual bool FilterEventHandlers(BXEventListenerCacheEntry entry, string[] filter)
		{
			// A null filter accepts every entry. An empty array accepts none.
			if (filter == null)
				return true;
			foreach (string name in filter)
			{
				// This is a case-sensitive substring test on the listener type's full name.
				if (entry.CachedType.FullName.Contains(name))
					return true;
			}
			return false;
		}
	}
}
