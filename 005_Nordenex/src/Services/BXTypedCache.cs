/*
 * Wraps an IBXCache and casts values on the way out. Get and Remove return the stored value only
 * when it is a T, so a missing key, a null or a value of another type all give default(T), for
 * example 0 when T is int.
 */
using System;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// Typed view of a cache: values that are not of type T read as default(T).
	/// </summary>
	internal sealed class BXTypedCache<T> : IBXCache<T>
	{
		private IBXCache cache;

		public BXTypedCache(IBXCache cache)
		{
			this.cache = cache;
		}

		public T Get(string key)
		{
			object value = cache.Get(key);
			return value is T ? (T)value : default(T);
		}

		public void Insert(string key, T value)
		{
			// The value goes in as object, with no expiry.
			cache.Insert(key, value);
		}

		public void Insert(string key, T value, CacheDependency dependencies, DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			cache.Insert(key, value, dependencies, absoluteExpiration, slidingExpiration);
		}

		public T Remove(string key)
		{
			object value = cache.Remove(key);
			return value is T ? (T)value : default(T);
		}

		public T this[string key]
		{
			get { return Get(key); }
			set { Insert(key, value); }
		}
	}
}
