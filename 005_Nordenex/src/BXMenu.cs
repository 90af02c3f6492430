using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Security.Principal;
using Nordenex.Configuration;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex
{
    /// <summary>
    /// Implements methods for working with the left and top main menus.Обеспечивает работу с левым и верхним главным меню.
    /// </summary>   
    [Obsolete("use BXPublicMenu")]
    public class BXMenu : BXMenuFile
    {

        /// <summary>
        /// Deepest menu level to load; level 1 is the top menu.
        /// </summary>
        int depth;
        /// <summary>
        /// Only the depth constructors set this list; the loading paths pass their own list of
        /// files already read.
        /// </summary>
        List<string> processed;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BXMenu"/> class.Инициализирует новый экземпляр класса <see cref="BXMenu"/>
        /// </summary>
        public BXMenu()
            :this(1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXMenu"/> class.Инициализирует новый экземпляр класса <see cref="BXMenu"/>
        /// </summary>
        /// <param name="depth">The download level of the left menu.Уровень загрузки левого меню.</param>
        public BXMenu(int depth)
        {
            this.depth = depth;
            processed = new List<string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXMenu"/> class and loads menu file...
        /// </summary>
        /// <param name="menuFilePath">The menu file path.</param>
        public BXMenu(string menuFilePath) : base(menuFilePath)
        {
        }

        #endregion

        #region Methods

        #region Загрузка

        /// <summary>
        /// Loads the specified virtual path.Загружает указанный виртуальный путь.
        /// </summary>
        /// <param name="virtualPath">The virtual path.</param>
        /// <param name="menuName">Name of the menu.</param>
        public bool Load(string virtualPath, string menuName)
        {   
            var site = BXSite.GetCurrentSite(virtualPath, HttpContext.Current.Request.Url.Host);
            return Load(virtualPath, BXPath.ToPhysicalPath(site.Directory), menuName, 1, new List<string>(), false);
        }

        /// <summary>
        /// Loadses the SiteMap <see cref="System.Web.SiteMap" /> inside of this instance.Загружает <see cref="System.Web.SiteMap"/> внутри данного экземпляра. 
        /// </summary>
        /// <param name="context">The current HTTP context.Текущий HTTP контекст.</param>
        /// <returns></returns>
        public bool LoadSiteMap(HttpContext context)
        {
            var site = BXSite.Current;
            return Load(context.Request.AppRelativeCurrentExecutionFilePath, BXPath.ToPhysicalPath(BXPath.TrimStart(site.Directory)), BXOptionManager.GetOptionString("main", "top_level_menu_name", "top"), 1, new List<string>(), true);
        }

        /// <summary>
        /// Loads the menu for the specified virtual path.
        /// </summary>
        /// <param name="currentDepth">Current depth</param>
        /// <param name="alreadyProcessed">Already processed</param>
        /// <param name="menuName">Menu name</param>
        /// <param name="siteMapMode">Site map mode</param>
        /// <param name="siteRoot">Site root</param>
        /// <param name="virtualPath">The virtual path.Виртуальный путь.</param>
        /// <returns></returns>
        bool Load(string virtualPath, string siteRoot, string menuName, int currentDepth, List<string> alreadyProcessed, bool siteMapMode)
        {
            // Nesting stops beyond the configured depth; returning true makes a cut-off level look
            // like a successful load.
            if (currentDepth > this.depth)
                return true;

            string path = BXPath.MapPath(virtualPath);

            if (siteMapMode)
                return LoadInSiteMapMode(siteRoot, menuName, currentDepth, alreadyProcessed, siteMapMode, path);
            else
                return LoadInNormalMode(siteRoot, menuName, currentDepth, alreadyProcessed, siteMapMode, path);
        }

        bool LoadInNormalMode(string siteRoot, string menuName, int currentDepth, List<string> alreadyProcessed, bool siteMapMode, string path)
        {
            // Only the first level uses the requested menu name; deeper levels use the
            // other_level_menu_name option, defaulting to "left".
            if (currentDepth > 1)
            {
                menuName = BXOptionManager.GetOptionString("main", "other_level_menu_name", "left");
            }

            // Walks up from the page folder to the site root and uses the nearest menu file, so a
            // folder without one inherits its parent's menu.
            while (siteRoot.Length <= path.Length)
            {
                string menuFileToTryLoad = BXPath.Combine(path, menuName + ".menu");
                // A file already in the list is not loaded again, which stops item links that
                // point back to an ancestor folder from recursing forever.
                if (File.Exists(menuFileToTryLoad) && !alreadyProcessed.Contains(menuFileToTryLoad))
                {
                    alreadyProcessed.Add(menuFileToTryLoad);
                    this.Load(menuFileToTryLoad);

                    foreach (BXMenuItem item in this)
                    {
                        item.Link = BXUri.TrimStart(item.Link.ToLower());
                        item.Level = currentDepth;

                        string itemVirtualPath = null;
                        try
                        {
                            BXUri uri = new BXUri(item.Link);
                            if (uri.UriType != BXUriType.Absolute)
                                itemVirtualPath = BXPath.ToVirtualRelativePath(uri.RelativeUri);
                        }
                        catch { }

                        // Only links to folders get submenus; .aspx page links get an empty child
                        // menu.
                        if (itemVirtualPath != null && !BXUri.IsAspxPage(itemVirtualPath))
                        {
                            item.ChildMenu = new BXMenu(this.depth);
                            item.ChildMenu.Load(BXPath.ToVirtualRelativePath(itemVirtualPath), siteRoot, menuName, currentDepth + 1, alreadyProcessed, siteMapMode);
                        }
                        else
                        {
                            item.ChildMenu = new BXMenu();
                        }
                    }

                    return true;
                }

                if (siteRoot.Length == path.Length)
                    break;

                if (path.EndsWith("\\"))
                {
                    path = path.Substring(0, path.Length - 1);
                }

                // Cuts to the parent folder and keeps the trailing slash, for example C:\site\a\b\
                // becomes C:\site\a\.
                path = path.Substring(0, path.LastIndexOf("\\") + 1);
            }

            return false;
        }

        bool LoadInSiteMapMode(string siteRoot, string menuName, int currentDepth, List<string> alreadyProcessed, bool siteMapMode, string path)
        {
            if (currentDepth > 1)
            {
                menuName = BXOptionManager.GetOptionString("main", "other_level_menu_name", "left");
            }
            else
            {
                // In site-map mode the top level always comes from the site root, not from the
                // current page folder.
                path = siteRoot;
            }
            
            // The path is lower-cased so the processed list matches regardless of case.
            string menuFileToTryLoad = BXPath.Combine(path, menuName + ".menu").ToLowerInvariant();
            if (File.Exists(menuFileToTryLoad) && !alreadyProcessed.Contains(menuFileToTryLoad))
            {
                alreadyProcessed.Add(menuFileToTryLoad);
                this.Load(menuFileToTryLoad);

                foreach (BXMenuItem item in this)
                {
                    item.Link = BXUri.TrimStart(item.Link.ToLower());
                    item.Level = currentDepth;

                    string itemVirtualPath = null;
                    try
                    {
                        BXUri uri = new BXUri(item.Link);
                        if (uri.UriType != BXUriType.Absolute)
                            itemVirtualPath = BXPath.ToVirtualRelativePath(uri.RelativeUri);
                    }
                    catch { }

                    if ( itemVirtualPath != null && !BXUri.IsAspxPage(item.Link))
                    {
                        item.ChildMenu = new BXMenu(this.depth);
                        item.ChildMenu.Load(itemVirtualPath, siteRoot, menuName, currentDepth + 1, alreadyProcessed, siteMapMode);
                    }
                    else if (itemVirtualPath != null && itemVirtualPath.EndsWith("/Default.aspx", StringComparison.InvariantCultureIgnoreCase)
                        && File.Exists(BXPath.ToPhysicalPath(itemVirtualPath)))
                    {
                        item.ChildMenu = new BXMenu(this.depth);
                        // A link to an existing folder Default.aspx loads the menu of that folder;
                        // the length cut also removes the slash before Default.aspx.
                        item.ChildMenu.Load(itemVirtualPath.Remove(itemVirtualPath.Length - "Default.aspx".Length - 1), siteRoot, menuName, currentDepth + 1, alreadyProcessed, siteMapMode);
                    }
                    else
                        item.ChildMenu = new BXMenu();

                }

                return true;
            }

            return false;
        }

        #endregion

        #region Saving
        /// <summary>
        /// Saves the menu settings to the specified file path...
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public override void Save(string filePath)
        {
            base.Save(filePath);

            // Обновить кеш того что показываем\скрываем в публичном меню
            BXPublicMenu.Menu.ClearMenu(filePath);

            // This clears every cached BXMenu entry in the request cache group, not only the
            // entries for this file.
            string key = string.Format("{0}", typeof(BXMenu).FullName);
            BXCacheManager.MemoryCache.Request.RemoveGroup(key);
        }
        #endregion
        #endregion
    }
}
