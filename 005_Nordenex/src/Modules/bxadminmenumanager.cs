/*
 * Builds the admin navigation menu and renders it as HTML into a StringBuilder. It broadcasts
 * OnBuildAdminMenu, merges the item collections that listeners return, sorts them and links them
 * into a tree by parent id. It then finds the item that matches the current request and writes
 * that section as a menu tree, icon tiles or a list. Per-user state comes from the profile options
 * "admin_menu"/"pos" (saved sections, width) and "view_mode"/"pages", and from the session key
 * AdminShowMode. A per-request selection stored by SetSelected overrides URL matching, but only
 * when it is called before the active-item search in the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Modules
{
	/// <summary>
	/// Orders items by Sorting ascending and breaks ties by Title, compared case-sensitively under
	/// the invariant culture; a null item sorts before any non-null one. Example: (50, "Z") comes
	/// before (100, "A"), and (100, "A") comes before (100, "B").
	/// </summary>
	public class BXAdminMenuItemsComparer : IComparer<BXAdminMenuItem>
	{
		public int Compare(BXAdminMenuItem x, BXAdminMenuItem y)
		{
			if (object.ReferenceEquals(x, y))
				return 0;
			if (x == null)
				return -1;
			if (y == null)
				return 1;
			if (x.Sorting == y.Sorting)
				return string.Compare(x.Title, y.Title, false, System.Globalization.CultureInfo.InvariantCulture);
			else if (x.Sorting > y.Sorting)
				return 1;
			else
				return -1;
		}
	}

	public static class BXAdminMenuManager
	{
		/// <summary>
		/// Passes an empty listener array, so no filter is set and every handler of
		/// OnBuildAdminMenu may answer.
		/// </summary>
		public static BXAdminMenuItemCollection GetModulesMenu(string[] arOpenSections)
		{
			return GetModulesMenu(new string[0], arOpenSections);
		}

		public static BXAdminMenuItemCollection GetModulesMenu(string[] arListeners, string[] arOpenSections)
		{
			BXAdminMenuItemCollection menu = new BXAdminMenuItemCollection();

			BXCommand cmd = new BXCommand("OnBuildAdminMenu");
			// With a listener filter, "Nordenex.Main.BXMain" is always added to the requested
			// listeners, so its items are merged too.
			if (arListeners.Length > 0)
			{
				List<string> listeners = new List<string>(arListeners);
				listeners.Add("Nordenex.Main.BXMain");
				cmd.FilterListeners = listeners.ToArray();
			}
			// Handlers receive the open section ids under the parameter name "OpenSections".
			cmd.Parameters.Add("OpenSections", arOpenSections);
			cmd.Send(typeof(BXAdminMenuManager));
			// Only results marked Ok whose Result is a BXAdminMenuItemCollection are merged; any
			// other answer is skipped without error.
			foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
			{
				if (item.Value.CommandResult == BXCommandResultType.Ok)
				{
					BXAdminMenuItemCollection menuItems = item.Value.Result as BXAdminMenuItemCollection;
					if (menuItems != null)
						menu.AddRange(menuItems);
				}
			}

			// Sorting happens before the tree is built because MakeMenuTree appends children in
			// list order, so siblings keep this order.
			menu.Sort(comparer);

			//make menu tree
			menu = MakeMenuTree(menu);
			return menu;
		}

		/// <summary>
		/// Places items in repeated passes over a linked list of unplaced items: an item with an
		/// empty ParentItem becomes a root, and an item whose parent is already placed is added to
		/// that parent's Children. Passes stop when every item is placed or a pass places nothing,
		/// so items whose parent never appears are dropped. Example: [B (parent A), A (no parent)]
		/// places A in the first pass and B in the next. A repeated ItemId makes cache.Add throw.
		/// </summary>
		public static BXAdminMenuItemCollection MakeMenuTree(BXAdminMenuItemCollection menuCollection)
		{
			BXAdminMenuItemCollection rootMenu = new BXAdminMenuItemCollection();

			LinkedList<BXAdminMenuItem> linkedList = new LinkedList<BXAdminMenuItem>(menuCollection);
			Dictionary<string, BXAdminMenuItem> cache = new Dictionary<string, BXAdminMenuItem>();
			LinkedListNode<BXAdminMenuItem> nextNode;
			bool isBinded = false;
			bool boundInLastPass = true;
			//find items sequentially for beginning:
			while (linkedList.Count > 0 && boundInLastPass != false)
			{ //repeatedly for the loop, until the bind item are found
				boundInLastPass = false;
				nextNode = linkedList.First;

				do
				{
					isBinded = false;

					if (string.IsNullOrEmpty(nextNode.Value.ParentItem))
					{
						rootMenu.Add(nextNode.Value);
						cache.Add(nextNode.Value.ItemId, nextNode.Value);
						isBinded = true;
					}
					else if (cache.ContainsKey(nextNode.Value.ParentItem))
					{
						cache[nextNode.Value.ParentItem].Children.Add(nextNode.Value);
						cache.Add(nextNode.Value.ItemId, nextNode.Value);
						isBinded = true;
					}

					if (isBinded)
					{
						linkedList.Remove(nextNode);
						boundInLastPass = true;
					}

					nextNode = nextNode.Next;
				} while (nextNode != null);
			}

			//Remove empty nodes
			BXAdminMenuItemCollection filteredCollection = new BXAdminMenuItemCollection();
			// Only the top level is filtered: roots without children are removed, while deeper
			// items are kept whatever their child count.
			for (int i = 0; i < rootMenu.Count; ++i)
			{
				if (rootMenu[i].Children.Count > 0)
					filteredCollection.Add(rootMenu[i]);
			}

			return filteredCollection;
		}

		/// <summary>
		/// Ignores the list the caller passes in and replaces it. The new list holds the
		/// comma-separated ids from the saved "sections" value, or stays empty when there is none.
		/// Split keeps empty entries, so "a,,b" yields three ids.
		/// </summary>
		public static void SearchOpenSections(ref List<string> openSections)
		{
			openSections = new List<string>();
			BXProfileValue value = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", new BXProfileValue());
			if (value.ContainsKey("sections"))
			{
				string[] sections = value["sections"].Split(new char[] { ',' });
				openSections.AddRange(sections);
			}
		}

		/// <summary>
		/// Returns null when there is no saved position or it has no "width" key.
		/// </summary>
		public static int? GetWidth()
		{
			BXProfileValue value = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", null);
			if (value == null || !value.ContainsKey("width"))
				return null;

			try
			{
				return Convert.ToInt32(value["width"]);
			}
			catch (System.FormatException)
			{
				// A non-numeric width deletes the whole "admin_menu"/"pos" option, saved sections
				// included, before returning null.
				BXProfileManager<BXProfileValue>.DeleteOption("admin_menu", "pos", false);
				return null;
			}
		} 



		/// <summary>
		/// Both ids are required. The first Ok handler result that is a BXAdminMenuItemCollection
		/// is sorted and returned; it is not passed through MakeMenuTree. Returns null when no
		/// handler supplies one.
		/// </summary>
		public static BXAdminMenuItemCollection GetModuleSubMenu(string moduleId, string itemId)
		{
			if (string.IsNullOrEmpty(moduleId))
				throw new ArgumentException("Parameter is not specified!", "moduleId");

			if (string.IsNullOrEmpty(itemId))
				throw new ArgumentException("Parameter is not specified!", "itemId");

			BXAdminMenuItemCollection menu = null;

			BXCommand cmdMenu = new BXCommand("OnBuildAdminSubMenu");
			cmdMenu.Parameters.Add("moduleId", moduleId);
			cmdMenu.Parameters.Add("itemId", itemId);
			cmdMenu.Send(typeof(BXAdminMenuManager));
			Dictionary<string, BXCommandResult> menuDictionary = cmdMenu.CommandResultDictionary;
			foreach (KeyValuePair<string, BXCommandResult> item in menuDictionary)
			{
				if (item.Value.CommandResult == BXCommandResultType.Ok)
				{
					menu = item.Value.Result as BXAdminMenuItemCollection;
					if (menu != null)
					{
						menu.Sort(comparer);
						break;
					}
				}
			}
			return menu;
		}

		/// <summary>
		/// Stops at the first root whose subtree contains a match. When nothing matches and
		/// activeSections is still null, it falls back to the first root's id, and activeMenuKey
		/// stays null.
		/// </summary>
		public static void SearchActiveSections(BXAdminMenuItemCollection menu, ref List<string> activeSections, ref string activeMenuKey)
		{
			foreach (BXAdminMenuItem item in menu)
				if (SearchActiveSectionsRecursive(item, new List<string>(), ref activeSections, ref activeMenuKey))
					break;

			if (activeSections == null && menu.Count > 0)
			{
				activeSections = new List<string>();
				activeSections.Add(menu[0].ItemId);
			}
		}

		/// <summary>
		/// Walks the tree depth first and uses sections as a stack of the ids of ancestors that
		/// have children. A match records the ancestor path and the item's id; a matching
		/// descendant takes precedence over its matching parent. Example: root R &gt; section S
		/// &gt; leaf L, where L matches, gives activeSections [R, S, L] and key L. Returns true
		/// when this item or any descendant matched.
		/// </summary>
		private static bool SearchActiveSectionsRecursive(BXAdminMenuItem menuItem, List<string> sections, ref List<string> activeSections, ref string activeMenuKey)
		{
			// 	checks whether the section contains subsections
			if (menuItem.Children.Count > 0)
				sections.Add(menuItem.ItemId);

			//last sections, find the active subsection
			bool bFind = false;
			// Reads the id stored by SetSelected for the current request, so HttpContext.Current
			// must be available.
			string	selectedItemId = 
				HttpContext.Current.Items.Contains(SelectedKey)
				? HttpContext.Current.Items[SelectedKey] as string
				: null;

			// An explicit selection matches by id alone, and URL matching is skipped for this
			// item.
			if (selectedItemId != null && menuItem.ItemId == selectedItemId)
				bFind = true;
			else
			{
				// The primary Url and every AdditionalUrls entry are tried in turn.
				IList<string> urlColl = new List<string>();
				urlColl.Add(menuItem.Url);
				foreach (string url in menuItem.AdditionalUrls)
					urlColl.Add(url);

				//check menu
				string currentPath = HttpContext.Current.Request.Path;
				// Strips a virtual directory so the request path compares against menu URLs rooted
				// at /nordenex/admin/. Example: app "/site" and path "/site/nordenex/admin/x.aspx"
				// become "/nordenex/admin/x.aspx".
				if (HttpContext.Current.Request.ApplicationPath.Length > 0
					&& !HttpContext.Current.Request.ApplicationPath.Equals("/", System.StringComparison.InvariantCultureIgnoreCase))
					currentPath = HttpContext.Current.Request.Path.Substring(HttpContext.Current.Request.ApplicationPath.Length);

				// Empty URLs are skipped, and relative ones are rooted at the admin folder:
				// "user_admin.aspx" becomes "/nordenex/admin/user_admin.aspx".
				foreach (string itemUrl in urlColl)
				{
					if (!string.IsNullOrEmpty(itemUrl))
					{
						string url = itemUrl;
						if (!url.StartsWith("/nordenex/admin/", System.StringComparison.InvariantCultureIgnoreCase))
							url = "/nordenex/admin/" + url;

						// This is a prefix test, so "/nordenex/admin/user" also matches
						// "/nordenex/admin/user_edit.aspx".
						if (currentPath.StartsWith(url, System.StringComparison.InvariantCultureIgnoreCase))
						{
							bFind = true;
							break;
						}

						//One more chance: the url holds a path and a query string
						int indexOfQueryString = url.IndexOf("?");
						// Fallback for URLs that carry a query: the script part must equal the
						// request path exactly, and every listed parameter must equal the
						// request's value. The request value is taken from the query string, then
						// from the form, and is treated as empty when absent.
						if (indexOfQueryString > -1)
						{
							string targetScript = url.Substring(0, indexOfQueryString);
							if (targetScript.Equals(currentPath, System.StringComparison.InvariantCultureIgnoreCase))
							{
								//Current path matches has query string, get request parameters
								string queryString = url.Substring(indexOfQueryString + 1);
								string[] queryStringParams = queryString.Split(new char[] { '&' });

								bool bAllRequestParameterMatches = true;

								//for items in query string
								for (int i = 0; i < queryStringParams.Length; ++i)
								{
									// Example: "id=5&flag" requires id to be "5" and flag to be
									// missing or empty; a segment such as "=5" that has no name is
									// ignored.
									int p = queryStringParams[i].IndexOf("=");
									string param = "";
									string value = "";
									if (p < 0)
										param = queryStringParams[i];
									else if (p == 0)
										continue; //may-not be
									else
									{
										param = queryStringParams[i].Substring(0, p);
										value = HttpUtility.UrlDecode(queryStringParams[i].Substring(p + 1));
									}

									string tmpCurrParam = HttpContext.Current.Request.QueryString[param];
									if (tmpCurrParam == null)
										tmpCurrParam = HttpContext.Current.Request.Form[param];

									if (tmpCurrParam == null)
										tmpCurrParam = String.Empty;

									//compare
									if (tmpCurrParam != value)
									{
										bAllRequestParameterMatches = false;
										break;
									}
								}
								
								if (bAllRequestParameterMatches)
								{
									bFind = true;
									break;
								}
							}
						}
					}
				}
			}
			// passes into submenu
			bool bFindInChildren = false;
			// Children are searched even when this item already matched, so a deeper match can
			// take over.
			foreach (BXAdminMenuItem subMenu in menuItem.Children)
				if (SearchActiveSectionsRecursive(subMenu, sections, ref activeSections, ref activeMenuKey))
				{
					bFindInChildren = true;
					break;
				}

			// if the last search is succeeded
			if (bFind && !bFindInChildren)
			{
				// An item with children is already on the stack, so only a leaf needs to append
				// its own id to end the path there.
				if (menuItem.Children.Count == 0)
					sections.Add(menuItem.ItemId);
				// A copy is taken because sections keeps changing as the recursion unwinds.
				activeSections = new List<string>(sections);
				activeMenuKey = menuItem.ItemId;
			}

			//removed last, as it's not necessary to remember the identifier
			//It is needed until the end of the function, see higher
			if (menuItem.Children.Count > 0)
				sections.RemoveAt(sections.Count - 1);

			return bFind ? true : bFindInChildren;
		}

		/// <summary>
		/// The display mode is resolved in order: an explicit showMode is stored in the session and
		/// the profile; otherwise the session value is used; otherwise the profile value, with
		/// "icon" as the default. Anything other than "icon" or "list" becomes "icon".
		/// </summary>
		public static void ShowSectionIndex(StringBuilder writer, string menuId, string moduleId, string showMode, string mode)
		{
			if(!string.IsNullOrEmpty(showMode))
			{
				HttpContext.Current.Session["AdminShowMode"]=showMode;
				BXProfileManager<string>.SetOption("view_mode", "pages", false, showMode);
			}
			else if(HttpContext.Current.Session["AdminShowMode"]!=null)
			{
				showMode=HttpContext.Current.Session["AdminShowMode"].ToString();
			}
			else
			{
				showMode=BXProfileManager<string>.GetOption("view_mode", "pages", "icon");
				HttpContext.Current.Session["AdminShowMode"]=showMode;
			}

			if (!"icon".Equals(showMode, System.StringComparison.InvariantCultureIgnoreCase) && !"list".Equals(showMode, System.StringComparison.InvariantCultureIgnoreCase))
				showMode = "icon";

			// Unless mode is "list", the output is wrapped in a div and a LoadIndex(mode) script
			// is emitted. That script reloads this page with show_mode and mode=list into the div,
			// so the reload returns only the inner markup.
			if (!"list".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase))
			{
				writer.AppendLine("<div id=\"index_page_result_div\">");

				writer.AppendLine("<script type=\"text/javascript\">");
				writer.AppendLine("var module_index_table = new JCAdminList(\"module_index_table\");");
				writer.AppendLine("jsUtils.addEvent(window, \"unload\", function(){module_index_table.Destroy(true);});");
				writer.AppendLine("function LoadIndex(mode)");
				writer.AppendLine("{");
				writer.AppendLine("\tmodule_index_table.Destroy(false);");
				// Collect all the query string (urlencoded) from parameters to pass back (except the reserved ones show_mode and mode)
				String qsForSuperIndex = "";
				// Example: a request with ?id=7&mode=x&q=a b yields qsForSuperIndex "&id=7&q=a+b",
				// because show_mode and mode are excluded and keys and values are URL-encoded.
				for (int i = 0; i < HttpContext.Current.Request.QueryString.Count; ++i)
				{
					var key = HttpContext.Current.Request.QueryString.AllKeys[i];
					if (!("show_mode".Equals(key, System.StringComparison.InvariantCultureIgnoreCase)
						|| "mode".Equals(key, System.StringComparison.InvariantCultureIgnoreCase)))
					{
						qsForSuperIndex = qsForSuperIndex + "&" + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString[key]);
					}
				}
				writer.AppendLine("\tjsUtils.LoadPageToDiv(\"" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.CurrentExecutionFilePath) + "?show_mode=\"+mode+\"&mode=list"
					+ ((!string.IsNullOrEmpty(qsForSuperIndex)) ? "&" + qsForSuperIndex : "")
					+ "\", \"index_page_result_div\");");
				writer.AppendLine("}");
				writer.AppendLine("</script>");
			}

			// These checks run after the script has been written, so an exception leaves partial
			// output in writer.
			if (moduleId == null)
				throw new HttpException("Module identifier not found in request during delay load.");

			if (menuId == null)
				throw new HttpException("Item identifier not found in request during delay load.");

			List<string> activeSections = null;
			List<string> openSections = new List<string>();
			string[] moduleIds = { moduleId };

			// The requested menuId comes first, followed by the saved section ids; all of them are
			// sent to handlers as OpenSections.
			List<string> prm = new List<string>();
			prm.Add(menuId);
			BXProfileValue value = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", new BXProfileValue());
			if (value.ContainsKey("sections"))
			{
				string[] tmp = value["sections"].Split(new char[] { ',' });
				foreach (string s in tmp)
					prm.Add(s);
			}
			string[] arMenuIds = prm.ToArray();

			// The single module id restricts which listeners answer.
			BXAdminMenuItemCollection menu = BXAdminMenuManager.GetModulesMenu(moduleIds, arMenuIds);

			string activeMenuKey = null;
			SearchActiveSections(menu, ref activeSections, ref activeMenuKey);
			SearchOpenSections(ref openSections);
			ShowSubMenu(menu, menuId, showMode, writer, activeSections, openSections, activeMenuKey);

			if (!"list".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase)) writer.AppendLine("</div>");
		}

		/// <summary>
		/// Same sequence as the single-module overload, but any number of module ids may act as
		/// listener filters; at least one is required.
		/// </summary>
		public static void ShowSectionIndex(StringBuilder writer, string menuId, string[] moduleIds, string showMode, string mode)
		{
			if(!string.IsNullOrEmpty(showMode))
			{
				HttpContext.Current.Session["AdminShowMode"]=showMode;
				BXProfileManager<string>.SetOption("view_mode", "pages", false, showMode);
			}
			else if(HttpContext.Current.Session["AdminShowMode"]!=null)
			{
				showMode=HttpContext.Current.Session["AdminShowMode"].ToString();
			}
			else
			{
				showMode=BXProfileManager<string>.GetOption("view_mode", "pages", "icon");
				HttpContext.Current.Session["AdminShowMode"]=showMode;
			}

			if (!"icon".Equals(showMode, System.StringComparison.InvariantCultureIgnoreCase) && !"list".Equals(showMode, System.StringComparison.InvariantCultureIgnoreCase))
				showMode = "icon";

			if (!"list".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase))
			{
				writer.AppendLine("<div id=\"index_page_result_div\">");
				writer.AppendLine("<script type=\"text/javascript\">");
				writer.AppendLine("var module_index_table = new JCAdminList(\"module_index_table\");");
				writer.AppendLine("jsUtils.addEvent(window, \"unload\", function(){module_index_table.Destroy(true);});");
				writer.AppendLine("function LoadIndex(mode)");
				writer.AppendLine("{");
				writer.AppendLine("\tmodule_index_table.Destroy(false);");

				// Collect all the query string (urlencoded) from parameters to pass back (except the reserved ones show_mode and mode)
				String qsForSuperIndex = "";
				for (int i = 0; i < HttpContext.Current.Request.QueryString.Count; ++i)
				{
					var key = HttpContext.Current.Request.QueryString.AllKeys[i];
					if (!("show_mode".Equals(key, System.StringComparison.InvariantCultureIgnoreCase)
						|| "mode".Equals(key, System.StringComparison.InvariantCultureIgnoreCase)))
					{
						qsForSuperIndex = qsForSuperIndex + "&" + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString[key]);
					}
				}
				
				writer.AppendLine("\tjsUtils.LoadPageToDiv(\"" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.CurrentExecutionFilePath) + "?show_mode=\"+mode+\"&mode=list"
					+ ((!string.IsNullOrEmpty(qsForSuperIndex)) ? "&" + qsForSuperIndex : "")
					+ "\", \"index_page_result_div\");");
				
				writer.AppendLine("}");
				writer.AppendLine("</script>");
			}

			if (moduleIds == null || moduleIds.Length == 0)
				throw new HttpException("Module identifier not found in request during delay load.");

			if (menuId == null)
				throw new HttpException("Item identifier not found in request during delay load.");

			List<string> activeSections = null;
			List<string> openSections = new List<string>();

			List<string> prm = new List<string>();
			prm.Add(menuId);
			BXProfileValue value = BXProfileManager<BXProfileValue>.GetOption("admin_menu", "pos", new BXProfileValue());
			if (value.ContainsKey("sections"))
			{
				string[] tmp = value["sections"].Split(new char[] { ',' });
				foreach (string s in tmp)
					prm.Add(s);
			}
			string[] arMenuIds = prm.ToArray();

			BXAdminMenuItemCollection menu = BXAdminMenuManager.GetModulesMenu(moduleIds, arMenuIds);

			string activeMenuKey = null;
			SearchActiveSections(menu, ref activeSections, ref activeMenuKey);
			SearchOpenSections(ref openSections);
			ShowSubMenu(menu, menuId, showMode, writer, activeSections, openSections, activeMenuKey);

			if (!"list".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase))
				writer.AppendLine("</div>");
		}

		/// <summary>
		/// Renders only the subtree of the first item, searching roots in order, that has children
		/// and whose ItemId equals menuId; nothing is written when none matches.
		/// </summary>
		public static void ShowSubMenu(BXAdminMenuItemCollection menu, string menuId, string mode, StringBuilder writer, List<string> activeSections, List<string> openSections, string activeMenuKey)
		{
			foreach (BXAdminMenuItem item in menu)
				if (ShowSubMenu(item, menuId, writer, 0, mode, activeSections, openSections, activeMenuKey))
					break;
		}

		/// <summary>
		/// level is the depth of the matched section, and in "menu" mode its children are drawn at
		/// that indent. An item without children never matches, even with an equal id. A matched
		/// section returns true for any mode, including modes that write nothing.
		/// </summary>
		private static bool ShowSubMenu(BXAdminMenuItem item, string itemId, StringBuilder writer, int level, string mode, List<string> activeSections, List<string> openSections, string activeMenuKey)
		{
			if (item.Children.Count > 0)
			{
				if (item.ItemId == itemId)
				{
					if ("menu".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase))
					{
						foreach (BXAdminMenuItem subMenu in item.Children)
							ShowMenu(subMenu, writer, level, activeSections, openSections, activeMenuKey);
					}
					else if ("icon".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase))
					{
						ShowIcons(item, writer);
					}
					else if ("list".Equals(mode, System.StringComparison.InvariantCultureIgnoreCase))
					{
						ShowList(item, writer);
					}

					return true;
				}
				else
				{
					foreach (BXAdminMenuItem subItem in item.Children)
						if (ShowSubMenu(subItem, itemId, writer, level + 1, mode, activeSections, openSections, activeMenuKey))
							return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A line is drawn open when its id is in activeSections or openSections, so activeSections
		/// must not be null here.
		/// </summary>
		private static void ShowMenu(BXAdminMenuItem menuItem, StringBuilder writer, int level, List<string> activeSections, List<string> openSections, string activeMenuKey)
		{
			bool bsection = menuItem.Children.Count > 0;
			bool bOpen = activeSections.Contains(menuItem.ItemId) || openSections.Contains(menuItem.ItemId);

			writer.Append("<div class=\"menuline\"><table cellspacing=\"0\"><tr>");
			for (int i = 0; i < level; ++i)
				writer.Append("<td><div class=\"menuindent\"></div></td>");

			// A closed dynamic item gets a plus sign wired to ToggleDynSection with its module and
			// item id and its child level. Otherwise a section gets a plus or minus sign wired to
			// ToggleSection, and a leaf gets a dot without a handler.
			if (menuItem.Dynamic && !bOpen)
				writer.Append("<td><div class=\"sign signplus\" onclick=\"JsAdminMenu.ToggleDynSection(this, '" + menuItem.ModuleId + "', '" + menuItem.ItemId + "', '" + (level + 1) + "')\"></div></td>");
			else
				writer.Append("<td><div class=\"sign " + (bsection ? (bOpen ? "signminus" : "signplus") : "signdot") + "\" " + (bsection ? "onclick=\"JsAdminMenu.ToggleSection(this, '" + menuItem.ItemId + "', " + (level + 1) + ")\"" : "") + "></div></td>");

			writer.Append("<td class=\"menuicon\">" + (!string.IsNullOrEmpty(menuItem.Icon) ? "<a id=\"" + menuItem.Icon + "\"></a>" : "") + "</td>");

			// The application path is prepended unless it is "/". Example: app "/site" and Url
			// "/nordenex/admin/x.aspx" give "/site/nordenex/admin/x.aspx". The item equal to
			// activeMenuKey gets class "active".
			if (menuItem.Url != null)
			{
				writer.Append("<td class=\"menutext\"><a href=\"" + ((HttpContext.Current.Request.ApplicationPath.Length > 0 && !HttpContext.Current.Request.ApplicationPath.Equals("/", System.StringComparison.InvariantCultureIgnoreCase) ? HttpContext.Current.Request.ApplicationPath : "") + menuItem.Url) + "\" title=\"" + menuItem.Hint + "\"" + (menuItem.ItemId == activeMenuKey ? " class=\"active\"" : "") + ">" + menuItem.Title + "</a></td></tr></table>");
			}
			else
			{
				writer.Append("<td class=\"menutext menutext-no-url\">" + menuItem.Title + "</td></tr></table>");
			}

			// The container's id is the ItemId, which the toggle scripts use to show or hide it. A
			// dynamic item without children still gets an empty container.
			if (bsection || menuItem.Dynamic)
			{
				writer.Append("<div id=\"" + menuItem.ItemId + "\" style=\"display:" + (bOpen ? "block;" : "none;") + "\">");
				if (!menuItem.Dynamic || bsection)
				{
					foreach (BXAdminMenuItem subMenuItem in menuItem.Children)
						ShowMenu(subMenuItem, writer, level + 1, activeSections, openSections, activeMenuKey);
				}
				writer.Append("</div>");
			}

			writer.Append("</div>");
		}

		/// <summary>
		/// Each child is drawn as a linked tile. A child without a PageIcon uses the parent's
		/// PageIcon, which becomes the tile's div id.
		/// </summary>
		private static void ShowIcons(BXAdminMenuItem item, StringBuilder writer)
		{
			foreach (BXAdminMenuItem subMenu in item.Children)
			{
				writer.Append("<div class=\"index-icon-block\" align=\"center\">");
				writer.Append(string.Format("<a href=\"{0}\" title=\"{1}\">" +
						"<div class=\"index-icon\" id=\"{2}\"></div>" +
						"<div class=\"index-label\">{3}</div>" +
					"</a>",
					(HttpContext.Current.Request.ApplicationPath.Length > 0 && !HttpContext.Current.Request.ApplicationPath.Equals(
								"/", System.StringComparison.InvariantCultureIgnoreCase)
								    ? HttpContext.Current.Request.ApplicationPath
									: "") + subMenu.Url,
					subMenu.Hint,
					!string.IsNullOrEmpty(subMenu.PageIcon) ? subMenu.PageIcon : item.PageIcon,
					subMenu.Title));
				writer.Append("</div>");
			}
			writer.Append("<br clear=\"all\">");
		}

		/// <summary>
		/// Each child is drawn as a linked row. A child without an Icon uses the parent's Icon as
		/// the row's id.
		/// </summary>
		private static void ShowList(BXAdminMenuItem item, StringBuilder writer)
		{
			foreach (BXAdminMenuItem subMenu in item.Children)
			{
				writer.Append(string.Format("<div class=\"index-list\" id=\"{0}\">" +
						"<a href=\"{1}\" title=\"{2}\">{3}</a>" +
					"</div>",
					!string.IsNullOrEmpty(subMenu.Icon) ? subMenu.Icon : item.Icon,
					(HttpContext.Current.Request.ApplicationPath.Length > 0 && !HttpContext.Current.Request.ApplicationPath.Equals(
								"/", System.StringComparison.InvariantCultureIgnoreCase)
								    ? HttpContext.Current.Request.ApplicationPath
									: "") + subMenu.Url,
					subMenu.Hint,
					subMenu.Title));
			}
		}

		/// <summary>
		/// The id is stored in the current request's Items under a private key, so it lasts for
		/// this request only and is read only by the active-section search.
		/// </summary>
		public static void SetSelected(string itemId)
		{
			HttpContext.Current.Items[SelectedKey] = itemId;
		}

		/// <summary>
		/// Shared by every sort in this class; the comparer has no fields of its own.
		/// </summary>
		private static BXAdminMenuItemsComparer comparer = new BXAdminMenuItemsComparer();
		/// <summary>
		/// A private object key cannot clash with other entries in HttpContext.Items.
		/// </summary>
		private static readonly object SelectedKey = new object();
	}
}
