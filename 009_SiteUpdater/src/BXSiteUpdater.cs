/*
 * Coordinates a site's update process as one shared instance per process, holding the log, config,
 * requester, storage, poller, downloader and modifier that do the actual work. Initialize must run
 * before the rest: it loads the local manifest from the update directory, starts polling when
 * configured, and subscribes this class to the downloader and modifier so their completion events
 * reach its own subscribers. CheckForUpdates either defers to a subscribed handler or asks the
 * server with the versions the site would have once stored downloads are applied. These merged
 * versions come from helpers that combine installed versions with those found in storage files.
 * CheckUpdateComplete then runs updater assemblies from the bin folder for modules whose installed
 * version is ahead of the version recorded in config, and records its progress after each step.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Web.Hosting;
using System.Reflection;
using System.Threading;

namespace SiteUpdater
{
    public class BXSiteUpdater
    {
        /// <summary>
        /// Virtual path under the site root. UpdateDirectory maps it to a physical folder, and the
        /// manifest file named below lives in that folder.
        /// </summary>
        private const string updateSystemPath = @"~/nordenex/updates";
        private const string manifestFile = "_updater_manifest.config";
        /// <summary>
        /// The single shared instance, created lazily by GetUpdater.
        /// </summary>
        private static BXSiteUpdater siteUpdater;
        /// <summary>
        /// Set once, when this type's static fields are initialized, so it marks roughly when the
        /// type was first used in the process. It is internal, so the rest of the assembly can read
        /// it.
        /// </summary>
        internal static DateTime startDateTime = DateTime.Now;
        /// <summary>
        /// Assigned by Initialize and null before that. The error path of CheckForUpdates reads its
        /// State, so Initialize has to run before a check.
        /// </summary>
        internal BXUpdaterManifest manifest;
        private BXUpdaterPoller poller;
        private BXUpdaterDownloader downloader;
        private BXUpdaterConfig config;
        private BXUpdaterLog log;
        private BXUpdaterStorage storage;
        private BXUpdaterRequest requester;
        private BXUpdaterModifier modifier;
        /// <summary>
        /// Replaced with a new instance on every UpdateUpdateSystem call; only the most recent one
        /// is kept.
        /// </summary>
        private BXUpdaterUpdateSystem selfUpdater;
        /// <summary>
        /// Replaced with a new instance on every RegisterSystem call; only the most recent one is
        /// kept.
        /// </summary>
        private BXUpdaterRegister registrator;
        /// <summary>
        /// Replaced each time CheckForUpdates loads a response from the server. IsCanBeRegistered
        /// reads it, so it stays null until a check has run, unless it is set through the property.
        /// </summary>
        private BXUpdaterServerManifest serverManifest;
        /// <summary>
        /// Guards the lazy creation in GetUpdater. It is separate from the lock on this instance
        /// that the event accessors take.
        /// </summary>
        private static object syncLock = new object();

        /// <summary>
        /// Unlike the other handlers this one returns bool: a subscriber takes the place of the
        /// built-in server check, and its return value decides whether updates are reported.
        /// </summary>
        public delegate bool CheckForUpdateEventHandler(object sender, EventArgs e);
        public delegate void UpdateDetectedEventHandler(object sender, EventArgs e);
        public delegate void DownloadCompleteEventHandler(object sender, BXDownloadCompleteEventArgs e);
        public delegate void UpdateSiteCompleteEventHandler(object sender, BXUpdateSiteCompleteEventArgs e);
        public delegate void UpdateUpdateCompleteEventHandler(object sender, BXUpdateUpdateCompleteEventArgs e);
        public delegate void RegisterCompleteEventHandler(object sender, BXRegisterCompleteEventArgs e);

        #region Members
        #region Public
        /// <summary>
        /// The constructor assigns every component property here except ServerManifest. A setter
        /// can swap a component, but the event subscriptions made in Initialize stay on the
        /// instances present when it ran.
        /// </summary>
        public BXUpdaterDownloader Downloader
        {
            get { return this.downloader; }
            set { this.downloader = value; }
        }

        public BXUpdaterPoller Poller
        {
            get { return this.poller; }
            set { this.poller = value; }
        }

        public BXUpdaterConfig Config
        {
            get{ return this.config; }
            set{ this.config = value; }
        }

        public BXUpdaterLog Log
        {
            get { return this.log; }
            set { this.log = value; }
        }

        public BXUpdaterStorage Storage
        {
            get { return this.storage; }
            set { this.storage = value; }
        }

        public BXUpdaterRequest Requester
        {
            get { return this.requester; }
            set { this.requester = value; }
        }

        public BXUpdaterModifier Modifier
        {
            get { return this.modifier; }
            set { this.modifier = value; }
        }

        public BXUpdaterServerManifest ServerManifest
        {
            get { return this.serverManifest; }
            set { this.serverManifest = value; }
        }
        #endregion
        #region Internal
        /// <summary>
        /// Maps updateSystemPath on every read and creates the folder if it is missing, so callers
        /// can write into it straight away. Any exception from the creation reaches the caller.
        /// </summary>
        public string UpdateDirectory
        {
            get
            {
                string path = BXUpdaterHelper.MapPath(updateSystemPath);
                try
                {
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                }
                catch (Exception)
                {
                    throw;
                }
                return path;
            }
        }
        #endregion
        #endregion

        #region Events
        #region Members
        /// <summary>
        /// Backing delegates for the custom event accessors below. CheckForUpdates and the
        /// forwarding methods invoke them directly.
        /// </summary>
        private CheckForUpdateEventHandler checkForUpdateHandler;
        private UpdateDetectedEventHandler updateDetectedHandler;
        private DownloadCompleteEventHandler downloadCompleteHandler;
        private UpdateSiteCompleteEventHandler updateSiteCompleteHandler;
        private UpdateUpdateCompleteEventHandler updateUpdateCompleteHandler;
        private RegisterCompleteEventHandler registerCompleteHandler;
        #endregion
        #region delegate
        /// <summary>
        /// Each accessor combines or removes a handler while holding a lock on this instance, so
        /// concurrent subscribe and unsubscribe calls are serialized. The five events that follow
        /// work the same way.
        /// </summary>
        public event CheckForUpdateEventHandler OnCheckForUpdate
        {
            add
            {
                lock (this)
                {
                    checkForUpdateHandler +=value;
                }
            }
            remove
            {
                lock (this)
                {
                    checkForUpdateHandler -=value;
                }
            }

        }
        public event UpdateDetectedEventHandler OnUpdateDetected
        {
            add
            {
                lock (this)
                {
                    updateDetectedHandler +=value;
                }
            }
            remove
            {
                lock (this)
                {
                    updateDetectedHandler -=value;
                }
            }

        }
        public event DownloadCompleteEventHandler OnDownloadComplete
        {
            add
            {
                lock (this)
                {
                    downloadCompleteHandler +=value;
                }
            }
            remove
            {
                lock (this)
                {
                    downloadCompleteHandler -=value;
                }
            }

        }
        public event UpdateSiteCompleteEventHandler OnUpdateSiteComplete
        {
            add
            {
                lock (this)
                {
                    updateSiteCompleteHandler +=value;
                }
            }
            remove
            {
                lock (this)
                {
                    updateSiteCompleteHandler -=value;
                }
            }

        }
        public event UpdateUpdateCompleteEventHandler OnUpdateUpdateComplete
        {
            add
            {
                lock (this)
                {
                    updateUpdateCompleteHandler +=value;
                }
            }
            remove
            {
                lock (this)
                {
                    updateUpdateCompleteHandler -=value;
                }
            }

        }
        public event RegisterCompleteEventHandler OnRegisterComplete
        {
            add
            {
                lock (this)
                {
                    registerCompleteHandler +=value;
                }
            }
            remove
            {
                lock (this)
                {
                    registerCompleteHandler -=value;
                }
            }

        }
        #endregion
        #endregion

        #region c-tors
        /// <summary>
        /// The log is created first and the config before the requester, which takes the config
        /// directly. Storage, poller, downloader and modifier receive this instance, so while they
        /// are being built only the members assigned above them are set.
        /// </summary>
        public BXSiteUpdater()
        {
            this.log = new BXUpdaterLog(this);
            this.config = BXUpdaterConfig.GetConfig(this);
            this.requester = new BXUpdaterRequest(this.config);
            this.storage = BXUpdaterStorage.GetStorage(this);
            this.poller = new BXUpdaterPoller(this);
            this.downloader = new BXUpdaterDownloader(this);
            this.modifier = new BXUpdaterModifier(this);
        }
        #endregion

        #region Methods and Functions

        #region Public methods and functions

        #region Singleton
        /// <summary>
        /// Double-checked creation. The outer null test skips the lock once the instance exists,
        /// and the inner test stops two threads that both saw null from each building an instance.
        /// </summary>
        public static BXSiteUpdater GetUpdater()
        {
            if (siteUpdater == null)
            {
                lock (syncLock)
                {
                    if (siteUpdater == null)
                    {
                        siteUpdater = new BXSiteUpdater();
                    }
                }
            }
            return siteUpdater;
        }
        #endregion

        /// <summary>
        /// Loads the manifest, starts polling when AutoStart is on, then subscribes the forwarding
        /// handlers. Each call adds another pair of subscriptions, so forwarded events are raised
        /// once for every call made.
        /// </summary>
        public void Initialize()
        {
            this.Log.AddMessage("BXSiteUpdater.Initialize, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            //LoadManifest
            string filePath = Path.Combine(this.UpdateDirectory, manifestFile);
            // The path is UpdateDirectory combined with manifestFile; reading UpdateDirectory
            // creates the folder first.
            this.manifest = BXUpdaterManifest.Load(filePath);
            //Start the Updater
            if (this.Config.AutoStart)
                this.Poller.Start();

            // Forwards completion from the downloader and the modifier to this class's
            // OnDownloadComplete and OnUpdateSiteComplete subscribers.
            this.Downloader.OnDownloadComplete += new BXUpdaterDownloader.DownloadCompleteEventHandler(OnDownloaderComplete);
            this.Modifier.OnUpdateSiteComplete += new BXUpdaterModifier.UpdateSiteCompleteEventHandler(OnUpdaterSiteComplete);
        }

        /// <summary>
        /// Only restarts polling under AutoStart. It neither reloads the manifest nor wires the
        /// events again.
        /// </summary>
        public void CheckInitialize()
        {
            if (this.Config.AutoStart)
                this.Poller.Start();
        }

        /// <summary>
        /// Stops the three long-lived components. The self-updater and registrator created on
        /// demand are not stopped here.
        /// </summary>
        public void StopUpdater()
        {
            this.Poller.Stop();
            this.Downloader.Stop();
            this.Modifier.Stop();
        }

        /// <summary>
        /// Completion reaches callers through OnDownloadComplete, but only after Initialize has
        /// wired the forwarding.
        /// </summary>
        public void DownloadUpdate()
        {
            this.Log.AddMessage("BXSiteUpdater.DownloadUpdate, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            this.Downloader.Start();
        }

        /// <summary>
        /// A subscribed OnCheckForUpdate handler decides the result alone. Without one, the server
        /// is asked with the "check" action. OnUpdateDetected is raised only when the result is
        /// true.
        /// </summary>
        public bool CheckForUpdates()
        {
            this.Log.AddMessage("BXSiteUpdater.CheckForUpdates, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            bool result = false;
            if (this.checkForUpdateHandler != null)
            {
                // With several handlers subscribed, calling a multicast delegate that returns a
                // value gives the last handler's result.
                result = this.checkForUpdateHandler(this, new EventArgs());
            }
            else
            {
                try
                {
                    BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(this);
                    // Sends installed versions raised to any newer downloaded ones, so the server
                    // compares against what storage already holds and not only against installed
                    // modules.
                    serverManifest.Load("check", this.Config.Language, this.GetDownloadedModulesVersions(), this.GetDownloadedLanguagesVersions(), this.GetDownloadedUpdaterVersion());
                    // Stored before the error check, so ServerManifest reflects the latest
                    // response even when that response carried errors.
                    this.serverManifest = serverManifest;
                    // Server-reported errors are joined into one message, for example codes c1 and
                    // c2 give "[c1] m1. [c2] m2. ", and thrown to reach the catch below.
                    if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (BXUpdaterServerManifestError err in serverManifest.Errors)
                            sb.AppendFormat("[{0}] {1}. ", err.errorCode, err.errorMessage);
                        throw new Exception(sb.ToString());
                    }
                    result = serverManifest.IsServerVersionNewer();
                }
                catch (Exception ex)
                {
                    // Logs with the local manifest's current state type and phase, then rethrows.
                    // Callers see the exception, and OnUpdateDetected is not raised.
                    this.Log.AddError(this.manifest.State.Type, this.manifest.State.Phase, ex.Message);
                    result = false;
                    throw;
                }
            }
            if (result)
                if (this.updateDetectedHandler != null)
                    this.updateDetectedHandler(this, new EventArgs());
            this.Log.AddMessage(String.Format("BXSiteUpdater.CheckForUpdates, updatesAvailable={0}", result));
            return result;
        }

        /// <summary>
        /// Starts from the installed versions and raises each module to the highest version listed
        /// in any storage file; a module found only in storage is added. For example, installed 1.0
        /// with stored 1.2 and 1.1 gives 1.2.
        /// </summary>
        public Dictionary<string, BXUpdaterVersion> GetDownloadedModulesVersions()
        {
            //Get Installed versions
            Dictionary<string, BXUpdaterVersion> result = BXUpdaterModuleManager.GetCurrentVersions();
            //Get downloaded versions
            //update installed versions to correspond to downloaded versions

            if (this.Storage.Files != null)
            {
                foreach (BXUpdaterStorageFile file in this.Storage.Files)
                {
                    if (file.modules != null)
                    {
                        foreach (BXUpdaterModule module in file.modules)
                        {
                            if (module.versions != null)
                            {
                                foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> moduleVersion in module.versions)
                                {
                                    if (result.ContainsKey(module.moduleId))
                                    {
                                        if (result[module.moduleId] < moduleVersion.Key)
                                            result[module.moduleId] = moduleVersion.Key;
                                    }
                                    else
                                    {
                                        result.Add(module.moduleId, moduleVersion.Key);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the version of a stored update-system package if storage reports one, otherwise
        /// the version from config.
        /// </summary>
        public BXUpdaterVersion GetDownloadedUpdaterVersion()
        {
            BXUpdaterVersion updaterVersion;
            string updaterId;
            if (this.Storage.IsUpdateSystemUpdated(out updaterVersion, out updaterId))
                return updaterVersion;
            return this.Config.Version;
        }

        /// <summary>
        /// Same merge as for modules, applied to languages. Stored language entries with a null
        /// version are skipped.
        /// </summary>
        public Dictionary<string, BXUpdaterVersion> GetDownloadedLanguagesVersions()
        {
            //Get Installed versions
            Dictionary<string, BXUpdaterVersion> result = BXUpdaterModuleManager.GetCurrentLangVersions();
            //Get downloaded versions
            //update installed versions to correspond to downloaded versions
            if (this.Storage.Files != null)
            {
                foreach (BXUpdaterStorageFile file in this.Storage.Files)
                {
                    if (file.languages != null)
                    {
                        foreach (BXUpdaterLanguage language in file.languages)
                        {
                            if (language.version != null)
                            {
                                if (result.ContainsKey(language.languageId))
                                {
                                    if (result[language.languageId] < language.version)
                                        result[language.languageId] = language.version;
                                }
                                else
                                {
                                    result.Add(language.languageId, language.version);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the request fields with Dictionary.Add, which throws on a duplicate key. The "m_"
        /// and "l_" prefixes keep module and language ids apart from each other and from the fixed
        /// keys.
        /// </summary>
        public Dictionary<string, string> GetRequestParametersData(string lang,
                                                                    Dictionary<string, BXUpdaterVersion> currentModulesVersions,
                                                                    Dictionary<string, BXUpdaterVersion> currentLanguagesVersions,
                                                                    BXUpdaterVersion updaterVersion,
                                                                    List<string> requestedModules,
                                                                    List<string> requestedLangs)
        {
            Dictionary<string, string> requestParams = new Dictionary<string, string>();
            requestParams.Add("lang", lang);
            requestParams.Add("stable", (this.Config.StableVersionsOnly ? "Y" : "N"));
            requestParams.Add("xe", "N");
            requestParams.Add("key", this.Config.KeyMD5);
            requestParams.Add("st", "2");

            // The "suv" field is sent only when a version is passed.
            if (updaterVersion != null)
                requestParams.Add("suv", updaterVersion.ToString());

            requestParams.Add("spd", this.Config.Proso);
            requestParams.Add("et", BXUpdaterModuleManager.IsTrialVersion() ? "Y" : "N");
            // Uses the key at the last index of ApplyLicences, or an empty string when it has no
            // entries.
            requestParams.Add("lic", (this.Config.ApplyLicences.Count > 0 ?this.Config.ApplyLicences.Keys[this.Config.ApplyLicences.Count-1].ToString() : ""));

            if (currentModulesVersions != null)
            {
                foreach (KeyValuePair<string, BXUpdaterVersion> kv in currentModulesVersions)
                {
                    requestParams.Add(String.Format("m_{0}", kv.Key), kv.Value.ToString());
                }
            }
            if (currentLanguagesVersions != null)
            {
                foreach (KeyValuePair<string, BXUpdaterVersion> kv in currentLanguagesVersions)
                {
                    requestParams.Add(String.Format("l_{0}", kv.Key), kv.Value.ToString());
                }
            }
            // Joins the ids with commas, so ["a","b","c"] becomes "a,b,c". A null or empty list
            // leaves the field out.
            if (requestedModules != null && requestedModules.Count > 0)
            {
                StringBuilder sbModules = new StringBuilder();
                sbModules.Append(requestedModules[0]);
                for (int i = 1; i < requestedModules.Count; i++)
                    sbModules.AppendFormat(",{0}", requestedModules[i]);
                requestParams.Add("modules", sbModules.ToString());
            }
            if (requestedLangs != null && requestedLangs.Count > 0)
            {
                StringBuilder sbLangs = new StringBuilder();
                sbLangs.Append(requestedLangs[0]);
                for (int i = 1; i < requestedLangs.Count; i++)
                    sbLangs.AppendFormat(",{0}", requestedLangs[i]);
                requestParams.Add("langs", sbLangs.ToString());
            }
            return requestParams;
        }
        #endregion

        #region Delegate events
        /// <summary>
        /// Passes the original sender on, so subscribers see the downloader as the sender and not
        /// this updater. The three methods below forward in the same way.
        /// </summary>
        private void OnDownloaderComplete(object sender, BXDownloadCompleteEventArgs args)
        {
            if (this.downloadCompleteHandler != null)
                this.downloadCompleteHandler(sender, args);
        }

        private void OnUpdaterSiteComplete(object sender, BXUpdateSiteCompleteEventArgs args)
        {
            if (this.updateSiteCompleteHandler != null)
                this.updateSiteCompleteHandler(sender, args);
        }

        private void OnUpdaterUpdateComplete(object sender, BXUpdateUpdateCompleteEventArgs args)
        {
            if (this.updateUpdateCompleteHandler != null)
                this.updateUpdateCompleteHandler(sender, args);
        }

        private void OnRegistratorComplete(object sender, BXRegisterCompleteEventArgs args)
        {
            if (this.registerCompleteHandler != null)
                this.registerCompleteHandler(sender, args);
        }
        #endregion

        #region Work with files and information on the updater
        /// <summary>
        /// For each module, keeps only the downloaded versions newer than the installed one, or
        /// every version if the module is not installed. They go into new module objects holding
        /// cloned version entries, so callers do not receive storage's own entry objects.
        /// CheckStorage runs first.
        /// </summary>
        public Dictionary<string, BXUpdaterModule> GetDownloadedModulesUpdates()
        {
            Dictionary<string, BXUpdaterModule> result = new Dictionary<string, BXUpdaterModule>();
            //Get Installed versions
            Dictionary<string, BXUpdaterVersion> installedModules = BXUpdaterModuleManager.GetCurrentVersions();
            //Get downloaded versions
            //update installed versions to correspond to downloaded versions
            this.Storage.CheckStorage();
            if (this.Storage.Files != null)
            {
                foreach (BXUpdaterStorageFile file in this.Storage.Files)
                {
                    if (file.modules != null)
                    {
                        foreach (BXUpdaterModule module in file.modules)
                        {
                            if (module.versions != null)
                            {
                                foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> moduleVersion in module.versions)
                                {
                                    // Equivalent to: the module is not installed, or its installed
                                    // version is lower than this one.
                                    if ((installedModules.ContainsKey(module.moduleId)
                                            && installedModules[module.moduleId] < moduleVersion.Key)
                                        || (!installedModules.ContainsKey(module.moduleId)))
                                    {
                                        if (!result.ContainsKey(module.moduleId))
                                        {
                                            result.Add(module.moduleId, new BXUpdaterModule());
                                            result[module.moduleId].moduleId = module.moduleId;
                                            result[module.moduleId].name = module.name;
                                            result[module.moduleId].description = module.description;
                                            result[module.moduleId].versions = new BXUpdaterSortedList<BXUpdaterVersion,BXUpdaterModule.BXVersion>();
                                        }
                                        // A version listed in several storage files is kept once,
                                        // taken from the first file in which it appears.
                                        if (!result[module.moduleId].versions.ContainsKey(moduleVersion.Key))
                                            result[module.moduleId].versions.Add(moduleVersion.Key, moduleVersion.Value.Clone());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only languages that are already installed and have a newer download. The first
        /// qualifying entry met for each language is kept, even if a later file holds a higher
        /// version: 2.0 then 3.0 records 2.0.
        /// </summary>
        public Dictionary<string, BXUpdaterVersion> GetDownloadedInstalledLanguagesUpdates()
        {
            Dictionary<string, BXUpdaterVersion> result = new Dictionary<string, BXUpdaterVersion>();
            //Get Installed versions
            Dictionary<string, BXUpdaterVersion> installedLanguages = BXUpdaterModuleManager.GetCurrentLangVersions();
            //Get downloaded versions
            //update installed versions to correspond to downloaded versions
            this.Storage.CheckStorage();
            if (this.Storage.Files != null)
            {
                foreach (BXUpdaterStorageFile file in this.Storage.Files)
                {
                    if (file.languages != null)
                    {
                        foreach (BXUpdaterLanguage language in file.languages)
                        {
                            if (installedLanguages.ContainsKey(language.languageId)
                                    && installedLanguages[language.languageId] < language.version)
                            {
                                if (!result.ContainsKey(language.languageId))
                                    result.Add(language.languageId, language.version);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Languages present in storage but not installed, each with the version from the first
        /// file that lists it. Unlike the two methods above, this one does not call CheckStorage
        /// first.
        /// </summary>
        public Dictionary<string, BXUpdaterVersion> GetDownloadedNonInstalledLanguagesUpdates()
        {
            Dictionary<string, BXUpdaterVersion> result = new Dictionary<string, BXUpdaterVersion>();
            //Get Installed versions
            Dictionary<string, BXUpdaterVersion> installedLanguages = BXUpdaterModuleManager.GetCurrentLangVersions();
            //Get downloaded versions
            //update installed versions to correspond to downloaded versions
            if (this.Storage.Files != null)
            {
                foreach (BXUpdaterStorageFile file in this.Storage.Files)
                {
                    if (file.languages != null)
                    {
                        foreach (BXUpdaterLanguage language in file.languages)
                        {
                            if (!installedLanguages.ContainsKey(language.languageId))
                            {
                                if (!result.ContainsKey(language.languageId))
                                    result.Add(language.languageId, language.version);
                            }
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Passes null for both lists; how the modifier treats null is decided there.
        /// </summary>
        public void UpdateSite()
        {
            this.UpdateSite(null, null);
        }

        public void UpdateSite(List<string> modules, List<string> languages)
        {
            this.Log.AddMessage("BXSiteUpdater.UpdateSite, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            this.Modifier.Start(modules, languages);
        }

        /// <summary>
        /// Creates and starts a fresh self-updater and subscribes it, so its completion is
        /// forwarded to OnUpdateUpdateComplete.
        /// </summary>
        public void UpdateUpdateSystem()
        {
            this.Log.AddMessage("BXSiteUpdater.UpdateUpdateSystem, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            this.selfUpdater = new BXUpdaterUpdateSystem(this);
            this.selfUpdater.OnUpdateUpdateComplete += new BXUpdaterUpdateSystem.UpdateUpdateCompleteEventHandler(OnUpdaterUpdateComplete);
            this.selfUpdater.Start();
        }

        /// <summary>
        /// Creates and starts a fresh registrator and subscribes it, so its completion is forwarded
        /// to OnRegisterComplete.
        /// </summary>
        public void RegisterSystem()
        {
            this.Log.AddMessage("BXSiteUpdater.RegisterSystem, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            this.registrator = new BXUpdaterRegister(this);
            this.registrator.OnRegisterComplete += new BXUpdaterRegister.RegisterCompleteEventHandler(OnRegistratorComplete);
            this.registrator.Start();
        }

        /// <summary>
        /// Passes all arguments through together with the language from config.
        /// </summary>
        public void ActivateSystem(string ownerName, string ownerPhone, string ownerEMail, string siteUrl,
                                    string contactPerson, string contactPhone, string contactEMail, string contactInfo,
                                    bool generateUser, string userName, string userLastName, string userLogin, string userPassword)
        {
            this.Log.AddMessage("BXSiteUpdater.ActivateSystem, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            BXUpdaterActivate.Activate(this, ownerName, ownerPhone, ownerEMail, siteUrl,
                                        contactPerson, contactPhone, contactEMail, contactInfo,
                                        generateUser, userName, userLastName, userLogin, userPassword, this.Config.Language);
        }
        #endregion

        #region Helpers
        public bool IsTrialVersion()
        {
            return BXUpdaterModuleManager.IsTrialVersion();
        }

        /// <summary>
        /// True only when this is a trial version, a server response has been loaded with client
        /// information, and that client's encode type is Source. It is false before any
        /// CheckForUpdates call.
        /// </summary>
        public bool IsCanBeRegistered()
        {
            if (this.IsTrialVersion())
                if (this.ServerManifest != null)
                    if (this.ServerManifest.Client != null)
                        if (this.ServerManifest.Client.encodeType == BXUpdaterSiteEncodeType.Source)
                            return true;
            return false;
        }

        public bool IsUpdateSystemUpdated()
        {
            return this.Storage.IsUpdateSystemUpdated();
        }

        /// <summary>
        /// Selects modules whose installed version is ahead of the version recorded in
        /// Config.CurrentModules, or that have no recorded version. It then runs their bin updater
        /// assemblies that are newer than the recorded version, oldest first.
        /// </summary>
        public void CheckUpdateComplete()
        {
            Dictionary<string, BXUpdaterVersion> currentVersions = BXUpdaterModuleManager.GetCurrentVersions();
            Dictionary<string, BXUpdaterVersion> downloaded = new Dictionary<string, BXUpdaterVersion>();

            foreach (KeyValuePair<string, BXUpdaterVersion> item in currentVersions)
            {
                // Keys are lowercased so they match module names parsed from file names, which are
                // lowercased too. A module missing from config is mapped to null, which lets every
                // updater file found for it qualify.
                if (!this.Config.CurrentModules.ContainsKey(item.Key))
                    downloaded.Add(item.Key.ToLowerInvariant(), null);
                else if (this.Config.CurrentModules[item.Key] < item.Value)
                    downloaded.Add(item.Key.ToLowerInvariant(), this.Config.CurrentModules[item.Key]);
            }

            if (downloaded.Count > 0)
            {
                Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> updaterInfos = new Dictionary<string, SortedDictionary<BXUpdaterVersion, string>>();
                // The search covers bin and all of its subfolders.
                foreach (string file in Directory.GetFiles(BXUpdaterHelper.MapPath("~/bin"), "updater.*.dll", SearchOption.AllDirectories))
                {
                    string fileName = Path.GetFileName(file);
                    // Strips the prefix and ".dll", so "updater.Main.2.1.0.dll" becomes
                    // "Main.2.1.0". The text before the first dot is the module and the rest is
                    // the version, giving "main" and "2.1.0".
                    string fileInfo = fileName.Substring("updater.".Length, fileName.Length - "updater.".Length - ".dll".Length);
                    int iDelimiter = fileInfo.IndexOf('.');
                    string moduleName = fileInfo.Substring(0, iDelimiter).ToLowerInvariant();
                    string moduleVersion = fileInfo.Substring(iDelimiter + 1);

                    if (downloaded.ContainsKey(moduleName))
                    {
                        BXUpdaterVersion version = new BXUpdaterVersion(moduleVersion);
                        if ((downloaded[moduleName] == null) || (downloaded[moduleName] < version))
                        {
                            if (!updaterInfos.ContainsKey(moduleName))
                                updaterInfos.Add(moduleName, new SortedDictionary<BXUpdaterVersion, string>());
                            // SortedDictionary keeps each module's versions ascending, so older
                            // updaters run first. Add throws if the same module version turns up
                            // twice, for example the same file name in two subfolders.
                            updaterInfos[moduleName].Add(version, file);
                        }
                    }
                }
                foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> updaterInfo in updaterInfos)
                {
                    int processed = 0;
                    foreach (KeyValuePair<BXUpdaterVersion, string> updaterFiles in updaterInfo.Value)
                    {
                        try
                        {
                            // After each successful run, the recorded version moves to that file's
                            // version and config is saved, so a later call carries on after the
                            // last completed updater.
                            this.ExecuteAssembly(updaterFiles.Value);
                            processed++;
                            this.Config.CurrentModules[updaterInfo.Key] = updaterFiles.Key;
                            this.Config.Update();
                        }
                        catch (Exception ex)
                        {
                            this.Log.AddError(String.Format("Error executing '{0}': {1}{2}", updaterFiles.Value, ex.Message, (ex.InnerException != null ? ex.InnerException.Message : "")));
                            // A failure stops the remaining files of this module only. The failed
                            // file is not deleted and the recorded version stays at the last
                            // success, so that file qualifies again on the next call; other
                            // modules still run.
                            break;
                        }
                        try
                        {
                            // A failed delete is only logged; the loop goes on to the next file.
                            File.Delete(updaterFiles.Value);
                            // Once the module's last file is gone, the recorded version moves to the
                            // installed module version. Later calls then compare against what is
                            // actually installed.
                            if (processed == updaterInfo.Value.Count)
                            {
                                this.Config.CurrentModules[updaterInfo.Key] = currentVersions[updaterInfo.Key];
                                this.Config.Update();
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Log.AddError(String.Format("Error deleting '{0}': {1}", updaterFiles.Value, ex.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the assembly from its path and invokes the public static ExecuteUpdater of every
        /// class that has one, passing the update connection string. Classes without that method
        /// are skipped.
        /// </summary>
        private void ExecuteAssembly(string file)
        {
            this.Log.AddMessage(String.Format("Exec assembly '{0}'", file));
            Assembly uAssembly = Assembly.LoadFrom(file);
            Type[] types = null;
            // If some types fail to load, the exception's Types array still holds the types that
            // did load, with null entries for the rest; those entries are skipped below.
            try { types = uAssembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }

            if (types != null)
            {
                foreach (Type type in types)
                {
                    if (type == null)
                        continue;
                    if (!type.IsClass)
                        continue;
                    MethodInfo method = type.GetMethod("ExecuteUpdater", BindingFlags.Static | BindingFlags.Public);
                    if (method == null)
                        continue;
                    // Exceptions thrown inside ExecuteUpdater arrive wrapped in
                    // TargetInvocationException. For that reason the caller's error log also
                    // includes the inner exception's message.
                    method.Invoke(null, new object[] { BXUpdaterHelper.UpdateConnectionString });
                    this.Log.AddMessage(String.Format("Exec success '{0}'", file));
                }
            }
        }
        #endregion
        #endregion
    }
}
