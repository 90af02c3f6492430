/*
 * Wraps admin menu items in proxies whose upper-case properties hold the values a client-side menu
 * script reads, and turns them into dictionaries for JavaScriptSerializer through the converter at
 * the end. Serialize writes only non-empty values, then recurses through MENU, whose child proxies
 * are built once per proxy and cached. An item that loads its children dynamically and has none
 * yet gets an ONMENUPOPUP script and a single placeholder child. The helper class builds proxy
 * arrays from a collection or from a list of items.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web;
using System.Text;
using System;

using Nordenex.IO;
using Nordenex.Modules;

/// <summary>
/// Proxy object for serializable menu item.
/// </summary>
public sealed class BXAdminMenuItemProxy
{
	private BXAdminMenuItem mCharge;
	/// <summary>
	/// Stays null until MENU is first read. After that it always holds an array, empty when the
	/// item has no children, so the children are wrapped only once.
	/// </summary>
	private BXAdminMenuItemProxy[] mChargeChildren = null;

	public BXAdminMenuItemProxy(BXAdminMenuItem charge)
	{
		if (charge == null)
			throw new ArgumentNullException("charge");

		this.mCharge = charge;
	}

	#region Properties

	public string ICONCLASS
	{
		get { return this.mCharge.Icon; }
	}

	public string TEXT
	{
		get { return this.mCharge.Title; }
	}

	public string TITLE
	{
		// A null or empty hint becomes an empty string, so TITLE is never null.
		get { return (string.IsNullOrEmpty(this.mCharge.Hint)) ? string.Empty : this.mCharge.Hint; }
	}

	public string ONCLICK
	{
		// Builds a redirect script from the item's Url. The part before the first '?' is resolved
		// according to its prefix, and the query, with its '?', is appended unchanged. An empty
		// Url gives an empty string, so Serialize writes no ONCLICK key.
		get
		{
			string relativeUrl = this.mCharge.Url;
			if (string.IsNullOrEmpty(relativeUrl))
				return string.Empty;

			string path = null;
			string query = null;
			int posQueryStart = relativeUrl.IndexOf('?');
			if (posQueryStart >= 0)
			{
				path = relativeUrl.Substring(0, posQueryStart);
				query = relativeUrl.Substring(posQueryStart);
			}
			else
			{
				path = relativeUrl;
				query = string.Empty;
			}

			StringBuilder sb = new StringBuilder();
			// The "//" test comes before the "/" test so that scheme-relative references are
			// copied as they are rather than treated as root-based paths; "~" paths are expanded
			// by VirtualPathUtility.
			if (path.StartsWith("~", StringComparison.Ordinal))
			{
				// Resolve via application context.
				sb.Append(VirtualPathUtility.ToAbsolute(path));
			}
			else if (path.StartsWith("//", StringComparison.Ordinal) ||
				path.StartsWith("./", StringComparison.Ordinal) || path.StartsWith("../", StringComparison.Ordinal))
			{
				// Scheme- or host-local reference, no need for modification.
				sb.Append(path);
			}
			else if (path.StartsWith("/", StringComparison.Ordinal))
			{
				// Root-based absolute path.
				string appBase = (HttpRuntime.AppDomainAppVirtualPath);
				if (!string.IsNullOrEmpty(appBase))
					sb.Append(BXPath.ToVirtualAbsolutePath(BXPath.Combine(appBase, path)));

			}
			else
			{
				// If it's just the relative path, the next step is to create
				// absolute path relative to the current document.
				if (HttpContext.Current == null)
					throw new InvalidOperationException("Could not find current HttpContext!");
				// A plain relative path is combined with the directory of the current request's
				// file path, so the same item resolves differently on pages in different folders.
				// This branch throws when there is no current HTTP context or request.
				HttpRequest req = HttpContext.Current.Request;
				if (req == null)
					throw new InvalidOperationException("Could not find current HttpRequest!");

				string currentFile = req.FilePath;
				string currentDir = BXPath.GetDirectory(currentFile);
				sb.Append(BXPath.ToVirtualAbsolutePath(BXPath.Combine(currentDir, path)));
			}

			if (query.Length > 0)
				sb.Append(query);

			// For a Url of "~/admin/x.aspx?id=5", the output is jsUtils.Redirect(arguments,
			// 'P?id=5'); where P is the absolute form of ~/admin/x.aspx.
			return string.Format("jsUtils.Redirect(arguments, '{0}');", sb.ToString());
		}
	}

	public string ONMENUPOPUP
	{
		get
		{
			// Only deferred-loading items get a popup handler, which passes the item's ModuleId
			// and ItemId to jsStartMenu.OpenDynMenu.
			if (!this.IsDefferedLoading)
				return string.Empty;

			string moduleId = this.mCharge.ModuleId;
			string childrenId = this.mCharge.ItemId;

			return string.Format("jsStartMenu.OpenDynMenu(menu, '{0}', '{1}');", moduleId, childrenId);
		}
	}

	/// <summary>
	/// Gets a value indicating whether this menu should close when another menu is about to be opened.
	/// </summary>
	public bool AUTOHIDE
	{
		get { return this.mCharge.Autohide; }
	}

	private bool IsDynamic
	{
		get { return this.mCharge.Dynamic; }
	}

	private bool RegardAsHasChildren
	{
		get { return this.mCharge.RegardAsHasChildren; }
	}

	private bool HasChildren
	{
		get { return this.mCharge.Children != null && this.mCharge.Children.Count > 0; }
	}

	private bool IsDefferedLoading
	{
		// Deferred loading needs both the Dynamic and RegardAsHasChildren flags; the actual
		// Children collection is not consulted.
		get { return this.IsDynamic && this.RegardAsHasChildren; }
	}

	public BXAdminMenuItemProxy[] MENU
	{
		get
		{
			if (this.mChargeChildren == null)
			{
				BXAdminMenuItemCollection children = this.mCharge.Children;
				int cnt = (children != null) ? children.Count : 0;
				this.mChargeChildren = new BXAdminMenuItemProxy[cnt];

				if (cnt != 0)
				{
					for (int i = 0; i < cnt; i++)
						this.mChargeChildren[i] = new BXAdminMenuItemProxy(children[i]);
				}
			}

			return this.mChargeChildren;
		}
	}

	#endregion

	/// <summary>
	/// Adds entries with Add, so it expects a dictionary that holds none of these keys; the
	/// converter and the recursion below each pass in a new one.
	/// </summary>
	public void Serialize(IDictionary<string, object> dic)
	{
		if (dic == null)
			throw new ArgumentNullException("dic");

		string value;

		if (!string.IsNullOrEmpty(value = this.ICONCLASS))
			dic.Add(new KeyValuePair<string, object>("ICONCLASS", value));

		if (!this.AUTOHIDE) // true by default, so only need to output when false
			dic.Add(new KeyValuePair<string, object>("AUTOHIDE", false));
		if (!string.IsNullOrEmpty(value = this.TEXT))
			dic.Add(new KeyValuePair<string, object>("TEXT", value));
		if (!string.IsNullOrEmpty(value = this.TITLE))
			dic.Add(new KeyValuePair<string, object>("TITLE", value));
		if (!string.IsNullOrEmpty(value = this.ONCLICK))
			dic.Add(new KeyValuePair<string, object>("ONCLICK", value));
		if (!string.IsNullOrEmpty(value = this.ONMENUPOPUP))
			dic.Add(new KeyValuePair<string, object>("ONMENUPOPUP", value));

		BXAdminMenuItemProxy[] menu = this.MENU;
		// Each child proxy is serialized into its own dictionary, so the output nests as deep as
		// the menu tree.
		if (menu.Length > 0)
		{
			ArrayList arr = new ArrayList(menu.Length);
			for (int i = 0; i < menu.Length; i++)
			{
				IDictionary<string, object> itemDic = new Dictionary<string, object>();

				menu[i].Serialize(itemDic);

				arr.Add(itemDic);
			}
			dic.Add("MENU", arr);
		}
		else if (this.IsDefferedLoading)
		{
			// With no children but deferred loading, a single placeholder entry with the "loading"
			// icon class, autohide off and localized texts is written as the submenu. An item with
			// neither children nor deferred loading gets no MENU key.
			IDictionary<string, object> itemDic = new Dictionary<string, object>();
			itemDic.Add(new KeyValuePair<string, object>("ICONCLASS", "loading"));
			itemDic.Add(new KeyValuePair<string, object>("AUTOHIDE", false));
			itemDic.Add(new KeyValuePair<string, object>("TEXT", Nordenex.Services.BXLoc.GetModuleMessage("main", "Loading")));
			itemDic.Add(new KeyValuePair<string, object>("TITLE", Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminMenuItemProxy.MenuItemsAreLoading")));
			dic.Add("MENU", new object[] { itemDic });
		}
	}
}

public static class BXAdminMenuItemProxyHelper
{
	/// <summary>
	/// Prepares an array of proxies for the specified collection.
	/// </summary>
	/// <param name="sourceCol">The source collection.</param>
	public static BXAdminMenuItemProxy[] PrepareItemArray(BXAdminMenuItemCollection sourceCol)
	{
		if (sourceCol == null)
			throw new ArgumentNullException("sourceCol");

		int cnt = sourceCol.Count;
		// Unlike MENU, which yields an empty array, both helpers return null for zero items. A
		// null element makes the proxy constructor throw ArgumentNullException.
		if (cnt == 0)
			return null;

		BXAdminMenuItemProxy[] result = new BXAdminMenuItemProxy[cnt];
		for (int i = 0; i < cnt; i++)
		{
			BXAdminMenuItem item = sourceCol[i];
			result[i] = new BXAdminMenuItemProxy(item);
		}

		return result;
	}

	/// <summary>
	/// Prepares an array of proxies for the specified items.
	/// </summary>
	/// <param name="sourceItems">The source items.</param>
	public static BXAdminMenuItemProxy[] PrepareItems(params BXAdminMenuItem[] sourceItems)
	{
		int cnt = sourceItems.Length;
		// As above, an empty argument list returns null rather than an empty array.
		if (cnt == 0)
			return null;

		BXAdminMenuItemProxy[] result = new BXAdminMenuItemProxy[cnt];
		for (int i = 0; i < cnt; i++)
		{
			BXAdminMenuItem item = sourceItems[i];
			result[i] = new BXAdminMenuItemProxy(item);
		}

		return result;
	}
}

/// <summary>
/// Custom converter for the <see cref="BXAdminMenuItemProxy"/> class for serialization purposes.
/// </summary>
public class BXAdminMenuItemProxyConverter : global::System.Web.Script.Serialization.JavaScriptConverter
{
	public override IEnumerable<Type> SupportedTypes
	{
		// Declares BXAdminMenuItemProxy as the only type this converter handles.
		get { return new global::System.Collections.ObjectModel.ReadOnlyCollection<System.Type>(new List<System.Type>(new System.Type[] { typeof(BXAdminMenuItemProxy) })); }
	}

	public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
	{
		BXAdminMenuItemProxy proxy = obj as BXAdminMenuItemProxy;
		if (proxy != null)
		{
			IDictionary<string, object> dic = new Dictionary<string, object>();
			proxy.Serialize(dic);
			return dic;
		}

		// Any other object serializes to an empty dictionary instead of raising an error.
		return new Dictionary<string, object>();
	}

	public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
	{
		// Proxies only go out as JSON; reading them back is not supported.
		throw new NotSupportedException();
	}
}
