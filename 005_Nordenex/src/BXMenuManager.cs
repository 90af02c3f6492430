/*
 * Obsolete static helpers for site menus. GetMenuTypes merges menu-type id/text pairs from the
 * global "MenuTypes" option and, when a site id is given, from that site's option; site entries
 * override global ones, with ids matched case-insensitively. GetMenuTitle looks a type's text up
 * in that merged list, and Load builds a BXMenu for a path and name and stores it in the
 * request-level memory cache.
 */
using System;
using System.Collections;
using System.Web;
using System.Collections.Generic;
using Nordenex;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Configuration;
using System.Data.SqlClient;
using Nordenex.UI;
using Nordenex.DataTypes;
using System.Web.UI.WebControls;

namespace Nordenex
{
    [Obsolete("use BXPublicMenu")]
    public static class BXMenuManager
    {
        /// <summary>
        /// Ids are lower-cased once in the constructor; a null id throws there. Example: ("top",
        /// "Top menu") gives list text "[top] Top menu" with value "top".
        /// </summary>
        public class MenuPair
        {
            public string Id;
            public string Text;
            public MenuPair(string id, string text)
            {
                Id = id.ToLowerInvariant();
                Text = text;
            }
            public ListItem ToListItem()
            {
                return new ListItem(String.Format("[{0}] {1}", Id.ToLowerInvariant(), Text), Id.ToLowerInvariant());
            }

            public Components.BXParamValue ToBXParamValue()
            {
                return new Components.BXParamValue(String.Format("{0} ({1})", Id.ToLowerInvariant(), Text), Id.ToLowerInvariant());
            }
        }

        /// <summary>
        /// The menu type's full name prefixes every cache key built by Load.
        /// </summary>
        private static readonly string menuTypeName = typeof(BXMenu).FullName;

        public static MenuPair[] GetMenuTypes(string siteId)
        {
            List<MenuPair> list = new List<MenuPair>();
            // Case-insensitive keys let a site entry "Top" replace a global "top" instead of
            // adding a second pair.
            Dictionary<string, string> menuTypesDictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            string option = BXOptionManager.GetOptionString("main", "MenuTypes", String.Empty, null);
            IDictionary dictionary = BXSerializer.Deserialize(option) as IDictionary;
            if (dictionary != null)
            {
                foreach (DictionaryEntry item in dictionary)
                    menuTypesDictionary[item.Key.ToString()] = item.Value.ToString();
            }

            // The site option is read after the global one, so its values win on shared ids.
            if (!String.IsNullOrEmpty(siteId))
            {
                option = BXOptionManager.GetOptionString("main", "MenuTypes", String.Empty, siteId);
                dictionary = BXSerializer.Deserialize(option) as IDictionary;
                if (dictionary != null)
                {
                    foreach (DictionaryEntry item in dictionary)
                        menuTypesDictionary[item.Key.ToString()] = item.Value.ToString();
                }
            }

            foreach (KeyValuePair<string, string> item in menuTypesDictionary)
            {
                list.Add(new MenuPair(item.Key, item.Value));
            }

            return list.ToArray();
        }

        public static BXMenu Load(string virtualPath, string menuName)
        {
            return Load(virtualPath, menuName, 1);
        }

        public static BXMenu Load(string virtualPath, string menuName, int depth)
        {
            // The key joins type name, virtual absolute path with "/" replaced by ".", menu name
            // and depth, so the same menu at different depths gets separate entries.
            string cacheKey = String.Format("{0}.{1}.{2}.{3}", menuTypeName, BXPath.ToVirtualAbsolutePath(virtualPath).Replace("/", "."), menuName, depth);
            BXMenu menu = null;

            if (menu == null)
            {
                // The menu is built and loaded before insertion, so the cache holds a fully loaded
                // menu under the key.
                menu = new BXMenu(depth);
                menu.Load(virtualPath, menuName);

                BXCacheManager.MemoryCache.Request.Insert(cacheKey, menu);
            }
            return menu;
        }

        public static string GetMenuTitle(string siteId, string typeId)
        {
            MenuPair[] menuTypes = GetMenuTypes(siteId);
            // The id is matched ignoring case; an unknown type returns typeId itself as the title.
            int idx = Array.FindIndex(menuTypes, item => String.Equals(item.Id, typeId, StringComparison.InvariantCultureIgnoreCase));
            if (idx < 0)
                return typeId;
            return menuTypes[idx].Text;
        }


    }
}
