using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;

using Nordenex.DataLayer;
using Nordenex.Main;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.IO;

namespace Nordenex
{
	/// <summary>
	/// Объект сайта.
	/// </summary>
	public class BXSite :
		BXEntity<BXSite, BXSiteCollection, BXSite.Scheme>
	{
		private CultureInfo cultureInfo;

		#region Infrastructure
		/// <summary>
		/// Имя модуля.
		/// </summary>
		public override string ModuleId
		{
			get
			{
				return "main";
			}
		}

		/// <summary>
		/// Имя таблицы в БД.
		/// </summary>
		public override string EntityId
		{
			get
			{
				return "Site";
			}
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Идентификатор сайта.
		/// </summary>
		public string Id
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("ID"));
			}
			set
			{
				SetValue("ID", value);
			}
		}

		/// <summary>
		/// Порядок сортировки сайтов.
		/// </summary>
		public int Sort
		{
			get
			{
				return GetValue<int>("Sort");
			}
			set
			{
				SetValue("Sort", value);
			}
		}

		/// <summary>
		/// Является ли сайт сайтом "по умолчанию".
		/// 
		/// Обратите внимание, что только один сайт в системе может быть сайтом по умолчанию.
		/// </summary>
		public bool Default
		{
			get
			{
				return GetValue<bool>("Default");
			}
			set
			{
				SetValue("Default", value);
			}
		}

		/// <summary>
		/// Включен ли сайт.
		/// </summary>
		public bool Active
		{
			get
			{
				return GetValue<bool>("Active");
			}
			set
			{
				SetValue("Active", value);
			}
		}

		/// <summary>
		/// Название сайта.
		/// Может быть любой строкой до 50 символов.
		/// </summary>
		public string Name
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("Name"));
			}
			set
			{
				SetValue("Name", value);
			}
		}

		/// <summary>
		/// Путь к корню сайта.
		/// При чтении начальный слэш обрезается.
		/// </summary>
		public string Directory
		{
			get
			{
				return TextEncoder.Encode(BXPath.TrimStart(GetValue<string>("Directory")));
			}
			set
			{
				SetValue("Directory", value);
			}
		}

		/// <summary>
		/// Культура текущего сайта, хранится в формате <b>lang</b>-<b>country</b>.
		/// 
		/// Если значение не установлено или установлено неверно, используется культура по умолчанию - <b>en-US</b>.
		/// </summary>
		public string Culture
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("Culture"));
			}
			set
			{
				SetValue("Culture", value);
			}
		}

		/// <summary>
		/// Идентификатор языка интерфейса для сайта.
		/// </summary>
		public string LanguageId
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("LanguageId"));
			}
			set
			{
				SetValue("LanguageId", value);
				values.Remove("Language");
			}
		}

		/// <summary>
		/// Связанный объект Язык.
		/// </summary>
		public BXLanguage Language
		{
			get
			{
				return GetJoinedEntity<BXLanguage, BXLanguageCollection, BXLanguage.Scheme>("Language", "Language", "LanguageId");
			}
		}

		/// <summary>
		/// Путь к каталогу сайта на диске.
		/// </summary>
		public string DocRoot
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("DocRoot"));
			}
			set
			{
				SetValue("DocRoot", value);
			}
		}

		/// <summary>
		/// Показывает, ограничен ли сайт доменом.
		/// </summary>
		public bool DomainLimited
		{
			get
			{
				return GetValue<bool>("DomainLimited");
			}
			set
			{
				SetValue("DomainLimited", value);
			}
		}

		/// <summary>
		/// Доменное имя сервера сайта.
		/// </summary>
		public string ServerName
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("ServerName"));
			}
			set
			{
				SetValue("ServerName", value);
			}
		}

		/// <summary>
		/// Имя сайта.
		/// </summary>
		public string SiteName
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("SiteName"));
			}
			set
			{
				SetValue("SiteName", value);
			}
		}

		/// <summary>
		/// Email сайта.
		/// </summary>
		public string Email
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("Email"));
			}
			set
			{
				SetValue("Email", value);
			}
		}
		#endregion

		#region Construction and initialization
		/// <summary>
		/// Пустой конструктор.
		/// </summary>
		public BXSite()
			: base()
		{ }

		/// <summary>
		/// Конструктор, устанавливающий свойство <see cref="BXEntity{Element, Collection, Scheme}.TextEncoder"/> в соответствии
		/// с переданным значением.
		/// </summary>
		/// <param name="textEncoder">Кодировщик текста.</param>
		public BXSite(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{ }

		/// <summary>
		/// Конструктор, устанавливающий свойство <see cref="Id"/> в соответствии с переданным значением.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		public BXSite(string siteId)
		{
			this.Id = siteId;
		}

		/// <summary>
		/// Конструктор, устанавливающий свойство <see cref="BXEntity{Element, Collection, Scheme}.TextEncoder"/> в соответствии
		/// с переданным значением.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="textEncoder">Кодировщик текста.</param>
		public BXSite(string siteId, IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			this.Id = siteId;
		}

		/// <summary>
		/// Конструктор, устанавливающий все свойства.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="sort">Порядок сортировки.</param>
		/// <param name="defaultSite">Является ли сайт сайтом-по-умолчанию.</param>
		/// <param name="active">Включен ли сайт.</param>
		/// <param name="name">Название сайта.</param>
		/// <param name="directory">Путь к сайту.</param>
		/// <param name="culture">Культура сайта.</param>
		/// <param name="languageId">Идентификатор языка интерфейса сайта.</param>
		/// <param name="docRoot">Путь к каталогу сайта на диске.</param>
		/// <param name="domainLimited">ограничен ли сайт доменом.</param>
		/// <param name="serverName">Доменное имя сервера.</param>
		/// <param name="siteName">Имя сайта.</param>
		/// <param name="email">Email с сайта.</param>
		public BXSite(string siteId, int sort, bool defaultSite, bool active, string name, string directory, string culture, string languageId, string docRoot, bool domainLimited,
			string serverName, string siteName, string email)
		{
			this.Id = siteId;
			this.Sort = sort;
			this.Default = defaultSite;
			this.Active = active;
			this.Name = name;
			this.Directory = directory;
			this.Culture = culture;
			this.LanguageId = languageId;
			this.DocRoot = docRoot;
			this.DomainLimited = domainLimited;
			this.ServerName = serverName;
			this.SiteName = siteName;
			this.Email = email;
		}

		/// <summary>
		/// Конструктор, устанавливающий все свойства.
		/// </summary>
		/// <param name="siteId">Идентификатор сайта.</param>
		/// <param name="sort">Порядок сортировки.</param>
		/// <param name="defaultSite">Является ли сайт сайтом-по-умолчанию.</param>
		/// <param name="active">Включен ли сайт.</param>
		/// <param name="name">Название сайта.</param>
		/// <param name="directory">Путь к сайту.</param>
		/// <param name="culture">Культура сайта.</param>
		/// <param name="languageId">Идентификатор языка интерфейса сайта.</param>
		/// <param name="docRoot">Путь к каталогу сайта на диске.</param>
		/// <param name="domainLimited">ограничен ли сайт доменом.</param>
		/// <param name="serverName">Доменное имя сервера.</param>
		/// <param name="siteName">Имя сайта.</param>
		/// <param name="email">Email с сайта.</param>
		/// <param name="textEncoder">Кодировщик текста.</param>
		public BXSite(string siteId, int sort, bool defaultSite, bool active, string name, string directory, string culture, string languageId, string docRoot, bool domainLimited,
			string serverName, string siteName, string email, IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			this.Id = siteId;
			this.Sort = sort;
			this.Default = defaultSite;
			this.Active = active;
			this.Name = name;
			this.Directory = directory;
			this.Culture = culture;
			this.LanguageId = languageId;
			this.DocRoot = docRoot;
			this.DomainLimited = domainLimited;
			this.ServerName = serverName;
			this.SiteName = siteName;
			this.Email = email;
		}
		#endregion

		#region Service methods
		/// <summary>
		/// Метод, возвращающий список сайтов.
		/// </summary>
		/// <param name="filter">Фильтр.</param>
		/// <param name="orderBy">Описание сортировки.</param>
		protected override BXSiteCollection GetListInternal(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			//скрываем детали кеширования, чтобы не заботиться об этом остальному коду
			BXSiteCollection result = null;
			// Results are cached only for calls that pass no select, no query params and no text
			// encoder, because the cache key is built from the filter and order-by alone. A call
			// that passes any of these always goes to the database.
			bool needCaching = false;
			string cacheKey = null;
			if (select == null && queryParams == null && textEncoder == null)
			{
				needCaching = true;
				// The key puts the filter key and the order-by key after the "BXSite.GetList"
				// prefix. For example, with no filter and no order it is
				// "BXSite.GetList.null|null". The save and delete hooks clear this cache with
				// RemoveGroup("BXSite.GetList"), so the prefix must stay the same as in those
				// calls.
				cacheKey = "BXSite.GetList" + "." + (filter != null ? filter.FilterKey : "null") + "|"
					+ (orderBy != null ? orderBy.OrderByKey : "null");
			}
			if (needCaching)
			{
				object cachedData = BXCacheManager.MemoryCache.Application.Get(cacheKey);
				if (cachedData != null)
				{
					result = (BXSiteCollection)cachedData;
				}
			}

			if (result == null)
			{
				result = base.GetListInternal(filter, orderBy, select, queryParams, textEncoder);
				if (needCaching)
				{
					// The same collection instance is stored and returned to every later caller.
					// Changes a caller makes to the list or to its sites are seen through the
					// cache until it is cleared.
					BXCacheManager.MemoryCache.Application.Insert(cacheKey, result);
				}
			}
			return result;
		}

		/// <summary>
		/// Подбор сайта, с наиболее полным соответствием по домену и пути.
		/// 
		/// Активные сайты выбираются в порядке DirectoryLength DESC, DomainLimited DESC, Sort ASC
		/// и кэшируются по ключу "BXSite.GetSites.Sites"; домены сайтов кэшируются по ключу "BXSite.GetSites.Domains".
		/// 
		/// Порядок подбора:
		///		1. сайт, путь которого совпадает с началом пути запроса и домен которого совпал (или сайт не ограничен доменом);
		///		2. сайт, путь которого совпадает с началом пути запроса;
		///		3. сайт с совпавшим доменом (или не ограниченный доменом);
		///		4. первый из подходящих сайтов;
		///		5. активный сайт по умолчанию.
		/// Если ничего не найдено, возвращается новый сайт с идентификатором "en".
		/// </summary>
		/// <param name="currentDomain">Домен текущего хита.</param>
		/// <param name="currentDirectory">Путь запроса относительно приложения.</param>
		private static BXSite GetSite(string currentDomain, string currentDirectory)
		{
			// This check runs on every site lookup before the caches are read.
			BXHashAdminManager.Check();

			// The request directory is normalized the same way as each site's Directory below, so
			// the StartsWith comparisons work on like forms.
			currentDirectory = BXPath.ToRelativePath(currentDirectory);
// ReSharper disable ImplicitlyCapturedClosure
			BXSiteCollection sites = null;
			string sitesKey = "BXSite.GetSites.Sites";
			object obj = BXCacheManager.MemoryCache.Application.Get(sitesKey);
			if (obj != null)
			{
				sites = (BXSiteCollection)obj;
			}
			if (sites == null)
			{
				BXFilter filter = new BXFilter(new BXFilterItem(
					Fields.Active,
					BXSqlFilterOperators.Equal,
					true
				));
				sites = GetList(filter, new BXOrderBy(
					new BXOrderByPair(Fields.DirectoryLength, BXOrderByDirection.Desc),
					new BXOrderByPair(Fields.DomainLimited, BXOrderByDirection.Desc),
					new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)
				));
				BXCacheManager.MemoryCache.Application.Insert(sitesKey, sites);
			}

			Dictionary<string, List<string>> domains = null;
			string domainsKey = "BXSite.GetSites.Domains";
			object domainsObj = BXCacheManager.MemoryCache.Application.Get(domainsKey);
			if (domainsObj != null)
			{
				domains = (Dictionary<string, List<string>>)domainsObj;
			}
			if (domains == null)
			{
				domains = new Dictionary<string, List<string>>();
				// Domains are loaded longest first, so within each site's list the longer, more
				// specific domains are checked first.
				BXSiteDomainCollection domainCollection = BXEntity<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>.GetList(null, new BXOrderBy(
					new BXOrderByPair(BXSiteDomain.Fields.DomainLength, BXOrderByDirection.Desc)
				));
				foreach (BXSiteDomain siteDomain in domainCollection)
				{
					if (!domains.ContainsKey(siteDomain.Id))
					{
						domains.Add(siteDomain.Id, new List<string>());
					}
					domains[siteDomain.Id].Add(siteDomain.Domain);
				}
				BXCacheManager.MemoryCache.Application.Insert(domainsKey, domains);
			}

			// Пары сайт - совпавший домен (пустая строка, если домен не совпал).
			List<KeyValuePair<BXSite, string>> siteMatches = new List<KeyValuePair<BXSite, string>>();
			foreach (BXSite site in sites)
			{
				// This assigns to Directory on the cached site objects, so each call normalizes
				// them again. Directory is set to the relative form of the path with its leading
				// slash trimmed; the getter trims the slash again and encodes the value.
				site.Directory = BXPath.ToRelativePath(BXPath.TrimStart(site.Directory));
				bool noDomainMatched = true;
				if (domains.ContainsKey(site.Id))
				{
					foreach (var domain in domains[site.Id])
					{
						if (currentDomain.EndsWith(domain, StringComparison.InvariantCultureIgnoreCase))
						{
							// A site gets one pair for each of its domains that matches, so it can
							// appear several times in siteMatches.
							siteMatches.Add(new KeyValuePair<BXSite, string>(site, domain));
							noDomainMatched = false;
						}
					}
				}
				if (noDomainMatched)
				{
					// An empty string marks a site that has no matching domain. The later steps
					// treat such a site as "domain not matched" whenever DomainLimited is set.
					siteMatches.Add(new KeyValuePair<BXSite, string>(site, ""));
				}
			}

			// Сайты, совпавшие по домену или по пути.
			List<KeyValuePair<BXSite, string>> pathMatches = new List<KeyValuePair<BXSite, string>>();
			foreach (var siteMatch in siteMatches)
			{
				// A site is a candidate if a domain matched or its directory is a prefix of the
				// request path. A site that fails both is never chosen in the steps below, and
				// only the default-site fallback can return it.
				if (!String.IsNullOrEmpty(siteMatch.Value) || (currentDirectory.StartsWith(siteMatch.Key.Directory, StringComparison.InvariantCultureIgnoreCase)))
				{
					pathMatches.Add(siteMatch);
				}
			}

			BXSite exactMatch = null;

			// Ищем домен и путь или только путь
			if (exactMatch == null)
			{
				// pathMatches keeps the cached order: longest directory first, then domain-limited
				// sites, then Sort ascending. So the first hit here is the most specific
				// directory.
				foreach (var site in pathMatches)
				{
					if (currentDirectory.StartsWith(site.Key.Directory, StringComparison.InvariantCultureIgnoreCase))
					{
						if ((site.Key.DomainLimited && !String.IsNullOrEmpty(site.Value))
							|| (!site.Key.DomainLimited))
						{
							exactMatch = site.Key;
							break;
						}
					}
				}
			}

			// Ищем хоть какой-то путь
			if (exactMatch == null)
			{
				foreach (var site in pathMatches)
				{
					if (currentDirectory.StartsWith(site.Key.Directory, StringComparison.InvariantCultureIgnoreCase))
					{
						exactMatch = site.Key;
						break;
					}
				}
			}

			// Ищем хоть какой-то домен
			if (exactMatch == null)
			{
				foreach (var site in pathMatches)
				{
					if ((site.Key.DomainLimited && !String.IsNullOrEmpty(site.Value))
						|| (!site.Key.DomainLimited))
					{
						exactMatch = site.Key;
						break;
					}
				}
			}

			// Любой сайт 
			if ((exactMatch == null) && pathMatches.Count > 0)
			{
				// This step is reached only when some candidate exists but no earlier rule picked
				// one. The first candidate in cached order wins.
				exactMatch = pathMatches[0].Key;
			}

			// Сайт по умолчанию.
			if (exactMatch == null)
			{
				BXFilter filter = new BXFilter(new BXFilterItem(
					Fields.Active,
					BXSqlFilterOperators.Equal,
					true
				));
				// This query is not cached here; it goes through GetListInternal, whose cache is
				// keyed by the filter and order. Sorting Default DESC puts the default site first,
				// and Sort breaks ties.
				var sitesFilter = GetList(filter, new BXOrderBy(
					new BXOrderByPair(Fields.Default, BXOrderByDirection.Desc),
					new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)
				));
				if (sitesFilter.Count > 0)
				{
					exactMatch = sitesFilter[0];
				}
			}
