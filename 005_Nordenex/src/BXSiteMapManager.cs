/*
 * Builds and serves a per-site navigation tree for ASP.NET's site map system. Three static
 * dictionaries keyed by site id hold each node's parent, each parent's child list and a
 * case-insensitive URL-to-node index, and all lookups share them under one lock. The first lookup
 * for a site whose parent map is missing runs BuildSiteMap. That adds a root node for the site
 * directory and copies the accessible items of the loaded menu beneath it. Pages can attach extra
 * nodes by URL through the static AddNode, and Clear drops a site's maps so the next lookup
 * rebuilds them.
 */
namespace Nordenex
{
	using System;
	using System.Web;
	using System.Web.Configuration;
	using System.IO;
	using System.Web.Security;
	using System.Collections.Generic;
	using System.Security.Permissions;
	using Nordenex.Services;
	using Nordenex.Configuration;
	using Nordenex.Security;
	using Nordenex.Services.Text;
	using Nordenex.Services.Js;
	using System.Net.Mail;

	/// <summary>
	/// A node whose OutsideVisible is false is listed by GetChildNodes only while the current
	/// request path starts with the node's key.
	/// </summary>
	public class BXSiteMapNode: SiteMapNode
	{
		bool outsideVisible = true;

		public BXSiteMapNode(SiteMapProvider provider, string key, string url, string title, string description)
			: base(provider, key, url, title, description)
		{
		}

		public BXSiteMapNode(SiteMapProvider provider, string key, string url, string title)
			: base(provider, key, url, title)
		{
		}

		public BXSiteMapNode(SiteMapProvider provider, string key)
			: base(provider, key)
		{
		}

		public bool OutsideVisible
		{
			get
			{
				return outsideVisible;
			}

			set
			{
				outsideVisible = value;
			}
		}
	}

	public class BXSiteMapManager: SiteMapProvider
	{
		// from site id to parent for node
		private static Dictionary<string, Dictionary<SiteMapNode, SiteMapNode>> parentForNode = new Dictionary<string, Dictionary<SiteMapNode, SiteMapNode>>();
		// from site id to child nodes
		private static Dictionary<string, Dictionary<SiteMapNode, SiteMapNodeCollection>> childForNode = new Dictionary<string, Dictionary<SiteMapNode, SiteMapNodeCollection>>();
		// from site to url to node 
		private static Dictionary<string, Dictionary<string, SiteMapNode>> siteNode = new Dictionary<string, Dictionary<string, SiteMapNode>>();

		/// <summary>
		/// Guards all three maps, and the static AddNode holds it across its find-then-add steps.
		/// Monitor locks are reentrant, so the nested FindSiteMapNode and GetChildNodes calls on
		/// the same thread do not block.
		/// </summary>
		private static object lockObject = new Object();

		/// <summary>
		/// Set when BuildSiteMap finishes, or lazily by casting SiteMap.Provider, which throws
		/// InvalidCastException if the configured provider is another type.
		/// </summary>
		private static BXSiteMapManager current = null;

		public void BuildSiteMap()
		{
			BXSite site = BXSite.Current;
			if (site == null)
			{
				return;
			}

			// A site whose parent map already holds a node with a null parent has a root, so the
			// build is skipped rather than adding a second tree.
			if (parentForNode.ContainsKey(site.Id))
			{
				foreach (SiteMapNode node in parentForNode[site.Id].Keys)
				{
					if (parentForNode[site.Id][node] == null)
					{
						return;
					}
				}
			}

			string root = site.Directory;
			// The trailing slash is added before the BXUri calls, so a directory "/shop" yields
			// "/shop/".
			if (!root.EndsWith("/"))
			{
				root += "/";
			}
			root = BXUri.TrimStart(root);

			BXSiteMapNode rootNode = new BXSiteMapNode(this, BXUri.ToRelativeUri(root), BXUri.ToRelativeUri(root), BXLoc.GetModuleMessage("main", "SiteMapManager.RootNode"));
			AddNode(rootNode, null);

			BXMenu menu = new BXMenu(Int32.MaxValue);

			menu.LoadSiteMap(HttpContext.Current);

			// The root is indexed first, so a menu link equal to the root URL reuses the root node
			// instead of adding a new one.
			ConvertMenuToNode(rootNode, menu);

			current = this;
		}

		/// <summary>
		/// Looks up parentUrl as given, then with "default.aspx" combined onto it. If no parent is
		/// found, or the node's URL is already indexed, the node is silently dropped.
		/// </summary>
		private static void AddNode(string parentUrl, SiteMapNode node)
		{
			if (current == null)
				current = (BXSiteMapManager)SiteMap.Provider;

			lock (lockObject)
			{
				// Search by parentUrl
				SiteMapNode parent = current.FindSiteMapNode(parentUrl) == null ?
					current.FindSiteMapNode(BXUri.Combine(parentUrl, "default.aspx")) : current.FindSiteMapNode(parentUrl);

				if (parent != null && current.FindSiteMapNode(node.Url) == null)
					current.AddNode(node, parent);
			}
		}

