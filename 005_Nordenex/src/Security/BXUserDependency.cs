/*
 * Provides ASP.NET cache dependencies tied to a user, identified by user name and provider name,
 * so cached entries can be invalidated when that user changes. Each new dependency registers
 * itself under a normalized UserKey in a static dictionary guarded by gate. Reset, for one user or
 * for all users, marks the matching dependencies changed and then removes them from their lists.
 * Disposal also takes a dependency out of its list.
 */
using System;
using System.Collections.Generic;
using System.Web.Caching;

namespace Nordenex.Security
{
	internal class BXUserDependency : CacheDependency
	{
		public static void Reset()
		{
			lock(gate)
			{
				foreach (List<BXUserDependency> list in users.Values)
				{
					// Iterating a copy means that removals from the list during notification do
					// not break the loop, for example by DependencyDispose running on this same
					// thread under the reentrant lock.
					List<BXUserDependency> deps = new List<BXUserDependency>(list);
					foreach (BXUserDependency dep in deps)
						dep.ResetDependency();
					foreach (BXUserDependency dep in deps)
						list.Remove(dep);
					deps.Clear();
					// Only the dependencies just reset are dropped, so one registered during this
					// reset stays in the list and a later reset still reaches it.
				}
			}
		}

		public static void Reset(string username, string provider)
		{
			UserKey key = new UserKey(username, provider);
			lock(gate)
			{
				List<BXUserDependency> list;
				// An unknown user does nothing; an emptied list stays in the dictionary for later
				// registrations.
				if (users.TryGetValue(key, out list))
				{
					List<BXUserDependency> deps = new List<BXUserDependency>(list);
					foreach (BXUserDependency dep in deps)
						dep.ResetDependency();
					foreach (BXUserDependency dep in deps)
						list.Remove(dep);
					deps.Clear();
				}
			}
		}

		private static Dictionary<UserKey, List<BXUserDependency>> users = new Dictionary<UserKey, List<BXUserDependency>>();
		private static object gate = new object();

		private struct UserKey : IEquatable<UserKey>
		{
			public string Name;
			public string Provider;

			public UserKey(string name, string provider)
			{
				// Null and empty names both become null, and names are lowercased so lookups
				// ignore case.
				Name = string.IsNullOrEmpty(name) ? null : name.ToLowerInvariant();

				// A missing provider and the alias "self" are resolved to the current provider's
				// name, as BXUserManager.GetProviderName does, so every form selects the same user.
				if (BXUserManager.Provider != null && (string.IsNullOrEmpty(provider) || string.Equals(provider, "self", StringComparison.InvariantCultureIgnoreCase)))
					provider = BXUserManager.Provider.Name;

				Provider = string.IsNullOrEmpty(provider) ? null : provider.ToLowerInvariant();
			}

			public override int GetHashCode()
			{
				// Null parts add nothing, so "ab" with provider "c" and "a" with "bc" share a
				// hash; Equals still tells them apart.
				return (Name + Provider).GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is UserKey)) return false;
				return Equals((UserKey)obj);
			}

			public bool Equals(UserKey other)
			{
				return
					string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase) &&
					string.Equals(Provider, other.Provider, StringComparison.InvariantCultureIgnoreCase);
			}
		}

		private bool disposed;
		private UserKey user;

		public BXUserDependency(string username, string provider)
		{
			user = new UserKey(username, provider);

			lock(gate)
			{
				List<BXUserDependency> list;
				if (!users.TryGetValue(user, out list))
					users.Add(user, list = new List<BXUserDependency>());
				list.Add(this);
			}

			// Runs only after registration, completing CacheDependency setup for the instance.
			FinishInit();
		}

		private void ResetDependency()
		{
			// Stamps the change time and notifies the cache, which invalidates every entry
			// depending on this instance.
			SetUtcLastModified(DateTime.UtcNow);
			NotifyDependencyChanged(this, EventArgs.Empty);
		}

		protected override void DependencyDispose()
		{
			// The flag makes repeated disposal skip both the unregistering and the base call.
			if (disposed) return;

			lock(gate)
			{
				List<BXUserDependency> list;
				if (users.TryGetValue(user, out list))
					list.Remove(this);
			}

			base.DependencyDispose();
			disposed = true;
		}
	}
}