// ReSharper restore ImplicitlyCapturedClosure

			if (exactMatch != null)
			{
				return exactMatch;
			}
			// The returned site is built in memory and is not stored. Its only set field is Id, so
			// the other getters return whatever GetValue gives for fields that were never set.
			return new BXSite("en");
		}

		/// <summary>
		/// Ключ, под которым сохраняется текущий сайт (запроса) в контексте запроса.
		/// </summary>
		private static readonly object CurrentSiteKey = new object();

		/// <summary>
		/// Возвращает текущий сайт для заданного виртуального пути и хоста.
		/// </summary>
		/// <param name="virtualPath">Виртуальный путь.</param>
		/// <param name="host">Хост.</param>
		/// <returns><see cref="BXSite"/> объект</returns>
		public static BXSite GetCurrentSite(string virtualPath, string host)
		{
			return GetSite(host, virtualPath);
		}

		/// <summary>
		/// Возвращает текущий сайт для заданного URI.
		/// </summary>
		/// <param name="url">URI.</param>
		/// <returns><see cref="BXSite"/> объект</returns>
		public static BXSite GetCurrentSite(Uri url)
		{
			// The absolute path is made app-relative so it has the same shape as
			// AppRelativeCurrentExecutionFilePath in the HttpContext overload.
			return GetSite(url.Host, VirtualPathUtility.ToAppRelative(url.AbsolutePath));
		}

		/// <summary>
		/// Получение текущего сайта по <see cref="HttpContext"/> контекста запроса.
		/// </summary>
		/// <param name="context"><see cref="HttpContext"/> контекста запроса.</param>
		/// <returns><see cref="BXSite"/> объект</returns>
		public static BXSite GetCurrentSite(HttpContext context)
		{
			return GetSite(context.Request.Url.Host, context.Request.AppRelativeCurrentExecutionFilePath);
		}

		/// <summary>
		/// Текущий сайт запроса.
		/// При первом обращении подбирается по хосту и пути текущего запроса и сохраняется в контексте запроса.
		/// </summary>
		public static BXSite Current
		{
// ReSharper disable RedundantNameQualifier
			 get
			{
				// HttpContext.Current must not be null; outside a request this getter throws
				// NullReferenceException.
				HttpContext context = HttpContext.Current;
				// Lookup runs once per request; later reads return the stored site. A site set
				// through the setter takes the place of the lookup for the rest of the request.
				if (!context.Items.Contains(CurrentSiteKey))
				{
					context.Items[CurrentSiteKey] = GetCurrentSite(context);
				}
				return (BXSite)context.Items[CurrentSiteKey];
			}
// ReSharper restore RedundantNameQualifier
			set
			{
				HttpContext.Current.Items[CurrentSiteKey] = value;
			}
		}

		/// <summary>
		/// Возвращает культуру сайта.
		/// Если культура сайта не задана или задана неверно, возвращается культура <b>en-US</b>.
		/// </summary>
		/// <returns>Культура сайта.</returns>
		public CultureInfo GetCultureInfo()
		{
			string culture = this.Culture;
			// The culture is rebuilt only when the stored culture name changes, comparing names
			// while ignoring case. A null or unknown name falls back to en-US.
			if (cultureInfo == null ||
				!String.Equals(cultureInfo.Name, culture, StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// If Culture is null, the cached en-US culture has a name that differs from
					// null, so a new CultureInfo is built on every call.
					cultureInfo = new CultureInfo(culture ?? "en-US");
				}
				catch (ArgumentException)
				{
					cultureInfo = new CultureInfo("en-US");
				}
			}
			return cultureInfo;
		}

		/// <summary>
		/// Получение объекта, который необходимо использовать при показе страницы.
		/// </summary>
		/// <param name="request">Объект запроса.</param>
		/// <returns>Объект сайта.</returns>
		public static BXSite GetSiteForRequest(HttpRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			var uri = request.Url;
			var host = uri.Host;

			// The query string is cut off at the first '?' so that only the path takes part in
			// matching.
			var path = uri.PathAndQuery;
			if (!String.IsNullOrEmpty(path))
			{
				var qIndex = path.IndexOf('?');
				if (qIndex >= 0)
				{
					path = path.Substring(0, qIndex);
				}
			}
			if (!String.IsNullOrEmpty(path))
			{
				path = VirtualPathUtility.ToAppRelative(path);
				// Only the directory part of the path is used, without a trailing slash. For
				// example, "~/shop/item.aspx" becomes "~/shop".
				path = VirtualPathUtility.GetDirectory(path);
				path = VirtualPathUtility.RemoveTrailingSlash(path);
			}
			else
			{
				// An empty path is treated as the application root.
				path = "~";
			}

			var sites = GetSiteCollection();

			BXSite matchingSite = null;
			bool matchDir = false;
			bool matchHost = false;
			string matchedHost = null;

			foreach (var site in sites)
			{
				var siteDir = site.Directory;
				if (!String.IsNullOrEmpty(siteDir))
				{
					if (!VirtualPathUtility.IsAppRelative(siteDir))
					{
						// A stored directory such as "shop/" becomes "~/shop", the same form as
						// the request path.
						if (!siteDir.StartsWith("/", StringComparison.Ordinal))
						{
							siteDir = "/" + siteDir;
						}
						siteDir = "~" + siteDir;
						siteDir = VirtualPathUtility.RemoveTrailingSlash(siteDir);
					}
				}
				else
				{
					siteDir = "~";
				}

				var siteKeyMatch = false;

				// Unlike GetSite, this comparison is culture-sensitive and case-sensitive, and a
				// root site ("~") always matches by path. A plain prefix test also lets "~/shop"
				// match "~/shopping".
				if (path.StartsWith(siteDir) || String.Equals(siteDir, "~", StringComparison.Ordinal))
				{
					siteKeyMatch = true;
				}

				var siteHostMatch = false;
				string siteMatchedHost = null;
				// The host is checked only for sites whose directory matched, so siteHostMatch is
				// never true without siteKeyMatch. Because of that, the final else branch never
				// runs.
				if (siteKeyMatch)
				{
					var domains = site.GetDomains();
					// A site with no domains matches any host.
					if (domains == null || domains.Length == 0)
					{
						siteHostMatch = true;
					}
					else
					{
						var matchingDomain = FindDomainByName(domains, host);
						if (matchingDomain != null)
						{
							siteHostMatch = true;
							siteMatchedHost = matchingDomain.Domain;
						}
					}
				}

				// Sites come in the cached order: active first, then longest directory, then
				// domain-limited, then Sort. A later site replaces the current one only if it fits
				// better. A site that matches both path and host is skipped once the current one
				// also matches both; a site that matches only the path is skipped once the current
				// one matches the path.
				if (siteKeyMatch || siteHostMatch)
				{
					if (matchingSite != null)
					{
						if (siteKeyMatch && siteHostMatch)
						{
							if (matchDir && matchHost)
							{
								continue;
							}
						}
						else if (siteKeyMatch)
						{
							if (matchDir)
							{
								continue;
							}
						}
						else
						{
							if (matchDir || String.IsNullOrEmpty(siteMatchedHost) || (!String.IsNullOrEmpty(matchedHost) && matchedHost.Length >= siteMatchedHost.Length))
							{
								continue;
							}
						}
					}

					matchingSite = site;
					matchDir = siteKeyMatch;
					matchHost = siteHostMatch;
					matchedHost = siteMatchedHost;
				}
			}

			// The result may be null if no site matches the path. Inactive sites are also
			// candidates here.
			return matchingSite;
		}

		/// <summary>
		/// Возвращает сайт по умолчанию.
		/// </summary>
		public static BXSite GetDefaultSite()
		{
			var sites = GetList(new BXFilter(new BXFilterItem(Fields.Active, BXSqlFilterOperators.Equal, true)), new BXOrderBy(
				new BXOrderByPair(Fields.Default, BXOrderByDirection.Desc),
				new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)));
			// Returns null when there are no active sites.
			return sites.Count > 0 ? sites[0] : null;
		}

		/// <summary>
		/// Получение набора всех сайтов.
		/// </summary>
		/// <returns>Набор всех сайтов.</returns>
		private static BXSiteCollection GetSiteCollection()
		{
			// ReSharper disable RedundantNameQualifier
			BXSiteCollection siteCollection = null;
			string siteCollectionKey = "BXSite.GetSites.SitesCollection";
			object obj = BXCacheManager.MemoryCache.Application.Get(siteCollectionKey);
			if (obj != null)
			{
				siteCollection = (BXSiteCollection)obj;
			}
			if (siteCollection == null)
			{
				siteCollection = BXSite.GetList(null, new BXOrderBy(
					new BXOrderByPair(BXSite.Fields.Active, BXOrderByDirection.Desc),
					new BXOrderByPair(BXSite.Fields.DirectoryLength, BXOrderByDirection.Desc),
					new BXOrderByPair(BXSite.Fields.DomainLimited, BXOrderByDirection.Desc),
					new BXOrderByPair(BXSite.Fields.Sort, BXOrderByDirection.Asc)
				));
				BXCacheManager.MemoryCache.Application.Insert(siteCollectionKey, siteCollection);
			}
			return siteCollection;
		}

		/// <summary>
		/// Получение набора всех доменных имен для всех сайтов.
		/// </summary>
		/// <returns>Набор доменных имен для сайтов.</returns>
		private static BXSiteDomainCollection GetSiteDomainCollection()
		{
			BXSiteDomainCollection domainCollection = null;
			string domainCollectionKey = "BXSite.GetSites.DomainCollection";
			object obj = BXCacheManager.MemoryCache.Application.Get(domainCollectionKey);
			if (obj != null)
			{
				domainCollection = (BXSiteDomainCollection)obj;
			}
			if (domainCollection == null)
			{
				domainCollection = BXEntity<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>.GetList(null, new BXOrderBy(
					new BXOrderByPair(BXSiteDomain.Fields.DomainLength, BXOrderByDirection.Desc)
				));
				BXCacheManager.MemoryCache.Application.Insert(domainCollectionKey, domainCollection);
			}
			return domainCollection;
		}

		/// <summary>
		/// Поиск соответствия сайта по имени домена.
		/// </summary>
		/// <param name="domainArr">Массив доменных имен для сайта.</param>
		/// <param name="domainName">Имя домена.</param>
		/// <returns>Соответствующий объект <see cref="BXSiteDomain">Доменное имя.</see></returns>
		private static BXSiteDomain FindDomainByName(BXSiteDomain[] domainArr, string domainName)
		{
			foreach (BXSiteDomain domainObj in domainArr)
			{
				if (domainName.EndsWith(domainObj.Domain, StringComparison.InvariantCultureIgnoreCase))
				{
					return domainObj;
				}
			}
			return null;
		}

		/// <summary>
		/// Возвращает набор всех доменных имен сайта.
		/// </summary>
		/// <returns>Набор доменных имен сайта.</returns>
		private BXSiteDomain[] GetDomains()
		{
			List<BXSiteDomain> domains = null;

			BXSiteDomainCollection domainCollection = BXSite.GetSiteDomainCollection();
			foreach (BXSiteDomain domainObj in domainCollection)
			{
				// Site IDs are compared as the encoded Id against the raw domain Id; they match
				// only when encoding does not change the ID.
				if (String.Equals(domainObj.Id, this.Id, StringComparison.Ordinal))
				{
					if (domains == null)
					{
						domains = new List<BXSiteDomain>();
					}
					domains.Add(domainObj);
				}
			}
			if (domains == null)
			{
				// Returns null rather than an empty array when the site has no domains; callers
				// check for both.
				return null;
			}
			return domains.ToArray();
		}
		
		/// <summary>
		/// Возвращает шаблон для заданного пути и сайта.
		///
		/// Условия шаблонов сайта проверяются по порядку: без условия, по файлу или папке,
		/// по группе пользователя, по времени, по параметру URL.
		/// Если ни одно условие не выполнено, возвращается шаблон ".default".
		/// </summary>
		/// <param name="virtualPath">Путь к файлу, для которого выбирается шаблон.</param>
		/// <param name="site">Объект, описывающий этот сайт.</param>
		/// <param name="context">Контекст.</param>
		/// <returns>
		/// Имя шаблона.
		/// </returns>
		public static string GetTemplate(string virtualPath, BXSite site, HttpContext context)
		{
			if (site != null)
			{
				string path = BXPath.ToRelativePath(virtualPath);

				Dictionary<string, List<BXTemplateCondition>> templates = null;
				string templatesKey = "BXSite.GetTemplate.Templates";
				object obj = BXCacheManager.MemoryCache.Application.Get(templatesKey);
				if (obj != null)
				{
					templates = (Dictionary<string, List<BXTemplateCondition>>)obj;
				}
				if (templates == null)
				{
					templates = new Dictionary<string, List<BXTemplateCondition>>();
					// Conditions are grouped by site and kept in ConditionPresense order, then
					// Sort. The first condition that is met decides the template, so this order
					// sets the priority.
					BXTemplateConditionCollection templateConditionCollection = BXEntity<BXTemplateCondition, BXTemplateConditionCollection, BXTemplateCondition.Scheme>.GetList(null, new BXOrderBy(
							new BXOrderByPair(BXTemplateCondition.Fields.SiteId, BXOrderByDirection.Asc),
							new BXOrderByPair(BXTemplateCondition.Fields.ConditionPresense, BXOrderByDirection.Asc),
							new BXOrderByPair(BXTemplateCondition.Fields.Sort, BXOrderByDirection.Asc)
					));
					foreach (BXTemplateCondition templateObj in templateConditionCollection)
					{
						if (!templates.ContainsKey(templateObj.SiteId))
						{
							templates.Add(templateObj.SiteId, new List<BXTemplateCondition>());
						}
						templates[templateObj.SiteId].Add(templateObj);
					}
					BXCacheManager.MemoryCache.Application.Insert(templatesKey, templates);
				}

				// The template cache is keyed by the raw site ID, so the encoded Id must be
				// decoded before the lookup.
				string siteId = site.TextEncoder.Decode(site.Id);
				List<BXTemplateCondition> templateConditions;
				if (templates.TryGetValue(siteId, out templateConditions))
				{
					foreach (BXTemplateCondition templateObj in templateConditions)
					{
						ConditionType iType = (ConditionType)templateObj.ConditionType;
						switch (iType)
						{
							case ConditionType.None:
								return templateObj.Template;
							case ConditionType.FileOrFolder:
								var relativeCondition = BXPath.ToRelativePath(BXPath.TrimStart(templateObj.Condition));
								if (path.StartsWith(relativeCondition, StringComparison.InvariantCultureIgnoreCase))
								{
									return templateObj.Template;
								}
								break;
							case ConditionType.Group:
								List<string> roles = new List<string>(BXStringUtility.StringToList(templateObj.Condition));
								// This cast assumes context.User is a BXPrincipal. A null context
								// or a different principal type throws a NullReferenceException.
								var groups = (context.User as BXPrincipal).GetAllRoles();

								// Проверяем, соответствует ли одна из групп пользователя группам шаблона
								foreach (String group in groups)
								{
									if (roles.Contains(group))
									{
										return templateObj.Template;
									}
								}
								break;
							case ConditionType.Time:
								DateTime onTime = DateTime.MinValue, offTime = DateTime.MaxValue;
								// Condition is parsed as an on/off time pair. The template applies
								// while the local time lies within [on, off], inclusive at both
								// ends.
								onTime = BXStringUtility.StringToTimeInterval(templateObj.Condition)[0];
								offTime = BXStringUtility.StringToTimeInterval(templateObj.Condition)[1];
								if (DateTime.Now >= onTime && DateTime.Now <= offTime)
								{
									return templateObj.Template;
								}
								break;
							case ConditionType.Url:
								if (context != null && context.Request != null)
								{
									// A single parameter name matches if it appears anywhere in
									// the request collection. A name=value pair must be in the
									// query string, and the value is compared ignoring case.
									if (BXStringUtility.StringToParam(templateObj.Condition).Length == 1 &&
										context.Request[BXStringUtility.StringToParam(templateObj.Condition)[0]] != null)
									{
										return templateObj.Template;
									}
									if (BXStringUtility.StringToParam(templateObj.Condition).Length == 2 &&
										context.Request.QueryString[BXStringUtility.StringToParam(templateObj.Condition)[0]] != null &&
										context.Request.QueryString[BXStringUtility.StringToParam(templateObj.Condition)[0]].Equals(
											BXStringUtility.StringToParam(templateObj.Condition)[1], StringComparison.InvariantCultureIgnoreCase))
									{
										return templateObj.Template;
									}
								}
								break;
						}
					}
				}
			}
			// Returned when site is null, the site has no conditions, or no condition is met.
			return ".default";
		}

		/// <summary>
		/// Получение имени шаблона для текущего запроса и текущего сайта.
		/// </summary>
		/// <param name="context">Текущий контекст.</param>
		/// <returns>Имя шаблона.</returns>
		public static string GetTemplate(HttpContext context)
		{
			return BXSite.GetTemplate(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, Current, context);
		}

		/// <summary>
		/// Возвращает шаблон для заданного пути и хоста.
		/// <see cref="GetTemplate(string, BXSite, HttpContext)"/>
		/// </summary>
		/// <param name="virtualPath">Виртуальный путь запрашиваемого файла.</param>
		/// <param name="host">Хост сервера запрашиваемого файла.</param>
		/// <param name="context">Контекст запроса.</param>
		/// <returns>
		/// Имя шаблона.
		/// </returns>
		public static string GetTemplate(string virtualPath, string host, HttpContext context)
		{
			BXSite site = BXSite.GetCurrentSite(virtualPath, host);
			return BXSite.GetTemplate(virtualPath, site, context);
		}
		#endregion

		#region Methods and properties for working with templates
		/// <summary>
		/// Текущий шаблон.
		/// При первом обращении подбирается для текущего запроса и сохраняется в контексте запроса.
		/// </summary>
		public static string CurrentTemplate
		{
			get
			{
				HttpContext context = HttpContext.Current;
				// The template is chosen once per request and stored under "BXSITETEMPLATE". The
				// setter overrides that choice.
				if (!context.Items.Contains("BXSITETEMPLATE"))
				{
					context.Items["BXSITETEMPLATE"] = BXSite.GetTemplate(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, Current, context);
				}
				return (string)context.Items["BXSITETEMPLATE"];
			}
			set
			{
				HttpContext.Current.Items["BXSITETEMPLATE"] = value;
			}
		}

		/// <summary>
		/// Выдает список шаблонов (имена папок в каталоге шаблонов).
		/// </summary>
		/// <returns>
		/// Список шаблонов.
		/// </returns>
		public static string[] GetTemplateList()
		{
			string templatesPath;
			string[] templateList = null;
			try
			{
				// Формируем путь до папки с шаблонами
				templatesPath = "~/nordenex/templates/";
				if ("~/nordenex/templates/"[0] == '~')
				{
					templatesPath = VirtualPathUtility.ToAbsolute("~/nordenex/templates/");
				}
				templatesPath = BXPath.MapPath(templatesPath);

				// Получаем список папок с шаблонами
				templateList = System.IO.Directory.GetDirectories(templatesPath);
				if (templateList != null)
				{
					if (templatesPath[templatesPath.Length - 1] != Path.DirectorySeparatorChar && templatesPath[templatesPath.Length - 1] != Path.AltDirectorySeparatorChar)
					{
						// This adds the separator character that follows templatesPath in the
						// first entry, so the next step strips the prefix together with the
						// separator. Any exception, including an empty folder list, is swallowed
						// and gives null or a partly processed list.
						templatesPath += templateList[0].Substring(templateList[0].IndexOf(templatesPath) + templatesPath.Length, 1);
					}
					for (int i = 0; i < templateList.Length; i++)
					{
						if (templateList[i].IndexOf(templatesPath) > -1)
						{
							templateList[i] = templateList[i].Substring(templatesPath.Length);
						}
					}
				}
			}
			catch
			{
			}
			return templateList;
		}

		/// <summary>
		/// Получение стилей. 
		/// </summary>
		/// <param name="templateName">Имя шаблона.</param>
		/// <returns>Путь к css-файлу.</returns>
		public static string GetStyle(string templateName)
		{
			return String.Format("{0}{1}/{2}", "~/nordenex/templates/", templateName, "styles.css");
		}


		/// <summary>
		/// Получение файла, содержащего основные стили под заданный шаблон. 
		/// </summary>
		/// <param name="templateName">Имя шаблона.</param>
		/// <returns>Путь к css-файлу шаблона.</returns>
		public static string GetTemplateStyle(string templateName)
		{
			return String.Format("{0}{1}/{2}", "~/nordenex/templates/", templateName, "template_styles.css");
		}

		/// <summary>
		/// Выдает путь до мастер-страницы сайта для указанного шаблона.
		/// </summary>
		/// <param name="templateName">Имя шаблона.</param>
		/// <returns>Путь до мастер-страницы сайта. (Уже с путем до папки шаблонов)</returns>
		public static string GetTemplatePath(string templateName)
		{
			return String.Format("{0}{1}/{2}", "~/nordenex/templates/", templateName, "template.master");
		}

		/// <summary>
		/// Выдает путь до мастер-страницы сайта для текущего шаблона.
		/// </summary>
		/// <param name="context">Текущий контекст запроса.</param>
		/// <returns>Путь до мастер-страницы сайта. (Уже с путем до папки шаблонов)</returns>
		public static string GetTemplatePath(HttpContext context)
		{
			return String.Format("{0}{1}/{2}", "~/nordenex/templates/", BXSite.CurrentTemplate, "template.master");
		}

		#endregion

		/// <summary>
		/// Сайт, у которого стоит признак <see cref="Default"/>.
		/// </summary>
		public static BXSite DefaultSite
		{
			// Not cached apart from GetListInternal. Unlike GetDefaultSite, it ignores Active and
			// returns null if no site has the flag set.
			get
			{
				// ReSharper disable RedundantNameQualifier
				var sites = GetList(new BXFilter(new BXFilterItem(
						Fields.Default,
						BXSqlFilterOperators.Equal,
						true
					)));
				if (sites.Count > 0)
				{
					return sites[0];
				}
				return null;
			}
			// ReSharper restore RedundantNameQualifier
		}

		#region BXEntity Members

		/// <summary>
		/// Метод сохранения объектов, дочерних для записи.
		/// </summary>
		/// <param name="conn">Подключение к опеделенной БД</param>
		/// <param name="trans">Транзакция, выполняющая сохранения</param>
		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (this.Default)
			{
				// Снимаем у других сайтов атрибут "по умолчанию"
				BXSqlCommand command1 = conn.CreateCommand();
				command1.Transaction = trans;
				command1.CommandText = "UPDATE b_Site SET [Default] = 0 WHERE ID <> @ID";
				command1.AddParameter("@ID", SqlDbType.VarChar, this.Id);
				command1.ExecuteNonQuery();

				BXSqlCommand command2 = conn.CreateCommand();
				command2.Transaction = trans;
				command2.CommandText = "UPDATE b_Site SET [Default] = 1 WHERE ID = @ID";
				command2.AddParameter("@ID", SqlDbType.VarChar, this.Id);
				command2.ExecuteNonQuery();
			}

			// Every site, domain and template cache is dropped after a change, because all of them
			// hold data derived from sites.
			BXCacheManager.MemoryCache.Application.RemoveGroup("BXSite.GetList");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Sites");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.SitesCollection");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Domains");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.DomainCollection");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		/// <summary>
		/// Метод, вызываемый после успешного сохранения данных.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			BXPublicMenu.Menu.RefreshSettings();
		}

		/// <summary>
		/// Метод редактирования объектов, дочерних для записи.
		/// </summary>
		/// <param name="conn">Подключение к опеделенной БД</param>
		/// <param name="trans">Транзакция, выполняющая редактирования</param>
		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (this.Default)
			{
				// Снимаем у других сайтов атрибут "по умолчанию"
				BXSqlCommand command1 = conn.CreateCommand();
				command1.Transaction = trans;
				command1.CommandText = "UPDATE b_Site SET [Default] = 0 WHERE ID <> @ID";
				command1.AddParameter("@ID", SqlDbType.VarChar, this.Id);
				command1.ExecuteNonQuery();

				BXSqlCommand command2 = conn.CreateCommand();
				command2.Transaction = trans;
				command2.CommandText = "UPDATE b_Site SET [Default] = 1 WHERE ID = @ID";
				command2.AddParameter("@ID", SqlDbType.VarChar, this.Id);
				command2.ExecuteNonQuery();
			}

			BXCacheManager.MemoryCache.Application.RemoveGroup("BXSite.GetList");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Sites");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.SitesCollection");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Domains");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.DomainCollection");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		/// <summary>
		/// Метод, вызываемый после успешного редактирования данных.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			BXPublicMenu.Menu.RefreshSettings();
		}

		/// <summary>
		/// Метод удаления дочерних объектов.
		/// </summary>
		/// <param name="conn">Подключение к опеделенной БД</param>
		/// <param name="trans">Транзакция, выполняющая удаления</param>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			string siteId = this.Id;
			if (String.IsNullOrEmpty(siteId))
			{
				// Both delete calls below filter by this ID, so it must not be empty.
				throw new ArgumentNullException("siteId");
			}
			// Domains and template conditions of the site are deleted before the site row.
			BXSiteDomain.Delete(siteId);
			BXEntity<BXTemplateCondition, BXTemplateConditionCollection, BXTemplateCondition.Scheme>.Delete(
				new BXFilter(new BXFilterItem(BXTemplateCondition.Fields.SiteId, BXSqlFilterOperators.Equal, siteId)));

			BXCacheManager.MemoryCache.Application.RemoveGroup("BXSite.GetList");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Sites");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.SitesCollection");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.Domains");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetSites.DomainCollection");
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		/// <summary>
		/// Метод, вызываемый после успешного удаления данных.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			BXPublicMenu.Menu.RefreshSettings();
		}

		/// <summary>
		/// Строка доступа к пользовательским полям
		/// </summary>
		protected override string CustomFieldsKey
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Метод проверки.
		/// </summary>
		/// <returns>Результат проверки</returns>
		protected override BXModifyStatus VerifyEntry()
		{
			BXModifyStatus status = base.VerifyEntry();
			if (status == null)
			{
				status = new BXModifyStatus(BXModifyStatusResult.Success);
			}

			// A default site must be active, because default-site lookups filter on Active.
			if (this.Default == true && this.Active == false)
			{
				status.AddException(BXModifyStatusResult.Error, new ArgumentException(
 // ReSharper disable RedundantNameQualifier
					Nordenex.Main.BXMain.GetModuleMessage("Site.ArgumentError.DefaultButNotActive")
 // ReSharper restore RedundantNameQualifier
					));
			}
			return status;
		}

		/// <summary>
		/// Метод удаления сайта 
		/// </summary>
		public override void Delete()
		{
			// The default site cannot be deleted; another site has to be made default first.
			if (Default)
			{
// ReSharper disable RedundantNameQualifier
				throw new InvalidOperationException(Nordenex.Main.BXMain.GetModuleMessage("Site.OperationError.DeletionOfDefaultSite"));
// ReSharper restore RedundantNameQualifier
			}
			base.Delete();
		}
		#endregion

		#region Схема таблицы
		/// <summary>
		/// Класс, описывающий схему таблицы
		/// </summary>
		public class Scheme
			: BXScheme<BXSite.Scheme>
		{
			static Scheme()
			{
				SetTable("b_Site", "st");
				AddField("ID", new BXTableField("ID", SqlDbType.VarChar, 50, false, true, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false));
				AddField("Default", new BXTableField("[Default]", SqlDbType.Bit, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 50, false));
				AddField("Directory", new BXTableField("Directory", SqlDbType.NVarChar, 50, false));
				AddField("Culture", new BXTableField("Culture", SqlDbType.VarChar, 50, false));
				AddField("LanguageId", new BXTableField("LanguageId", SqlDbType.Char, 2, false));
				AddField("DocRoot", new BXTableField("DocRoot", SqlDbType.NVarChar, 255, true));
				AddField("DomainLimited", new BXTableField("DomainLimited", SqlDbType.Bit, false));
				AddField("ServerName", new BXTableField("ServerName", SqlDbType.VarChar, 255, true));
				AddField("SiteName", new BXTableField("SiteName", SqlDbType.NVarChar, 255, true));
				AddField("Email", new BXTableField("Email", SqlDbType.VarChar, 255, true));

				AddField("Language", new BXSchemeField("Language", typeof(BXLanguage), new BXSchemeFieldBase.BXAssignField(SelectField("LanguageId"), "ID", "lng", false)));

				// Поля для сортировки
				AddField("DirectoryLength", new BXCalculatedField("DirectoryLength", (SqlDbType?)null,
					null,
					direction => new KeyValuePair<string, SqlParameter[]>(String.Format("LEN(st.Directory) {0}", direction == BXOrderByDirection.Asc ? "ASC" : "DESC"), null),
					null
					));
				// This counts the site's domains that are equal to @domain or end with "." +
				// @domain.
				AddField("DomainCount", new BXCalculatedField("DomainCount", (SqlDbType?)null,
					(operation, value) => new KeyValuePair<string, SqlParameter[]>(
						null,
						new SqlParameter[]
						{
							BXDatabaseHelper.CreateInputParam("@domain", SqlDbType.VarChar, value)
						}),
					direction => new KeyValuePair<string, SqlParameter[]>("[DomainCount]", null),
					() => new KeyValuePair<string, SqlParameter[]>("[DomainCount] = (SELECT COUNT(*) \tFROM b_Site_Domain dmn \tWHERE dmn.ID = st.ID\t\tAND (dmn.Domain LIKE '%.'+@domain OR dmn.Domain = @domain))", null))
					);
				// This is a filter that matches sites whose Directory is a prefix of the given
				// directory.
				AddField("DirectoryMirror", new BXCalculatedField("DirectoryMirror", (SqlDbType?)null,
					(operation, value) => new KeyValuePair<string, SqlParameter[]>("@directory LIKE st.Directory+'%'",
						new SqlParameter[]
						{
							BXDatabaseHelper.CreateInputParam("@directory", SqlDbType.VarChar, value)
						}
						), null, null));
			}

			#region Fields
			/// <summary>
			/// Идентификатор сайта.
			/// </summary>
			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			/// <summary>
			/// Порядок сортировки сайтов.
			/// </summary>
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
 			/// <summary>
			/// Признак, является ли сайт сайтом "по умолчанию".
			/// 
			/// Обратите внимание, что только один сайт в системе может быть сайтом по умолчанию.
			/// </summary>
			public BXSchemeFieldBase Default { get { return GetField("Default"); } }
			/// <summary>
			/// Признак, включен ли сайт.
			/// </summary>
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			/// <summary>
			/// Название сайта.
			/// Может быть любой строкой до 50 символов.
			/// </summary>
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			/// <summary>
			/// Путь к "корню" сайта.
			/// </summary>
			public BXSchemeFieldBase Directory { get { return GetField("Directory"); } }
			/// <summary>
			/// Культура текущего сайта, хранится в формате <b>lang</b>-<b>country</b>.
			/// </summary>
			public BXSchemeFieldBase Culture { get { return GetField("Culture"); } }
			/// <summary>
			/// <see cref="BXLanguage"/> - язык интерфейса для сайта.
			/// </summary>
			public BXLanguage.Scheme Language { get { return ((Nordenex.DataLayer.BXSchemeField)this.GetField("Language")).Scheme as BXLanguage.Scheme; } }
			/// <summary>
			/// Путь на диске до корня сайта.
			/// </summary>
			public BXSchemeFieldBase DocRoot { get { return GetField("DocRoot"); } }
			/// <summary>
			/// Признак, ограничен ли сайт доменом.
			/// </summary>
			public BXSchemeFieldBase DomainLimited { get { return GetField("DomainLimited"); } }
			/// <summary>
			/// Доменное имя сервера сайта.
			/// </summary>
			public BXSchemeFieldBase ServerName { get { return GetField("ServerName"); } }
			/// <summary>
			/// Имя сайта.
			/// </summary>
			public BXSchemeFieldBase SiteName { get { return GetField("SiteName"); } }
			/// <summary>
			/// Email сайта.
			/// </summary>
			public BXSchemeFieldBase Email { get { return GetField("Email"); } }

			public BXSchemeFieldBase DirectoryLength
			{
				get
				{
					return GetField("DirectoryLength");
				}
			}

			public BXSchemeFieldBase DomainCount
			{
				get
				{
					return GetField("DomainCount");
				}
			}

			public BXSchemeFieldBase DirectoryMirror
			{
				get
				{
					return GetField("DirectoryMirror");
				}
			}
			#endregion
		}
		#endregion
	}
}
