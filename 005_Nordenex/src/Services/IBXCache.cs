using System;
using System.Collections;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// One cache contract for the memory and the file caches. Keys are dotted; a group is a key
	/// prefix ending before a dot, e.g. "BXSite.GetList" holds "BXSite.GetList.x".
	/// </summary>
	public interface IBXCache : IEnumerable
	{
		object Add(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback);
		object Get(string key);
		void Insert(string key, object value);
		void Insert(string key, object value, CacheDependency dependencies);
		void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration);
		void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback);
		object Remove(string key);
		IBXCache<T> GetTyped<T>();
		/// <summary>
		/// Removes every entry of the group and returns how many were removed.
		/// </summary>
		int RemoveGroup(string group);
		void RemoveAll();
		bool SetCacheOpt(string option, object value);
		object GetCacheOpt(string option);
		int Count { get; }
		long EffectivePercentagePhysicalMemoryLimit { get; }
		long EffectivePrivateBytesLimit { get; }
		object this[string key] { get; set; }
		/// <summary>
		/// Name of the cache implementation.
		/// </summary>
		string CacheID { get; }
	}

	/// <summary>
	/// Typed access to a cache.
	/// </summary>
	public interface IBXCache<T>
	{
		T Get(string key);
		void Insert(string key, T value);
		void Insert(string key, T value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration);
		T Remove(string key);
		T this[string key] { get; set; }
	}
}