		/// <summary>
		/// Nodes added here have OutsideVisible false, so listings show them only under their own
		/// path. A null parentUrl means the current node's URL, which requires a current node.
		/// </summary>
		public static void AddNode(string parentUrl, string url, string title)
		{
			if (current == null)
				current = (BXSiteMapManager)SiteMap.Provider;

			// default parentUrl 
			if (parentUrl == null)
				parentUrl = BXSiteMapManager.Current.CurrentNode.Url;

			parentUrl = BXUri.ToRelativeUri(parentUrl);
			url = BXUri.ToRelativeUri(url);

			BXSiteMapNode node = new BXSiteMapNode(current, url, url, title);
			node.OutsideVisible = false;

			// Search by parentUrl
			AddNode(parentUrl, node);
		}

		/// <summary>
		/// Once the parent map lacks the site id, the next FindSiteMapNode, GetChildNodes,
		/// GetParentNode or root lookup rebuilds the map.
		/// </summary>
		public static void Clear(string siteId)
		{
			lock (lockObject)
			{
				if (parentForNode.ContainsKey(siteId))
				{
					parentForNode[siteId].Clear();
					parentForNode.Remove(siteId);
				}
				if (childForNode.ContainsKey(siteId))
				{
					childForNode[siteId].Clear();
					childForNode.Remove(siteId);
				}
				if (siteNode.ContainsKey(siteId))
				{
					siteNode[siteId].Clear();
					siteNode.Remove(siteId);
				}
			}
		}

		public override SiteMapNode FindSiteMapNode(string rawUrl)
		{
			BXSite site = Site;
			if (site == null)
			{
				return null;
			}

			if (!parentForNode.ContainsKey(site.Id))
			{
				lock (lockObject)
				{
					// The check is repeated inside the lock so that, of several threads that found
					// the map missing, only the first builds it.
					if (!parentForNode.ContainsKey(site.Id))
					{
						// by time 'lock' has occured somebody call BuildSiteMap
						BuildSiteMap();
					}
				}
			}

			rawUrl = BXUri.ToRelativeUri(rawUrl);
			string query = BXUri.GetQuery(rawUrl);
			string path = BXUri.GetPath(rawUrl);

			lock (lockObject)
			{
				// Every key is compared with BXUri.Equals, so matching follows BXUri's URL
				// comparison, and a miss scans the whole index.
				foreach (string url in siteNode[site.Id].Keys)
				{
					if (BXUri.Equals(url, rawUrl))
					{
						return siteNode[site.Id][url];
					}
				}
			}

			return null;
		}

		public override SiteMapNodeCollection GetChildNodes(SiteMapNode node)
		{
			BXSite site = Site;
			if (site == null)
			{
				return new SiteMapNodeCollection();
			}

			if (!parentForNode.ContainsKey(site.Id))
			{
				lock (lockObject)
				{
					if (!parentForNode.ContainsKey(site.Id))
					{
						// by time 'lock' has occured somebody call BuildSiteMap
						BuildSiteMap();
					}
				}
			}

			// check if childForNode contains the key
			lock (lockObject)
			if (childForNode.ContainsKey(site.Id) && childForNode[site.Id].ContainsKey(node))
			{
				SiteMapNodeCollection collection = new SiteMapNodeCollection();

				foreach (SiteMapNode childNode in childForNode[site.Id][node])
				{
					BXSiteMapNode bxsnode = childNode as BXSiteMapNode;
					// Example: a hidden node with key "/news/" is listed for a request to
					// "/news/a.aspx" but not for "/about/"; case is ignored.
					if (bxsnode != null && !bxsnode.OutsideVisible)
					{
						if (BXSefUrlManager.CurrentUrl.AbsolutePath.StartsWith(bxsnode.Key, StringComparison.InvariantCultureIgnoreCase))
						{
							collection.Add(childNode);
						}
					}
					else
					{
						collection.Add(childNode);
					}
				}

				return SiteMapNodeCollection.ReadOnly(collection);
			}

			return new SiteMapNodeCollection();
		}

		public override SiteMapNode GetParentNode(SiteMapNode node)
		{
			BXSite site = Site;
			if (site == null)
			{
				return null;
			}

			if (!parentForNode.ContainsKey(site.Id))
			{
				lock (lockObject)
				{
					if (!parentForNode.ContainsKey(site.Id))
					{
						// by time 'lock' has occured somebody call BuildSiteMap
						BuildSiteMap();
					}
				}
			}
			lock (lockObject)
			if (parentForNode.ContainsKey(site.Id) && parentForNode[site.Id].ContainsKey(node))
			{
				return parentForNode[site.Id][node];
			}

			return null;
		}

