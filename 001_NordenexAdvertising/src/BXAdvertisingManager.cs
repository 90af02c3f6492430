/*
 * Picks a banner for an ad space on the current request and tracks its clicks and displays through
 * session-held codes and a display-count cookie. GetRandomBannerId reduces the url to a path
 * relative to the application and site directory. It loads candidate banners once per request
 * through a stored procedure and skips banners already chosen on this request. It prefers the
 * uniform-rotation banner with the lowest coefficient and otherwise draws one by weight.
 * AddToWaitingForRedirection and ProcessRedirection move a short code from a waiting dictionary to
 * a redirected one so a click is counted once. AddToWaitingForDisplayBatch groups a request's
 * displays under one code, and ProcessDisplayBatch reports them and writes the cookie back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.Configuration;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.DataLayer;

namespace Nordenex.Advertising
{
	public static class BXAdvertisingManager
	{
		/// <summary>
		/// Used by BannerShortcutSet.CreateFromReader: a uniform-rotation banner whose coefficient
		/// is at or above this value (1.05) is dropped from the candidates.
		/// </summary>
		public static double UniformityCoefLimit
		{
			get { return _uniformityCoefLimit; }
		}

		/// <summary>
		/// Returns 0 when the space has no candidate. Throws when spaceCode is empty, or when url
		/// is empty and there is no request whose application path could replace it.
		/// bannerDisplayInfos are sent to the procedure as an XML fragment.
		/// </summary>
		public static int GetRandomBannerId(string spaceCode, int userId, string siteId, string url, BXPersistentBannerDisplayInfo[] bannerDisplayInfos)
		{
			if (string.IsNullOrEmpty(spaceCode))
				throw new ArgumentException("Is not defined!", "spaceCode");

			HttpContext context = HttpContext.Current;
			HttpRequest request = (context != null) ? context.Request : null;

			string appPath = (request != null) ? request.ApplicationPath : string.Empty;

			if (string.IsNullOrEmpty(url) && (request != null))
				url = appPath;

			if (string.IsNullOrEmpty(url))
				throw new ArgumentException("Is not defined!", "url");

			// The query part is split off here and appended again to the adjusted path.
			int queryStart = url.IndexOf('?');

			string path = (queryStart < 0) ? url : url.Substring(0, queryStart);

			if (VirtualPathUtility.IsAppRelative(path))
				path = VirtualPathUtility.ToAbsolute(path);

			// The equality test comes first, so in the second branch path is longer than appPath
			// and path[appPath.Length] is in range. Example: appPath "/shop" turns
			// "/shop/news/a.aspx" into "news/a.aspx". With appPath "/", "/news" is not stripped
			// because path[1] is 'n'; the leading slash is removed further down.
			if (!string.IsNullOrEmpty(appPath))
				if (string.Equals(appPath, path, StringComparison.InvariantCultureIgnoreCase))
					path = string.Empty;
				else if (path.StartsWith(appPath, StringComparison.InvariantCultureIgnoreCase) && (path[appPath.Length] == '/'))
					path = path.Substring(appPath.Length + 1);

			string siteDir = BXSite.Current.Directory;

			// Unlike the application path, the site directory is removed as a case-insensitive
			// prefix without requiring a following '/'.
			if (!string.IsNullOrEmpty(siteDir))
				if (string.Equals(siteDir, path, StringComparison.InvariantCultureIgnoreCase))
					path = string.Empty;
				else if (path.StartsWith(siteDir, StringComparison.InvariantCultureIgnoreCase))
					path = path.Substring(siteDir.Length);

			if (!string.IsNullOrEmpty(path) && path.StartsWith("/", StringComparison.Ordinal))
				path = path.Substring(1);

			// Example: url "/shop/news/a.aspx?p=2" with appPath "/shop" and an empty site
			// directory gives "news/a.aspx?p=2".
			string adjustedUrl = (queryStart < 0) ? path : path + url.Substring(queryStart);

			int bannerId = 0;

			BannerShortcutSet shortcutSet = null;

			// The candidate set is cached in HttpContext.Items, so later calls in the same request
			// reuse it and ignore their own userId, siteId, url and display infos.
			if ((context != null) && context.Items.Contains(_contextShortcutKey))
				shortcutSet = (BannerShortcutSet)context.Items[_contextShortcutKey];

			if (shortcutSet == null)
			{
				BXSqlCommand command;

				command = new BXSqlCommand();
				command.CommandText = "Adv_GetBanners";
				command.CommandType = CommandType.StoredProcedure;
				command.AddParameter("@UserId", SqlDbType.Int, userId);
				command.AddParameter("@SiteId", SqlDbType.VarChar, siteId);
				command.AddParameter("@Url", SqlDbType.NVarChar, adjustedUrl);

				string displayedItemsXml = null;

				// Each info becomes one <item id count /> element. The parameter stays null when
				// there are no infos.
				if ((bannerDisplayInfos != null) && (bannerDisplayInfos.Length > 0))
				{
					StringBuilder itemsb = new StringBuilder();

					foreach (BXPersistentBannerDisplayInfo info in bannerDisplayInfos)
						itemsb.Append("<item id=\"").Append(info.BannerId.ToString()).Append("\" count=\"").Append(info.Total.ToString()).Append("\" />");

					displayedItemsXml = itemsb.ToString();
				}

				command.AddParameter("@DisplayedItemsXml", SqlDbType.Xml, displayedItemsXml);

				// The current local time and its hour of the week are both passed to the
				// procedure.
				DateTime currentTime = DateTime.Now;

				command.AddParameter("@DateTime", SqlDbType.DateTime, currentTime);
				command.AddParameter("@HourOfWeek", SqlDbType.TinyInt, Convert.ToByte(BXWeekScheduleHourSpan.GetHourOfWeek(currentTime)));

				using (BXSqlDataReader reader = command.ExecuteReader())
					shortcutSet = BannerShortcutSet.CreateFromReader(reader);

				if (context != null)
					context.Items[_contextShortcutKey] = shortcutSet;
			}

			List<BXAdvertisingManager.BannerShortcut> selectedShortcutList = null;

			// This per-request list holds the banners already chosen, across all spaces. It is
			// created on the first call.
			if (context != null)
				if (context.Items.Contains(_contextSelectedShortcutsKey))
					selectedShortcutList = (List<BXAdvertisingManager.BannerShortcut>)context.Items[_contextSelectedShortcutsKey];
				else
					context.Items[_contextSelectedShortcutsKey] = (selectedShortcutList = new List<BXAdvertisingManager.BannerShortcut>());

			List<BXAdvertisingManager.BannerShortcut> spaceShortcutList = shortcutSet.GetListBySpaceCode(spaceCode);

			List<BXAdvertisingManager.BannerShortcut> resultShortcutList = null;

			// Keeps only this space's candidates that were not already chosen on this request. The
			// list stays null when nothing was chosen yet or every candidate was already chosen.
			if ((selectedShortcutList != null) && (spaceShortcutList != null) && (selectedShortcutList.Count > 0))
				for (int i = 0; i < spaceShortcutList.Count; i++)
				{
					BXAdvertisingManager.BannerShortcut spaceShortcut = spaceShortcutList[i];

					if (selectedShortcutList.FindIndex(delegate(BannerShortcut obj) { return obj.Id == spaceShortcut.Id; }) < 0)
					{
						if (resultShortcutList == null)
							resultShortcutList = new List<BannerShortcut>();

						resultShortcutList.Add(spaceShortcut);
					}
				}

			// Falls back to all candidates. If earlier choices exist, they are cleared so that
			// repeats start over.
			if ((resultShortcutList == null) && (spaceShortcutList != null))
			{
				resultShortcutList = spaceShortcutList;

				if ((selectedShortcutList != null) && (selectedShortcutList.Count > 0))
					selectedShortcutList.Clear();
			}

			if ((resultShortcutList != null) && (resultShortcutList.Count > 0))
			{
				BXAdvertisingManager.BannerShortcut item = null;

				// Finds the uniform-rotation banner with the lowest coefficient. On a tie the
				// earlier banner is kept, because only a strictly lower value replaces it.
				foreach (BXAdvertisingManager.BannerShortcut shortcut in resultShortcutList)
					if (shortcut.EnableUniformRotationVelocity)
						if ((item == null) || !(shortcut.GetUniformityCoef() >= item.GetUniformityCoef()))
							item = shortcut;

				if (item != null)
				{
					bannerId = item.Id;

					if ((bannerId > 0) && (selectedShortcutList != null))
						selectedShortcutList.Add(item);
				}

				// The weighted draw runs only when no candidate uses uniform rotation.
				if (bannerId <= 0)
				{
					int weightSum = 0;

					foreach (BXAdvertisingManager.BannerShortcut shortcut in resultShortcutList)
						weightSum += shortcut.Weight;

					int draw;

					lock (_random)
						draw = _random.Next(0, 11);

					// draw is 0 to 10, so randomWeight is one of 11 evenly spaced points from 0 to
					// weightSum. Example: weights 3 and 7 and draw 4 give 4. That is outside 0..3
					// but inside 3..10, so the second banner is picked. Both range ends are
					// inclusive, so a boundary value goes to the earlier banner.
					int randomWeight = Convert.ToInt32(Convert.ToDouble(weightSum) * Convert.ToDouble(draw) / 10.0d);

					int startWeight = 0;

					BXAdvertisingManager.BannerShortcut selectedItem = null;

					foreach (BXAdvertisingManager.BannerShortcut shortcut in resultShortcutList)
					{
						if ((randomWeight >= startWeight) && (randomWeight <= (startWeight + shortcut.Weight)))
						{
							selectedItem = shortcut;
							break;
						}

						startWeight += shortcut.Weight;
					}

					// Used when no range contains randomWeight.
					if (selectedItem == null)
						selectedItem = resultShortcutList[0];

					bannerId = selectedItem.Id;

					if ((bannerId > 0) && (selectedShortcutList != null))
						selectedShortcutList.Add(selectedItem);
				}
			}

			return bannerId;
		}

		/// <summary>
		/// Returns null when no banner id is chosen; otherwise loads the banner through the module.
		/// </summary>
		public static BXAdvertisingBanner GetRandomBanner(string spaceCode, int userId, string siteId, string url, BXPersistentBannerDisplayInfo[] bannerDisplayInfos)
		{
			int bannerId = GetRandomBannerId(spaceCode, userId, siteId, url, bannerDisplayInfos);

			if (bannerId <= 0)
				return null;

			return BXAdvertisingModule.GetBannerById(bannerId);
		}

		/// <summary>
		/// Produces uppercase letters A to Z, because the upper bound 91 is exclusive. The callers
		/// repeat the call until the code is not already a key.
		/// </summary>
		private static string GetRandomCode(int length)
		{
			Random r = new Random();

			StringBuilder sb = new StringBuilder();

			for (int i = 0; i < length; i++)
				sb.Append(Char.ConvertFromUtf32(r.Next(65, 91)));

			return sb.ToString();
		}

		/// <summary>
		/// Returns an empty string when the id is not positive, the limit is disabled, there is no
		/// session, or this banner and url were already redirected. It returns the existing code
		/// when the pair is already waiting; otherwise it returns a new 3-letter code.
		/// </summary>
		public static string AddToWaitingForRedirection(int bannerId, string url)
		{
			if (bannerId <= 0)
				return string.Empty;

			if (url == null)
				url = string.Empty;

			if (_waitingForRedirectionLimit <= 0)
				return string.Empty;

			HttpSessionState session = HttpContext.Current.Session;

			if (session == null)
				return string.Empty;

			Dictionary<string, BXBannerRedirectionInfo> redirected = session[_redirectedKey] as Dictionary<string, BXBannerRedirectionInfo>;

			// The dictionary is checked again inside the lock so that two threads sharing a
			// session create it only once.
			if (redirected == null)
				lock (_redirectedLock)
				{
					redirected = session[_redirectedKey] as Dictionary<string, BXBannerRedirectionInfo>;

					if (redirected == null)
						session[_redirectedKey] = (redirected = new Dictionary<string, BXBannerRedirectionInfo>());
				}

			// Urls are compared after ToUpperInvariant, so they match case-insensitively.
			string u = url.ToUpperInvariant();

			foreach (KeyValuePair<string, BXBannerRedirectionInfo> kvp in redirected)
			{
				BXBannerRedirectionInfo info = kvp.Value;

				if (string.Equals(info.Url.ToUpperInvariant(), u, StringComparison.InvariantCulture))
					if (info.BannerId == bannerId)
						return string.Empty;
			}

			// The same lock guards the lookup, the creation and the insert, so a pair cannot get
			// two codes.
			lock (_waitingForRedirectionLock)
			{
				BXLruDictionary<string, BXBannerRedirectionInfo> dictionary = session[_waitingForRedirectionKey] as BXLruDictionary<string, BXBannerRedirectionInfo>;

				if (dictionary == null)
					session[_waitingForRedirectionKey] = (dictionary = new BXLruDictionary<string, BXBannerRedirectionInfo>(_waitingForRedirectionLimit));

				foreach (KeyValuePair<string, BXBannerRedirectionInfo> kvp in dictionary)
				{
					BXBannerRedirectionInfo info = kvp.Value;

					if (string.Equals(info.Url.ToUpperInvariant(), u, StringComparison.InvariantCulture))
						if (info.BannerId == bannerId)
							return info.Code;
				}

				string code;

				// There are 26^3 = 17576 possible codes.
				do
					code = GetRandomCode(3);
				while (dictionary.ContainsKey(code));

				dictionary.Add(code, new BXBannerRedirectionInfo(bannerId, code, url));

				return code;
			}
		}

		/// <summary>
		/// Returns the target url for a code, or an empty string for an unknown code. A redirected
		/// code returns its url again without being counted again. A waiting code with no
		/// redirections is reported once and moved to the redirected dictionary.
		/// </summary>
		public static string ProcessRedirection(string code)
		{
			if (string.IsNullOrEmpty(code))
				return string.Empty;

			HttpSessionState session = HttpContext.Current.Session;

			if (session == null)
				return string.Empty;

			BXBannerRedirectionInfo information = null;

			// This read takes no lock. A code found here was already counted.
			Dictionary<string, BXBannerRedirectionInfo> redirectedDictionary = session[_redirectedKey] as Dictionary<string, BXBannerRedirectionInfo>;

			if (redirectedDictionary != null)
				if (redirectedDictionary.TryGetValue(code, out information))
					return information.Url;

			lock (_waitingForRedirectionLock)
			{
				BXLruDictionary<string, BXBannerRedirectionInfo> waitingDictionary = session[_waitingForRedirectionKey] as BXLruDictionary<string, BXBannerRedirectionInfo>;

				if ((waitingDictionary != null) && waitingDictionary.TryGetValue(code, out information))
				{
					// The entry leaves the waiting dictionary under the lock, so a second call
					// finds it among the redirected codes and does not report it again.
					if (information.RedirectionCount == 0)
					{
						BXAdvertisingBanner.ProcessClientRedirection(information.BannerId);

						waitingDictionary.Remove(code);

						// _redirectedLock is taken inside _waitingForRedirectionLock. Any code
						// that nests both locks must take them in this order.
						lock (_redirectedLock)
						{
							redirectedDictionary = session[_redirectedKey] as Dictionary<string, BXBannerRedirectionInfo>;

							if (redirectedDictionary == null)
								session[_redirectedKey] = (redirectedDictionary = new Dictionary<string, BXBannerRedirectionInfo>());

							redirectedDictionary[code] = information;
						}

						information.IncrementRedirectionCount(1);
					}

					return information.Url;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Does nothing for an empty code, a disabled limit or a missing session.
		/// </summary>
		public static void RemoveFromWaitingForRedirection(string code)
		{
			if (string.IsNullOrEmpty(code))
				return;

			if (_waitingForRedirectionLimit <= 0)
				return;

			HttpSessionState session = HttpContext.Current.Session;

			if (session == null)
				return;

			lock (_waitingForRedirectionLock)
			{
				BXLruDictionary<string, BXBannerRedirectionInfo> dictionary = session[_waitingForRedirectionKey] as BXLruDictionary<string, BXBannerRedirectionInfo>;

				if (dictionary != null)
					dictionary.Remove(code);
			}
		}

		/// <summary>
		/// Every call in a request reuses one 4-letter code kept in HttpContext.Items, so a page's
		/// displays form one batch. Example: banners 5, 5 and 7 give a single code holding {5: 2,
		/// 7: 1}.
		/// </summary>
		public static string AddToWaitingForDisplayBatch(int bannerId)
		{
			if (bannerId <= 0)
				return string.Empty;

			if (_waitingForDisplayLimit <= 0)
				return string.Empty;

			HttpContext context = HttpContext.Current;

			if (context == null)
				return string.Empty;

			HttpSessionState session = context.Session;

			if (session == null)
				return string.Empty;

			string code = string.Empty;

			lock (_waitingForDisplayLock)
			{
				BXLruDictionary<string, BXBannerDisplayInfoCollection> dictionary = session[_waitingForDisplayKey] as BXLruDictionary<string, BXBannerDisplayInfoCollection>;

				if (dictionary == null)
					session[_waitingForDisplayKey] = (dictionary = new BXLruDictionary<string, BXBannerDisplayInfoCollection>(_waitingForDisplayLimit));

				if (context.Items.Contains(_contextWaitingForDisplayCodeKey))
					code = (string)context.Items[_contextWaitingForDisplayCodeKey];

				if (string.IsNullOrEmpty(code))
				{
					// There are 26^4 = 456976 possible codes.
					do
						code = GetRandomCode(4);
					while (dictionary.ContainsKey(code));

					context.Items[_contextWaitingForDisplayCodeKey] = code;
				}

				BXBannerDisplayInfoCollection infoCollection;

				// If the code is cached in the request but its entry is gone from the dictionary,
				// the entry is recreated under the same code.
				if (!dictionary.TryGetValue(code, out infoCollection))
				{
					infoCollection = new BXBannerDisplayInfoCollection();
					infoCollection.Code = code;
					dictionary.Add(code, infoCollection);
				}

				BXBannerDisplayInfo currentInfo = infoCollection.FindByBannerId(bannerId);
				
				if (currentInfo != null)
					currentInfo.DisplayCount++;
				else
					infoCollection.Add(new BXBannerDisplayInfo(bannerId, 1));
			}

			return code;
		}

		/// <summary>
		/// The batch is removed under the lock, so a code is processed at most once; a missing code
		/// returns false. Outside the lock, each banner's count is added to its persistent total.
		/// The totals are reported, and the cookie is written back.
		/// </summary>
		public static bool ProcessDisplayBatch(string code)
		{
			if (string.IsNullOrEmpty(code))
				return false;

			HttpSessionState session = HttpContext.Current.Session;

			if (session == null)
				return false;

			BXBannerDisplayInfoCollection infoCollection = null;

			lock (_waitingForDisplayLock)
			{
				BXLruDictionary<string, BXBannerDisplayInfoCollection> dictionary;

				dictionary = session[_waitingForDisplayKey] as BXLruDictionary<string, BXBannerDisplayInfoCollection>;

				if ((dictionary == null) || !dictionary.TryGetValue(code, out infoCollection))
					return false;

				dictionary.Remove(code);
			}

			BXPersistentBannerDisplayInfoCollection bannerDispayInfo = new BXPersistentBannerDisplayInfoCollection();

			foreach (BXBannerDisplayInfo info in infoCollection)
			{
				// This adds a new info to the request's cached collection, so
				// StorePersistentDisplayInfoCollection writes it as well.
				BXPersistentBannerDisplayInfo persistent = GetPersistentDisplayInfo(info.BannerId);
				persistent.IncrementTotlal(info.DisplayCount);
				bannerDispayInfo.Add(persistent);
			}

			BXAdvertisingBanner.ProcessDisplay(bannerDispayInfo);
			StorePersistentDisplayInfoCollection();

			return true;
		}

		public static void RemoveFromWaitingForDisplayBatch(string code)
		{
			if (string.IsNullOrEmpty(code))
				return;

			if (_waitingForDisplayLimit <= 0)
				return;

			HttpSessionState session = HttpContext.Current.Session;

			if (session == null)
				return;

			lock (_waitingForDisplayLock)
			{
				BXLruDictionary<string, BXBannerDisplayInfoCollection> dictionary;

				dictionary = session[_waitingForDisplayKey] as BXLruDictionary<string, BXBannerDisplayInfoCollection>;

				if (dictionary != null)
					dictionary.Remove(code);
			}
		}

		/// <summary>
		/// Holds one row of the Adv_GetBanners result, read by column position 0 to 9. A
		/// uniform-rotation row without start or finish dates throws, and the set reader skips that
		/// row.
		/// </summary>
		class BannerShortcut
		{
			private int _id;
			private int _spaceId;
			private string _spaceCode = string.Empty;
			private int _weight;
			private bool _enableUniformRotationVelocity;
			private DateTime? _dateOfRotationStart = null;
			private DateTime? _dateOfRotationFinish = null;
			private DateTime? _dateOfFirstDisplay = null;
			private int _displayCount;
			private int _maxDisplayCount;
			private double? _uniformityCoef = null;

			public static BannerShortcut CreateFromReader(DbDataReader r)
			{
				if (r == null)
					throw new ArgumentNullException("r");

				BannerShortcut result = new BannerShortcut();

				result._id = r.GetInt32(0);
				result._spaceId = r.GetInt32(1);
				result._spaceCode = r.GetString(2);
				result._weight = r.GetInt32(3);
				result._enableUniformRotationVelocity = r.GetBoolean(4);

				if (!r.IsDBNull(5))
					result._dateOfRotationStart = r.GetDateTime(5);

				if (!r.IsDBNull(6))
					result._dateOfRotationFinish = r.GetDateTime(6);

				if (!r.IsDBNull(7))
					result._dateOfFirstDisplay = r.GetDateTime(7);

				if (!r.IsDBNull(8))
					result._displayCount = r.GetInt32(8);

				if (!r.IsDBNull(9))
					result._maxDisplayCount = r.GetInt32(9);

				if (result._enableUniformRotationVelocity)
				{
					if (!result._dateOfRotationStart.HasValue)
						throw new InvalidOperationException("The DateOfRotationStart is not found!");

					if (!result._dateOfRotationFinish.HasValue)
						throw new InvalidOperationException("The DateOfRotationFinish is not found!");
				}

				return result;
			}

			public int Id
			{
				get { return _id; }
			}

			public int SpaceId
			{
				get { return _spaceId; }
			}

			public string SpaceCode
			{
				get { return _spaceCode; }
			}

			public int Weight
			{
				get { return _weight; }
			}

			public bool EnableUniformRotationVelocity
			{
				get { return _enableUniformRotationVelocity; }
			}

			public DateTime? DateOfRotationStart
			{
				get { return _dateOfRotationStart; }
			}

			public DateTime? DateOfRotationFinish
			{
				get { return _dateOfRotationFinish; }
			}

			public DateTime? DateOfFirstDisplay
			{
				get { return _dateOfFirstDisplay; }
			}

			public int DisplayCount
			{
				get { return _displayCount; }
			}

			public int MaxDisplayCount
			{
				get { return _maxDisplayCount; }
			}

			/// <summary>
			/// Divides the share of maximum displays already shown by the share of the rotation
			/// period already elapsed, and caches the result on first use. Example: 500 of 1000
			/// displays with 40% of the time gone gives 0.5 / 0.4 = 1.25. With a zero maximum the
			/// double division gives Infinity or NaN instead of throwing.
			/// </summary>
			public double GetUniformityCoef()
			{
				if (_uniformityCoef.HasValue)
					return _uniformityCoef.Value;

				if (!_enableUniformRotationVelocity)
					throw new InvalidOperationException("The UniformRotationVelocity is not enabled!");

				if (!_dateOfRotationStart.HasValue)
					throw new InvalidOperationException("DateOfRotationStart is not found!");

				if (!_dateOfRotationFinish.HasValue)
					throw new InvalidOperationException("DateOfRotationFinish is not found!");

				double displayCountCoef = Convert.ToDouble(_displayCount) / Convert.ToDouble(_maxDisplayCount);

				DateTime currentDate = DateTime.Now;

				DateTime applicationDate;

				// The first display date is used only when it lies in [start, finish) and is not
				// in the future. In every other case the period is counted from the rotation
				// start.
				if (!_dateOfFirstDisplay.HasValue || (_dateOfFirstDisplay.Value < _dateOfRotationStart.Value) || (_dateOfFirstDisplay.Value >= _dateOfRotationFinish.Value) || (currentDate < _dateOfFirstDisplay.Value))
					applicationDate = _dateOfRotationStart.Value;
				else
					applicationDate = _dateOfFirstDisplay.Value;

				double daysCountCoef = Convert.ToDouble(currentDate.Ticks - applicationDate.Ticks) / Convert.ToDouble(_dateOfRotationFinish.Value.Ticks - applicationDate.Ticks);

				return (_uniformityCoef = displayCountCoef / daysCountCoef).Value;
			}
		}

		/// <summary>
		/// Groups candidates by space code. Rows that fail to read are skipped, and so are
		/// uniform-rotation banners at or above UniformityCoefLimit. The coefficient computed
		/// during this filter stays cached for the later selection.
		/// </summary>
		class BannerShortcutSet
		{
			private Dictionary<string, List<BXAdvertisingManager.BannerShortcut>> _shortcutsBySpaceCode;

			private Dictionary<string, List<BXAdvertisingManager.BannerShortcut>> InternalShortcutsBySpaceCode
			{
				get
				{
					if (_shortcutsBySpaceCode == null)
						_shortcutsBySpaceCode = new Dictionary<string, List<BXAdvertisingManager.BannerShortcut>>();

					return _shortcutsBySpaceCode;
				}
			}

			public void AddItem(BXAdvertisingManager.BannerShortcut item)
			{
				if (item == null)
					throw new ArgumentNullException("item");

				List<BXAdvertisingManager.BannerShortcut> slst;

				if (!InternalShortcutsBySpaceCode.TryGetValue(item.SpaceCode, out slst))
					InternalShortcutsBySpaceCode.Add(item.SpaceCode, slst = new List<BXAdvertisingManager.BannerShortcut>());

				slst.Add(item);
			}

			/// <summary>
			/// Returns null for an unknown space code. GetRandomBannerId has already rejected an
			/// empty code before calling this.
			/// </summary>
			public List<BXAdvertisingManager.BannerShortcut> GetListBySpaceCode(string spaceCode)
			{
				List<BXAdvertisingManager.BannerShortcut> slst;

				InternalShortcutsBySpaceCode.TryGetValue(spaceCode, out slst);

				return slst;
			}

			public static BannerShortcutSet CreateFromReader(DbDataReader r)
			{
				if (r == null)
					throw new ArgumentNullException("r");

				BannerShortcutSet set = new BannerShortcutSet();

				while (r.Read())
				{
					BannerShortcut item = null;

					try
					{
						item = BannerShortcut.CreateFromReader(r);
					}
					catch (Exception)
					{
					}

					if (item != null)
						if (!item.EnableUniformRotationVelocity || !(item.GetUniformityCoef() >= UniformityCoefLimit))
							set.AddItem(item);
				}

				return set;
			}
		}

		/// <summary>
		/// These are the cookie name, the lifetime in days of a new entry and of the cookie, and
		/// the length limit passed to WriteToCookieString.
		/// </summary>
		private static readonly string _bannerDisplayInfoCookieKey = "BXBANNERS";
		private static readonly int _bannerDisplayInfoCookieLifeInDays = 7;
		private static readonly int _bannerDisplayInfoCookieLengthLimit = 1024;

		/// <summary>
		/// These objects are private keys into HttpContext.Items, so each cache lives only for one
		/// request and cannot collide with string keys.
		/// </summary>
		private static readonly object _contextShortcutKey = new object();
		private static readonly object _contextSelectedShortcutsKey = new object();
		private static readonly object _contextDisplayInfoCollectionKey = new object();

		/// <summary>
		/// The one shared Random is used only under a lock, since Random is not thread-safe.
		/// </summary>
		private static readonly Random _random = new Random();

		private static readonly double _uniformityCoefLimit = 1.05;

		/// <summary>
		/// The session keys are strings. The locks are static, so one lock serves all sessions.
		/// </summary>
		private static readonly string _waitingForRedirectionKey = "Nordenex.Advertising.WaitingForRedirection";
		private static readonly object _waitingForRedirectionLock = new object();
		private static readonly string _redirectedKey = "Nordenex.Advertising.Redirected";
		private static readonly object _redirectedLock = new object();
		private static readonly int _waitingForRedirectionLimit = 128;

		private static readonly string _waitingForDisplayKey = "Nordenex.Advertising.WaitingForDisplay";
		private static readonly object _waitingForDisplayLock = new object();
		private static readonly int _waitingForDisplayLimit = 16;
		private static readonly object _contextWaitingForDisplayCodeKey = new object();

		private static readonly object _contextRobotRequestFlag = new object();

		/// <summary>
		/// Finds the banner's info in the request's collection, or creates one with a zero total
		/// and adds it.
		/// </summary>
		public static BXPersistentBannerDisplayInfo GetPersistentDisplayInfo(int bannerId)
		{
			BXPersistentBannerDisplayInfoCollection collection = GetPersistentDisplayInfoCollection();

			if (collection == null)
				return new BXPersistentBannerDisplayInfo(bannerId, 0, _bannerDisplayInfoCookieLifeInDays);

			BXPersistentBannerDisplayInfo info = collection.FindById(bannerId);

			if (info == null)
			{
				info = new BXPersistentBannerDisplayInfo(bannerId, 0, _bannerDisplayInfoCookieLifeInDays);
				collection.Add(info);
			}

			return info;
		}

		/// <summary>
		/// Parses the cookie once per request and caches the result in HttpContext.Items. Entries
		/// are comma-separated, and expired ones are dropped. Example: "a,b,c" reads a and b in the
		/// loop and c as the tail. Without a context, a new uncached empty collection is returned.
		/// </summary>
		public static BXPersistentBannerDisplayInfoCollection GetPersistentDisplayInfoCollection()
		{
			BXPersistentBannerDisplayInfoCollection collection = new BXPersistentBannerDisplayInfoCollection();

			HttpContext context = HttpContext.Current;

			if (context == null)
				return collection;

			if (context.Items.Contains(_contextDisplayInfoCollectionKey))
				return (BXPersistentBannerDisplayInfoCollection)context.Items[_contextDisplayInfoCollectionKey];

			HttpCookie cookie = null;
			string cookieString = null;

			if (context.Request.Browser.Cookies)
				if ((cookie = context.Request.Cookies[_bannerDisplayInfoCookieKey]) != null)
					if (!string.IsNullOrEmpty(cookieString = cookie.Value))
					{
						int commaIndex = -1;
						int startIndex = 0;

						while ((startIndex < (cookieString.Length - 1)) && ((commaIndex = cookieString.IndexOf(',', startIndex)) >= 0))
						{
							string s = cookieString.Substring(startIndex, commaIndex - startIndex);

							BXPersistentBannerDisplayInfo info = BXPersistentBannerDisplayInfo.ReadFromCookieString(s);

							if ((info != null) && !info.IsExpired)
								collection.Add(info);

							startIndex = commaIndex + 1;
						}

						string s1 = cookieString.Substring(startIndex);
						BXPersistentBannerDisplayInfo info1 = BXPersistentBannerDisplayInfo.ReadFromCookieString(s1);

						if ((info1 != null) && !info1.IsExpired)
							collection.Add(info1);
					}

			context.Items[_contextDisplayInfoCollectionKey] = collection;

			return collection;
		}

		/// <summary>
		/// Rewrites the cookie from the request's collection. Entries are written from the end of
		/// the expiration-date order backwards, stopping at the first one WriteToCookieString
		/// rejects. An empty result removes the cookie from the response. A non-empty result
		/// expires at the start of today plus the lifetime in days.
		/// </summary>
		public static void StorePersistentDisplayInfoCollection()
		{
			HttpContext context = HttpContext.Current;

			if ((context == null) || !context.Request.Browser.Cookies)
				return;

			HttpCookie cookie = context.Response.Cookies[_bannerDisplayInfoCookieKey];

			if (cookie == null)
				return;

			StringBuilder stringBuilder = new StringBuilder();

			BXPersistentBannerDisplayInfo[] infoSortedByExpirationDate = GetPersistentDisplayInfoCollection().ToArraySortedByExpirationDate();

			for (int i = infoSortedByExpirationDate.Length - 1; i >= 0; i--)
				if (!BXPersistentBannerDisplayInfo.WriteToCookieString(infoSortedByExpirationDate[i], stringBuilder, _bannerDisplayInfoCookieLengthLimit, false))
					break;

			if (stringBuilder.Length > 0)
			{
				cookie.Value = stringBuilder.ToString();
				cookie.Expires = DateTime.Now.Date.AddDays(_bannerDisplayInfoCookieLifeInDays);
			}
			else
				context.Response.Cookies.Remove(_bannerDisplayInfoCookieKey);
		}

		/// <summary>
		/// Matches the user agent against a fixed list of case-sensitive substrings and caches the
		/// answer per request. It returns false without a context or user agent.
		/// </summary>
		public static bool IsRobotRequest
		{
			get
			{
				HttpContext context = HttpContext.Current;

				if (context == null)
					return false;

				if (context.Items.Contains(_contextRobotRequestFlag))
					return (bool)context.Items[_contextRobotRequestFlag];

				bool result = false;

				string userAgent = context.Request.UserAgent;

				if (string.IsNullOrEmpty(userAgent))
					context.Items[_contextRobotRequestFlag] = (result = false);
				else
					context.Items[_contextRobotRequestFlag] = (result = (
						(userAgent.IndexOf("Googlebot") >= 0) ||
						(userAgent.IndexOf("Feedfetcher-Google") >= 0) ||
						(userAgent.IndexOf("AltaVista") >= 0) ||
						(userAgent.IndexOf("AV Fetch") >= 0) ||
						(userAgent.IndexOf("AVSearch") >= 0) ||
						(userAgent.IndexOf("Scooter") >= 0) ||
						(userAgent.IndexOf("Yandex") >= 0) ||
						(userAgent.IndexOf("StackRambler") >= 0)
					));

				return result;
			}
		}
	}
}
