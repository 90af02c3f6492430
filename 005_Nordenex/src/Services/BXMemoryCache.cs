namespace Nordenex.Services
{
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.Caching;
	using Nordenex;
	using Nordenex.Configuration;

	public sealed class BXMemoryCache : IBXCache, IEnumerable
	{
		/// <summary>
		/// Value that indicates that cached item is not expiring.
		/// </summary>
		public static readonly DateTime NoAbsoluteExpiration = DateTime.MaxValue;
		/// <summary>
		/// Used to tell BXCache there is no sliding expiration value.
		/// </summary>
		public static readonly TimeSpan NoSlidingExpiration = TimeSpan.Zero;

		#region private members
		private IBXCache _applicationCache;
		private IBXCache _requestCache;
		private IBXCache _sessionCache;

		private ContextExpiration _defaultContext = ContextExpiration.Application;
		#endregion

		public BXMemoryCache()
		{
			_applicationCache = new BXMemoryApplicationCache();
			_requestCache = new BXMemoryRequestCache();
			_sessionCache = new BXMemorySessionCache();
		}

		#region Cache managment properties
		/// <summary>
		/// Returns application level cache which lives during primary application domain lifetime.
		/// </summary>
		public IBXCache Application
		{
			get { return _applicationCache; }
		}
		/// <summary>
		/// Returns session level cache wich lives during user's session live time. 
		/// Default session timeout value could be configured in web.config.
		/// </summary>
		public IBXCache Session
		{
			get { return _sessionCache; }
		}
		/// <summary>
		/// Returns request level cache that existst only during your page is loaded and request is processed.
		/// </summary>
		public IBXCache Request
		{
			get { return _requestCache; }
		}
		/// <summary>
		/// Defines which level of caching should be used. It is used as defaul cache context for all cache finctions.
		/// </summary>
		public ContextExpiration DefaultContext
		{
			get { return _defaultContext; }
			set { _defaultContext = value; }
		}

		public IBXCache DefaultCache
		{
			get
			{
				// Each context picks its cache. When no branch matches, null is returned.
				if (DefaultContext == ContextExpiration.Application)
					return Application;
				if (DefaultContext == ContextExpiration.SessionContext)
					return Session;
				if(DefaultContext == ContextExpiration.RequestContext)
					return Request;

				return null;
			}
		}

		#endregion

		#region IBXCache methods

		public object Add(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration,
			TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
		{
			// Every guarded member returns a neutral result (null, 0 or false), or does nothing,
			// when there is no default cache.
			if (DefaultCache == null)
				return null;
			return DefaultCache.Add(key, value, dependencies, absoluteExpiration, slidingExpiration, priority,
				onRemoveCallback);
		}

		#region Get<T> methods
		public object Get(string key)
		{
			if (DefaultCache == null)
				return null;
			return DefaultCache.Get(key);
		}
		#endregion

		#region Insert methods
		public void Insert(string key, object value)
		{
			if (DefaultCache == null)
				return;
			DefaultCache.Insert(key, value);
		}

		public void Insert(string key, object value, CacheDependency dependencies)
		{
			if (DefaultCache == null)
				return;
			DefaultCache.Insert(key, value, dependencies);
		}

		public void Insert(string key, object value, CacheDependency dependencies, DateTime absoluteExpiration,
			TimeSpan slidingExpiration)
		{
			if (DefaultCache == null)
				return;
			DefaultCache.Insert(key, value, dependencies, absoluteExpiration, slidingExpiration);
		}

		public void Insert(
			string key,
			object value,
			CacheDependency dependencies,
			DateTime absoluteExpiration,
			TimeSpan slidingExpiration,
			CacheItemPriority priority,
			CacheItemRemovedCallback onRemoveCallback)
		{
			if (DefaultCache == null)
				return;
			DefaultCache.Insert(key, value, dependencies, absoluteExpiration, slidingExpiration, priority, onRemoveCallback);
		}
		#endregion

		#region Remove<T> methods

		public object Remove(string key)
		{
			if (DefaultCache == null)
				return null;
			return DefaultCache.Remove(key);
		}
		#endregion

		public IBXCache<T> GetTyped<T>()
		{
			if(DefaultCache == null)
				return null;

			return DefaultCache.GetTyped<T>();
		}

		public int RemoveGroup(string group)
		{
			if (DefaultCache == null)
				return 0;

			return DefaultCache.RemoveGroup(group);
		}
		#endregion

		public void RemoveAll()
		{
			if (DefaultCache == null)
				return;
			DefaultCache.RemoveAll();
		}

		public bool SetCacheOpt(string option, object value)
		{
			if (DefaultCache == null)
				return false;
			return DefaultCache.SetCacheOpt(option, value);
		}

		public object GetCacheOpt(string option)
		{
			if (DefaultCache == null)
				return false;
			return DefaultCache.GetCacheOpt(option);
		}

		#region Statistical Members
		public int Count
		{
			// This member and the others below read DefaultCache directly, with no null check.
			get { return DefaultCache.Count; }
		}

		public long EffectivePercentagePhysicalMemoryLimit
		{
			get { return DefaultCache.EffectivePercentagePhysicalMemoryLimit; }
		}

		public long EffectivePrivateBytesLimit
		{
			get { return DefaultCache.EffectivePrivateBytesLimit; }
		}
		#endregion

		#region IBXCache Members


		public object this[string key]
		{
			get
			{
				return DefaultCache[key];
			}
			set
			{
				DefaultCache[key] = value;
			}
		}

		#endregion

		#region IBXCache Members


		public string CacheID
		{
			get
			{
				return DefaultCache.CacheID;
			}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return DefaultCache.GetEnumerator();
		}

		#endregion
	}
}