		protected override SiteMapNode GetRootNodeCore()
		{
			BXSite site = Site;
			if (site == null)
			{
				return null;
			}

			if (!parentForNode.ContainsKey(site.Id))
			{
				lock (lockObject)
				{
					if (!parentForNode.ContainsKey(site.Id))
					{
						// by time 'lock' has occured somebody call BuildSiteMap
						BuildSiteMap();
					}
				}
			}

			lock (lockObject)
			if (parentForNode.ContainsKey(site.Id))
			{
				// The root is the node recorded with a null parent; the first one the dictionary
				// enumerates is returned.
				foreach (SiteMapNode node in parentForNode[site.Id].Keys)
				{
					if (parentForNode[site.Id][node] == null)
					{
						return node;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Creates the site's dictionaries on first use. A node already in the parent map keeps its
		/// first parent, and a URL already indexed keeps its first node. The append to the parent's
		/// child list happens whenever parentNode is non-null.
		/// </summary>
		protected override void AddNode(SiteMapNode node, SiteMapNode parentNode)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}

			BXSite site = Site;
			if (site == null)
			{
				return;
			}

			// check if parentForNode contains the key
			if (!parentForNode.ContainsKey(site.Id))
			{
				parentForNode.Add(site.Id, new Dictionary<SiteMapNode, SiteMapNode>());
			}

			if (!parentForNode[site.Id].ContainsKey(node))
			{
				parentForNode[site.Id].Add(node, parentNode);
			}

			// check if childForNode contains the key
			if (!childForNode.ContainsKey(site.Id))
			{
				childForNode.Add(site.Id, new Dictionary<SiteMapNode, SiteMapNodeCollection>());
			}

			// if it does not contains key for parent node, create 
			if (parentNode != null)
			{
				// The first child list for a parent is seeded with the parent's current children,
				// and the new node is appended to it. They are asked of the provider, because Mono's
				// SiteMapNode.ChildNodes keeps the first answer and would stay empty.
				if (!childForNode[site.Id].ContainsKey(parentNode))
				{
					// Consturctor will fill collection
					childForNode[site.Id].Add(parentNode, new SiteMapNodeCollection(GetChildNodes(parentNode)));
				}

				childForNode[site.Id][parentNode].Add(node);
			}

			if (!siteNode.ContainsKey(site.Id))
			{
				// Because keys ignore case, "/About/" and "/about/" share one entry.
				siteNode.Add(site.Id, new Dictionary<string, SiteMapNode>(StringComparer.InvariantCultureIgnoreCase));
			}
			if (!siteNode[site.Id].ContainsKey(node.Url))
			{
				siteNode[site.Id].Add(node.Url, node);
			}
		}

		/// <summary>
		/// Recurses through menu. Each accessible item becomes a child of root unless its URL or a
		/// variant already names a node; in that case the existing node receives the item's
		/// submenu. Inaccessible items are skipped along with their whole submenu.
		/// </summary>
		private void ConvertMenuToNode(SiteMapNode root, BXMenu menu)
		{
			BXSite site = Site;
			if (site == null)
			{
				return;
			}

			foreach (BXMenuItem item in menu)
			{
				BXUri uri = new BXUri(item.Link);
				string url;
				string pathWithSlash = null;
				string pathWithoutSlash = null;

				if (uri.UriType != BXUriType.Absolute)
				{
					url = uri.RelativeUri;

					// Variants are built only for relative links without query or fragment.
					// "/about/Default.aspx" gives pathWithSlash "/about/" and pathWithoutSlash
					// "/about/Default.aspx/". "/about/" gives pathWithoutSlash "/about", and
					// "/about" gives "/about/".
					if (url.IndexOfAny(new char[] {'?', '#'}) == -1)
					{
						if (url.EndsWith("/Default.aspx", StringComparison.InvariantCultureIgnoreCase))
						{
							pathWithSlash = url.Remove(url.Length - "Default.aspx".Length);
						}
						if (!url.EndsWith("/"))
						{
							pathWithoutSlash = url + '/';
						}
						else
						{
							pathWithoutSlash = url.Remove(url.Length - 1);
						}
					}
				}
				else
				{
					url = uri.AbsoluteUri;
				}

				if (item.IsAccessible)
				{
					// Trying the exact URL first and then the variants lets a folder link and its
					// Default.aspx link share one node.
					if (siteNode[site.Id].ContainsKey(url))
					{
						ConvertMenuToNode(siteNode[site.Id][url], item.ChildMenu);
					}
					else if (pathWithSlash != null && siteNode[site.Id].ContainsKey(pathWithSlash))
					{
						ConvertMenuToNode(siteNode[site.Id][pathWithSlash], item.ChildMenu);
					}
					else if (pathWithoutSlash != null && siteNode[site.Id].ContainsKey(pathWithoutSlash))
					{
						ConvertMenuToNode(siteNode[site.Id][pathWithoutSlash], item.ChildMenu);
					}
					else
					{
						// Plain SiteMapNode instances are not BXSiteMapNode, so GetChildNodes
						// always lists them.
						SiteMapNode node = new SiteMapNode(this, url, url, item.Title);
						AddNode(node, root);
						ConvertMenuToNode(node, item.ChildMenu);
					}
				}
			}
		}

		private BXSite Site
		{
			get
			{
				return BXSite.Current;
			}
		}

		public static BXSiteMapManager Current
		{
			get
			{
				if (current == null)
					current = (BXSiteMapManager)SiteMap.Provider;
				return current;
			}
		}
	}
}
