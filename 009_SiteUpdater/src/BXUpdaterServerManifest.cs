/*
 * Asks the update server for a manifest and exposes what the reply offers. This covers client
 * license data, error entries, URLs, a newer license, modules with their versions and version
 * constraints, languages, help packs and the update-system version. Load copies the caller's
 * installed-version dictionaries and sends the request built by the updater plus an action
 * parameter. It parses the XML into an XPathDocument, and PopulateFields then fills the fields
 * from fixed /DATA paths. The Is*Newer methods and InstalledLanguages compare the parsed data with
 * the copied dictionaries, so they give meaningful answers only after Load. List fields are
 * created only when matching elements exist, so they stay null for a reply without them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using System.Globalization;


namespace SiteUpdater
{
	public class BXUpdaterServerManifest
	{
		private BXSiteUpdater updater;

		private Dictionary<string, BXUpdaterVersion> currentModulesVersions;
		/// <summary>
		/// Setting this replaces the dictionary that IsServerVersionNewer and InstalledLanguages
		/// compare against; Load overwrites it with a fresh copy.
		/// </summary>
		public Dictionary<string, BXUpdaterVersion> CurrentModulesVersions
		{
			get { return currentModulesVersions; }
			set { currentModulesVersions = value; }
		}

		private Dictionary<string, BXUpdaterVersion> currentLanguagesVersions;
		public Dictionary<string, BXUpdaterVersion> CurrentLanguagesVersions
		{
			get { return currentLanguagesVersions; }
			set { currentLanguagesVersions = value; }
		}

		private XPathDocument manifest;
		private string updateUrl;
		private string registerUrl;
		private BXUpdaterServerManifestClient client;
		private List<BXUpdaterServerManifestError> errors;
		public BXUpdaterServerManifestClient Client
		{
			get { return client; }
		}
		public List<BXUpdaterServerManifestError> Errors
		{
			get { return errors; }
		}
		private string crc;
		private List<BXUpdaterModule> modules;
		public List<BXUpdaterModule> Modules
		{
			get { return modules; }
		}
		private List<BXUpdaterLanguage> languages;
		public List<BXUpdaterLanguage> Languages
		{
			get { return languages; }
		}

		private List<BXUpdaterLanguage> installedLanguages;
		public List<BXUpdaterLanguage> InstalledLanguages
		{
			get
			{
				// Computed on first read and then cached. It keeps offered languages that are
				// already installed with a lower version; languages not installed at all are left
				// out. With installed ru 1.0 and offered ru 1.1 and de 1.0, only ru is kept. While
				// languages is null the result stays null and is retried on each read.
				if (installedLanguages == null)
				{
					if (languages != null)
					{
						installedLanguages = new List<BXUpdaterLanguage>();
						foreach (BXUpdaterLanguage lang in languages)
						{
							if (currentLanguagesVersions.ContainsKey(lang.languageId) && lang.version > currentLanguagesVersions[lang.languageId])
								installedLanguages.Add(lang);
						}
					}
				}

				return installedLanguages;
			}
		}

		private List<BXUpdaterHelp> helps;
		public List<BXUpdaterHelp> Helps
		{
			get { return helps; }
		}

		public string UpdateUrl
		{
			get { return updateUrl; }
			set { updateUrl = value; }
		}

		public string RegisterUrl
		{
			get { return registerUrl; }
			set { registerUrl = value; }
		}
		private BXUpdaterVersion updateSystemVersion;
		public BXUpdaterVersion UpdateSystemVersion
		{
			get { return updateSystemVersion; }
			set { updateSystemVersion = value; }
		}
		private BXUpdaterVersion newLicense;
		public BXUpdaterVersion NewLicense
		{
			get { return newLicense; }
			set { newLicense = value; }
		}
		private string newLicensePath;
		public string NewLicensePath
		{
			get { return newLicensePath; }
			set { newLicensePath = value; }
		}

		private string activatePath;
		public string ActivatePath
		{
			get { return activatePath; }
			set { activatePath = value; }
		}

		public BXUpdaterServerManifest(BXSiteUpdater updater)
		{
			this.updater = updater;
		}

		/// <summary>
		/// Requests without restricting the reply to particular modules or languages.
		/// </summary>
		public void Load(string action, string lang, Dictionary<string, BXUpdaterVersion> currentModulesVersions, Dictionary<string, BXUpdaterVersion> currentLanguagesVersions, BXUpdaterVersion updaterVersion)
		{
			Load(action, lang, currentModulesVersions, currentLanguagesVersions, updaterVersion, null, null);
		}

		public void Load(string action, string lang, Dictionary<string, BXUpdaterVersion> currentModulesVersions, Dictionary<string, BXUpdaterVersion> currentLanguagesVersions, BXUpdaterVersion updaterVersion, List<string> requestedModules, List<string> requestedLangs)
		{
			updater.Log.AddMessage("BXServerManifest.Load, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());

			// Copies the entries, so later changes to the caller's dictionaries do not affect
			// comparisons; a null dictionary throws here.
			this.currentModulesVersions = new Dictionary<string, BXUpdaterVersion>(currentModulesVersions);
			this.currentLanguagesVersions = new Dictionary<string, BXUpdaterVersion>(currentLanguagesVersions);

			string url = updater.Config.UpdateUrlFull;

			manifest = null;
			try
			{
				Dictionary<string, string> parameters = updater.GetRequestParametersData(lang, currentModulesVersions, currentLanguagesVersions, updaterVersion,
					requestedModules, requestedLangs);
				// Dictionary.Add throws if the returned parameters already hold an "action" key.
				parameters.Add("action", action);
				HttpWebResponse responce = updater.Requester.Request(url, lang, parameters);
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				// A reply containing a DTD makes the reader throw, and with no resolver no
				// external resource is fetched during parsing.
				readerSettings.DtdProcessing = DtdProcessing.Prohibit;
				readerSettings.XmlResolver = null;
				// Closing the reader closes the response, which gives its connection back.
				readerSettings.CloseInput = true;
				using (XmlReader reader = XmlReader.Create(responce.GetResponseStream(), readerSettings))
				{
					manifest = new XPathDocument(reader);
				}
			}
			catch
			{
				// Rethrows with the original stack trace; manifest stays null and PopulateFields
				// is not reached.
				throw;
			}

			PopulateFields();

			// Only an error-free reply records the check time and the CRC. crc is whatever a
			// RESPONSE element last supplied to this instance, or null if none ever did.
			if (errors == null || errors.Count == 0)
			{
				updater.Config.LastUpdateCheck = DateTime.Now;
				updater.Config.Proso = crc;
				updater.Config.Update();
			}
		}

		private void PopulateFields()
		{
			updater.Log.AddMessage("BXServerManifest.PopulateFields");

			if (manifest != null)
			{
				XPathNavigator nav = manifest.CreateNavigator();

				// CLIENT is optional, and client keeps any earlier value when it is absent. If
				// CLIENT is present, a missing or empty NAME throws.
				XPathNavigator clientNav = nav.SelectSingleNode("/DATA/CLIENT");
				if (clientNav != null)
				{
					string name = clientNav.GetAttribute("NAME", "");
					if (String.IsNullOrEmpty(name))
						throw new ArgumentNullException("NAME");
					string dateFromStr = clientNav.GetAttribute("DATE_FROM", "");
					// A missing date stays DateTime.MinValue. A present one must match yyyy-MM-dd
					// exactly under the invariant culture, or parsing throws.
					DateTime dateFrom = DateTime.MinValue;
					if (!String.IsNullOrEmpty(dateFromStr))
					{
						if (!DateTime.TryParseExact(dateFromStr, "yyyy-MM-dd", new CultureInfo(""), DateTimeStyles.None, out dateFrom))
							throw new ArgumentOutOfRangeException("DATE_FROM");
					}
					string dateToStr = clientNav.GetAttribute("DATE_TO", "");
					DateTime dateTo = DateTime.MinValue;
					if (!String.IsNullOrEmpty(dateToStr))
					{
						if (!DateTime.TryParseExact(dateToStr, "yyyy-MM-dd", new CultureInfo(""), DateTimeStyles.None, out dateTo))
							throw new ArgumentOutOfRangeException("DATE_TO");
					}
					string clientBActiveStr = clientNav.GetAttribute("CLIENT_BACTIVE", "");
					bool clientBActive = false;
					// Only "Y", in any case, sets a flag. A missing attribute comes back as an
					// empty string and so gives false.
					if (clientBActiveStr.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
						clientBActive = true;
					string clientAActiveStr = clientNav.GetAttribute("CLIENT_AACTIVE", "");
					bool clientAActive = false;
					if (clientAActiveStr.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
						clientAActive = true;
					string httpHost = clientNav.GetAttribute("HTTP_HOST", "");
					string maxSitesStr = clientNav.GetAttribute("MAX_SITES", "");
					// Defaults to 2 when the attribute is absent; a value that is not an Int32
					// throws instead of falling back.
					int maxSites = 2;
					if (!String.IsNullOrEmpty(maxSitesStr))
					{
						if (!Int32.TryParse(maxSitesStr, out maxSites))
							throw new ArgumentOutOfRangeException("MAX_SITES");
					}
					string reservedStr = clientNav.GetAttribute("RESERVED", "");
					bool reserved = false;
					if (reservedStr.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
						reserved = true;
					string subscriberEmail = clientNav.GetAttribute("SUBSCR_EMAIL", "");
					string encTypeStr = clientNav.GetAttribute("ENC_TYPE", "");
					// Maps E to Encoded and F to Source; any other value, including a missing one,
					// gives Demo.
					BXUpdaterSiteEncodeType encType = BXUpdaterSiteEncodeType.Demo;
					if (encTypeStr.Equals("E", StringComparison.InvariantCultureIgnoreCase))
						encType = BXUpdaterSiteEncodeType.Encoded;
					else if (encTypeStr.Equals("F", StringComparison.InvariantCultureIgnoreCase))
						encType = BXUpdaterSiteEncodeType.Source;

					string license = clientNav.GetAttribute("LICENSE", "");

					// Arguments are positional: CLIENT_BACTIVE fills licenceExpiried and
					// CLIENT_AACTIVE fills licenceInFuture.
					client = new BXUpdaterServerManifestClient(name, dateFrom, dateTo, clientBActive, clientAActive, httpHost, maxSites, reserved, subscriberEmail, encType, license);
				}

				XPathNodeIterator errorNavs = nav.Select("/DATA/ERROR");
				while (errorNavs.MoveNext())
				{
					// Each ERROR element adds its TYPE attribute as the code and its text content
					// as the message.
					if (errors == null) errors = new List<BXUpdaterServerManifestError>();

					string errorCode = errorNavs.Current.GetAttribute("TYPE", "");
					string errorMessage = errorNavs.Current.Value;
					errors.Add(new BXUpdaterServerManifestError(errorCode, errorMessage));
				}

				XPathNavigator responseNav = nav.SelectSingleNode("/DATA/RESPONSE");
				if (responseNav != null)
				{
					crc = responseNav.GetAttribute("CRC_CODE", "");
					if (!String.IsNullOrEmpty(crc))
					{
						// A non-empty CRC is saved to the config at once, even when the reply also
						// carries errors.
						updater.Config.Proso = crc;
						updater.Config.Update();
					}
				}

				XPathNavigator urlNav = nav.SelectSingleNode("/DATA/URLS");
				if (urlNav != null)
				{
					updateUrl = urlNav.GetAttribute("URL", "");
					registerUrl = urlNav.GetAttribute("REGISTER_URL", "");
					activatePath = urlNav.GetAttribute("ACTIVATE_URL", "");
				}

				XPathNavigator licenseNav = nav.SelectSingleNode("/DATA/LICENSE");
				if (licenseNav != null)
				{
					string newLicenseNumber = licenseNav.GetAttribute("VERSION", "");
					// If building the version throws, newLicense becomes null and
					// IsServerLicenseNewer returns false; newLicensePath then keeps any earlier
					// value.
					try
					{
						newLicense = new BXUpdaterVersion(newLicenseNumber);
						newLicensePath = licenseNav.GetAttribute("URL", "");
					}
					catch
					{
						newLicense = null;
					}
				}

				XPathNodeIterator moduleNavs = nav.Select("/DATA/MODULES/MODULE");
				while (moduleNavs.MoveNext())
				{
					if (modules == null) modules = new List<BXUpdaterModule>();

					BXUpdaterModule module = new BXUpdaterModule();

					// Lowercased here, and IsServerVersionNewer looks up currentModulesVersions
					// with this lowercased ID.
					module.moduleId = moduleNavs.Current.GetAttribute("ID", "").ToLowerInvariant();
					module.name = moduleNavs.Current.GetAttribute("NAME", "");
					module.description = moduleNavs.Current.GetAttribute("DESCRIPTION", "");
					module.versions = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();

					XPathNodeIterator versionNavs = moduleNavs.Current.SelectChildren("VERSION", "");
					while (versionNavs.MoveNext())
					{
						BXUpdaterModule.BXVersion version = new BXUpdaterModule.BXVersion();
						version.version = new BXUpdaterVersion(versionNavs.Current.GetAttribute("ID", ""));
						version.description = "";

						XPathNodeIterator descriptionNavs = versionNavs.Current.SelectChildren("DESCRIPTION", "");
						// Multiple DESCRIPTION children are joined with no separator.
						while (descriptionNavs.MoveNext())
							version.description += descriptionNavs.Current.Value;

						// Each VERSION_CONTROL child names a module and a version; versionControl
						// stays null when there are none.
						descriptionNavs = versionNavs.Current.SelectChildren("VERSION_CONTROL", "");
						while (descriptionNavs.MoveNext())
						{
							if (version.versionControl == null)
								version.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();

							BXUpdaterModule.BXVersionControl vc = new BXUpdaterModule.BXVersionControl();
							vc.moduleId = descriptionNavs.Current.GetAttribute("MODULE", "");
							vc.version = new BXUpdaterVersion(descriptionNavs.Current.GetAttribute("VERSION", ""));

							version.versionControl.Add(vc);
						}

						// Versions are keyed by their parsed version object.
						module.versions.Add(version.version, version);
					}

					modules.Add(module);
				}

				// The same iterator variable is reused for the LANG and HELP lists.
				moduleNavs = nav.Select("/DATA/LANGS/LANG");
				while (moduleNavs.MoveNext())
				{
					if (languages == null) languages = new List<BXUpdaterLanguage>();
					BXUpdaterLanguage lang = new BXUpdaterLanguage();
					lang.languageId = moduleNavs.Current.GetAttribute("ID", "").ToLowerInvariant();
					lang.name = moduleNavs.Current.GetAttribute("NAME", "");
					lang.version = new BXUpdaterVersion(moduleNavs.Current.GetAttribute("VERSION", ""));

					languages.Add(lang);
				}

				moduleNavs = nav.Select("/DATA/HELPS/HELP");
				while (moduleNavs.MoveNext())
				{
					if (helps == null) helps = new List<BXUpdaterHelp>();
					BXUpdaterHelp help = new BXUpdaterHelp();
					help.helpId = moduleNavs.Current.GetAttribute("ID", "").ToLowerInvariant();
					help.name = moduleNavs.Current.GetAttribute("NAME", "");
                    help.version = new BXUpdaterVersion(moduleNavs.Current.GetAttribute("VERSION", ""));

                    helps.Add(help);
                }


				// Reset on each parse, so a reply without UPDATE_SYSTEM leaves null and
				// IsServerUpdateSystemVersionNewer returns false.
				updateSystemVersion = null;
				XPathNavigator updateSystemVersionNav = nav.SelectSingleNode("/DATA/UPDATE_SYSTEM");
				if (updateSystemVersionNav != null)
					updateSystemVersion = new BXUpdaterVersion(updateSystemVersionNav.GetAttribute("VERSION", ""));
			}
		}

		public bool IsServerUpdateSystemVersionNewer()
		{
			if (errors == null || errors.Count <= 0)
			{
				// check update system version
				if (updateSystemVersion != null)
				{
					// Newer only when the server's version is strictly greater than the updater's
					// configured Version.
					return updateSystemVersion > updater.Config.Version;
				}
			}

			return false;
		}
		
		/// <summary>
		/// Returns true on the first module that is not installed, has no VERSION children, or
		/// offers any version above the installed one. It does the same for any installed language
		/// with a higher offered version. Otherwise it falls back to the update-system check. With
		/// main 1.0 installed and main 1.0 and 1.1 offered, 1.1 &gt; 1.0 gives true. Any server
		/// error makes the result false.
		/// </summary>
		public bool IsServerVersionNewer()
		{
			if (errors == null || errors.Count <= 0)
			{
                if (modules != null)
                {
                    // check modules
                    foreach (BXUpdaterModule module in modules)
                    {
                        if (module.versions != null && module.versions.Count > 0)
                        {
                            foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> versionKvp in module.versions)
                            {
                                // && binds tighter than ||, so this reads as "installed and older,
                                // or not installed".
                                if (currentModulesVersions.ContainsKey(module.moduleId) && versionKvp.Key > currentModulesVersions[module.moduleId] ||
                                    !currentModulesVersions.ContainsKey(module.moduleId))
                                    return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }

                if (languages != null)
                {
                    //check languages
                    foreach (BXUpdaterLanguage language in languages)
                    {
                        if (currentLanguagesVersions.ContainsKey(language.languageId) && language.version > currentLanguagesVersions[language.languageId])
                            return true;
                    }
                }

                return IsServerUpdateSystemVersionNewer();
			}

			return false;
		}

		public bool IsServerLicenseNewer()
		{
			// True when a new license was parsed and either no licenses are applied, or it exceeds
			// the key at the last index of ApplyLicences.Keys.
			return
				newLicense != null &&
				(updater.Config.ApplyLicences.Count == 0 || updater.Config.ApplyLicences.Count >0 && newLicense > updater.Config.ApplyLicences.Keys[updater.Config.ApplyLicences.Count - 1]);
		}
	}

	/// <summary>
	/// One ERROR element of the reply: its TYPE attribute and its text content.
	/// </summary>
	public class BXUpdaterServerManifestError
	{
		public string errorCode;
		public string errorMessage;

		public BXUpdaterServerManifestError()
		{ }

		public BXUpdaterServerManifestError(string errorCode, string errorMessage)
		{
			this.errorCode = errorCode;
			this.errorMessage = errorMessage;
		}
	}

	/// <summary>
	/// Client license data read from the CLIENT element. Unparsed dates are DateTime.MinValue, and
	/// maxSites defaults to 2.
	/// </summary>
	public class BXUpdaterServerManifestClient
	{
		public string name;
		public DateTime dateFrom;
		public DateTime dateTo;
		public bool licenceExpiried;
		public bool licenceInFuture;
		public string httpHost;
		public int maxSites;
		public bool reserved;
		public string subscriberEmail;
		public BXUpdaterSiteEncodeType encodeType;
		public string license;

		public BXUpdaterServerManifestClient()
		{ }

		public BXUpdaterServerManifestClient(
			string name,
			DateTime dateFrom,
			DateTime dateTo,
			bool licenceExpiried,
			bool licenceInFuture,
			string httpHost,
			int maxSites,
			bool reserved,
			string subscriberEmail,
			BXUpdaterSiteEncodeType encodeType,
			string license)
		{
			this.name = name;
			this.dateFrom = dateFrom;
			this.dateTo = dateTo;
			this.licenceExpiried = licenceExpiried;
			this.licenceInFuture = licenceInFuture;
			this.httpHost = httpHost;
			this.maxSites = maxSites;
			this.reserved = reserved;
			this.subscriberEmail = subscriberEmail;
			this.encodeType = encodeType;
			this.license = license;
		}
	}
}
