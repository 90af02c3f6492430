/*
 * Keeps cache entries in a dictionary with ordinal key comparison, and locks that dictionary in
 * every public member so calls never overlap. Expiry is lazy: nothing runs on a timer, and Get
 * checks an entry and drops it, firing its removal callback, only when that key is read. Insert
 * always replaces the entry for a key, while Add keeps an entry that is still live. Every removal
 * goes through RemoveEntry, so a registered callback always fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// Entries of a request or session memory cache. An entry ends when its absolute time has
	/// passed, when it was not read for its sliding time, or when its dependency has changed; it is
	/// dropped on the next read.
	/// </summary>
	[Serializable]
	internal sealed class BXMemoryCacheStore
	{
		[Serializable]
		private sealed class Entry
		{
			public object Value;
			public DateTime AbsoluteExpiration;
			public TimeSpan SlidingExpiration;
			public DateTime LastAccess;
			/// <summary>
			/// The dependency and the callback are not serialized, so after deserialization an
			/// entry expires only by time and no callback fires for it.
			/// </summary>
			[NonSerialized]
			public CacheDependency Dependencies;
			[NonSerialized]
			public CacheItemRemovedCallback OnRemoveCallback;

			/// <summary>
			/// A changed dependency is checked before the time limits and is reported as
			/// DependencyChanged; otherwise the reason stays Expired. Example: with a sliding time
			/// of 10 minutes and a last read at t, a read at t+9 min keeps the entry, while a read
			/// at t+10 min drops it.
			/// </summary>
			public bool IsExpired(DateTime now, out CacheItemRemovedReason reason)
			{
				reason = CacheItemRemovedReason.Expired;
				if (Dependencies != null && Dependencies.HasChanged)
				{
					reason = CacheItemRemovedReason.DependencyChanged;
					return true;
				}
				if (AbsoluteExpiration != Cache.NoAbsoluteExpiration && now >= AbsoluteExpiration)
					return true;
				return SlidingExpiration > TimeSpan.Zero && now >= LastAccess + SlidingExpiration;
			}
		}

		private Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

		public object Add(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemRemovedCallback onRemoveCallback)
		{
			lock (entries)
			{
				// As with the ASP.NET cache, an existing entry is kept and returned.
				object existing = Get(key);
				// Get has already dropped an expired entry, and an entry that holds null reads as
				// absent, so in either case the new value is stored.
				if (existing != null)
					return existing;
				Insert(key, value, dependencies, absoluteExpiration, slidingExpiration, onRemoveCallback);
				return null;
			}
		}

		public object Get(string key)
		{
			lock (entries)
			{
				Entry entry;
				if (!entries.TryGetValue(key, out entry))
					return null;

				DateTime now = DateTime.Now;
				CacheItemRemovedReason reason;
				if (entry.IsExpired(now, out reason))
				{
					RemoveEntry(key, entry, reason);
					return null;
				}
				// Each successful read restarts the sliding window.
				entry.LastAccess = now;
				return entry.Value;
			}
		}

		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemRemovedCallback onRemoveCallback)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			Entry entry = new Entry();
			entry.Value = value;
			entry.Dependencies = dependencies;
			entry.AbsoluteExpiration = absoluteExpiration;
			entry.SlidingExpiration = slidingExpiration;
			entry.OnRemoveCallback = onRemoveCallback;
			entry.LastAccess = DateTime.Now;

			lock (entries)
			{
				Entry old;
				// The old entry's callback fires with Removed before the new entry takes the key.
				if (entries.TryGetValue(key, out old))
					RemoveEntry(key, old, CacheItemRemovedReason.Removed);
				entries[key] = entry;
			}
		}

		public object Remove(string key)
		{
			lock (entries)
			{
				Entry entry;
				if (!entries.TryGetValue(key, out entry))
					return null;
				RemoveEntry(key, entry, CacheItemRemovedReason.Removed);
				return entry.Value;
			}
		}

		/// <summary>
		/// Removes every key that starts with the group name and a dot.
		/// </summary>
		public int RemoveGroup(string group)
		{
			string prefix = group + ".";
			lock (entries)
			{
				List<string> keys = new List<string>();
				// Keys are collected first because the dictionary cannot change while its keys are
				// being enumerated. Group "menu" matches "menu.top" but not "menu" or "menus.top".
				foreach (string key in entries.Keys)
					if (key.StartsWith(prefix, StringComparison.Ordinal))
						keys.Add(key);
				foreach (string key in keys)
					RemoveEntry(key, entries[key], CacheItemRemovedReason.Removed);
				return keys.Count;
			}
		}

		public void RemoveAll()
		{
			lock (entries)
			{
				foreach (string key in new List<string>(entries.Keys))
					RemoveEntry(key, entries[key], CacheItemRemovedReason.Removed);
			}
		}

		/// <summary>
		/// The count includes expired entries that no read has dropped yet.
		/// </summary>
		public int Count
		{
			get
			{
				lock (entries)
					return entries.Count;
			}
		}

		/// <summary>
		/// Enumerates a snapshot of the entries as <see cref="DictionaryEntry"/> items.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			// The snapshot also holds expired entries that have not been read since they expired.
			List<DictionaryEntry> list = new List<DictionaryEntry>();
			lock (entries)
				foreach (KeyValuePair<string, Entry> pair in entries)
					list.Add(new DictionaryEntry(pair.Key, pair.Value.Value));
			return list.GetEnumerator();
		}

		private void RemoveEntry(string key, Entry entry, CacheItemRemovedReason reason)
		{
			entries.Remove(key);
			// The callback runs while the store lock is still held.
			if (entry.OnRemoveCallback != null)
				entry.OnRemoveCallback(key, entry.Value, reason);
		}
	}
}
