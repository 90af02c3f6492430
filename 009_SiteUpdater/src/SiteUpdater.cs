/*
 * Provides helpers for a site update service: a cache of XML serializers, a high-resolution timer
 * that writes elapsed time to a log file, a file dump helper, a background poller, an activation
 * request and readers for installed module and language versions. The poller and the activation
 * routine share one BXSiteUpdater. They read its Config, write to its Log and check its manifest
 * state, and they call its Downloader and Requester. The poller sleeps, asks the updater to check
 * for updates only while the manifest state is Idle, and can then start the downloader. Activation
 * first loads a server manifest and stores it on the updater, then posts the owner and contact
 * fields and turns any errors in the XML reply into an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Hosting;
using System.Xml.Serialization;
using System.Xml.XPath;

#region BXUpdaterSerializerCache.cs

namespace SiteUpdater
{
    /// <summary>
    /// Кэширует объекты XmlSerializer
    /// </summary>
    class BXUpdaterSerializerCache
    {
        /// <summary>
        /// Process-wide table keyed by Type.FullName and shared by all threads. Every read and
        /// write goes through the lock in GetSerializer.
        /// </summary>
        private static Hashtable hash = new Hashtable();

        /// <summary>
        /// Получить сериализатор для типа type
        /// </summary>
        /// <param name="type">Тип</param>
        /// <returns></returns>
        public static XmlSerializer GetSerializer(Type type)
        {
            XmlSerializer serializer = null;

            // The lookup and the insert run under one lock, so callers racing on the same type end
            // up sharing the single serializer that was stored.
            lock (hash)
            {
                // The "as" cast yields null for a missing key, and that null is what triggers
                // creating and storing a new serializer.
                serializer = hash[type.FullName] as XmlSerializer;

                if (serializer == null)
                {
                    serializer = new XmlSerializer(type);
                    hash[type.FullName] = serializer;
                }
            }

            return serializer;
        }

    }
}

#endregion

#region BXPerfCounter.cs

namespace SiteUpdater
{
    /// <summary>
    /// Отсчет времени
    /// </summary>
    internal struct BXPerfCounter
    {
        /// <summary>
        /// Время старта
        /// </summary>
        long _start;

        /// <summary>
        /// Таймер
        /// </summary>
        static BXPerfCounter _timer;

        /// <summary>
        /// BXPerfCounter
        /// </summary>
        /// <param name="performanceCount"></param>
        /// <returns></returns>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(
            ref long performanceCount
        );


        /// <summary>
        /// BXPerfCounter
        /// </summary>
        /// <param name="frequency"></param>
        /// <returns></returns>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(
            ref long frequency
        );


        /// <summary>
        /// Старт счетчика
        /// </summary>
        internal void Start()
        {
            // The counter value is written through the ref argument, so the field must be a
            // variable. Resetting it first keeps 0 if the call fails.
            _start = 0;
            QueryPerformanceCounter(ref _start);
        }


        /// <summary>
        /// Берет текущеее время и возвращает Secs прошедших с момента старта таймера
        /// </summary>
        /// <returns>Время работы в секундах</returns>
        internal float Finish()
        {
            long lEnd = 0;
            QueryPerformanceCounter(ref lEnd);

            long lFreq = 0;
            QueryPerformanceFrequency(ref lFreq);

            // Divides the tick difference by ticks per second. For example, 3,000,000 ticks at a
            // frequency of 10,000,000 gives 0.3 seconds.
            return ((float)(lEnd - _start) / (float)lFreq);
        }

        /// <summary>
        /// Для окончательного теста выводит строчку с кол-вом секунд, пройденных с момента старта счета
        /// </summary>
        internal static void StartCounter()
        {
            BXDump.ToFile("Starting performance counter...");
            // Point measures from this shared static value. If StartCounter was never called,
            // _start is still 0 and Point reports the raw counter divided by the frequency.
            _timer = new BXPerfCounter();
            _timer.Start();
        }

        internal static void Point()
        {
            // The caller's text must contain {0}, which receives the formatted seconds string
            // built in Point(String).
            Point("Execution time - {0} sec");
        }

        internal static void Point(String txt)
        {
            float f = _timer.Finish();
            // Finish is read before Start is called again, so each Point reports the interval
            // since the previous Point or StartCounter.
            BXDump.ToFile(String.Format(txt, String.Format("{0:### ### ##0.00000} sec", f)));
            _timer.Start();
        }
    }
}

#endregion

#region BXDump.cs

namespace SiteUpdater
{
	/// <summary>
	/// Appends timestamped entries to _test.tmp in the application root. Every failure is
	/// swallowed, so logging never interrupts the caller.
	/// </summary>
	internal static class BXDump
	{
		internal static void ToFile(object data)
		{
			try
			{
                // Relies on the ASP.NET hosting environment to turn the virtual path into a disk
                // path. Any failure here lands in the empty catch.
                string LogFilePath = HostingEnvironment.MapPath("~/_test.tmp");
				FileStream fs = null;

                FileInfo fi = new FileInfo(LogFilePath);
                // Chooses CreateNew for a missing file and Append for an existing one, so earlier
                // entries are kept.
                if (!fi.Exists)
                    fs = File.Open(LogFilePath, FileMode.CreateNew, FileAccess.Write);
                else
                    fs = File.Open(LogFilePath, FileMode.Append, FileAccess.Write);

				StreamWriter w = new StreamWriter(fs);
				// A null argument writes only an empty line, with no timestamp.
				if (data == null)
				{
					w.WriteLine("");
				}
				else
				{
					w.WriteLine(String.Format("{0}:", DateTime.Now));
					w.WriteLine(String.Format("{0}", data));
				}

				// Closing the writer flushes its buffered text. Without it the entry could be
				// lost.
				w.Close();
				fs.Close();
			}
			catch
			{
			}
		}
	}
}

#endregion

#region BXUpdaterPoller.cs

namespace SiteUpdater
{
    /// <summary>
    /// Производит периодический опрос сервера на предмет появления обновлений
    /// </summary>
    public class BXUpdaterPoller
    {
        /// <summary>
        /// The shared updater that supplies the intervals, the log, the manifest state and the
        /// downloader.
        /// </summary>
        private BXSiteUpdater updater;
        /// <summary>
        /// Holds the current background thread. Stop sets it to null after aborting it.
        /// </summary>
        private Thread pollerThread;

        public BXUpdaterPoller(BXSiteUpdater updater)
        {
            this.updater = updater;
        }

        /// <summary>
        /// Запускает фоновый поток для опроса сервера
        /// </summary>
        public void Start()
        {
            // A finished thread cannot be restarted, so a missing or dead thread is replaced by a
            // new one before starting.
            if (pollerThread == null || !pollerThread.IsAlive)
            {
                pollerThread = new Thread(RunThread);
                pollerThread.Name = "Poller Thread";
            }

            // Starting only when the thread is not alive keeps a second Start call from launching
            // a duplicate poller.
            if (!pollerThread.IsAlive)
            {
                // Logs the calling thread's name and state, not the poller's, because the poller
                // has not started yet.
                updater.Log.AddMessage("BXPoller.Start, Thread Starting, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
                pollerThread.Start();
            }
        }

        /// <summary>
        /// Останавливает фоновый поток
        /// </summary>
        public void Stop()
        {
            updater.Log.AddMessage("BXPoller.Stop, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

            if (pollerThread != null && pollerThread.IsAlive)
            {
                // Abort raises ThreadAbortException inside RunThread, which catches it without
                // logging.
                pollerThread.Abort();
                pollerThread = null;
            }
        }

        /// <summary>
        /// Выполняет опрос сервера на предмет появления обновлений
        /// </summary>
        public void RunThread()
        {
            updater.Log.AddMessage("BXPoller.RunThread, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            
            // The first wait uses InitialPollInterval and every later wait uses PollInterval, both
            // in seconds. With 60 and 3600, the first check comes after a minute and later checks
            // come hourly. PollInterval is read again on every loop.
            int interval = updater.Config.InitialPollInterval;
            bool updatesAvailable = false;
            try
            {
                while(true)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(interval));
                    interval = updater.Config.PollInterval;

                    updater.Log.AddMessage("BXPoller.RunThread, Check for updates");

                    updatesAvailable = false;
                    try
                    {
                        // Only an Idle state triggers a check, so polling does not start a check
                        // while the updater is in another phase. Any other state counts as no
                        // updates.
                        if (updater.manifest.State.Type == BXUpdaterPhasesType.Idle)
                            updatesAvailable = updater.CheckForUpdates();
                        else 
                            updatesAvailable = false;
                    }
                    catch (Exception ex)
                    {
                        // A failed check is logged under the current state and phase, and the loop
                        // goes on to the next interval.
                        updater.Log.AddError(updater.manifest.State.Type, updater.manifest.State.Phase, ex.Message);
                        updatesAvailable = false;
                    }
                    

                    updater.Log.AddMessage(String.Format("BXPoller.RunThread, updatesAvailable={0}", updatesAvailable));

                    // Updates found by polling are downloaded automatically only when
                    // DownloadOnDetection is set. Otherwise they are only logged.
                    if (updatesAvailable)
                    {
                        // If auto download configured, start downloading manager
                        if (updater.Config.DownloadOnDetection)
                            updater.Downloader.Start();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // No handling
            }
            catch (Exception ex)
            {
                // An unexpected exception outside the per-check handler ends the loop and the
                // thread. The manifest may be null here, so a plain message is logged instead.
                if (updater.manifest != null)
                    updater.Log.AddError(updater.manifest.State.Type, updater.manifest.State.Phase, ex.Message);
                else
                    updater.Log.AddError("No manifest to log!\r\n" + ex.Message);
            }

        }
    }
}

#endregion

#region BXUpdaterExecuter.cs

namespace SiteUpdater
{
    /// <summary>
    /// Has no fields or methods beyond a parameterless constructor.
    /// </summary>
    class BXUpdaterExecuter
    {
        public BXUpdaterExecuter()
        {
        }

    }
}

#endregion

#region BXUpdaterActivate.cs

namespace SiteUpdater
{
    /// <summary>
    /// Sends site activation data in two stages. The server manifest must load without errors and
    /// must not require a newer update system before any activation data is posted.
    /// </summary>
    class BXUpdaterActivate
    {
        /// <summary>
        /// Send activation request
        /// </summary>
        internal static void Activate(BXSiteUpdater updater, 
            string ownerName, string ownerPhone, string ownerEMail, string siteUrl, 
            string contactPerson, string contactPhone, string contactEMail, string contactInfo,
            bool generateUser, string userName, string userLastName, string userLogin, 
            string userPassword, string lang)
        {
            // The request carries the action name, the configured language and the downloaded
            // module, language and updater versions. The manifest is stored on the updater before
            // the error checks, so it is kept even when activation throws.
            BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(updater);
            serverManifest.Load("activate",
                        updater.Config.Language, 
                        updater.GetDownloadedModulesVersions(),
                        updater.GetDownloadedLanguagesVersions(),
                        updater.GetDownloadedUpdaterVersion());

            updater.ServerManifest = serverManifest;

            // Check errors
            if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
            {
                // All manifest errors are joined into one message. Two errors give "[c1] m1. [c2]
                // m2. ".
                StringBuilder errors = new StringBuilder();
                foreach (BXUpdaterServerManifestError err in serverManifest.Errors)
                    errors.AppendFormat("[{0}] {1}. ", err.errorCode, err.errorMessage);

                throw new Exception(errors.ToString());
            }

            // Activation stops here when the server reports an update system version newer than
            // the local one.
            if (serverManifest.IsServerUpdateSystemVersionNewer())
                throw new Exception("Необходимо обновить систему обновлений");

            // The activation request is posted only when the manifest marks the client as
            // reserved. Otherwise the method returns without posting.
            if (serverManifest.Client.reserved)
            {
                string localUri = serverManifest.ActivatePath;
                XPathDocument doc = null;
                try
                {
                    // Формирование запроса
                    Dictionary<string, string> stringForMd5 = new Dictionary<string, string>();
                    // Each key is a distinct literal, so Dictionary.Add cannot throw on
                    // duplicates. The configured KeyMD5 value travels with the user-entered
                    // fields.
                    stringForMd5.Add("key", updater.Config.KeyMD5);
                    stringForMd5.Add("ownerName", ownerName);
                    stringForMd5.Add("ownerPhone", ownerPhone);
                    stringForMd5.Add("ownerEMail", ownerEMail);
                    stringForMd5.Add("siteUrl", siteUrl);
                    stringForMd5.Add("contactPerson", contactPerson);
                    stringForMd5.Add("contactPhone", contactPhone);
                    stringForMd5.Add("contactEMail", contactEMail);
                    stringForMd5.Add("contactInfo", contactInfo);
                    stringForMd5.Add("generateUser", generateUser ? "Y" : "N");
                    stringForMd5.Add("userName", userName);
                    stringForMd5.Add("userLastName", userLastName);
                    stringForMd5.Add("userLogin", userLogin);
                    stringForMd5.Add("userPassword", userPassword);
                    stringForMd5.Add("lang", lang);

                    // The request goes to the ActivatePath given by the server manifest, with the
                    // caller's lang and the field dictionary.
                    HttpWebResponse resp = updater.Requester.Request(localUri, lang, stringForMd5);
                    // The whole response stream is parsed as XML. A body that is not XML throws
                    // out of this method.
                    doc = new XPathDocument(resp.GetResponseStream());
                }
                catch
                {
                    throw;
                }
                // Формирование ответа
                if (doc != null)
                {
                    StringBuilder errors = new StringBuilder();
                    XPathNavigator nav = doc.CreateNavigator();
                    // Each /DATA/ERROR element adds its TYPE attribute and its text. A reply with
                    // no such elements counts as a successful activation.
                    XPathNodeIterator iter = nav.Select("/DATA/ERROR");
                    while (iter.MoveNext())
                        errors.AppendFormat("[{0}] {1}. ", iter.Current.GetAttribute("TYPE", ""), iter.Current.Value);
                    if (errors.Length > 0) throw new Exception(errors.ToString());
                }
            }
        }
    }
}

#endregion

#region BXUpdaterUtils.cs

namespace SiteUpdater
{
    public class BXUpdaterModuleManager
    {
        /// <summary>
        /// Virtual paths relative to the application root. They are mapped to disk paths through
        /// BXUpdaterHelper.MapPath.
        /// </summary>
        private const string rootPath = "~";
        private const string nordenexPath = "~/nordenex";
        private const string modulesPath = "~/nordenex/modules";
        private const string moduleConfigFile = "module.config";
        private const string langsPath = "~/nordenex/lang";
        private const string langConfigFile = "language.config";

        /// <summary>
        /// Each property maps its virtual path again on every read, so no disk path is cached.
        /// </summary>
        public static string ModulesPath
        {
            get
            {
                return BXUpdaterHelper.MapPath(modulesPath);
            }
        }
        public static string RootPath
        {
            get 
            {
                return BXUpdaterHelper.MapPath(rootPath);
            }

        }
        public static string NordenexPath
        {
            get
            {
                return BXUpdaterHelper.MapPath(nordenexPath);
            }

        }

        /// <summary>
        /// Checks if the distrib is a try-and-buy version
        /// </summary>
        /// <returns></returns>
        public static bool IsTrialVersion()
        {
            // Reads the trial flag from module.config in the "main" module folder. A missing file,
            // a missing /module/trial node or any value other than "Y" in any letter case gives
            // false.
            string mainConfig = Path.Combine(Path.Combine(BXUpdaterHelper.MapPath(modulesPath), "main"), moduleConfigFile);
            if (File.Exists(mainConfig))
            {
                // Самый главный модуль
                XPathDocument xDoc = new XPathDocument(mainConfig);
                XPathNavigator xNav = xDoc.CreateNavigator();
                XPathNavigator xNode = xNav.SelectSingleNode("/module/trial");
                if (xNode != null)
                {
                    if ("Y".Equals(xNode.Value, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Возвращает список и версии модулей установленных в системе
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, BXUpdaterVersion> GetCurrentVersions()
        {
            // Maps a lower-cased module folder name to its version. Folders with no valid config
            // are left out.
            Dictionary<string, BXUpdaterVersion> currentModuleVersions = new Dictionary<string, BXUpdaterVersion>();

            // Check modules version in folder "nordenex\modules"
            string path = BXUpdaterHelper.MapPath(modulesPath);
            // Directory.GetDirectories throws if the modules folder does not exist, and the
            // exception reaches the caller.
            string[] dirs = Directory.GetDirectories(path);
            for (int i = 0; i < dirs.Length; i++)
            {
                string moduleName = Path.GetFileName(dirs[i]);
                BXUpdaterVersion moduleVersion = null;

                string moduleConfig = Path.Combine(Path.Combine(path, moduleName), moduleConfigFile);
                if (File.Exists(moduleConfig))
                {
                    XPathDocument xDoc = new XPathDocument(moduleConfig);
                    XPathNavigator xNav = xDoc.CreateNavigator();
                    XPathNavigator xNode = xNav.SelectSingleNode("/module/name");
                    if (xNode != null)
                    {
                        // A folder counts only when /module/name matches the folder name ignoring
                        // case, so a renamed or copied module folder is skipped.
                        if (moduleName.Equals(xNode.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            xNode = xNav.SelectSingleNode("/module/version");
                            if (xNode != null)
                            {
                                try
                                {
                                    // A version string that the BXUpdaterVersion constructor
                                    // rejects is caught, and the module is left out instead of
                                    // failing the whole scan.
                                    moduleVersion = new BXUpdaterVersion(xNode.Value.Trim());
                                }
                                catch
                                { moduleVersion = null; }
                            }
                        }
                    }
                }

                if (moduleVersion != null)
                {
                    // Keys are lower-cased with the invariant culture, so callers must look up
                    // names in lower case.
                    currentModuleVersions.Add(moduleName.ToLowerInvariant(), moduleVersion);
                }
            }
            return currentModuleVersions;
        }

        /// <summary>
        /// Возвращает список и версии языков установленных в системе
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, BXUpdaterVersion> GetCurrentLangVersions()
        {
            // Follows the same rules as GetCurrentVersions, but reads language.config in each
            // language folder with /language/name and /language/version.
            Dictionary<string, BXUpdaterVersion> currentLangVersions = new Dictionary<string, BXUpdaterVersion>();

            // Check languages version in folder "nordenex\lang"
            string path = BXUpdaterHelper.MapPath(langsPath);
            string[] dirs = Directory.GetDirectories(path);
            for (int i = 0; i < dirs.Length; i++)
            {
                string langName = Path.GetFileName(dirs[i]);
                BXUpdaterVersion langVersion = null;

                string langConfig = Path.Combine(Path.Combine(path, langName), langConfigFile);
                if (File.Exists(langConfig))
                {
                    XPathDocument xDoc = new XPathDocument(langConfig);
                    XPathNavigator xNav = xDoc.CreateNavigator();
                    XPathNavigator xNode = xNav.SelectSingleNode("/language/name");
                    if (xNode != null)
                    {
                        // A language is included only when its config name matches the folder name
                        // ignoring case.
                        if (langName.Equals(xNode.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            xNode = xNav.SelectSingleNode("/language/version");
                            if (xNode != null)
                            {
                                try
                                {
                                    langVersion = new BXUpdaterVersion(xNode.Value.Trim());
                                }
                                catch
                                { langVersion = null; }
                            }
                        }
                    }
                }

                if (langVersion != null)
                {
                    // Languages with an unparsable or missing version never reach the result, so
                    // an empty folder or one with no valid configs gives an empty dictionary.
                    currentLangVersions.Add(langName.ToLowerInvariant(), langVersion);
                }
            }
            return currentLangVersions;
        }

    }
}

#endregion
