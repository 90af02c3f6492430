/*
 * Thin static wrappers over HttpRuntime.Cache, the application-wide cache shared by all requests.
 * Insert replaces any existing value under the same key, so repeated SetCache calls overwrite the
 * previous entry.
 */
using System;

using System.Web;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// Provides cached resources data
	/// </summary>
	public static class BXDataCache
	{
		/// <summary>
		/// Returns null when the key is absent, expired or evicted.
		/// </summary>
		public static object GetCache(string cacheKey)
		{
			return HttpRuntime.Cache[cacheKey];
		}

		public static void SetCache(string cacheKey, object cacheValue)
		{
			HttpRuntime.Cache.Insert(cacheKey, cacheValue);
		}

		public static void SetCache(string cacheKey, object cacheValue, CacheDependency cacheDependency)
		{
			HttpRuntime.Cache.Insert(cacheKey, cacheValue, cacheDependency);
		}

		public static void SetCache(string cacheKey, object cacheValue, CacheDependency cacheDependency, DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			HttpRuntime.Cache.Insert(cacheKey, cacheValue, cacheDependency, absoluteExpiration, slidingExpiration);
		}

		/// <summary>
		/// Expires at the given absolute time with no sliding renewal, so reads do not extend the
		/// entry's life.
		/// </summary>
		public static void SetCache(string cacheKey, object cacheValue, DateTime absoluteExpiration)
		{
			HttpRuntime.Cache.Insert(cacheKey, cacheValue, null, absoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration);
		}

		public static void RemoveCache(string cacheKey)
		{
			if (HttpRuntime.Cache[cacheKey] != null)
			{
				HttpRuntime.Cache.Remove(cacheKey);
			}
		}

	}
}
