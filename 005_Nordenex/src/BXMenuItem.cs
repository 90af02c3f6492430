/*
 * Holds one menu entry: its title, sort key, visibility condition, the links that mark it as
 * selected, and a nested child menu that the constructor creates. IsSelected compares the current
 * request path and query string with each link, then recurses into the child items. IsAccessible
 * evaluates ConditionType against the current request, the user's roles or the clock. Both read
 * HttpContext.Current, so they only work during a web request. MenuItemComparer orders items by
 * Sort, ascending.
 */
using System.Collections.Generic;
using System.Web;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex
{
    /// <summary>
    /// Условия учитывающиеся при оправке ссылок клиенту
    /// </summary>
    [System.Obsolete("use BXPublicMenuItem")]
    public class BXMenuItem
    {
        /// <summary>
        /// Only stored and returned by this class; nothing here reads it.
        /// </summary>
        private bool isDeleted;

        /// <summary>
        /// Объект, описывающий меню.
        /// Признак "Элемент удален" (при загрузке меню из XML).
        /// </summary>
        public bool IsDeleted
        {
            get { return this.isDeleted; }
            set { this.isDeleted = value; }
        }

        private string title;

        /// <summary>
        /// Текст ссылки
        /// </summary>
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        /// <summary>
        /// Ссылка для приписывания в качестве URL элемента меню.
        /// Геттер и сеттер используют первый элемент коллекции Links.
        /// </summary>
        public string Link
        {
            get
            {
                // Link is a view over Links[0]: an empty list yields an empty string rather than
                // null.
                if (links.Count == 0)
                    return "";
                else
                    return links[0];
            }
            set
            {
                // On an empty list the value is appended; otherwise only the first entry is
                // replaced and the later entries stay as they are.
                if (links.Count == 0)
                    links.Add(value);
                else
                    links[0] = value;
            }
        }

        private int sort;

        /// <summary>
        /// Сортировка
        /// </summary>
        public int Sort
        {
            get { return sort; }
            set { sort = value; }
        }

        private ConditionType conditionType;

        /// <summary>
        /// Тип условия по которому будет формироваться меню
        /// </summary>
        public ConditionType ConditionType
        {
            get { return conditionType; }
            set { this.conditionType = value; }
        }

        private string condition;

        /// <summary>
        /// Условие по которому будет формироваться меню
        /// </summary>
        public string Condition
        {
            get { return condition; }
            set { this.condition = value; }
        }

        private string paramName;

        /// <summary>
        /// Имя элемента, содержащего параметр условия
        /// </summary>
        public string ParamName
        {
            get { return paramName; }
            set { paramName = value; }
        }

        private string paramValue;

        /// <summary>
        /// Соержит значение required-параметра.
        /// </summary>
        public string ParamValue
        {
            get { return paramValue; }
            set { paramValue = value; }
        }

        private List<string> links;

        /// <summary>
        /// Список адресов, по которым будет считаться что пункт меню находится в
        /// выбранном состоянии
        /// </summary>
        public List<string> Links
        {
            get { return links; }
            set { links = value; }
        }

        /// <summary>
        /// Конструктор по умолчанию. Инициализирует список ссылок
        /// и создает дочернее меню.
        /// </summary>
        public BXMenuItem()
        {
            // Both start non-null, so Link and IsSelected can use them without checking for null
            // until a setter replaces them.
            links = new List<string>();
            childMenu = new BXMenu();
        }

        private BXMenu childMenu;

        /// <summary>
        /// Дочернее меню.
        /// </summary>
        public BXMenu ChildMenu
        {
            get { return childMenu; }
            set { childMenu = value; }
        }

        /// <summary>
        /// Проверка на то, является ли пункт меню &quot;выбранным&quot;
        /// </summary>
        public bool IsSelected
        {
            get
            {
                // AppRelativeCurrentExecutionFilePath has the form ~/dir/page.aspx and carries no
                // query string; the query is read separately.
                System.Collections.Specialized.NameValueCollection query = HttpContext.Current.Request.QueryString;
                string currentPagePath = HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath;
                foreach (string menulink in this.Links)
                {
                    bool coincidence = false;
                    string uriPath = null;
                    // A link that fails to parse, or that is absolute, leaves uriPath null, so
                    // that link can never match.
                    try
                    {
                        BXUri uri = new BXUri(menulink);
                        if (uri.UriType != BXUriType.Absolute)
                            uriPath = BXPath.ToVirtualRelativePath(uri.RelativeUri);
                    }
                    catch
                    {
                    }
                    // The path matches when it equals the link path or lies below it as a folder,
                    // ignoring case. With link path ~/news, both ~/news and ~/news/item.aspx
                    // match, but ~/newsletter.aspx does not, because of the appended slash.
                    coincidence = (uriPath != null) && (currentPagePath.StartsWith(uriPath + '/', System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(currentPagePath, uriPath, System.StringComparison.InvariantCultureIgnoreCase));
                    if (coincidence)
                    {
                        bool queryMatches = true;
                        // The link is lowercased before its query is parsed, so the keys looked up
                        // in the request are lowercase.
                        BXQueryString qs = new BXQueryString(menulink.ToLower());
                        // One matching parameter is enough, and a link without a query keeps
                        // queryMatches true. For link a.aspx?x=1&y=2 and request ?y=2, x fails and
                        // sets false, then y matches and sets true, so the item is selected.
                        foreach (string param in qs.Keys)
                        {
                            if ((query[param] != null) && query[param].Equals(qs[param], System.StringComparison.InvariantCultureIgnoreCase))
                            {
                                queryMatches = true;
                                break;
                            }
                            else
                            {
                                queryMatches = false;
                            }
                        }
                        if (queryMatches)
                        {
                            return true;
                        }
                    }
                }
                // When no link matched, the item still counts as selected if any child item is
                // selected, checked recursively through the whole subtree.
                foreach (BXMenuItem childMenuItem in this.ChildMenu)
                {
                    if (childMenuItem.IsSelected)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts at 1; this class only stores it.
        /// </summary>
        int level = 1;

        /// <summary>
        /// Уровень пункта меню.
        /// </summary>
        public int Level
        {
            get { return level; }
            set { level = value; }
        }


        /// <summary>
        /// Является ли пункт меню родительским.
        /// </summary>
        public bool IsParent
        {
            get
            {
                // A null or empty child menu means the item is not a parent.
                return this.childMenu != null && this.childMenu.Count != 0;
            }
        }

        /// <summary>
        /// Проверка на то, доступен ли пользователю пункт меню
        /// </summary>
        public bool IsAccessible
        {
            get
            {
                HttpContext context = HttpContext.Current;
                string url = BXUri.ToRelativeUri(context.Request.AppRelativeCurrentExecutionFilePath);

                switch (this.ConditionType)
                {
                    // No condition: always accessible.
                    case ConditionType.None:
                        return true;
                    case ConditionType.FileOrFolder:
                        // A prefix test that is case-sensitive; both sides are first converted to
                        // relative URIs.
                        if (url.StartsWith(BXUri.ToRelativeUri(this.Condition)))
                            return true;
                        break;
                    case ConditionType.Group:
                        // Condition is split into group names; one shared role with the current
                        // user is enough.
                        List<string> groups = new List<string>(BXStringUtility.StringToList(this.Condition));
                        string[] roles = (context.User as BXPrincipal).GetAllRoles();
                        foreach (string role in roles)
                        {
                            if (groups.Contains(role))
                                return true;
                        }
                        break;
                    case ConditionType.Time:
                        System.DateTime startTime = System.DateTime.MinValue;
                        System.DateTime finTime = System.DateTime.MaxValue;
                        // The condition is parsed into a two-element interval, and both ends count
                        // as inside. The comparison uses local time from DateTime.Now.
                        startTime = BXStringUtility.StringToTimeInterval(this.Condition)[0];
                        finTime = BXStringUtility.StringToTimeInterval(this.Condition)[1];
                        if ((System.DateTime.Now >= startTime) && (System.DateTime.Now <= finTime))
                            return true;
                        break;
                    case ConditionType.Url:
                        if (context != null && context.Request != null)
                        {
                            // A one-part condition only needs the named value to be present
                            // anywhere in the request (query, form, cookies or server variables,
                            // as the HttpRequest indexer searches). A two-part condition needs
                            // that query-string parameter to equal the second part, ignoring case.
                            if (BXStringUtility.StringToParam(this.Condition).Length == 1 &&
                                context.Request[BXStringUtility.StringToParam(this.Condition)[0]] != null)
                                return true;
                            else if (BXStringUtility.StringToParam(this.Condition).Length == 2 &&
                                context.Request.QueryString[BXStringUtility.StringToParam(this.Condition)[0]] != null &&
                                context.Request.QueryString[BXStringUtility.StringToParam(this.Condition)[0]].Equals(BXStringUtility.StringToParam(this.Condition)[1], System.StringComparison.InvariantCultureIgnoreCase))
                                return true;
                        }
                        break;
                }
                // A failed test, and any ConditionType without a case, ends here as inaccessible.
                return false;
            }
        }

        /// <summary>
        /// Ссылка на пунтк меню.
        /// </summary>
        public string Href
        {
            get
            {
                string href = Link;
                try
                {
                    // Link is turned into an absolute URI through BXUri; if parsing throws, the
                    // raw Link is returned unchanged.
                    BXUri uri = new BXUri(href);
                    return uri.AbsoluteUri;
                }
                catch
                {
                    return href;
                }
            }
        }
    }

    /// <summary>
    /// Класс сравнения для сортировки меню
    /// </summary>
    public class MenuItemComparer : IComparer<BXMenuItem>
    {
        #region IComparer<BXMenuItem> Members

        public int Compare(BXMenuItem x, BXMenuItem y)
        {
            // Ascending by Sort; equal values compare as 0, so their relative order depends on the
            // sort used.
            return x.Sort.CompareTo(y.Sort);
        }

        #endregion
    }
}
