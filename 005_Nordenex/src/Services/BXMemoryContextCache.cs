/*
 * Implements IBXCache over a BXMemoryCacheStore that a subclass supplies through GetStore for the
 * current context. Writes ask for the store with create set to true, while reads, removals and
 * counts pass false so they never create one. When GetStore returns null, every call does nothing
 * and returns null, zero or an empty enumerator. All Insert overloads fall through to the full
 * one, with no expiry, normal priority and no callback by default.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// A memory cache whose entries live in a store of the current context (the request or the
	/// session); without that context nothing is stored.
	/// </summary>
	public abstract class BXMemoryContextCache : IBXCache
	{
		/// <summary>
		/// The entries of the current context, or null when there is none.
		/// </summary>
		internal abstract BXMemoryCacheStore GetStore(bool create);

		public object Add(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration,
			TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			BXMemoryCacheStore store = GetStore(true);
			if (store == null)
				return null;
			// Returns the live value already stored under the key, or null once the new value is
			// stored.
			return store.Add(key, value, dependencies, absoluteExpiration, slidingExpiration, onRemoveCallback);
		}

		public object Get(string key)
		{
			BXMemoryCacheStore store = GetStore(false);
			return store != null ? store.Get(key) : null;
		}

		public void Insert(string key, object value)
		{
			Insert(key, value, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
		}

		public void Insert(string key, object value, CacheDependency dependencies)
		{
			Insert(key, value, dependencies, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
		}

		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			Insert(key, value, dependencies, absoluteExpiration, slidingExpiration, CacheItemPriority.Normal, null);
		}

		/// <summary>
		/// The priority is not used: entries live no longer than their context.
		/// </summary>
		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration,
			TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			BXMemoryCacheStore store = GetStore(true);
			if (store != null)
				store.Insert(key, value, dependencies, absoluteExpiration, slidingExpiration, onRemoveCallback);
		}

		public object Remove(string key)
		{
			BXMemoryCacheStore store = GetStore(false);
			return store != null ? store.Remove(key) : null;
		}

		/// <summary>
		/// The typed view reads and writes through this object, so it sees the same context store.
		/// </summary>
		public IBXCache<T> GetTyped<T>()
		{
			return new BXTypedCache<T>(this);
		}

		public int RemoveGroup(string group)
		{
			BXMemoryCacheStore store = GetStore(false);
			return store != null ? store.RemoveGroup(group) : 0;
		}

		public void RemoveAll()
		{
			BXMemoryCacheStore store = GetStore(false);
			if (store != null)
				store.RemoveAll();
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
			get
			{
				BXMemoryCacheStore store = GetStore(false);
				return store != null ? store.Count : 0;
			}
		}

		/// <summary>
		/// Both memory limits come from the ASP.NET application cache, not from this store.
		/// </summary>
		public long EffectivePercentagePhysicalMemoryLimit
		{
			get { return HttpRuntime.Cache.EffectivePercentagePhysicalMemoryLimit; }
		}

		public long EffectivePrivateBytesLimit
		{
			get { return HttpRuntime.Cache.EffectivePrivateBytesLimit; }
		}

		public object this[string key]
		{
			get { return Get(key); }
			// The setter stores the value with no expiry and no dependency.
			set { Insert(key, value); }
		}

		public abstract string CacheID
		{
			get;
		}

		public IEnumerator GetEnumerator()
		{
			BXMemoryCacheStore store = GetStore(false);
			// With no store, the enumerator of an empty array is returned, so the cache enumerates
			// as empty.
			return store != null ? store.GetEnumerator() : new object[0].GetEnumerator();
		}
	}
}
