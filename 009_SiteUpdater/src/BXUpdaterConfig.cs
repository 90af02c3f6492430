/*
 * Loads, holds and saves the updater's settings: proxy, update server, key, version, polling,
 * database, notification email, licence dates, module versions and a safe-updating flag. GetConfig
 * builds one shared instance under a lock, fills it from a settings file in the updater's
 * directory through ReadXml, and publishes it only after reading succeeds. Callers change values
 * through the properties and then call Update, which rewrites the whole file through WriteXml
 * under the same lock and keeps the file's attributes. ReadXml accepts a wrapped layout and a flat
 * layout, but WriteXml always writes the flat one, so a save converts a wrapped file.
 * ReportToServer sends part of the settings to the update server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Xml.XPath;
using System.Globalization;

namespace SiteUpdater
{
	public class BXUpdaterConfig
	{
		#region Variables

		/// <summary>
		/// GetConfig, ReadXml and WriteXml all combine this name with updater.UpdateDirectory, so
		/// loading and saving address the same file.
		/// </summary>
		private const string fileName = "updater.config";

		private BXSiteUpdater updater;
		/// <summary>
		/// Set only by the two-argument constructor. Update uses it to clear and restore file
		/// attributes, while ReadXml and WriteXml rebuild the same path themselves.
		/// </summary>
		private string filePath;
		/// <summary>
		/// The single shared instance. It stays null until a ReadXml call completes, so a failed
		/// load leaves it null and the next GetConfig call tries again.
		/// </summary>
		private static BXUpdaterConfig config;

		// proxy
		private bool useProxy = false;
		private string proxyAddress = "";
		private string proxyUsername = "";
		private string proxyPassword = "";

		// update server
		private string updateUrl = "http://www.updates.example";

		// update server properties
		private bool stableVersionsOnly = true;
		private string key = "DEMO";
		/// <summary>
		/// Cache for KeyMD5. Null or empty both mean the hash has not been computed, and the Key
		/// setter sets it to null so the next read recomputes it.
		/// </summary>
		private string keyMD5 = "";
		private BXUpdaterVersion version = new BXUpdaterVersion("1.0.0");
		private string proso = "";
		private string language = "en";

		// updating
		private bool autoStart = true;
		/// <summary>
		/// Used when the file has no such element. An element whose text is not an integer makes
		/// Int32.TryParse store 0 here, replacing this default.
		/// </summary>
		private int initialPollInterval = 30;
		/// <summary>
		/// Same rule as the initial interval: missing element keeps 3600, unparsable text gives 0.
		/// </summary>
		private int pollInterval = 3600;
		private bool downloadOnDetection = true;
		/// <summary>
		/// DateTime.MinValue stands for no recorded time and is saved as "0001-01-01 00:00:00",
		/// which reads back to the same value.
		/// </summary>
		private DateTime lastUpdateCheck = DateTime.MinValue;
		private DateTime lastUpdateDownload = DateTime.MinValue;
		private DateTime lastUpdateInstall = DateTime.MinValue;

		// database
		private string databaseOwner = "dbo.";
		private string connectionString = "";

		// notification
		private string notificationEmail = "";

		// license
		private BXUpdaterSortedList<BXUpdaterVersion, DateTime> applyLicences = new BXUpdaterSortedList<BXUpdaterVersion, DateTime>();

		// modules
		private Dictionary<string,BXUpdaterVersion> currentModules = new Dictionary<string, BXUpdaterVersion>();

		// safe updating
		private bool safeUpdating = true;
		#endregion

		#region Properies proxy

		public bool UseProxy
		{
			get
			{
				return this.useProxy;
			}
			set
			{
				this.useProxy = value;
			}
		}

		public string ProxyAddress
		{
			get
			{
				return this.proxyAddress;
			}
			set
			{
				this.proxyAddress = value;
			}
		}

		public string ProxyUsername
		{
			get
			{
				return this.proxyUsername;
			}
			set
			{
				this.proxyUsername = value;
			}
		}

		public string ProxyPassword
		{
			get
			{
				return this.proxyPassword;
			}
			set
			{
				this.proxyPassword = value;
			}
		}

		#endregion

		#region Properties update server

		public string UpdateUrl
		{
			get
            {
                return this.updateUrl;
            }
			set
			{
				if (value == null)
					throw new ArgumentNullException("UpdateUrl");

				// if scheme missing
				if (!value.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase)
					&& !value.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
						value = String.Format("http://{0}", value);

				// uri normalize
				Uri uri = new Uri(value);
				// Only scheme and authority are kept, so any path, query or fragment is dropped.
				// Authority includes the port only when it differs from the scheme's default: port
				// 443 on https is dropped, port 8080 is kept.
				this.updateUrl = String.Format("{0}://{1}", uri.Scheme, uri.Authority);
			}
		}

		public string UpdateUrlFull
		{
			get
            {
                // The base URL from the setter has no trailing slash, so appending a path that
                // starts with "/" gives exactly one separator.
                return String.Format("{0}/nordenex/updates.net/net_updater_list.php", this.updateUrl);
            }
		}

		#endregion

		#region Properties update server properties
		public bool StableVersionsOnly
		{
			get
			{
				return this.stableVersionsOnly;
			}
			set
			{
				this.stableVersionsOnly = value;
			}
		}

		public string Key
		{
			get
			{
				return key;
			}
			set
			{
				// Setting the key invalidates the cached hash, so KeyMD5 never returns the hash of
				// an earlier key.
				this.key = value;
				this.keyMD5 = null;
			}
		}

		public string KeyMD5
		{
			get
			{
				// The hash is computed on first read after construction or after a key change,
				// then reused.
				if (String.IsNullOrEmpty(this.keyMD5))
				{
					System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
					// The bytes come from Encoding.Default, so for characters outside ASCII the
					// hash depends on the machine's default encoding.
					byte[] hash = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(this.key));

					StringBuilder sb = new StringBuilder();
					// Each byte becomes two lowercase hex digits, so the 16-byte MD5 hash yields
					// 32 characters; a byte of value 10 becomes "0a".
					for (int i = 0; i < hash.Length; i++)
						sb.AppendFormat("{0:x2}", hash[i]);

					this.keyMD5 = sb.ToString();
				}
				return this.keyMD5;
			}
		}

		public BXUpdaterVersion Version
		{
			get
			{
				return this.version;
			}
			set
			{
				this.version = value;
			}
		}

		public string Proso
		{
			get
			{
				return this.proso;
			}
			set
			{
				this.proso = value;
			}
		}

		public string Language
		{
			get
			{
				return this.language;
			}
			set
			{
				this.language = value;
			}
		}
		#endregion

		#region Properties updating
		public bool AutoStart
		{
			get
			{
				return this.autoStart;
			}
			set
			{
				this.autoStart = value;
			}
		}

		public int InitialPollInterval
		{
			get
			{
				return this.initialPollInterval;
			}
			set
			{
				this.initialPollInterval = value;
			}
		}

		public int PollInterval
		{
			get
			{
				return this.pollInterval;
			}
			set
			{
				this.pollInterval = value;
			}
		}

		public bool DownloadOnDetection
		{
			get
			{
				return this.downloadOnDetection;
			}
			set
			{
				this.downloadOnDetection = value;
			}
		}

		public DateTime LastUpdateCheck
		{
			get
			{
				return this.lastUpdateCheck;
			}
			set
			{
				this.lastUpdateCheck = value;
			}
		}

		public DateTime LastUpdateDownload
		{
			get
			{
				return this.lastUpdateDownload;
			}
			set
			{
				this.lastUpdateDownload = value;
			}
		}

		public DateTime LastUpdateInstall
		{
			get
			{
				return this.lastUpdateInstall;
			}
			set
			{
				this.lastUpdateInstall = value;
			}
		}
		#endregion

		#region Properties database
		public string DatabaseOwner
		{
			get
			{
                // The field's default "dbo." and values loaded by ReadXml never pass through the
                // setter, so trailing dots are also trimmed here. The default reads as "dbo", and
                // "dbo.." also reads as "dbo".
                return this.databaseOwner.TrimEnd(new char[] { '.' });
			}
			set
			{
                // All trailing dots are removed before storing. The value must not be null, since
                // TrimEnd is called on it.
                this.databaseOwner = value.TrimEnd(new char[] { '.' });
			}
		}

		public string ConnectionString
		{
			get
			{
				return this.connectionString;
			}
			set
			{
				this.connectionString = value;
			}
		}
		#endregion

		#region Properties
		public string NotificationEmail
		{
			get
			{
				return this.notificationEmail;
			}
			set
			{
				this.notificationEmail = value;
			}
		}
		#endregion

		#region Properties license
		/// <summary>
		/// The getter returns the live list, so entries a caller adds or removes are written out by
		/// the next Update.
		/// </summary>
		public BXUpdaterSortedList<BXUpdaterVersion, DateTime> ApplyLicences
		{
			get
			{
				return this.applyLicences;
			}
			set
			{
				this.applyLicences = value;
			}
		}
		#endregion

		#region Properties modules
		/// <summary>
		/// The getter returns the live dictionary; changes to it are saved by the next Update.
		/// Module ids are its keys, so each id occurs once.
		/// </summary>
		public Dictionary<string, BXUpdaterVersion> CurrentModules
		{
			get
			{
				return this.currentModules;
			}
			set
			{
				this.currentModules = value;
			}
		}
		#endregion

		#region Properties safe updating
		public bool SafeUpdating
		{
			get
			{
				return this.safeUpdating;
			}
			set
			{
				this.safeUpdating = value;
			}
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Leaves the updater and file path unset. Update, ReportToServer, ReadXml and WriteXml all
		/// use the updater, so instances meant to load or save need the other constructor.
		/// </summary>
		public BXUpdaterConfig()
		{
		}

		public BXUpdaterConfig(BXSiteUpdater updater, string filePath)
		{
			this.updater = updater;
			this.filePath = filePath;
		}
		#endregion

		#region Public methods

		/// <summary>
		/// Returns the shared instance, creating and loading it on first use. The updater argument
		/// is used only when no instance exists yet; later calls return the existing object
		/// whatever updater they pass.
		/// </summary>
		public static BXUpdaterConfig GetConfig(BXSiteUpdater updater)
		{
            if (BXUpdaterConfig.config == null)
            {
                // The null check is repeated inside the lock because another thread may have
                // finished loading while this one waited. The lock is shared with Update.
                lock (BXUpdaterConfig.syncLock)
                {
                    if (BXUpdaterConfig.config == null)
                    {
                        try
                        {
                            // file path
                            string filePath = Path.Combine(updater.UpdateDirectory, fileName);

                            // create config
                            BXUpdaterConfig newConfig = new BXUpdaterConfig(updater, filePath);

                            // read config settings
                            newConfig.ReadXml();

                            // publish only after a complete load
                            BXUpdaterConfig.config = newConfig;
                        }
                        catch (Exception exc)
                        {
                            // The message and any inner exception's message go to the updater's
                            // log before the exception is rethrown, and config stays null, so the
                            // caller sees the failure and a later call starts over.
                            updater.Log.AddError(exc.Message);
                            if (exc.InnerException != null)
                                updater.Log.AddError(exc.InnerException.Message);
                            throw exc;
                        }
                    }
                }
            }

            return BXUpdaterConfig.config;
		}

		/// <summary>
		/// Saves the current values of the shared instance, which is this object when it came from
		/// GetConfig. Holding syncLock keeps a save from overlapping the first load.
		/// </summary>
		public void Update()
		{
			FileAttributes saveAttributes;

            lock (BXUpdaterConfig.syncLock)
			{
				// The attributes returned by FileClearAttributes are put back after writing, so
				// the file keeps the same attributes across a save. Errors are logged with any
				// inner message and rethrown.
				try
				{
					// clear attributes
					saveAttributes = BXUpdaterHelper.FileClearAttributes(filePath);

					// write xml document
					BXUpdaterConfig.config.WriteXml();

					// set attributes
					BXUpdaterHelper.FileSetAttributes(filePath, saveAttributes);
				}
				catch (Exception exc)
				{
					updater.Log.AddError(exc.Message);
					if (exc.InnerException != null)
						updater.Log.AddError(exc.InnerException.Message);
					throw exc;
				}
			}
		}

		/// <summary>
		/// Sends the key, language, notification email and three flags to the base UpdateUrl, not
		/// UpdateUrlFull. Booleans go as "Y" or "N", and the language is passed both as a parameter
		/// and as a separate argument to the requester.
		/// </summary>
		public void ReportToServer()
		{
			string url = this.UpdateUrl;

            Dictionary<string, string> arAddParams = new Dictionary<string, string>();
			arAddParams.Add("usettings", "Y");
			arAddParams.Add("stableVersionsOnly", (this.stableVersionsOnly ? "Y" : "N"));
			arAddParams.Add("key", this.key);
			arAddParams.Add("lang", this.Language);
			arAddParams.Add("autoStart", (this.autoStart ? "Y" : "N"));
			arAddParams.Add("downloadOnDetection", (this.downloadOnDetection ? "Y" : "N"));
			arAddParams.Add("notificationEmail", this.notificationEmail);

            HttpWebResponse response = updater.Requester.Request(url, this.Language, arAddParams);
        }

		#endregion

		#region Private methods

		/// <summary>
		/// A missing file is not an error: every field keeps its default. A present but malformed
		/// file makes XPathDocument throw, which GetConfig logs and rethrows.
		/// </summary>
		private void ReadXml()
		{
			// config path
			string filePath = Path.Combine(updater.UpdateDirectory, fileName);

			// exists file
			if (File.Exists(filePath))
			{
				// read document
				XPathDocument document = new XPathDocument(filePath);
				XPathNavigator navigator = document.CreateNavigator();

                //  .NET 3.5 serialize support
                XPathNavigator node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig");
                // A BXUpdateConfig element under the root selects the wrapped layout, in which
                // each value sits in a typed child such as string, boolean or dateTime. Otherwise
                // each setting is read as a direct child of the root.
                if (node != null)
                {
                    // proxy
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/useProxy/boolean");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.useProxy);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/proxyAddress/string");
                    if (node != null)
                        this.proxyAddress = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/proxyUsername/string");
                    if (node != null)
                        this.proxyUsername = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/proxyPassword/string");
                    if (node != null)
                        this.proxyPassword = node.Value.Trim();

                    // update server
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/updateUrl/string");
                    if (node != null)
                    {
                        // uri normalize
                        Uri uri = new Uri(node.Value.Trim(), UriKind.Absolute);
                        this.updateUrl = String.Format("{0}://{1}", uri.Scheme, uri.Authority);
                    }

                    // update server properties
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/stableVersionsOnly/boolean");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.stableVersionsOnly);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/key/string");
                    if (node != null)
                        this.key = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/version/string");
                    if (node != null)
                        this.version = new BXUpdaterVersion(node.Value.Trim());

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/proso/string");
                    if (node != null)
                        this.proso = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/language/string");
                    if (node != null)
                        this.language = node.Value.Trim();

                    // updating
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/autoStart/boolean");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.autoStart);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/initialPollInterval/boolean");
                    // Int32.TryParse stores 0 when the text is not an integer, replacing the
                    // default.
                    if (node != null)
                        Int32.TryParse(node.Value.Trim(), out this.initialPollInterval);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/pollInterval/boolean");
                    if (node != null)
                        Int32.TryParse(node.Value.Trim(), out this.pollInterval);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/downloadOnDetection/boolean");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.downloadOnDetection);

                    // database
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/databaseOwner/string");
                    if (node != null)
                        this.databaseOwner = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/connectionString/string");
                    if (node != null)
                        this.connectionString = node.Value.Trim();

                    // updating
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/lastUpdateCheck/dateTime");
                    if (node != null)
                        DateTime.TryParseExact(node.Value.Trim(), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out this.lastUpdateCheck);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/lastUpdateDownload/dateTime");
                    if (node != null)
                        DateTime.TryParseExact(node.Value.Trim(), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out this.lastUpdateDownload);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/lastUpdateInstall/dateTime");
                    if (node != null)
                        DateTime.TryParseExact(node.Value.Trim(), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out this.lastUpdateInstall);

                    // notification
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/BXUpdateConfig/notificationEmail/string");
                    if (node != null)
                        this.notificationEmail = node.Value.Trim();
                }
                else
                {
                    // proxy
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/useProxy");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.useProxy);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/proxyAddress");
                    if (node != null)
                        this.proxyAddress = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/proxyUsername");
                    // Proxy user name, proxy password, proso and connection string are decoded
                    // with XmlDecoder, matching the four fields WriteXml encodes with XmlEncode;
                    // other values are read as plain text.
                    if (node != null)
                        this.proxyUsername = BXUpdaterHelper.XmlDecoder(node.Value.Trim());

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/proxyPassword");
                    if (node != null)
                        this.proxyPassword = BXUpdaterHelper.XmlDecoder(node.Value.Trim());

                    // update server
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/updateUrl");
                    // Unlike the wrapped layout and the UpdateUrl setter, this value is stored
                    // after trimming only, without URI parsing or normalization.
                    if (node != null)
                        this.updateUrl = node.Value.Trim();

                    // update server properties
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/stableVersionsOnly");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.stableVersionsOnly);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/key");
                    if (node != null)
                        this.key = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/version");
                    if (node != null)
                        this.version = new BXUpdaterVersion(node.Value.Trim());

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/proso");
                    if (node != null)
                        this.proso = BXUpdaterHelper.XmlDecoder(node.Value.Trim());

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/language");
                    if (node != null)
                        this.language = node.Value.Trim();

                    // updating
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/autoStart");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.autoStart);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/initialPollInterval");
                    if (node != null)
                        Int32.TryParse(node.Value.Trim(), out this.initialPollInterval);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/pollInterval");
                    if (node != null)
                        Int32.TryParse(node.Value.Trim(), out this.pollInterval);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/downloadOnDetection");
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.downloadOnDetection);

                    // database
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/databaseOwner");
                    if (node != null)
                        this.databaseOwner = node.Value.Trim();

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/connectionString");
                    if (node != null)
                        this.connectionString = BXUpdaterHelper.XmlDecoder(node.Value.Trim());

                    // updating
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/lastUpdateCheck");
                    if (node != null)
                        DateTime.TryParseExact(node.Value.Trim(), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out this.lastUpdateCheck);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/lastUpdateDownload");
                    if (node != null)
                        DateTime.TryParseExact(node.Value.Trim(), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out this.lastUpdateDownload);

                    node = navigator.SelectSingleNode("/BXUpdaterConfig/lastUpdateInstall");
                    if (node != null)
                        DateTime.TryParseExact(node.Value.Trim(), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out this.lastUpdateInstall);

                    // notification
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/notificationEmail");
                    if (node != null)
                        this.notificationEmail = node.Value.Trim();

                    // safe updating
                    node = navigator.SelectSingleNode("/BXUpdaterConfig/safeUpdating");
                    // Safe updating, licences and modules are read only in this flat layout; a
                    // wrapped file keeps their defaults.
                    if (node != null)
                        Boolean.TryParse(node.Value.Trim(), out this.safeUpdating);

                    // licences
                    XPathNodeIterator iterator = navigator.Select("/BXUpdaterConfig/applyLicences/licence");

                    // clear
                    if (iterator.Count > 0)
                        this.applyLicences.Clear();

                    // The list is cleared only when at least one licence element exists. Each date
                    // that fails to parse is stored as DateTime.MinValue for that version.
                    while (iterator.MoveNext())
                    {
                        // version
                        BXUpdaterVersion licenceVersion = new BXUpdaterVersion(iterator.Current.GetAttribute("version", ""));

                        // date
                        DateTime licenceDate;
                        DateTime.TryParseExact(iterator.Current.GetAttribute("date", ""), "yyyy-MM-dd HH:mm:ss",
                            new CultureInfo(""), DateTimeStyles.None, out licenceDate);

                        // add
                        this.applyLicences.Add(licenceVersion, licenceDate);
                    }

                    // modules
                    iterator = navigator.Select("/BXUpdaterConfig/currentModules/module");

                    // clear
                    if (iterator.Count > 0)
                        this.currentModules.Clear();

                    // Modules are added with Dictionary.Add, which throws ArgumentException on a
                    // repeated id, so a duplicate fails the whole load through GetConfig.
                    while (iterator.MoveNext())
                    {
                        // id
                        string moduleId = iterator.Current.GetAttribute("id", "");

                        // version
                        BXUpdaterVersion moduleVersion = new BXUpdaterVersion(iterator.Current.GetAttribute("version", ""));

                        // add
                        this.currentModules.Add(moduleId, moduleVersion);
                    }
                }
			}
		}

		/// <summary>
		/// Builds the flat layout as text and replaces the whole file, so every setting, licence
		/// and module held in memory is written on each save.
		/// </summary>
		private void WriteXml()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("<?xml version=\"1.0\"?>");
			sb.AppendLine("<BXUpdaterConfig>");
			// A bool is formatted as "True" or "False", which Boolean.TryParse reads back in
			// ReadXml.
			sb.AppendFormat("\t<useProxy>{0}</useProxy>", this.useProxy);
			sb.AppendLine();
			sb.AppendFormat("\t<proxyAddress>{0}</proxyAddress>", this.proxyAddress);
			sb.AppendLine();
			// Only proxy user name, proxy password, proso and connection string go through
			// XmlEncode here; ReadXml applies XmlDecoder to the same four fields.
			sb.AppendFormat("\t<proxyUsername>{0}</proxyUsername>", BXUpdaterHelper.XmlEncode(this.proxyUsername));
			sb.AppendLine();
			sb.AppendFormat("\t<proxyPassword>{0}</proxyPassword>", BXUpdaterHelper.XmlEncode(this.proxyPassword));
			sb.AppendLine();
			sb.AppendFormat("\t<updateUrl>{0}</updateUrl>", this.updateUrl);
			sb.AppendLine();
			sb.AppendFormat("\t<stableVersionsOnly>{0}</stableVersionsOnly>", this.stableVersionsOnly);
			sb.AppendLine();
			sb.AppendFormat("\t<key>{0}</key>", this.key);
			sb.AppendLine();
			sb.AppendFormat("\t<version>{0}</version>", this.version);
			sb.AppendLine();
			sb.AppendFormat("\t<proso>{0}</proso>", BXUpdaterHelper.XmlEncode(this.proso));
			sb.AppendLine();
			sb.AppendFormat("\t<language>{0}</language>", this.language);
			sb.AppendLine();
			sb.AppendFormat("\t<autoStart>{0}</autoStart>", this.autoStart);
			sb.AppendLine();
			sb.AppendFormat("\t<initialPollInterval>{0}</initialPollInterval>", this.initialPollInterval);
			sb.AppendLine();
			sb.AppendFormat("\t<pollInterval>{0}</pollInterval>", this.pollInterval);
			sb.AppendLine();
			sb.AppendFormat("\t<downloadOnDetection>{0}</downloadOnDetection>", this.downloadOnDetection);
			sb.AppendLine();
			sb.AppendFormat("\t<databaseOwner>{0}</databaseOwner>", this.databaseOwner);
			sb.AppendLine();
			sb.AppendFormat("\t<connectionString>{0}</connectionString>", BXUpdaterHelper.XmlEncode(this.connectionString));
			sb.AppendLine();
			// Times use the invariant culture and second precision, so fractional seconds are
			// dropped on save and ReadXml reads exactly this pattern.
			sb.AppendFormat("\t<lastUpdateCheck>{0}</lastUpdateCheck>",
				this.lastUpdateCheck.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("")));
			sb.AppendLine();
			sb.AppendFormat("\t<lastUpdateDownload>{0}</lastUpdateDownload>",
				this.lastUpdateDownload.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("")));
			sb.AppendLine();
			sb.AppendFormat("\t<lastUpdateInstall>{0}</lastUpdateInstall>",
				this.lastUpdateInstall.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("")));
			sb.AppendLine();
			sb.AppendFormat("\t<notificationEmail>{0}</notificationEmail>", this.notificationEmail);
			sb.AppendLine();
			sb.AppendFormat("\t<safeUpdating>{0}</safeUpdating>", this.safeUpdating);
			sb.AppendLine();

			// licences
			sb.AppendLine("\t<applyLicences>");
			// Each licence is one element carrying its version's string form and a date in the
			// same pattern as the other times, in the list's enumeration order.
			foreach (KeyValuePair<BXUpdaterVersion, DateTime> pair in this.applyLicences)
			{
				sb.AppendFormat("\t\t<licence version=\"{0}\" date=\"{1}\"/>",
					pair.Key, pair.Value.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("")));
				sb.AppendLine();
			}
			sb.AppendLine("\t</applyLicences>");

			// modules
			sb.AppendLine("\t<currentModules>");
			foreach (KeyValuePair<string, BXUpdaterVersion> pair in this.currentModules)
			{
				// SecurityElement.Escape replaces ampersand, angle brackets and both quote
				// characters in the id, so it stays a valid attribute value and GetAttribute
				// returns the original id on reading.
				sb.AppendFormat("\t\t<module id=\"{0}\" version=\"{1}\"/>", System.Security.SecurityElement.Escape(pair.Key), pair.Value);
				sb.AppendLine();
			}
			sb.AppendLine("\t</currentModules>");

			// end
			sb.AppendLine("</BXUpdaterConfig>");

			// save document
			string docLocation = Path.Combine(updater.UpdateDirectory, fileName);
			// File.CreateText creates the file or truncates an existing one and writes UTF-8,
			// which matches the declaration that names no encoding.
			StreamWriter sw = File.CreateText(docLocation);
			sw.Write(sb.ToString());
			sw.Close();
		}

		#endregion

        /// <summary>
        /// Shared by GetConfig and Update so the first load and saves never run at the same time.
        /// </summary>
        private static object syncLock = new object();
	}
}
