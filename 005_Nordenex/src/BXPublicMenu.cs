/*
 * Caches and serves the navigation menus of every active site, keyed by site, menu type and
 * site-relative uri. A menu lookup goes through GetMenuByUriInternal: it checks the nested
 * menuItems cache and falls back to a parent uri. On a miss it asks GeneratePublicMenu listeners,
 * then reads a '<menuType>.menu' XML file from the folder, stores what it found and runs the
 * lookup again. Site maps and menu trees come from following item links recursively with that same
 * lookup. Breadcrumbs walk Parent links of items in the built site map. Entries with a null
 * RequestDate are pinned by the site map and escape age-based trimming.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nordenex.Modules;
using Nordenex.DataTypes;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Nordenex.Configuration;
using Nordenex.Services.Text;
using System.Collections;
using Nordenex.Services;
using Nordenex.UI;
using Nordenex.IO;
using Nordenex.DataLayer;
using System.Resources;
using System.Web;

namespace Nordenex
{
	/// <summary>
	/// Process-wide cache of menus, site maps and breadcrumbs for every active site. The caches are
	/// keyed by site, then menu type, then site-relative uri. Writers take syncLock and re-check
	/// their condition inside the lock, and readers look entries up under it too.
	/// </summary>
	[BXMessageReceiver]
	public class BXPublicMenu
	{
		#region Singleton

		/// <summary>
		/// Used both for creating the singleton and for the cache lookups and writes below. C# lock
		/// is re-entrant on the same thread, so the nested lock blocks in ClearOldRecords,
		/// ClearSiteMap and the recursive GetMenuByUriInternal calls do not deadlock.
		/// </summary>
		private static object syncLock = new object();
		private static BXPublicMenu menu = null;
		public static BXPublicMenu Menu
		{
			get
			{
				// Double-checked creation: the outer test skips the lock once the instance exists.
				// The inner test stops two threads that both saw null from each running the
				// constructor, which queries the site list and options.
				if (menu == null)
				{
					lock (syncLock)
					{
						if (menu == null)
							menu = new BXPublicMenu();
					}
				}

				return menu;
			}
		}

		#endregion

		/// <summary>
		/// Treats two urls as equal when they reach the same application page. Paths are normalized
		/// by GetRawPath (application root, 'Default.aspx' and one trailing slash removed, case
		/// ignored) and queries by GetUniformedQueryString (parameters sorted). It is the key
		/// comparer of the uri-level cache and of the visited-link sets used while building trees.
		/// </summary>
		private class WebApplicationUrlComparer : StringComparer
		{
			#region StringComparer Members

			/// <summary>
			/// Orders null before any string. Otherwise it compares normalized paths ignoring case
			/// and, only when those are equal, the sorted queries with case. Example with the
			/// application at '/': 'a/Default.aspx?y=2&amp;x=1' gives path 'a' and query
			/// '?x=1&amp;y=2', and 'a/?x=1&amp;y=2' gives the same pair, so the result is 0.
			/// </summary>
			public override int Compare(String x, String y)
			{
				// Handle case where either objects x or y
				// are null or empty
				#region Empty and Null Cases

				if (object.ReferenceEquals(x, y))
				{
					// Same reference, which also covers both arguments being null.
					return 0;
				}

				if (x == null)
				{
					return -1;
				}

				if (y == null)
				{
					return 1;
				}

				#endregion

				// Break each string into uri part and query part
				string uriPart1, queryPart1;
				// Both inputs are split first so the path and query parts can be normalized by
				// different rules.
				GetPathAndQueryParts(x, out uriPart1, out queryPart1);

				string uriPart2, queryPart2;
				GetPathAndQueryParts(y, out uriPart2, out queryPart2);

				// Compare uri parts
				#region Uri Vs. Uri

				// Get relevant uri parts for comparison
				uriPart1 = GetRawPath(uriPart1);
				// GetRawPath returns the input unchanged if VirtualPathUtility throws, so such
				// paths are compared as written.
				uriPart2 = GetRawPath(uriPart2);

				// Compare uri parts relevant for comparison
				int retVal = String.Compare(uriPart1, uriPart2, StringComparison.InvariantCultureIgnoreCase);

				// A path difference decides the order without looking at the queries.
				if (retVal != 0)
				{
					return retVal;
				}

				#endregion

				// Compare query parts
				#region Query Vs. Query

				// Get relevant parts for query comparison
				string queryPart1Cleansed =
					String.IsNullOrEmpty(queryPart1) ? String.Empty : GetUniformedQueryString(queryPart1);

				// A missing query becomes the empty string, which sorts before any '?…' form.
				string queryPart2Cleansed =
					String.IsNullOrEmpty(queryPart2) ? String.Empty : GetUniformedQueryString(queryPart2);

				// Perform Query Comparison
				retVal = String.Compare(queryPart1Cleansed, queryPart2Cleansed, StringComparison.InvariantCulture);

				#endregion

				return retVal;
			}

			/// <summary>
			/// Instances carry no state, so any two comparers of this type compare alike and count
			/// as equal; GetHashCode below returns one constant to match.
			/// </summary>
			public override bool Equals(object obj)
			{
				WebApplicationUrlComparer comparer = obj as WebApplicationUrlComparer;

				if (comparer == null)
					return false;

				return true;
			}

			public override bool Equals(String x, String y)
			{
				return Compare(x, y) == 0;
			}

			public override int GetHashCode()
			{
				// Fixed value: every instance hashes the same, consistent with Equals(object).
				int hashCode = "WebApplicationUrlComparer".GetHashCode();
				return ~hashCode;
			}

			/// <summary>
			/// Guards the url-to-hash dictionary kept in the ASP.NET cache, which all requests
			/// share.
			/// </summary>
			private static object _hashCodeCacheLock = new object();

			/// <summary>
			/// Returns a hash stored earlier under the exact raw string. Returns false for a null
			/// or empty key, or when the dictionary is not in HttpContext.Current.Cache. Needs a
			/// current HTTP context.
			/// </summary>
			private static bool TryGetHashCodeFromCache(
				String obj,
				ref int code)
			{
				if (String.IsNullOrEmpty(obj))
					return false;

				string cacheKey = "BXWebAppUrlCmp$Cache";
				Dictionary<String, int> cache =
					HttpContext.Current.Cache[cacheKey] as Dictionary<String, int>;

				if (cache == null)
					return false;

				lock (_hashCodeCacheLock)
				{
					return cache.TryGetValue(obj, out code);
				}
			}

			/// <summary>
			/// Stores a hash under the raw string, creating the shared dictionary when the cache
			/// holds none. Null or empty keys are not stored.
			/// </summary>
			private static void PutGetHashCodeInCache(
					String obj,
					int code)
			{
				if (String.IsNullOrEmpty(obj))
					return;

				lock (_hashCodeCacheLock)
				{
					string cacheKey = "BXWebAppUrlCmp$Cache";
					Dictionary<String, int> cache =
						HttpContext.Current.Cache[cacheKey] as Dictionary<String, int>;

					if (cache != null)
					{
						cache[obj] = code;
						return;
					}

					// cache is null...
					{
						// A new dictionary is inserted with no absolute or sliding expiration and
						// normal priority; the ASP.NET cache may still drop it under memory
						// pressure, after which it is rebuilt on demand.
						cache = new Dictionary<String, int>();
						cache[obj] = code;

						HttpContext.Current.Cache.Insert(
							cacheKey,
							cache,
							null,
							System.Web.Caching.Cache.NoAbsoluteExpiration,
							System.Web.Caching.Cache.NoSlidingExpiration,
							System.Web.Caching.CacheItemPriority.Normal,
							null
							);
					}
				}
			}

			/// <summary>
			/// Hashes the same normalized form Compare uses, lowered invariantly, so any two
			/// strings Compare calls equal get equal hashes. Example: 'a/?x=1&amp;y=2' hashes
			/// 'a?x=1&amp;y=2'. Results are memoized per raw string. The second cache lookup inside
			/// the lock keeps two threads from computing and storing the same entry.
			/// </summary>
			public override int GetHashCode(String obj)
			{
				if (obj == null)
					throw new ArgumentNullException("obj");

				// seek hash code in cache
				int hashCode = 0;
				if (TryGetHashCodeFromCache(obj, ref hashCode))
					return hashCode;

				lock (_hashCodeCacheLock)
				{
					// seek hash code in cache again
					if (TryGetHashCodeFromCache(obj, ref hashCode))
						return hashCode;

					// get uri and query
					string uriPart, queryPart;
					GetPathAndQueryParts(obj, out uriPart, out queryPart);

					// process the uri part
					uriPart = GetRawPath(uriPart);

					// process the query part
					string queryPartCleansed =
						String.IsNullOrEmpty(queryPart) ? String.Empty : GetUniformedQueryString(queryPart);

					// concatinate them
					string modifiedObj =
						String.IsNullOrEmpty(queryPartCleansed) ? uriPart : uriPart + queryPartCleansed;

					// calculate hash code
					hashCode = modifiedObj.ToLowerInvariant().GetHashCode();

					// cache it if not found in cache before
					PutGetHashCodeInCache(obj, hashCode);

					return hashCode;
				}
			}

			/// <summary>
			/// Splits a url into an absolute virtual path under the application root and the text
			/// after '?'. Input starting with '~/' is mapped onto the application root, and any
			/// query in it stays part of the path. Other input loses leading './', '../' and one
			/// '/', then is prefixed with the application root. So '/x' is read relative to the
			/// application, not the server root.
			/// </summary>
			public static void GetPathAndQueryParts(string uri, out string path, out string query)
			{
				if (String.IsNullOrEmpty(uri))
				{
					path = String.Empty;
					query = String.Empty;
					return;
				}

				// case 1: app-relative uri e.g. ~/b24/wiki/Default.aspx?PageId=1
				#region
				if (uri.StartsWith("~", StringComparison.Ordinal))
				{
					// A bare '~' or '~/' is the application root itself, returned without a
					// trailing slash added.
					if ((String.Equals(uri, "~/")) || (String.Equals(uri, "~")))
					{
						path = HttpRuntime.AppDomainAppVirtualPath;
						query = String.Empty;
						return;
					}

					// Anything else starting with '~', such as '~x', is rejected with
					// ArgumentException.
					if (!uri.StartsWith("~/", StringComparison.Ordinal))
					{
						throw new ArgumentException(
							String.Format("'{0}' is not valid virtual path!", uri));
					}

					string appDomainRoot =
						VirtualPathUtility.AppendTrailingSlash(HttpRuntime.AppDomainAppVirtualPath);
					// Example with the application at '/app': '~/b/c.aspx' becomes '/app/' +
					// 'b/c.aspx' = '/app/b/c.aspx'.
					path = appDomainRoot + uri.Substring(2);
					query = String.Empty;
					return;
				}
				#endregion

				// case 2: root-relative path e.g. /b24/wiki/Default.aspx?PageId=1
				#region

				// ensure it's root-relative
				string rootRelativeUri = uri;
				// Strips one './' or '../' per pass: '../../a' becomes 'a'. The ternary picks
				// length 3 for '../' and 2 for './'.
				while (rootRelativeUri.StartsWith("./", StringComparison.Ordinal) ||
					   rootRelativeUri.StartsWith("../", StringComparison.Ordinal))
				{
					rootRelativeUri = rootRelativeUri.Substring(
						rootRelativeUri.StartsWith("../") ? 3 : 2);
				}

				if (rootRelativeUri.StartsWith("/", StringComparison.Ordinal))
					rootRelativeUri = rootRelativeUri.Substring(1);

				// Example with the application at '/app': '/x/y?z=1' becomes 'x/y?z=1' and then
				// '/app/x/y?z=1'.
				rootRelativeUri =
					VirtualPathUtility.AppendTrailingSlash(HttpRuntime.AppDomainAppVirtualPath) +
					rootRelativeUri;

				int queryIdx = rootRelativeUri.IndexOf('?');

				// The path keeps everything before the first '?', and the query everything after
				// it, without the '?'.
				if (queryIdx > 0)
				{
					path = rootRelativeUri.Substring(0, queryIdx);
					query = rootRelativeUri.Substring(queryIdx + 1);
					return;
				}

				if (queryIdx == 0)
				{
					path = String.Empty;
					query = rootRelativeUri;
					return;
				}

				// No '?' found: the whole prefixed string is the path.
				path = rootRelativeUri;
				query = String.Empty;
				#endregion
			}

			/// <summary>
			/// Reduces a virtual path to the form used in comparisons. With the application at
			/// '/app', '/app/dir/Default.aspx' goes to '~/dir/Default.aspx', 'dir/Default.aspx',
			/// 'dir/' and finally 'dir'. The application root itself reduces to the empty string.
			/// If any VirtualPathUtility call throws, the input is returned unchanged.
			/// </summary>
			private static string GetRawPath(string virtualPath)
			{
				// case -1: special cases
				#region

				if (String.IsNullOrEmpty(virtualPath))
					return String.Empty;

				#endregion

				try
				{
					// case 0: convert to app-relative path
					#region

					string appRelativePath = virtualPath;

					// Already app-relative input ('~/…') skips the conversion.
					if (!VirtualPathUtility.IsAppRelative(virtualPath))
					{
						appRelativePath = VirtualPathUtility.ToAppRelative(virtualPath);
					}
					#endregion

					// case 1: remove application path
					#region

					appRelativePath = appRelativePath.Length > 1 ? appRelativePath.Substring(2) : String.Empty;

					// The application root gives an empty string here and needs no further
					// trimming.
					if (String.IsNullOrEmpty(appRelativePath))
					{
						return appRelativePath;
					}
					#endregion

					// case 2: remove Default.aspx file
					#region

					int idxDefaultAspx =
						appRelativePath.IndexOf("Default.aspx", StringComparison.OrdinalIgnoreCase);

					// IndexOf finds 'Default.aspx' anywhere, ignoring case, and everything from
					// there on is cut: 'dir/default.aspx' becomes 'dir/'.
					if (idxDefaultAspx >= 0)
						appRelativePath = appRelativePath.Substring(0, idxDefaultAspx);

					// A path that was only 'Default.aspx' reduces to empty, meaning the
					// application root.
					if (String.IsNullOrEmpty(appRelativePath))
					{
						return appRelativePath;
					}
					#endregion

					// case 3: remove trailing slash
					#region

					if (appRelativePath.EndsWith("/", StringComparison.Ordinal))
						appRelativePath = appRelativePath.Substring(0, appRelativePath.Length - 1);
					#endregion

					// Only one trailing slash is removed.
					return appRelativePath;
				}
				catch (Exception)
				{
					// Conversion failures fall back to the raw input so comparison can still
					// proceed.
					return virtualPath;
				}
			}

			/// <summary>
			/// The first two steps of GetRawPath exposed on their own: '/app/x/' with the
			/// application at '/app' gives 'x/'. Returns the input unchanged if conversion throws.
			/// </summary>
			public static string RemoveApplicationPath(string virtualPath)
			{
				if (String.IsNullOrEmpty(virtualPath))
					return String.Empty;

				try
				{
					// convert to app-relative path
					if (!VirtualPathUtility.IsAppRelative(virtualPath))
						virtualPath = VirtualPathUtility.ToAppRelative(virtualPath);

					// remove application path
					return virtualPath.Length > 1 ? virtualPath.Substring(2) : String.Empty;
				}
				catch (Exception)
				{
					return virtualPath;
				}
			}

			/// <summary>
			/// Cuts from the first 'Default.aspx', ignoring case: 'dir/Default.aspx' becomes
			/// 'dir/'. Paths without it are returned as is.
			/// </summary>
			public static string RemoveDefault(string virtualPath)
			{
				if (String.IsNullOrEmpty(virtualPath))
					return String.Empty;

				const string defaultPage = "Default.aspx";
				int idxDefaultAspx =
					virtualPath.IndexOf(defaultPage, StringComparison.OrdinalIgnoreCase);

				if (idxDefaultAspx < 0)
					return virtualPath;

				return virtualPath.Substring(0, idxDefaultAspx);
			}

			/// <summary>
			/// Removes at most one trailing '/': 'a//' becomes 'a/'.
			/// </summary>
			public static string RemoveTrailingSlash(string virtualPath)
			{
				if (String.IsNullOrEmpty(virtualPath))
					return String.Empty;

				if (!virtualPath.EndsWith("/", StringComparison.Ordinal))
					return virtualPath;

				return virtualPath.Substring(0, virtualPath.Length - 1);
			}

			/// <summary>
			/// Canonical form of a query so parameter order does not matter. Leading spaces, tabs
			/// and '?' are trimmed, and the text is split on '&amp;'. The pieces are sorted
			/// ordinally and rejoined with a leading '?'. Example: 'b=2&amp;a=1' gives
			/// '?a=1&amp;b=2'. Empty pieces are kept: 'a=1&amp;&amp;b=2' sorts to '', 'a=1', 'b=2'
			/// and yields '?&amp;a=1&amp;b=2'.
			/// </summary>
			public static string GetUniformedQueryString(string query)
			{
				if (!String.IsNullOrEmpty(query))
				{
					query = query.TrimStart(new char[] { ' ', '\t', '?' });
				}

				int queryLength = String.IsNullOrEmpty(query) ? 0 : query.Length;

				// A query that was only whitespace or '?' counts as empty.
				if (queryLength == 0)
					return String.Empty;

				string[] queryArray = query.Split(new char[] { '&' });
				int queryArrayLength = queryArray != null ? queryArray.Length : 0;

				if (queryArrayLength == 0)
					return String.Empty;

				// Ordinal sort, so parameter names and values are ordered case-sensitively by code
				// point.
				Array.Sort<string>(
					queryArray,
					delegate(string x, string y)
					{
						return String.Compare(x, y, StringComparison.Ordinal);
					}
				);

				StringBuilder sb = new StringBuilder();

				for (int i = 0; i < queryArrayLength; ++i)
				{
					// The first piece gets '?' and the rest '&'; an empty first piece leaves just
					// '?' so the next one is joined with '&'.
					sb.Append((sb.Length > 0) ? '&' : '?');
					sb.Append(queryArray[i]);
				}

				return sb.ToString();
			}

			#endregion
		}

		// most used class in the project
		// should be fast enough :)
		private class UriInfo : Dictionary<string, BXUriItemCollection>
		{
			/// <summary>
			/// Innermost cache level, uri to entry, keyed with _menuItemComparer. So 'dir', 'dir/'
			/// and 'dir/Default.aspx' share one entry, and so do queries that differ only in
			/// parameter order.
			/// </summary>
			public UriInfo()
				: base(_menuItemComparer) // urls
			{
			}
		}

		private class MenuTypeInfo : Dictionary<string, UriInfo>
		{
			/// <summary>
			/// Menu type names are matched ignoring case at this level.
			/// </summary>
			public MenuTypeInfo():base(StringComparer.OrdinalIgnoreCase) { }
		}

		private class SiteInfo : Dictionary<string, MenuTypeInfo>
		{
			/// <summary>
			/// Site ids are matched ignoring case at this level.
			/// </summary>
			public SiteInfo() : base(StringComparer.OrdinalIgnoreCase) { }
		}

		private class SiteMapInfo : Dictionary<string, BXPublicMenuItemCollection>
		{
			/// <summary>
			/// One built site map per site id, matched ignoring case.
			/// </summary>
			public SiteMapInfo():base(StringComparer.OrdinalIgnoreCase) { }
		}

		/// <summary>
		/// One cached menu entry. ItemCollection is null when the uri has no menu of its own; the
		/// lookup then goes to ParentLevelUri or to the parent folder. RequestDate is the last
		/// request time used for trimming. Null marks an entry in use by the site map, which
		/// ClearOldRecords never removes. VaryByQuery says whether different queries need separate
		/// entries.
		/// </summary>
		private class BXUriItemCollection
		{
			public BXPublicMenuItemCollection ItemCollection;
			public DateTime? RequestDate;
			public bool VaryByQuery;
			public string ParentLevelUri;

			public BXUriItemCollection(BXPublicMenuItemCollection itemCollection, bool varyByQuery, string parentLevelUri)
			{
				this.ItemCollection = itemCollection;
				this.VaryByQuery = varyByQuery;
				this.ParentLevelUri = parentLevelUri;
			}

			/// <summary>
			/// The overload without a date leaves RequestDate null, which the cache reads as pinned
			/// until a stamp is set.
			/// </summary>
			public BXUriItemCollection(BXPublicMenuItemCollection itemCollection, bool varyByQuery, string parentLevelUri, DateTime? requestDate) :
				this(itemCollection, varyByQuery, parentLevelUri)
			{
				this.RequestDate = requestDate;
			}
		}

		/// <summary>
		/// Result a GeneratePublicMenu listener returns, either alone for the requested uri or as
		/// values of a dictionary keyed by uri. ItemList null means no menu of its own.
		/// ParentLevelUri names the uri whose menu stands in. VaryByQuery true keeps entries for
		/// different queries apart.
		/// </summary>
		public class BXLoadMenuCommandParameter
		{
			public bool VaryByQuery;
			public IEnumerable<BXPublicMenuItem> ItemList;
			public string ParentLevelUri;

			public BXLoadMenuCommandParameter(IEnumerable<BXPublicMenuItem> itemList, bool varyByQuery, string parentLevelUri)
			{
				this.ItemList = itemList;
				this.VaryByQuery = varyByQuery;
				this.ParentLevelUri = parentLevelUri;
			}
		}

		#region Private Fields
		/// <summary>
		/// Orders items by Sort ascending; shared by the file loader, the event loader and Save.
		/// </summary>
		private static BXPublicMenuItemSortComparer itemSortComparer = new BXPublicMenuItemSortComparer();

		/// <summary>
		/// Static, so it exists before the singleton builds its first UriInfo.
		/// </summary>
		private static readonly WebApplicationUrlComparer _menuItemComparer =
			new WebApplicationUrlComparer();

		/// <summary>
		/// Soft limit on entries for one site and menu type, checked by ClearOldRecords. Each trim
		/// resets it to the number of pinned entries plus 500. It is one field shared by all sites
		/// and menu types.
		/// </summary>
		private int maxNumberOfRecords;

		/* 
		  Structure of siteMapMenuTypes:
   [
	{ site#1 :
		[type#1, type#2, ..., type#N] // depth 0 contains menu type#1
									  // depth 1 contains all other menu types

	},

	{ site#2 :
		[type#1, type#2, ..., type#N]  // depth 0 contains menu type#1
									   // depth 1 contains all other menu types

	},

	...

	{ site#N :
		[type#1, type#2, ..., type#N]  // depth 0 contains menu type#1
									   // depth 1 contains all other menu types

	},

   ]
		*/

		private Dictionary<string, string[]> siteMapMenuTypes;

		/* 
		  Structure of siteMapNumberOfLevels:
   [
	{ site#1 : number } // max nested level for site1

	{ site#2 : number } // max nested level for site2

	{ site#N : number } // max nested level for siteN
   ]
		*/

		private Dictionary<string, int> siteMapNumberOfLevels;

		/* 	
		 Structure of systemSites:
 [
	{ site#1 : path to site1 root },
	{ site#2 : path to site2 root },
	{ site#3 : path to site3 root },
	{ site#4 : path to site4 root },
	...
	{ site#N : path to siteN root }
 ]
		*/
		private Dictionary<string, string> systemSites;

		/* 	
		 Structure of systemMenuTypes:
 [
    { site#1 :
		 [menuTypeA, menuTypeB, menuTypeC]
	},

	{ site#2 :
		 [menuTypeA, menuTypeB, menuTypeC]
	},

	{ site#N :
		 [menuTypeA, menuTypeB, menuTypeC]
	}
 ]
		*/
		private Dictionary<string, List<string>> systemMenuTypes;

		/*
		  Structure of menuItems:
   [
	// for each site cache all loaded menus
	{site#1:
		 [
		  // for each menu type (top, left, bottom, etc.) cache all loaded menus
		  {menuTypeA:
				[
					// for each uri (aspx page or directory) cache all loaded menus
					{uri#1 : menu},
					{uri#2 : menu},
					{uri#3 : menu},
					{uri#4 : menu},
					...
					{uri#N : menu}
				]
		  },

		  {menuTypeB:

		  },

		  ...

		  {menuTypeZ:

		  }
		 ]
	},

	{site#2:
		[...]
	},

	...

	{site#N:
		[...]
	}
   ]
		 */

		private SiteInfo menuItems;

		/*
		  Structure of siteMap:
		 [
		 // for each site cache site map
			{site#1: map},
			{site#2: map},
			{site#3: map},
			{site#4: map},
			...
			{site#N: map}
		 ]
		*/

		private SiteMapInfo siteMap;
		#endregion

		#region Constructors

		/// <summary>
		/// Builds empty caches and reads the active sites. Each site's directory, as a relative
		/// path, goes into systemSites. Its menu type codes go into systemMenuTypes, taken from the
		/// site's 'MenuTypes' option or, when that yields no key, from the global one. The option
		/// is a serialized dictionary; only its keys (type codes) are used here.
		/// </summary>
		protected BXPublicMenu()
		{
			this.systemSites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			this.systemMenuTypes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			this.menuItems = new SiteInfo();
			this.siteMap = new SiteMapInfo();
			this.siteMapMenuTypes = new Dictionary<string, string[]>();
			this.siteMapNumberOfLevels = new Dictionary<string, int>();
			this.maxNumberOfRecords = 1000;

			// Only sites marked active are loaded; public methods reject other site ids until
			// RefreshSettings runs after a change.
			BXSiteCollection sitesColl = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Active, BXSqlFilterOperators.Equal, true)), null);

			foreach (BXSite site in sitesColl)
			{
				// filling systemSites
				systemSites.Add(site.Id, BXPath.ToRelativePath(BXPath.Trim(site.Directory)));

				// filling systemMenuTypes
				systemMenuTypes.Add(site.Id, new List<string>());

				// Set when the site option supplied at least one type; an empty site dictionary
				// still falls through to the global option.
				bool found = false;

				string optionsValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty, site.Id);
				if (!string.IsNullOrEmpty(optionsValue))
				{
					IDictionary dictionary = BXSerializer.Deserialize(optionsValue) as IDictionary;
					if (dictionary != null)
					{
						foreach (DictionaryEntry entry in dictionary)
						{
							systemMenuTypes[site.Id].Add(entry.Key.ToString());
							found = true;
						}
					}
				}

				// Global 'MenuTypes' option read without a site id, used when the site has none of
				// its own.
				if (!found)
				{
					optionsValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty);
					if (!string.IsNullOrEmpty(optionsValue))
					{
						IDictionary dictionary = BXSerializer.Deserialize(optionsValue) as IDictionary;

						if (dictionary != null)
						{
							foreach (DictionaryEntry entry in dictionary)
							{
								systemMenuTypes[site.Id].Add(entry.Key.ToString());
							}
						}
					}
				}
			}
		}

		#endregion

		#region Public Methods
		#region Service Methods

		/// <summary>
		/// Refreshes menu settings and clear cached items
		/// </summary>
		public void RefreshSettings()
		{
			// Rebuilds every field with the constructor's steps while holding syncLock, discarding
			// all cached menus and site maps. Until it runs, newly activated sites or changed menu
			// type options stay unseen.
			lock (syncLock)
			{
				this.systemSites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				this.systemMenuTypes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
				this.menuItems = new SiteInfo();
				this.siteMap = new SiteMapInfo();
				this.siteMapMenuTypes = new Dictionary<string, string[]>();
				this.siteMapNumberOfLevels = new Dictionary<string, int>();
				this.maxNumberOfRecords = 1000;
				
				BXSiteCollection sitesColl = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Active, BXSqlFilterOperators.Equal, true)), null);

				foreach (BXSite site in sitesColl)
				{
					// filling systemSites
					systemSites.Add(site.Id, BXPath.ToRelativePath(BXPath.Trim(site.Directory)));

					// filling systemMenuTypes
					systemMenuTypes.Add(site.Id, new List<string>());

					bool found = false;

					string optionsValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty, site.Id);
					if (!string.IsNullOrEmpty(optionsValue))
					{
						IDictionary dictionary = BXSerializer.Deserialize(optionsValue) as IDictionary;
						if (dictionary != null)
						{
							foreach (DictionaryEntry entry in dictionary)
							{
								systemMenuTypes[site.Id].Add(entry.Key.ToString());
								found = true;
							}
						}
					}

					if (!found)
					{
						optionsValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty);

						if (!string.IsNullOrEmpty(optionsValue))
						{
							IDictionary dictionary = BXSerializer.Deserialize(optionsValue) as IDictionary;

							if (dictionary != null)
							{
								foreach (DictionaryEntry entry in dictionary)
								{
									systemMenuTypes[site.Id].Add(entry.Key.ToString());
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Dump menu items
		/// </summary>
		/// <param name="showMap">Special output for sitemap items</param>
		/// <returns></returns>
		public string Dump(bool showMap)
		{
			// Text dump for diagnostics: either the built site map per site or the raw menu cache.
			StringBuilder sb = new StringBuilder();

			// GetSiteMap builds the map for any site that has none yet, so dumping a map can load
			// menus.
			if (showMap)
			{
				foreach (KeyValuePair<string, string> sites in systemSites)
				{
					sb.AppendFormat("Site= {0}", sites.Key);
					sb.AppendLine();

					BXPublicMenuItemCollection siteMap = GetSiteMap(sites.Key);

					this.DumpInternal(ref sb, siteMap, 1);
				}
			}
			else
			{
				// Walks the cache without taking syncLock.
				foreach (KeyValuePair<string, MenuTypeInfo> site in menuItems)
				{
					sb.AppendFormat("Site = {0}", site.Key);
					sb.AppendLine();

					foreach (KeyValuePair<string, UriInfo> menuType in site.Value)
					{
						sb.AppendFormat("\tMenu type = {0}", menuType.Key);
						sb.AppendLine();

						foreach (KeyValuePair<string, BXUriItemCollection> uri in menuType.Value)
						{
							sb.AppendFormat("\t\tUri = {0} (RequestDate = {1}, VaryByQuery = {2}, ParentLevelUri = {3})", uri.Key, uri.Value.RequestDate, uri.Value.VaryByQuery, uri.Value.ParentLevelUri);
							sb.AppendLine();
							if (uri.Value.ItemCollection != null)
							{
								foreach (BXPublicMenuItem item in uri.Value.ItemCollection)
								{
									// The last two columns tell whether Parent and Children are
									// null; both true means the item is outside the built site
									// map.
									sb.AppendFormat("\t\t\t{0} : {1} : {2} : {3} : {4}", item.Title, item.Link, item.Sort, (item.Parent == null), (item.Children == null));
									sb.AppendLine();
								}
							}
							else
							{
								sb.AppendLine("\t\t\tNULL");
							}
						}
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Depth-first, three spaces of indent per level.
		/// </summary>
		private void DumpInternal(ref StringBuilder sb, BXPublicMenuItemCollection coll, int level)
		{
			if (coll != null)
			{
				string offset = "";
				for (int i = 0; i < level; i++)
					offset += "   ";

				foreach (BXPublicMenuItem item in coll)
				{
					sb.AppendFormat("{0}{1} : {2}", offset, item.Title, item.Link);
					sb.AppendLine();
					this.DumpInternal(ref sb, item.Children, level + 1);
				}
			}
		}
		#endregion

		#region Menu Methods

		/// <summary>
		/// Request menu items by current context
		/// </summary>
		/// <returns>Menu items</returns>
		public BXPublicMenuItemCollection GetCurrentMenu(string menuType)
		{
			// Needs a current HTTP context.
			return this.GetMenuByContext(HttpContext.Current, menuType);
		}

		/// <summary>
		/// Request menu items by context
		/// </summary>
		/// <param name="context">HttpContext</param>
		/// <returns>Menu items</returns>
		public BXPublicMenuItemCollection GetMenuByContext(HttpContext context, string menuType)
		{
			// Validation
			#region Validation

			BXSite site = BXSite.GetCurrentSite(context);

			// No site matches the request: reported as ArgumentNullException with name 'site'.
			if (site == null)
				throw new ArgumentNullException("site");

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			// The site must have been active when the singleton was built or last refreshed.
			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			// List.Contains compares case-sensitively, so the type must match the configured code
			// exactly.
			if (!systemMenuTypes[siteId].Contains(menuType))
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			#endregion

			// RawUrl includes the query string, which takes part in the cache key.
			string uri = context.Request.RawUrl;
			// Converts to the site-relative key form and throws ArgumentException if the url
			// belongs to another site.
			uri = this.PrepareUriParameter(siteId, uri);

			// Normal mode (siteMapMode false): found entries get their RequestDate refreshed.
			return this.GetMenuByUriInternal(siteId, menuType, uri, false);
		}

		/// <summary>
		/// Request menu items by absolute or relative uri
		/// </summary>
		/// <param name="uri">Requested uri</param>
		/// <returns>Menu items</returns>
		public BXPublicMenuItemCollection GetMenuByUri(string menuType, string uri)
		{
			// Validation
			#region Validation
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));

			// The site is resolved from the absolute form of the uri, so relative input is taken
			// against the current host.
			if (site == null)
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			if (!systemMenuTypes[siteId].Contains(menuType))
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			#endregion

			// Same key normalization as GetMenuByContext.
			uri = this.PrepareUriParameter(siteId, uri);

			BXPublicMenuItemCollection items = this.GetMenuByUriInternal(siteId, menuType, uri, false);

			return items;
		}

		/// <summary>
		/// This function is not for external usage, because it doesn't check input parameters.
		/// </summary>
		/// <param name="siteId">Id of the site</param>
		/// <param name="menuType">Type of the menu (left, top, etc)</param>
		/// <param name="uri">Uri in site's format</param>
		/// <param name="siteMapMode">If menu is request in the sitemap mode</param>
		/// <returns>Collection of requested menu items.</returns>
		private BXPublicMenuItemCollection GetMenuByUriInternal(string siteId, string menuType, string uri, bool siteMapMode)
		{
			// Set by the locked lookup; a miss continues to the loading section below.
			bool itemFound = false;
			// The whole lookup holds syncLock. The recursive calls for parent uris inside it keep
			// holding it, since the lock is re-entrant.
			lock (syncLock)
			{
			// Clear unnecessary records from cache
			this.ClearOldRecords(siteId, menuType);

			// Trimming runs first, under the same lock, so the entry found below cannot be trimmed
			// before it is read.
			if (this.menuItems.ContainsKey(siteId) && this.menuItems[siteId].ContainsKey(menuType))
			{
				// The key match goes through _menuItemComparer, so equivalent spellings of the uri
				// hit.
				if (this.menuItems[siteId][menuType].ContainsKey(uri))
				{
					itemFound = true;
				}
				else
				{
					// Cut query string if necessary
					int queryIndex = uri.IndexOf('?');

					// A uri with a query may reuse the entry of its bare path when that entry was
					// loaded with VaryByQuery false. For example, 'news?id=5' hits a cached 'news'
					// entry and continues as 'news'.
					if (queryIndex >= 0)
					{
						string uriWithoutQuery = BXUri.TrimEnd(uri.Substring(0, queryIndex));
						if (this.menuItems[siteId][menuType].ContainsKey(uriWithoutQuery))
						{
							if (!this.menuItems[siteId][menuType][uriWithoutQuery].VaryByQuery)
							{
								itemFound = true;
								uri = uriWithoutQuery;
							}
						}
					}
				}
			}

			if (itemFound)
			{
				// Site-map lookups clear RequestDate to pin the entry. Normal lookups refresh the
				// date only on entries that have one, so pinned entries stay pinned.
				if (siteMapMode)
					// Need to mark this item unused to prevent deletion
					this.menuItems[siteId][menuType][uri].RequestDate = null;
				else if (this.menuItems[siteId][menuType][uri].RequestDate != null)
					this.menuItems[siteId][menuType][uri].RequestDate = DateTime.Now;

				// In site-map mode the entry's own collection is the answer even when null, so a
				// map node does not inherit a parent folder's menu. In normal mode a null
				// collection falls through to the parent lookup.
				if (this.menuItems[siteId][menuType][uri].ItemCollection != null || siteMapMode)
				{
					return this.menuItems[siteId][menuType][uri].ItemCollection;
				}

				if (this.menuItems[siteId][menuType][uri].ParentLevelUri != null)
				{
					return this.GetMenuByUriInternal(siteId, menuType, this.menuItems[siteId][menuType][uri].ParentLevelUri, siteMapMode);
				}

				else if (uri.Length > 0)
				{
					// Falls back one level. A query is stripped first ('a/b?x=1' retries 'a/b').
					// Without a query the last segment is dropped ('a/b' retries 'a', and 'a'
					// retries '').
					int queryIndex = uri.IndexOf('?');
					string tempUri = (queryIndex >= 0) ? BXUri.TrimEnd(uri.Substring(0, queryIndex)) : uri;

					if (tempUri.Length > 0 && queryIndex < 0)
					{
						int lastPathIdx = tempUri.LastIndexOf('/');

						if (lastPathIdx >= 0)
							tempUri = tempUri.Substring(0, lastPathIdx);
						else
							tempUri = string.Empty;
					}
					// The empty uri is the site root; if it also has no menu and no
					// ParentLevelUri, the next call returns null.
					return this.GetMenuByUriInternal(siteId, menuType, tempUri, siteMapMode);
				}

				return null;
			}
			}

			// Otherwise create it
			lock (syncLock)
			{
				// Re-checked under the lock, because another thread may have loaded the same uri
				// after the lookup above released it.
				if (!this.menuItems.ContainsKey(siteId) || !this.menuItems[siteId].ContainsKey(menuType) || !this.menuItems[siteId][menuType].ContainsKey(uri))
				{
					// Check siteId in cache
					if (!this.menuItems.ContainsKey(siteId))
						this.menuItems.Add(siteId, new MenuTypeInfo());

					// check menu type in cache
					if (!this.menuItems[siteId].ContainsKey(menuType))
						this.menuItems[siteId].Add(menuType, new UriInfo());

					// Set once listeners or the file step have stored entries.
					bool bItemLoaded = false;

					// try to load menu from dynamic menu event
					Dictionary<string, BXUriItemCollection> items;
					// Listeners take precedence over .menu files and may return entries for
					// several uris at once, all stored here.
					if (this.LoadMenuItemCollectionFromEvent(siteId, menuType, uri, siteMapMode, out items))
					{
						// Entries loaded for a site map start pinned (null date); ordinary loads
						// are stamped now.
						DateTime? dtRequestDate = null;

						if (!siteMapMode)
							dtRequestDate = DateTime.Now;

						foreach (KeyValuePair<string, BXUriItemCollection> item in items)
						{
							// Query-specific entries keep their full key.
							if (item.Value.VaryByQuery)
							{
								// Entries already cached, for example by another request, are not
								// overwritten.
								if (!this.menuItems[siteId][menuType].ContainsKey(item.Key))
								{
									BXUriItemCollection newItem = new BXUriItemCollection(item.Value.ItemCollection, item.Value.VaryByQuery, item.Value.ParentLevelUri, dtRequestDate);
									this.menuItems[siteId][menuType].Add(item.Key, newItem);
								}
							}
							else
							{
								// Other keys are reduced to their path, so later requests with any
								// query hit them through the bare-path check above. For example,
								// 'list?page=2' is stored as 'list'.
								int queryIndex = item.Key.IndexOf('?');

								string key = (queryIndex >= 0) ? BXUri.TrimEnd(item.Key.Substring(0, queryIndex)) : item.Key;
								if (!this.menuItems[siteId][menuType].ContainsKey(key))
								{
									BXUriItemCollection newItem = new BXUriItemCollection(item.Value.ItemCollection, item.Value.VaryByQuery, item.Value.ParentLevelUri, dtRequestDate);
									this.menuItems[siteId][menuType].Add(key, newItem);
								}
							}
						}

						bItemLoaded = true;
					}


					// if item was not found try to load it from file
					if (!bItemLoaded)
					{
						// The file search ignores the query; the folder comes from the site
						// directory combined with the bare path.
						int queryIndex = uri.IndexOf('?');

						string uriWithoutQuery = (queryIndex >= 0) ? BXUri.TrimEnd(uri.Substring(0, queryIndex)) : uri;
						string fileUri = BXPath.ToVirtualRelativePath(BXPath.Combine(new string[] { this.systemSites[siteId], uriWithoutQuery }));
						// LoadMenuItemCollectionFromFile returns true whether or not a file
						// exists, so reaching this point counts as loaded.
						if (LoadMenuItemCollectionFromFile(siteId, menuType, fileUri, uriWithoutQuery, out items))
						{
							DateTime? dtRequestDate = null;

							if (!siteMapMode)
								dtRequestDate = DateTime.Now;

							// A file was found: its one entry is keyed by the path without query.
							if (items != null)
							{
								foreach (KeyValuePair<string, BXUriItemCollection> item in items)
								{
									if (!this.menuItems[siteId][menuType].ContainsKey(item.Key))
									{
										BXUriItemCollection newItem = new BXUriItemCollection(item.Value.ItemCollection, false, null, dtRequestDate);
										this.menuItems[siteId][menuType].Add(item.Key, newItem);
									}
								}
							}
							else
							{
								// No .menu file: a placeholder with a null collection is cached
								// under the requested uri. The next pass then falls back to the
								// parent folder instead of searching for the file again.
								if (!this.menuItems[siteId][menuType].ContainsKey(uri))
								{
									BXUriItemCollection newItem = new BXUriItemCollection(null, false, null, dtRequestDate);
									this.menuItems[siteId][menuType].Add(uri, newItem);
								}
							}

							bItemLoaded = true;
						}
					}
				}
			}

			// re-run this function after menu cache updating
			return this.GetMenuByUriInternal(siteId, menuType, uri, siteMapMode);
		}

		/// <summary>
		/// Trims one site and menu type once its count passes maxNumberOfRecords. Dated entries are
		/// grouped by RequestDate and the oldest half of them is removed; pinned entries are
		/// counted and kept. Example: 1100 entries with 100 pinned sets the limit to 600 and
		/// removes the 500 oldest dated entries, leaving 600.
		/// </summary>
		private void ClearOldRecords(string siteId, string menuType)
		{
			if (this.menuItems.ContainsKey(siteId) && this.menuItems[siteId].ContainsKey(menuType))
			{
				if (this.menuItems[siteId][menuType].Count > this.maxNumberOfRecords)
				{
					lock (syncLock)
					{
						// Checked again under the lock because another thread may have trimmed
						// already.
						if (this.menuItems[siteId][menuType].Count > this.maxNumberOfRecords)
						{
							// Cache time:
							//    Key = date
							//    Value = list of uri
							int cachedCount = 0;
							// SortedList iterates in ascending date order, so removal starts with
							// the least recently requested entries.
							SortedList<DateTime, List<string>> cacheTime = new SortedList<DateTime, List<string>>();
							foreach (KeyValuePair<string, BXUriItemCollection> item in this.menuItems[siteId][menuType])
							{
								if (item.Value.RequestDate == null)
									cachedCount++;
								else
								{
									// Several uris stamped with the same DateTime share one list.
									if (!cacheTime.ContainsKey(item.Value.RequestDate.Value))
										cacheTime.Add(item.Value.RequestDate.Value, new List<string>());

									cacheTime[item.Value.RequestDate.Value].Add(item.Key);
								}
							}

							// Reevaluate max number of items
							this.maxNumberOfRecords = cachedCount + 500;

							// Half of the dated entries, rounded down; pinned ones are excluded
							// from the count.
							int itemsForDelete = (this.menuItems[siteId][menuType].Count - cachedCount) / 2;
							int itemsAlreadyDeleted = 0;
							foreach (KeyValuePair<DateTime, List<string>> uriColl in cacheTime)
							{
								foreach (string uri in uriColl.Value)
								{
									// Both loops stop once the quota is reached, even midway
									// through a date's list.
									if (itemsAlreadyDeleted >= itemsForDelete)
										break;

									this.menuItems[siteId][menuType].Remove(uri);
									itemsAlreadyDeleted++;
								}

								if (itemsAlreadyDeleted >= itemsForDelete)
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Asks "Nordenex.Main.GeneratePublicMenu" listeners for the menu. Returns true if any
		/// listener answered Ok with a usable result. Listeners receive the uri with the site
		/// directory prefixed. For a folder, "uriPath" is the folder's "Default.aspx" file.
		/// </summary>
		private bool LoadMenuItemCollectionFromEvent(string siteId, string menuType, string uri, bool siteMapMode, out Dictionary<string, BXUriItemCollection> itemCollection)
		{
			BXCommand command = new BXCommand("Nordenex.Main.GeneratePublicMenu");

			command.Parameters.Add("siteId", siteId);
			command.Parameters.Add("menuType", menuType);
			// Listeners get the uri prefixed with the site directory, while cache keys stay
			// site-relative.
			command.Parameters.Add("uri", BXUri.Combine(new string[] { this.systemSites[siteId], uri }));
			command.Parameters.Add("siteMapMode", siteMapMode);

			string oldUri = uri;
			// Virtual path of the requested page without its query, used to decide whether the uri
			// names a page or a folder.
			string filePath = BXPath.ToVirtualRelativePath(BXUri.GetPath(BXUri.Combine(new string[] { this.systemSites[siteId], uri })));

			// For a folder, uriPath points at its Default.aspx. oldUri is rewritten to that page
			// with the query kept: 'docs?x=1' becomes 'docs/Default.aspx?x=1'. A dictionary result
			// keyed by that page is later copied to the requested uri.
			if (!BXPath.IsPage(filePath))
			{
				string querystr = "";
				string exturi = "";

				int ind = uri.IndexOf('?');

				if (ind >= 0)
				{
					exturi = BXUri.TrimEnd(uri.Substring(0, ind));
					querystr = uri.Substring(ind + 1);
				}
				else
					exturi = BXUri.TrimEnd(uri);

				oldUri = exturi + "/Default.aspx" + (!string.IsNullOrEmpty(querystr) ? "?" + querystr : "");

				filePath += "/Default.aspx";
			}

			command.Parameters.Add("uriPath", filePath);
			command.Send();

			bool itemFound = false;
			itemCollection = null;
			// All listener results are read. When several supply the same key, the first one
			// stored wins because later ones skip existing keys.
			foreach (BXCommandResult commandResult in command.CommandResultDictionary.Values)
			{
				if (commandResult.CommandResult == BXCommandResultType.Ok)
				{
					// A single parameter object describes the menu for the requested uri itself.
					BXLoadMenuCommandParameter parameters = commandResult.Result as BXLoadMenuCommandParameter;

					if (parameters != null)
					{
                        itemFound = true;
						if (itemCollection == null)
							itemCollection = new Dictionary<string, BXUriItemCollection>(_menuItemComparer); //uri (without querystring)


                        BXPublicMenuItemCollection items = null;
						if (parameters.ItemList != null)
						{
							items = new BXPublicMenuItemCollection();
							items.AddRange(parameters.ItemList);
							// Items are sorted by Sort, the same order the file loader produces.
							items.Sort(itemSortComparer);
						}

                        if (parameters.ParentLevelUri != null)
                        {
							parameters.ParentLevelUri = PrepareUriParameter(siteId, parameters.ParentLevelUri);
							parameters.ParentLevelUri = BXPath.TrimStart(parameters.ParentLevelUri);
                        }
                        
						if (!itemCollection.ContainsKey(uri))
                        {
							itemCollection.Add(uri, new BXUriItemCollection(items, parameters.VaryByQuery, parameters.ParentLevelUri));
                        }
					}
					else
					{
						// Otherwise the result may be a dictionary of uri to parameters, covering
						// several uris at once.
						IDictionary<string, BXLoadMenuCommandParameter> dict = commandResult.Result as IDictionary<string, BXLoadMenuCommandParameter>;

						if (dict != null)
						{
							itemFound = true;

							if (itemCollection == null)
								itemCollection = new Dictionary<string, BXUriItemCollection>(_menuItemComparer); //uri (without querystring)

							foreach (KeyValuePair<string, BXLoadMenuCommandParameter> pair in dict)
							{
								BXPublicMenuItemCollection items = null;
								if (pair.Value.ItemList != null)
								{
									items = new BXPublicMenuItemCollection();
									items.AddRange(pair.Value.ItemList);
									items.Sort(itemSortComparer);
								}

								if (pair.Value.ParentLevelUri != null)
								{
									pair.Value.ParentLevelUri = PrepareUriParameter(siteId, pair.Value.ParentLevelUri);
									pair.Value.ParentLevelUri = BXPath.TrimStart(pair.Value.ParentLevelUri);
								}

								// Keys are trimmed and made site-relative; an empty key (the site
								// root) skips PrepareUriParameter.
								string tempUri = BXPath.TrimStart(pair.Key);
								if (!String.IsNullOrEmpty(tempUri))
									tempUri = PrepareUriParameter(siteId, tempUri);

								if (!itemCollection.ContainsKey(tempUri))
									itemCollection.Add(tempUri, new BXUriItemCollection(items, pair.Value.VaryByQuery, pair.Value.ParentLevelUri));
							}


							// Guarantees an entry for the requested uri. That is the one stored
							// for its Default.aspx form when present, otherwise an empty
							// placeholder with VaryByQuery true that sends the lookup to the
							// parent folder.
							if (!itemCollection.ContainsKey(uri))
							{
								if (itemCollection.ContainsKey(oldUri))
									itemCollection.Add(uri, itemCollection[oldUri]);
								else
									itemCollection.Add(uri, new BXUriItemCollection(null, true, null));
							}

						}
					}

					
				}
			}

			// False when no listener answered Ok with a parameter object or dictionary; the caller
			// then tries the file.
			return itemFound;
		}

		/// <summary>
		/// Looks for '&lt;menuType&gt;.menu' in the folder given by an app-relative path; a path
		/// naming default.aspx uses its directory. An absent file yields true with a null
		/// dictionary. A present file yields true with one entry under uriPath, so the caller
		/// treats the file step as done either way.
		/// </summary>
		private bool LoadMenuItemCollectionFromFile(string siteId, string menuType, string path, string uriPath, out Dictionary<string, BXUriItemCollection> itemCollection)
		{
			// Transform virtual to real path, because IO classes doesn't support virtual paths
			string vPath = ((!string.IsNullOrEmpty(path)) && (VirtualPathUtility.IsAppRelative(path)))
													? path
													: "~/";

			string physicalPath = System.Web.Hosting.HostingEnvironment.MapPath(vPath);

			string fileVirtualPath = string.Empty;
			string filePhysicalPath = string.Empty;

			// The file name test ignores case; any other path, page or not, is used as the folder
			// itself.
			if (string.Equals(Path.GetFileName(physicalPath), "default.aspx", StringComparison.InvariantCultureIgnoreCase))
			{
				fileVirtualPath = VirtualPathUtility.GetDirectory(vPath);
				filePhysicalPath = Path.GetDirectoryName(physicalPath);
			}
			else
			{
				fileVirtualPath = vPath;
				filePhysicalPath = physicalPath;
			}

			string fileName = menuType + ".menu";
			// Virtual path of the menu file, recorded on the loaded collection as MenuFilePath.
			string menuFileNameRelative = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(fileVirtualPath), fileName);

			string menuFileName = System.IO.Path.Combine(filePhysicalPath, fileName);

			if (!File.Exists(menuFileName))
			{
				itemCollection = null;
				return true;
			}

			// A plain ordinal dictionary; the caller copies its entry into the comparer-keyed
			// cache.
			itemCollection = new Dictionary<string, BXUriItemCollection>(); //uri (without querystring)
			
			BXPublicMenuItemCollection items = LoadInternal(menuFileNameRelative, menuFileName);
			itemCollection.Add(uriPath, new BXUriItemCollection(items, false, null));
			return true;
		}

		/// <summary>
		/// Reads a .menu XML file as a flat stream of elements. Each 'menuitem' element starts a
		/// new item after adding the pending one. 'title', 'sort', 'condition', 'parameter' and
		/// 'link' fill the current item; other names, such as 'menu' or the 'links' wrapper, are
		/// ignored. Items end up sorted by Sort. A non-numeric sort throws FormatException from
		/// Int32.Parse.
		/// </summary>
		private static BXPublicMenuItemCollection LoadInternal(string menuFileNameRelative, string menuFileName)
		{
			BXPublicMenuItemCollection retVal = new BXPublicMenuItemCollection();

			retVal.MenuFilePath = menuFileNameRelative;

			using (XmlTextReader reader = new XmlTextReader(menuFileName))
			{
				// With no resolver, external resources such as DTDs are not fetched.
				reader.XmlResolver = null;

				BXPublicMenuItem item = null;

				// Go to the root element...
				if (reader.Read() && reader.Read()) // skip xml declaration and stylesheet
				{
					// ... and read child elements
					while (reader.Read())
					{
						// Closing tags carry no data.
						if (reader.NodeType == XmlNodeType.EndElement)
							continue;

						// Names are lowercased, so element names match regardless of case.
						switch (reader.Name.ToLower())
						{
							// ... (root element)
							case "menu":
								break;

							// ... (item element) and cut to local link list
							case "menuitem":
								// The pending item is complete once the next one starts.
								if (item != null)
									retVal.Add(item);

								item = new BXPublicMenuItem();

								break;


							case "title":
								// ReadString returns the element's text content.
								item.Title = reader.ReadString();
								break;


							case "sort":
								item.Sort = Int32.Parse(reader.ReadString());
								break;


							case "condition":
								// Condition data lives in attributes; Enum.Parse here is
								// case-sensitive and throws on an unknown type name.
								item.Condition = reader.GetAttribute("value");
								item.ConditionType = (ConditionType)Enum.Parse(typeof(ConditionType), reader.GetAttribute("type"));
								break;

							case "parameter":
								// Only one parameter pair is kept per item; a later 'parameter'
								// element overwrites it.
								item.ParamName = reader.GetAttribute("name");
								item.ParamValue = reader.GetAttribute("value");
								break;

							case "link":
								// Several 'link' elements add several links, and Link returns the
								// first. Leading '/' and '\' are trimmed, so '/news/' is stored as
								// 'news/'.
								item.Links.Add(reader.ReadString().Trim().TrimStart(new char[] { '/', '\u005c' }));
								break;
						} //switch
					} // while
				}

				// add last item
				if (item != null)
					retVal.Add(item);
			} // using

			// Sort by Sort ascending.
			retVal.Sort(itemSortComparer);

			return retVal;
		}

		/// <summary>
		/// Request special menu tree by absolute or relative uri
		/// </summary>
		/// <param name="menuType">Set of needed menu type</param>
		/// <param name="uri">Requested uri</param>
		/// <param name="numberOfLevels">Max nested level of requested tree</param>
		/// <returns>Menu items</returns>
		public BXPublicMenuItemCollection GetMenuTreeByUri(string[] menuType, string uri, int numberOfLevels)
		{
			// Validation
			#region Validation
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));

			// Validation mirrors GetMenuByUri, except that every requested type is checked.
			if (site == null)
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			if (menuType == null)
				throw new ArgumentNullException("menuType");

			// An empty type array is rejected the same way as null.
			if (menuType.Length <= 0)
				throw new ArgumentNullException("menuType");

			foreach (string type in menuType)
			{
				if (!systemMenuTypes[siteId].Contains(type))
					throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}
			#endregion

			uri = this.PrepareUriParameter(siteId, uri);

			// Values below 1 become 1, which returns just the first-level menu.
			if (numberOfLevels <= 0)
				numberOfLevels = 1;

			// Visited uris, compared through _menuItemComparer, so menus that link to each other
			// do not recurse forever.
			Dictionary<string, bool> processedLinks = new Dictionary<string,bool>(_menuItemComparer);
			{
				BXPublicMenuItemCollection parentItem = null;
				// The first level uses menuType[0] in normal mode, refreshing the entry's
				// RequestDate.
				BXPublicMenuItemCollection tempColl = this.GetMenuByUriInternal(siteId, menuType[0], uri, false);

				if (tempColl != null)
				{
					// The tree is built on a clone, so the Children set below do not land on the
					// cached collection's items.
					parentItem = tempColl.Clone();

					if (numberOfLevels > 1)
					{
						foreach (BXPublicMenuItem item in parentItem)
						{
							string tempUri = item.Link;

							// Absolute links are not followed.
							if (BXUri.GetUriType(tempUri) != BXUriType.Absolute)
							{
								tempUri = BXUri.ToAppRelativeUri(tempUri);

								if (!tempUri.Contains("?"))
									tempUri = BXUri.TrimEnd(tempUri);

								// Links to other sites are skipped. The site directory and its
								// separator are stripped to get the cache key. With directory
								// 'en', link 'en/docs' becomes 'docs' and link 'en' becomes ''.
								if (this.IsUriForSite(tempUri, siteId))
								{
									if (!string.IsNullOrEmpty(this.systemSites[siteId]))
									{
										if (tempUri.Equals(this.systemSites[siteId], StringComparison.InvariantCultureIgnoreCase))
											tempUri = string.Empty;
										else
											tempUri = tempUri.Substring(this.systemSites[siteId].Length + 1);
									}

									// Children of first-level items are level 2.
									this.GetMenuTreeByUriInternal(menuType, tempUri, numberOfLevels, 2, siteId, item, ref processedLinks);
								}
							}
						}
					}
				}

				return parentItem;
			}
		}

		/// <summary>
		/// Fills parentItem.Children with a clone of the menu for uri. The type is
		/// menuType[level-1], or the last type once level passes the array: with {top, left},
		/// levels 2 and deeper use 'left'. Recurses while level &lt; numberOfLevels, visiting each
		/// uri at most once per tree. Lookups run in site-map mode, which pins the entries they
		/// touch.
		/// </summary>
		private void GetMenuTreeByUriInternal(string[] menuType, string uri, int numberOfLevels, int level, string siteId, BXPublicMenuItem parentItem, ref Dictionary<string, bool> processedLinks)
		{
			if (processedLinks.ContainsKey(uri))
				return;

			processedLinks.Add(uri, true);

			// Index clamp: (level - 1) beyond the last index picks the last element.
			BXPublicMenuItemCollection childItems = this.GetMenuByUriInternal(siteId, ((level - 1) > (menuType.Length - 1)) ? menuType[menuType.Length - 1] : menuType[level - 1], uri, true);

			if (childItems != null)
			{
				parentItem.Children = childItems.Clone();

				if (numberOfLevels > level)
				{
					foreach (BXPublicMenuItem item in parentItem.Children)
					{
						// Parent links are set only on items whose children are followed further.
						item.Parent = parentItem;
						string childUri = item.Link;

						if (BXUri.GetUriType(childUri) != BXUriType.Absolute)
						{
							childUri = BXUri.ToAppRelativeUri(childUri);
							if (!childUri.Contains("?"))
								childUri = BXUri.TrimEnd(childUri);

							if (this.IsUriForSite(childUri, siteId))
							{
								if (!string.IsNullOrEmpty(this.systemSites[siteId]))
								{
									if (childUri.Equals(this.systemSites[siteId], StringComparison.InvariantCultureIgnoreCase))
										childUri = string.Empty;
									else
										childUri = childUri.Substring(this.systemSites[siteId].Length + 1);
								}

								this.GetMenuTreeByUriInternal(menuType, childUri, numberOfLevels, level + 1, siteId, item, ref processedLinks);
							}
						}
					}
				}
			}
		}
		#endregion

		#region Site Map Methods

		/// <summary>
		/// Set maximum site map nested depth
		/// </summary>
		/// <param name="siteId">Id of the site</param>
		/// <param name="numberOfLevels">Number of the levels. 0 = infinite depth.</param>
		public void SetSiteMapNumberOfLevels(string siteId, int numberOfLevels)
		{
			// Validation
			#region Validation
			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			#endregion

			// Negative values become 0, which means no depth limit.
			if (numberOfLevels < 0)
				numberOfLevels = 0;

			// A changed depth drops the built map for the site so it is rebuilt to the new depth.
			if (this.siteMapNumberOfLevels.ContainsKey(siteId))
			{
				lock (syncLock)
				{
					// clear site map cache for specified site
					if (this.siteMapNumberOfLevels[siteId] != numberOfLevels)
						this.ClearSiteMap(siteId);

					this.siteMapNumberOfLevels[siteId] = numberOfLevels;
				}
			}
			else
			{
				// First setting for the site: stored without clearing any map.
				lock (syncLock)
				{
					// add new site
					if (!this.siteMapNumberOfLevels.ContainsKey(siteId))
						this.siteMapNumberOfLevels.Add(siteId, numberOfLevels);
				}
			}
		}

		/// <summary>
		/// Get maximum site map nested depth
		/// </summary>
		/// <param name="siteId">Id of the site</param>
		/// <returns>Number of the levels. 0 = infinite depth.</returns>
		public int GetSiteMapNumberOfLevels(string siteId)
		{
			// Validation
			#region Validation
			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			#endregion

			if (this.siteMapNumberOfLevels.ContainsKey(siteId))
				return this.siteMapNumberOfLevels[siteId];

			return 0;
		}

		/// <summary>
		/// Set menu types for sitemap
		/// </summary>
		/// <param name="siteId">Id of the site</param>
		/// <param name="menuType">List of types of the menu. Top item corresponds to first level of sitemap</param>
		public void SetSiteMapMenuTypes(string siteId, params string[] menuType)
		{
			// Validation
			#region Validation
			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			if ((menuType == null) || (menuType.Length < 1))
				throw new ArgumentNullException("menuTypes");

			foreach (string temp in menuType)
			{
				if (!systemMenuTypes[siteId].Contains(temp))
					throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			}
			#endregion

			if (this.siteMapMenuTypes.ContainsKey(siteId))
			{
				lock (syncLock)
				{
					// clear site map cache for specified site
					if (this.siteMapMenuTypes[siteId] != null)
					{
						// Lists count as changed when their lengths differ or any position differs
						// ignoring case.
						bool bChanged = false;
						if (this.siteMapMenuTypes[siteId].Length != menuType.Length)
							bChanged = true;

						if (!bChanged)
						{
							for (int i = 0; i < this.siteMapMenuTypes[siteId].Length; i++)
							{
								if (!this.siteMapMenuTypes[siteId][i].Equals(menuType[i], StringComparison.OrdinalIgnoreCase))
								{
									bChanged = true;
									break;
								}
							}
						}


						if (bChanged)
							this.ClearSiteMap(siteId);
					}

					// The caller's array is stored as given.
					this.siteMapMenuTypes[siteId] = menuType;
				}
			}
			else
			{
				// First setting for the site: stored without clearing any map.
				lock (syncLock)
				{
					// add new site
					if (!this.siteMapMenuTypes.ContainsKey(siteId))
						this.siteMapMenuTypes.Add(siteId, menuType);
				}
			}
		}

		/// <summary>
		/// Get types of the sitemap menu
		/// </summary>
		/// <param name="siteId">Id of the site</param>
		/// <returns>List of types of the menu. Top item corresponds to first level of sitemap.</returns>
		public string[] GetSiteMapMenuTypes(string siteId)
		{
			string[] menuTypes;

			// No validation and no lock here; it is also called from GetSiteMap.
			if (this.siteMapMenuTypes.ContainsKey(siteId) && (this.siteMapMenuTypes[siteId] != null))
			{
				menuTypes = this.siteMapMenuTypes[siteId];
			}
			else
			{
				// The site options are used only when both are set; otherwise both come from the
				// global options, which default to 'top' and 'left'.
				string optionTopLevelName = BXOptionManager.GetOptionString("main", "top_level_menu_name", "", siteId);
				string optionOtherLevelName = BXOptionManager.GetOptionString("main", "other_level_menu_name", "", siteId);

				if (string.IsNullOrEmpty(optionTopLevelName) || string.IsNullOrEmpty(optionOtherLevelName))
				{
					optionTopLevelName = BXOptionManager.GetOptionString("main", "top_level_menu_name", "top");
					optionOtherLevelName = BXOptionManager.GetOptionString("main", "other_level_menu_name", "left");
				}


				// Two entries: the first level's type, then the type for every deeper level.
				menuTypes = new string[] { optionTopLevelName, optionOtherLevelName };
			}

			return menuTypes;
		}

		/// <summary>
		/// Request sitemap by site id
		/// </summary>
		/// <param name="siteId">Site id</param>
		/// <returns>Sitemap</returns>
		public BXPublicMenuItemCollection GetSiteMap(string siteId)
		{
			// Validation
			#region Validation
			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			#endregion

			// Fast path for an already built map.
			lock (syncLock)
			{
				if (this.siteMap.ContainsKey(siteId))
					return this.siteMap[siteId];
			}

			// Type list and depth are read before the build lock is taken.
			string[] menuTypes = this.GetSiteMapMenuTypes(siteId);
			int numberOfLevels = this.GetSiteMapNumberOfLevels(siteId);

			lock (syncLock)
			{
				// Checked again under the lock because another thread may have built the map
				// meanwhile.
				if (!this.siteMap.ContainsKey(siteId))
				{
					Dictionary<string, bool> processedLinks = new Dictionary<string, bool>(_menuItemComparer);
					// Synthetic root item with a localized title, linking to the site directory.
					BXPublicMenuItem rootItem = new BXPublicMenuItem();
					rootItem.Title = BXLoc.GetModuleMessage("main", "PublicMenu.RootItem.Title");
					rootItem.Links.Add(this.systemSites[siteId]);
					BXPublicMenuItemCollection rootCollection = new BXPublicMenuItemCollection();
					rootCollection.Add(rootItem);
					// The root is registered before its children load, so the map is visible in
					// siteMap while it is being filled. Readers of siteMap in this method take
					// syncLock first and wait for the build to finish.
					this.siteMap.Add(siteId, rootCollection);

					// The site root menu, uri '', loaded in site-map mode so the entry is pinned.
					BXPublicMenuItemCollection childCollection = this.GetMenuByUriInternal(siteId, menuTypes[0], "", true);

					if (childCollection != null)
					{
						// Unlike GetMenuTreeByUri, the cached collection itself is linked, so
						// Parent and Children are set on cached items; ClearSiteMap resets them.
						rootItem.Children = childCollection;

						foreach (BXPublicMenuItem item in childCollection)
						{
							string uri = item.Link;

							item.Parent = rootItem;

							if (BXUri.GetUriType(uri) != BXUriType.Absolute)
							{
								uri = BXUri.ToAppRelativeUri(uri);

								if (!uri.Contains("?"))
									uri = BXUri.TrimEnd(uri);
                                

								if (this.IsUriForSite(uri, siteId))
								{
									if (!string.IsNullOrEmpty(this.systemSites[siteId]))
									{
										if (uri.Equals(this.systemSites[siteId], StringComparison.InvariantCultureIgnoreCase))
											uri = string.Empty;
										else
											uri = uri.Substring(this.systemSites[siteId].Length + 1);
									}

									// Children of root-menu items are level 2.
									this.GetSiteMapInternal(siteId, numberOfLevels, menuTypes, uri, 2, item, ref processedLinks);
								}
							}
						}
					}
				}
			}

			return this.siteMap[siteId];
		}

		/// <summary>
		/// Same walk as GetMenuTreeByUriInternal but on cached collections, with numberOfLevels 0
		/// meaning no limit. With a depth of 3, menus for levels 2 and 3 are loaded below the root
		/// menu and recursion stops there. Children is assigned even when the lookup returns null.
		/// </summary>
		private void GetSiteMapInternal(string siteId, int numberOfLevels, string[] menuType, string uri, int currentLevel, BXPublicMenuItem parentItem, ref Dictionary<string, bool> processedLinks)
		{
			if (processedLinks.ContainsKey(uri))
				return;
			
			processedLinks.Add(uri, true);

			// Index clamp: (currentLevel - 1) beyond the last index picks the last menu type.
			BXPublicMenuItemCollection childItems = this.GetMenuByUriInternal(siteId, ((currentLevel - 1) > (menuType.Length - 1)) ? menuType[menuType.Length - 1] : menuType[currentLevel - 1], uri, true);
			parentItem.Children = childItems;

			if ((numberOfLevels == 0) || (numberOfLevels > currentLevel))
			{
				if (childItems != null)
				{
					foreach (BXPublicMenuItem item in childItems)
					{
						item.Parent = parentItem;
						string childUri = item.Link;

						if (BXUri.GetUriType(childUri) != BXUriType.Absolute)
						{
							childUri = BXUri.ToAppRelativeUri(childUri);
							if (!childUri.Contains("?"))
								childUri = BXUri.TrimEnd(childUri);

							if (this.IsUriForSite(childUri, siteId))
							{
								if (!string.IsNullOrEmpty(this.systemSites[siteId]))
								{
									if (childUri.Equals(this.systemSites[siteId], StringComparison.InvariantCultureIgnoreCase))
										childUri = string.Empty;
									else
										childUri = childUri.Substring(this.systemSites[siteId].Length + 1);
								}

								this.GetSiteMapInternal(siteId, numberOfLevels, menuType, childUri, currentLevel + 1, item, ref processedLinks);
							}
						}
					}
				}
			}
		}
		#endregion


		// Message event handler
		[BXEventListener("Nordenex.Main.BXPublicPanel.RefreshMenuCache")]
		public static void ClearMenu(BXCommand command)
		{
			// Handler for the RefreshMenuCache event. For every site and configured type it clears
			// the site directory with subUri true. The directory reduces to the empty key, which
			// every cached uri starts with, so the whole cache is emptied.
			BXPublicMenu menu = Menu;
			foreach (KeyValuePair<string, string> site in menu.systemSites)
			{
				foreach (string type in menu.systemMenuTypes[site.Key])
				{
					menu.ClearMenu(site.Key, type, site.Value, true);
				}
			}
		}

		/// <summary>
		/// Clears the menu.
		/// </summary>
		/// <param name="filePath">The file path.</param>
		public void ClearMenu(string filePath)
		{
			// The cache key is the folder holding the file, and the menu type is the file name
			// without extension; 'docs/left.menu' clears type 'left' for 'docs'.
			string uri = BXUri.ToRelativeUri(BXPath.GetDirectory(BXPath.ToVirtualRelativePath(filePath)));
			string menuType = System.IO.Path.GetFileNameWithoutExtension(filePath);

			// Validation
			#region Validation
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));

			if (site == null)
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			if (!systemMenuTypes[siteId].Contains(menuType))
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			#endregion

			// Only that folder's entry is removed, not its subfolders.
			this.ClearMenu(siteId, menuType, uri, false);
		}

		/// <summary>
		/// Clears the menu.
		/// </summary>
		/// <param name="siteId">The site id.</param>
		/// <param name="menuType">Type of the menu.</param>
		/// <param name="uri">The URI.</param>
		/// <param name="subUri">if set to <c>true</c> remove cache for the subfolder's content.</param>
		public void ClearMenu(string siteId, string menuType, string uri, bool subUri)
		{
			// Validation
			#region Validation
			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			if (!systemMenuTypes[siteId].Contains(menuType))
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));
			#endregion

			try
			{
				uri = PrepareUriParameter(siteId, uri);
			}
			catch (ArgumentException)
			{
				//Exception for disabled sites
			}

			// Removes every key starting with the normalized uri, ignoring case.
			if (subUri)
			{
				List<string> keysForRemove;
				Dictionary<string, BXUriItemCollection>.KeyCollection keys;
				if (this.menuItems.ContainsKey(siteId) && (this.menuItems[siteId].ContainsKey(menuType)))
				{
					lock (syncLock)
					{
						if (this.menuItems.ContainsKey(siteId) && (this.menuItems[siteId].ContainsKey(menuType)))
						{
							keysForRemove = new List<string>();
							// Keys are copied first so entries can be removed without changing the
							// dictionary being enumerated.
							keys = this.menuItems[siteId][menuType].Keys;
							foreach (string key in keys)
							{
								keysForRemove.Add(key);
							}

							foreach (string key in keysForRemove)
							{
								if (key.StartsWith(uri, StringComparison.InvariantCultureIgnoreCase))
								{
									// Removing a pinned entry drops the whole site map of the site
									// so it is rebuilt without stale links.
									if (this.menuItems[siteId][menuType][key].RequestDate == null)
									{
										this.ClearSiteMap(siteId);
									}

									if (this.menuItems[siteId][menuType].ContainsKey(key))
									{
										this.menuItems[siteId][menuType].Remove(key);
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// Exact-key removal through the comparer, so equivalent spellings of the uri
				// match.
				if (this.menuItems.ContainsKey(siteId) && (this.menuItems[siteId].ContainsKey(menuType)) && (this.menuItems[siteId][menuType].ContainsKey(uri)))
				{
					lock (syncLock)
					{
						if (this.menuItems.ContainsKey(siteId) && (this.menuItems[siteId].ContainsKey(menuType)) && (this.menuItems[siteId][menuType].ContainsKey(uri)))
						{
							if (this.menuItems[siteId][menuType][uri].RequestDate == null)
							{
								this.ClearSiteMap(siteId);
							}

							if (this.menuItems[siteId][menuType].ContainsKey(uri))
							{
								this.menuItems[siteId][menuType].Remove(uri);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Drops the site's built map and detaches it from the menu cache. Parent and Children are
		/// cleared on every cached item of the site, and pinned entries get a RequestDate so
		/// trimming can remove them again.
		/// </summary>
		private void ClearSiteMap(string siteId)
		{
			if (this.siteMap.ContainsKey(siteId))
			{
				lock (syncLock)
				{
					if (this.siteMap.ContainsKey(siteId))
					{
						foreach (KeyValuePair<string, UriInfo> menuType in this.menuItems[siteId])
						{
							foreach (KeyValuePair<string, BXUriItemCollection> uri in menuType.Value)
							{
								if (uri.Value.ItemCollection != null)
								{
									foreach (BXPublicMenuItem item in uri.Value.ItemCollection)
									{
										// Required because the site map links the cached
										// collections directly.
										item.Parent = null;
										item.Children = null;
									}

									if (uri.Value.RequestDate == null)
										uri.Value.RequestDate = DateTime.Now;
								}
							}
						}

						this.siteMap.Remove(siteId);
					}
				}
			}
		}

		/// <summary>
		/// Request breadcrumb by current context
		/// </summary>
		/// <returns>Breadcrumb</returns>
		public BXPublicMenuItem[] GetCurrentBreadCrumb()
		{
			// Needs a current HTTP context.
			return this.GetBreadCrumbByContext(HttpContext.Current);
		}

		/// <summary>
		/// Request breadcrumb by context
		/// </summary>
		/// <param name="context">HttpContext</param>
		/// <returns>Breadcrumb</returns>
		public BXPublicMenuItem[] GetBreadCrumbByContext(HttpContext context)
		{
			// Validation
			#region Validation

			BXSite site = BXSite.GetCurrentSite(context);

			if (site == null)
				throw new ArgumentNullException("site");

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			#endregion

			// The raw url, query included, is normalized like a menu request.
			string uri = context.Request.RawUrl;
			uri = this.PrepareUriParameter(siteId, uri);

			return this.GetBreadCrumbByUriInternal(siteId, uri);
		}

		/// <summary>
		/// Request breadcrumb by uri
		/// </summary>
		/// <param name="uri">Uri in site's format</param>
		/// <returns>Breadcrumb</returns>
		public BXPublicMenuItem[] GetBreadCrumbByUri(string uri)
		{
			// Validation
			#region Validation
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(uri)));

			if (site == null)
				throw new ArgumentOutOfRangeException("uri", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));
			#endregion

			uri = this.PrepareUriParameter(siteId, uri);

			return this.GetBreadCrumbByUriInternal(siteId, uri);
		}

		/// <summary>
		/// Scans every cached item of the site, across menu types, for the best link match. Level 0
		/// ends the search. Otherwise the item with the smallest positive level, meaning the fewest
		/// request parameters its link leaves out, wins; ties keep the first found. Iteration order
		/// follows the dictionaries.
		/// </summary>
		private BXPublicMenuItem SearchMenuItem(string uri, string uriPath, List<string> uriQuery, string siteId)
		{
			BXPublicMenuItem retVal = null;
			int retValQueryDifference = int.MaxValue;

			// Item links carry the site directory, so the site-relative request is prefixed with
			// it before comparing.
			if (!string.IsNullOrEmpty(this.systemSites[siteId]))
			{
				uri = BXUri.Combine(new string[] { this.systemSites[siteId], uri });
				uriPath = BXUri.Combine(new string[] { this.systemSites[siteId], uriPath });
			}

			// The lock covers the whole scan so the cache cannot change under the enumerators.
			lock (syncLock)
			foreach (KeyValuePair<string, UriInfo> menuType in this.menuItems[siteId])
			{
				bool foundExactMatch = false;
				foreach (KeyValuePair<string, BXUriItemCollection> keyValue in menuType.Value)
				{
					if (keyValue.Value.ItemCollection != null)
					{
						foreach (BXPublicMenuItem item in keyValue.Value.ItemCollection)
						{
							// Exclude menuitems those are not belong to the sitemap
							if ((item.Parent == null) && (item.Children == null))
								continue;

							string tempUri = item.Link;

							// Returns -1 for no match, 0 for an exact match, and a positive count
							// otherwise.
							int equalityLevel = this.CheckUriEqualityLevel(uri, uriPath, uriQuery, tempUri);

							if (equalityLevel == 0)
							{
								retVal = item;
								foundExactMatch = true;
								break;
							}
							else if ((equalityLevel > 0) && (equalityLevel < retValQueryDifference))
							{
								retVal = item;
								retValQueryDifference = equalityLevel;
							}
						}
					}

					if (foundExactMatch)
						break;
				}

				if (foundExactMatch)
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Builds the site map first so items carry Parent links, then finds the item for uri,
		/// widening the search on each miss. Returns the item's Parent chain from root to item, or
		/// null when nothing matches.
		/// </summary>
		private BXPublicMenuItem[] GetBreadCrumbByUriInternal(string siteId, string uri)
		{
			this.GetSiteMap(siteId);
			string uriPath = uri;
			List<string> uriQuery = null;

			int queryIndex = uri.IndexOf('?');

			if (queryIndex >= 0)
			{
				uriPath = BXUri.TrimEnd(uri.Substring(0, queryIndex));

				if (queryIndex + 1 < uri.Length)
				{
					string query = uri.Substring(queryIndex + 1);

					// Query pieces are kept as whole 'name=value' strings; empty pieces are
					// dropped.
					uriQuery = new List<string>(query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
				}
			}

			// The site root and its default.aspx get only a synthesized root item.
			if ((uri == "") || (string.Equals(uri, "default.aspx", StringComparison.OrdinalIgnoreCase)))
			{
				BXPublicMenuItem rootItem = new BXPublicMenuItem();
				rootItem.Title = BXLoc.GetModuleMessage("main", "PublicMenu.RootItem.Title");
				rootItem.Links.Add(this.systemSites[siteId]);

				return new BXPublicMenuItem[] { rootItem };
			}

			BXPublicMenuItem currentMenuItem = this.SearchMenuItem(uri, uriPath, uriQuery, siteId);

			// Each miss drops the last query parameter first, then path segments. Example:
			// 'a/b?x=1&y=2' tries 'a/b?x=1', 'a/b', 'a' and ''. The loop ends once both path and
			// query are exhausted.
			while (currentMenuItem == null)
			{
				if ((uri.Length <= 0) && (uriQuery == null))
					break;

				if (uriQuery != null)
				{
					if (uriQuery.Count > 0)
						uriQuery.RemoveAt(uriQuery.Count - 1);

					if (uriQuery.Count == 0)
						uriQuery = null;

					uri = string.Format("{0}{1}{2}", uriPath, ((uriQuery != null) ? "?" : ""), (uriQuery != null) ? string.Join("&", uriQuery.ToArray()) : "");
				}
				else
				{
					int lastPathIdx = uriPath.LastIndexOf('/');

					if (lastPathIdx >= 0)
						uriPath = uriPath.Substring(0, lastPathIdx);
					else
						uriPath = string.Empty;

					uri = uriPath;
				}

				currentMenuItem = this.SearchMenuItem(uri, uriPath, uriQuery, siteId);
			}

			if (currentMenuItem != null)
			{
				List<BXPublicMenuItem> breadCrumbList = new List<BXPublicMenuItem>();

				BXPublicMenuItem tempMenuItem = currentMenuItem;

				// The site's default page ('en/default.aspx', or 'default.aspx' for a site at the
				// root), compared case-sensitively below.
				string defUri = this.systemSites[siteId] + (string.IsNullOrEmpty(this.systemSites[siteId]) ? "" : "/") + "default.aspx";

				// Walks up through Parent links set by the site map build.
				while (tempMenuItem != null)
				{
					// Exclude system root link
					if (!string.Equals(this.systemSites[siteId], BXUri.TrimEnd(tempMenuItem.Link)) ||
						(tempMenuItem.Parent == null))
					{
						// Exclude duplicate default.aspx
						if (!string.Equals(defUri, tempMenuItem.Link))
							breadCrumbList.Add(tempMenuItem);
					}

					tempMenuItem = tempMenuItem.Parent;
				}

				// Collected item-to-root; reversed to root-first order.
				breadCrumbList.Reverse();

				return breadCrumbList.ToArray();
			}

			// No item matched, even at the site root.
			return null;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Converts any uri form to the key shape of the caches. The uri is made app-relative,
		/// passed through BXUri.TrimEnd when it has no query, and checked against siteId. Then the
		/// site directory plus separator is cut off. With directory 'en', 'en/docs' becomes 'docs'
		/// and 'en' becomes ''. Throws ArgumentException for a uri of another site.
		/// </summary>
		private string PrepareUriParameter(string siteId, string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			uri = BXUri.ToAppRelativeUri(uri);

			if (!uri.Contains("?"))
			{
				uri = BXUri.TrimEnd(uri);
			}

			if (!IsUriForSite(uri, siteId))
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "PublicMenu.Exception.UriDoesntBelongToSite"), "uri");

			if (!string.IsNullOrEmpty(this.systemSites[siteId]))
			{
				if (uri.Equals(this.systemSites[siteId], StringComparison.InvariantCultureIgnoreCase))
					uri = string.Empty;
				else
					uri = uri.Substring(this.systemSites[siteId].Length + 1);
			}

			return uri;
		}

		/// <summary>
		/// Resolves the site from the path part prefixed with '~/' and the current request's host;
		/// needs a current HTTP request.
		/// </summary>
		private bool IsUriForSite(string relativeUri, string siteId)
		{
			if (relativeUri == null)
				return false;

			int queryIndex = relativeUri.IndexOf("?");
			if (queryIndex >= 0)
				relativeUri = relativeUri.Substring(0, queryIndex);

			BXSite site = BXSite.GetCurrentSite("~/" + relativeUri, HttpContext.Current.Request.Url.Host);

			return string.Equals(site.Id, siteId, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Check equality of the uri's. Level defines by bottom count of query parameters
		/// </summary>
		/// <param name="uri">Uri from parent collection</param>
		/// <param name="itemUri">Uri of the menu item</param>
		/// <returns>0 - exact match. More than 0 - good match. -1 - no match</returns>
		private int CheckUriEqualityLevel(string uri, string uriPath, List<string> uriQuery, string itemUri)
		{
			// An item's path must equal the request path, directly or once both have
			// '/Default.aspx' appended. Each parameter in the item's query must appear among the
			// request's. The result counts request parameters the item leaves out. Example:
			// request 'news?id=5&page=2' and item 'news?id=5' give 2 - 1 = 1; item 'news' gives 2.
			if (BXUri.Equals(uri, itemUri))
				return 0;

			// Cut trailing question mark
			int itemUriQueryIndex = itemUri.IndexOf('?');
			// A link ending in '?' is treated as having no query.
			if ((itemUriQueryIndex >= 0) && (itemUriQueryIndex + 1 >= itemUri.Length))
			{
				itemUri = itemUri.TrimEnd(new char[] { '?' });
				itemUriQueryIndex = -1;
			}

			if (itemUriQueryIndex >= 0)
			{
				// An item with a query cannot match a request without one.
				if (uriQuery == null)
					return -1;

				string itemUriWithoutQuery = BXUri.TrimEnd(itemUri.Substring(0, itemUriQueryIndex));

				if (!itemUriWithoutQuery.Equals(uriPath, StringComparison.InvariantCultureIgnoreCase) &&
					!string.Equals(BXUri.AppendString(uriPath, '/' + "Default.aspx"),
					BXUri.AppendString(itemUriWithoutQuery, '/' + "Default.aspx"),
					StringComparison.InvariantCultureIgnoreCase))
					return -1;

				// Compare query part
				string itemUriQueryPart = itemUri.Substring(itemUriQueryIndex + 1);

				string[] itemUriQuery = itemUriQueryPart.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

				bool areEqual = true;

				foreach (string condition in itemUriQuery)
				{
					// Whole 'name=value' strings are compared case-sensitively, so 'id=5' and
					// 'ID=5' differ.
					if (!uriQuery.Contains(condition))
					{
						areEqual = false;
						break;
					}
				}

				if (!areEqual)
					return -1;

				// Non-negative here, since every item parameter was found in the request.
				return uriQuery.Count - itemUriQuery.Length;
			}

			string itemUriWithoutDefaultAspx = BXUri.TrimEnd(itemUri);

			// Exclude sites with different roots
			if (!itemUriWithoutDefaultAspx.Equals(uriPath, StringComparison.InvariantCultureIgnoreCase) &&
				!string.Equals(BXUri.AppendString(uriPath, '/' + "Default.aspx"),
				BXUri.AppendString(itemUriWithoutDefaultAspx, '/' + "Default.aspx"),
				StringComparison.InvariantCultureIgnoreCase))
				return -1;

			// A path match with no request query counts as exact (0).
			return (uriQuery != null) ? uriQuery.Count : 0;
		}

		/// <summary>
		/// Request list of the possible menu types
		/// </summary>
		/// <returns>Dictionary of the menu types and titles. In format: (type)=>(title)</returns>
		public static Dictionary<string, string> GetMenuTypes(string siteId)
		{
			// Returns type code to title from the site's 'MenuTypes' option. When that yields
			// nothing, the global option is used. Keys compare ignoring case, and a later
			// duplicate key overwrites an earlier one.
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			string optionsValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty, siteId);

			if (!string.IsNullOrEmpty(optionsValue))
			{
				IDictionary dictionary = BXSerializer.Deserialize(optionsValue) as IDictionary;
				if (dictionary != null)
				{
					foreach (DictionaryEntry entry in dictionary)
						result[entry.Key.ToString()] = entry.Value.ToString();
				}
			}

			// Falls back only when the site option produced no entry at all.
			if (result.Count == 0)
			{
				optionsValue = BXOptionManager.GetOptionString("main", "MenuTypes", string.Empty);

				if (!string.IsNullOrEmpty(optionsValue))
				{
					IDictionary dictionary = BXSerializer.Deserialize(optionsValue) as IDictionary;

					if (dictionary != null)
					{
						foreach (DictionaryEntry entry in dictionary)
							result[entry.Key.ToString()] = entry.Value.ToString();
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Request title for menu type
		/// </summary>
		/// <param name="typeId">Menu type</param>
		/// <returns>Title</returns>
		public static string GetMenuTitle(string siteId, string typeId)
		{
			Dictionary<string, string> menuTypes = GetMenuTypes(siteId);

			// Unknown types return their code as the title.
			if (!menuTypes.ContainsKey(typeId))
				return typeId;

			return menuTypes[typeId];
		}

		/// <summary>
		/// Save menu items to .menu file
		/// </summary>
		/// <param name="path">The path to save the file to</param>
		/// <param name="menuType">Type of the menu</param>
		/// <param name="items">Menu items</param>
		public void Save(string path, string menuType, IEnumerable<BXPublicMenuItem> items)
		{
			// Validation
			#region Validation
			if (items == null)
				throw new ArgumentNullException("items");

			// Copied first, so the input is enumerated once and the sort below leaves the caller's
			// collection as it was.
			List<BXPublicMenuItem> collection = new List<BXPublicMenuItem>(items);

			// The site is resolved from the absolute virtual form of the folder path.
			BXSite site = BXSite.GetCurrentSite(new Uri(BXUri.ToAbsoluteUri(BXPath.ToVirtualAbsolutePath(path))));

			if (site == null)
				throw new ArgumentOutOfRangeException("path", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteForSpecifiedUri"));

			string siteId = site.Id;

			if (string.IsNullOrEmpty(siteId))
				throw new ArgumentNullException("siteId");

			if (!systemSites.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindSiteAmongActiveSites"));

			if (!systemMenuTypes.ContainsKey(siteId))
				throw new ArgumentOutOfRangeException("siteId", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.InternalError"));

			if (!systemMenuTypes[siteId].Contains(menuType))
				throw new ArgumentOutOfRangeException("menuType", BXLoc.GetModuleMessage("main", "PublicMenu.Exception.CouldNotFindMenuTypeOnSite"));

			string realPath = BXPath.ToPhysicalPath(path);

			// The folder must already exist; the file is created inside it.
			if (!Directory.Exists(realPath))
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "PublicMenu.Exception.SpecifiedFolderDoesntExist"), "path");
			#endregion

			// Physical file path '<folder>/<menuType>.menu', the name the loaders look for.
			string fileName = BXPath.Combine(new string[] { realPath, string.Format("{0}.menu", menuType) });

			// Drops the cached menu for this folder and type before the file is rewritten, so the
			// next request reloads it.
			this.ClearMenu(fileName);

			// Items are written in Sort order, the order the loaders produce.
			collection.Sort(itemSortComparer);

			// Writing to a file name replaces any existing file.
			using (XmlTextWriter writer = new XmlTextWriter(fileName, BXConfigurationUtility.DefaultEncoding))
			{
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();

				// root element
				writer.WriteStartElement("menu");

				foreach (BXPublicMenuItem item in collection)
				{
					writer.WriteStartElement("menuitem");

					// title
					writer.WriteStartElement("title");
					writer.WriteString(item.Title);
					writer.WriteEndElement();

					// sort
					writer.WriteStartElement("sort");
					writer.WriteString(item.Sort.ToString());
					writer.WriteEndElement();

					// parameter
					if (!string.IsNullOrEmpty(item.ParamValue) && !string.IsNullOrEmpty(item.ParamValue))
					{
						writer.WriteStartElement("parameter");
						writer.WriteAttributeString("name", item.ParamName);
						writer.WriteAttributeString("value", item.ParamValue);
						writer.WriteEndElement();
					}

					// condition
					writer.WriteStartElement("condition");
					writer.WriteAttributeString("type", item.ConditionType.ToString());
					writer.WriteAttributeString("value", item.Condition);
					writer.WriteEndElement();

					// links
					writer.WriteStartElement("links");
					foreach (string link in item.Links)
					{
						if (link == null)
							continue;

						// Leading separators are trimmed, the same as on load.
						string temp = link.Trim().TrimStart(new char[] { '/', '\u005c' });

						try
						{
							// Relative links are made app-relative; if conversion throws, the
							// trimmed text is written as it is.
							if (BXUri.GetUriType(link) != BXUriType.Absolute)
							{
								temp = BXUri.ToAppRelativeUri(temp);
							}
						}
						catch
						{
						}

						// link
						writer.WriteStartElement("link");
						writer.WriteString(temp);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Load collection of the menu items
		/// </summary>
		/// <param name="path">Path to folder in site's format. Export roots will be the same.</param>
		/// <param name="menuType">The type of the menu.</param>
		/// <returns></returns>
		public BXPublicMenuItemCollection Load(string path, string menuType)
		{
			// The path is taken in the site's format and combined with '<menuType>.menu'.
			string menuFileNameRelative = BXPath.Combine(new string[] { path, menuType + ".menu" });
			string menuFileName = BXPath.ToPhysicalPath(menuFileNameRelative);

			BXPublicMenuItemCollection retVal;

			if (File.Exists(menuFileName))
			{
				retVal = LoadInternal(menuFileNameRelative, menuFileName);
			}
			else
			{
				// A missing file gives an empty collection that still carries the MenuFilePath it
				// would have.
				retVal = new BXPublicMenuItemCollection();
				retVal.MenuFilePath = menuFileNameRelative;
			}

			return retVal;
		} 
		#endregion
	}
}
