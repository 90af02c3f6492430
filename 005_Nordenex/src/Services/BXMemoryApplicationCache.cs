using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// Cache that lives as long as the application domain; kept in the ASP.NET cache
	/// (HttpRuntime.Cache) under keys with its own prefix, so other users of that cache are not
	/// touched by RemoveGroup or RemoveAll.
	/// </summary>
	public sealed class BXMemoryApplicationCache : IBXCache
	{
		private const string KeyPrefix = "BXMemoryApplicationCache:";

		private static Cache Cache
		{
			get { return HttpRuntime.Cache; }
		}

		/// <summary>
		/// Hands the callback the key as the caller gave it, without the prefix.
		/// </summary>
		private static CacheItemRemovedCallback WrapCallback(CacheItemRemovedCallback onRemoveCallback)
		{
			if (onRemoveCallback == null)
				return null;
			return delegate(string key, object value, CacheItemRemovedReason reason)
			{
				onRemoveCallback(key.Substring(KeyPrefix.Length), value, reason);
			};
		}

		/// <summary>
		/// The caller's keys of this cache's entries that the predicate accepts.
		/// </summary>
		private static List<string> GetKeys(Predicate<string> match)
		{
			List<string> keys = new List<string>();
			IDictionaryEnumerator enumerator = Cache.GetEnumerator();
			while (enumerator.MoveNext())
			{
				string key = enumerator.Key as string;
				if (key != null && key.StartsWith(KeyPrefix, StringComparison.Ordinal))
				{
					key = key.Substring(KeyPrefix.Length);
					if (match == null || match(key))
						keys.Add(key);
				}
			}
			return keys;
		}

		public object Add(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration,
			TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			return Cache.Add(KeyPrefix + key, value, dependencies, absoluteExpiration, slidingExpiration, priority, WrapCallback(onRemoveCallback));
		}

		public object Get(string key)
		{
			return Cache.Get(KeyPrefix + key);
		}

		public void Insert(string key, object value)
		{
			Cache.Insert(KeyPrefix + key, value);
		}

		public void Insert(string key, object value, CacheDependency dependencies)
		{
			Cache.Insert(KeyPrefix + key, value, dependencies);
		}

		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			Cache.Insert(KeyPrefix + key, value, dependencies, absoluteExpiration, slidingExpiration);
		}

		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration,
			TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			Cache.Insert(KeyPrefix + key, value, dependencies, absoluteExpiration, slidingExpiration, priority, WrapCallback(onRemoveCallback));
		}

		public object Remove(string key)
		{
			return Cache.Remove(KeyPrefix + key);
		}

		public IBXCache<T> GetTyped<T>()
		{
			return new BXTypedCache<T>(this);
		}

		/// <summary>
		/// Removes every key that starts with the group name and a dot.
		/// </summary>
		public int RemoveGroup(string group)
		{
			string prefix = group + ".";
			List<string> keys = GetKeys(delegate(string key) { return key.StartsWith(prefix, StringComparison.Ordinal); });
			foreach (string key in keys)
				Remove(key);
			return keys.Count;
		}

		public void RemoveAll()
		{
			foreach (string key in GetKeys(null))
				Remove(key);
		}

		/// <summary>
		/// No options are supported.
		/// </summary>
		public bool SetCacheOpt(string option, object value)
		{
			return false;
		}

		public object GetCacheOpt(string option)
		{
			return null;
		}

		public int Count
		{
			get { return GetKeys(null).Count; }
		}

		public long EffectivePercentagePhysicalMemoryLimit
		{
			get { return Cache.EffectivePercentagePhysicalMemoryLimit; }
		}

		public long EffectivePrivateBytesLimit
		{
			get { return Cache.EffectivePrivateBytesLimit; }
		}

		public object this[string key]
		{
			get { return Get(key); }
			set { Insert(key, value); }
		}

		public string CacheID
		{
			get { return "BXMemoryApplicationCache"; }
		}

		/// <summary>
		/// Enumerates a snapshot of the entries as <see cref="DictionaryEntry"/> items.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			List<DictionaryEntry> list = new List<DictionaryEntry>();
			foreach (string key in GetKeys(null))
			{
				object value = Get(key);
				if (value != null)
					list.Add(new DictionaryEntry(key, value));
			}
			return list.GetEnumerator();
		}
	}
}
