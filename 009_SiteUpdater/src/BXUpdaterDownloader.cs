/*
 * Downloads an update package over HTTP into a gzip file, checks the package's internal structure
 * against an XML description carried inside it, and records the described modules, languages, help
 * packages and update system version as a new storage entry. Start marks the manifest as
 * Downloading, starts a worker thread on RunThread and blocks on Join, so callers experience it as
 * a synchronous call. RunThread moves the persisted manifest phase through Complete, Downloading,
 * Validating and Finalizing, saving the manifest after each step. Validate fills the shared
 * module, language, help and count fields through ParseDataDescription, and FinalizeDownload reads
 * them, so they must run in that order on the same instance. Whatever the outcome, the manifest is
 * reset to Idle and Complete, and then OnDownloadComplete subscribers receive the shared event
 * args.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.XPath;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.IO.Compression;

namespace SiteUpdater
{
	/// <summary>
	/// <para>The BXUpdaterDownloader class is used by the BXSiteUpdater class to download
	/// update packages from the update server, validate them and register their contents in the
	/// updater storage.</para>
	/// <para>The download runs in a separate thread; the Start() method waits for it to finish.</para>
	/// <para>An event is dispatched when a download attempt is completed, successfully or not.</para>
	/// </summary>
	public class BXUpdaterDownloader
	{
		#region  Delegates

		/// <summary>
		/// Signature for OnDownloadComplete subscribers; they receive this downloader and the
		/// single event args instance that RunThread fills in.
		/// </summary>
		internal delegate void DownloadCompleteEventHandler(object sender, BXDownloadCompleteEventArgs e);

		#endregion

		#region  Private Variables

		/// <summary>
		/// Number of bytes to process at a time when downloading updates.
		/// </summary>
		private const int downloadBlockSize = 1024;

		/// <summary>
		/// A path and a filename for a system XML file inside the downloaded package which contains the
		/// description of the downloaded update versions.
		/// </summary>
		private const string dataDescriptionFilename = "/update_info.xml";

		private bool validateDownloads = false;
		/// <summary>
		/// Download sleeps this many seconds before every attempt except the first. With the
		/// defaults of 60 seconds and 3 attempts, a failing download waits up to 120 seconds in
		/// total.
		/// </summary>
		private int secondsBetweenDownloadRetry = 60;
		/// <summary>
		/// Counts total attempts, not retries. Because the check runs after the counter is
		/// incremented, a value of 0 or 1 both give exactly one attempt.
		/// </summary>
		private int downloadRetryAttempts = 3;

		private BXSiteUpdater updater;
		private Thread updaterThread;
		/// <summary>
		/// Created once in the constructor and passed to every OnDownloadComplete call. RunThread
		/// sets UpdateSucceeded on each run, while Download sets ErrorMessage only when it gives
		/// up.
		/// </summary>
		private BXDownloadCompleteEventArgs updateEventArgs;

		/// <summary>
		/// Backing delegate for OnDownloadComplete; RunThread invokes it after the manifest has
		/// been reset.
		/// </summary>
		private DownloadCompleteEventHandler downloadCompleteEvent;

		/// <summary>
		/// These fields are written by ParseDataDescription during Validate and read by
		/// FinalizeDownload. A null list means the description contained no entries of that kind.
		/// </summary>
		private List<BXUpdaterModule> modules;
		private List<BXUpdaterLanguage> languages;
		private List<BXUpdaterHelp> helps;
		/// <summary>
		/// Declared file count and total byte size from the description's FILES element; Validate
		/// compares them with what it actually counted in the package.
		/// </summary>
		private int numberOfFiles;
		private int totalSizeOfFiles;
		private BXUpdaterVersion updateSystemVersion;

		#endregion

		#region  Public Variables

		/// <summary>
		/// Validation flag for downloaded files.
		/// </summary>
		public bool ValidateDownloads {
			set { validateDownloads = value; }
			get { return validateDownloads; }
		}
		/// <summary>
		/// The amount of seconds to wait in between download attempts.
		/// </summary>
		public int SecondsBetweenDownloadRetry {
			set { secondsBetweenDownloadRetry = value; }
			get { return secondsBetweenDownloadRetry; }
		}
		/// <summary>
		/// The amount of attempts to be made to download an update.
		/// </summary>
		public int DownloadRetryAttempts {
			set { downloadRetryAttempts = value; }
			get { return downloadRetryAttempts; }
		}

		#endregion

		#region  Public Events

		/// <summary>
		///	The object subscribing to the event must implement this event callback type
		/// to receive the OnDownloadComplete event.
		/// </summary>
		internal event DownloadCompleteEventHandler OnDownloadComplete {
			add {
				// Combining delegates is not atomic, so subscription changes are made under a lock
				// on this instance.
				lock(this) {
					downloadCompleteEvent += value;
				}
			}
			remove {
				lock(this) {
					downloadCompleteEvent -= value;
				}
			}
		}

		#endregion

		#region  Constructor

		/// <summary>
		/// The updater supplies the manifest, log, config, storage, requester and update directory
		/// that every step of the download uses.
		/// </summary>
		public BXUpdaterDownloader(BXSiteUpdater updater)
		{
			this.updater = updater;
			updateEventArgs = new BXDownloadCompleteEventArgs();

		}

		#endregion

		#region  Thread Control

		/// <summary>
		/// Start or resume a downloading of updates.
		/// </summary>
		public void Start()
		{
			updater.Log.AddMessage("BXDownloader.Start, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState);
			// Start returns without doing anything unless the manifest type is Idle or
			// Downloading. Accepting Downloading lets a run that was saved mid-phase continue from
			// its stored phase.
			if (updater.manifest.State.Type != BXUpdaterPhasesType.Idle && updater.manifest.State.Type != BXUpdaterPhasesType.Downloading) return;
			// A live worker thread means a download is already under way.
			if (updaterThread != null && updaterThread.IsAlive) return;

			// The Downloading type is persisted before the thread starts, so the manifest already
			// shows the run while the thread is being created.
			updater.manifest.State.Type = BXUpdaterPhasesType.Downloading;
			updater.manifest.Update();

			// A finished Thread object cannot be started again, so a new one is created whenever
			// the old one is missing or dead.
			if(updaterThread==null) updaterThread = new Thread(new ThreadStart(RunThread));
			else if(!updaterThread.IsAlive) updaterThread = new Thread(new ThreadStart(RunThread));
			updaterThread.Name = "Downloader Thread";
			if(!updaterThread.IsAlive)
			{
				updater.Log.AddMessage("BXDownloader.Start, Thread Starting");
				updaterThread.Start();
				// Join blocks the caller until RunThread returns, so Start completes only after
				// download, validation, finalization, logging and event dispatch have all
				// finished.
				updaterThread.Join();
			}
		}
		/// <summary>
		/// Stops a downloading thread from proceding any further thus allowing it to be restarted 
		/// from a state of complete initialization again (instead of resuming).
		/// </summary>
		public void Stop()
		{
			updater.Log.AddMessage("BXDownloader.Stop, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState);
			if(updaterThread!=null && updaterThread.IsAlive) {
				// Abort raises ThreadAbortException in RunThread. Its catch calls ResetAbort, and
				// its finally block still resets the manifest.
				updaterThread.Abort();
				updaterThread = null;
			}
		}
		/// <summary>
		/// Processes most downloading and event creation tasks. No need to call this
		/// manually as the Start() method initiates this method to run in it's own thread.
		/// </summary>
		public void RunThread()
		{

			updater.Log.AddMessage("BXDownloader.RunThread, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState + ", updater.manifest.State.Phase=" + updater.manifest.State.Phase);

			try
			{
				// If update check is required.
				if(updater.manifest.State.Phase == BXUpdaterPhases.Complete)
				{
					// Asks the server what to download, sending the module, language and updater
					// versions that have already been downloaded.
					BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(updater);
					serverManifest.Load("download", updater.Config.Language,
										updater.GetDownloadedModulesVersions(), updater.GetDownloadedLanguagesVersions(), updater.GetDownloadedUpdaterVersion());
					updater.ServerManifest = serverManifest;

					// Check server response:
					if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
					{
						StringBuilder sb = new StringBuilder();
						foreach (BXUpdaterServerManifestError error in serverManifest.Errors)
							sb.AppendFormat("[{0}] {1}. ", error.errorCode, error.errorMessage);
						// Server errors are joined as "[code] message. " entries and thrown. The
						// generic catch then logs the run as failed.
						throw new Exception(sb.ToString());
					}

					updater.manifest.State.Phase = BXUpdaterPhases.Downloading;
					updater.manifest.State.UpdateFailureCount = 0;
					updater.manifest.State.UpdateFailureEncoutered = false;
					// The destination is UpdateDirectory plus DateTime.Now.ToBinary() with ".gzip"
					// appended, which gives a new file name for each check. FinalizeDownload later
					// stores only the name part.
					updater.manifest.State.DownloadDestination = Path.Combine(updater.UpdateDirectory, String.Format("{0}.gzip", DateTime.Now.ToBinary()));
					updater.manifest.State.DownloadSource = serverManifest.UpdateUrl;
					// When the server offers nothing newer, the phase returns to Complete. Every
					// later phase block is then skipped, and the run still counts as successful.
					if (!serverManifest.IsServerVersionNewer()) updater.manifest.State.Phase = BXUpdaterPhases.Complete;
					// Saving here stores the chosen source and destination, so a saved Downloading
					// phase can continue without asking the server again.
					updater.manifest.Update();
				}

				// If download is required.
				if(updater.manifest.State.Phase == BXUpdaterPhases.Downloading)
				{
					// Download throws once its retries are used up, which skips the phase advance
					// below.
					Download();

					updater.manifest.State.Phase = BXUpdaterPhases.Validating;
					updater.manifest.Update();
				}

				// If validation is required.
				if(updater.manifest.State.Phase == BXUpdaterPhases.Validating)
				{
					Validate();

					updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
					updater.manifest.Update();
				}

				// If finalization of download is required.
				if(updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
				{
					FinalizeDownload();
				}

				// Reached both after all phases finish and when nothing newer was available.
				updateEventArgs.UpdateSucceeded = true;

				try {
					// Logging failures are swallowed so that they cannot turn a successful run
					// into a failed one.
					updater.Log.AddSuccess(BXUpdaterPhasesType.Downloading, updater.manifest.State.Phase, null, null);
				} catch {
				}
			}
			catch(ThreadAbortException)
			{
				// ResetAbort cancels the automatic rethrow of the abort. The thread runs the
				// finally block and then returns, so an aborted run neither updates
				// LastUpdateDownload nor raises the event.
				Thread.ResetAbort();
				return;
			}
			catch(Exception e)
			{
				// The exception is kept for handlers. ErrorMessage may already hold a more
				// specific text set by Download.
				updateEventArgs.FailureException = e;
				updateEventArgs.UpdateSucceeded = false;

				try {
					updater.Log.AddError(BXUpdaterPhasesType.Downloading, updater.manifest.State.Phase, e.ToString());
				} catch {
				}
			}
			finally
			{

				// Reset status.
				updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
				// This runs on success, failure and abort, so no intermediate phase stays
				// persisted once RunThread ends. The next run therefore starts with a fresh server
				// check.
				updater.manifest.State.Phase = BXUpdaterPhases.Complete;
				updater.manifest.State.UpdateFailureCount = 0;
				updater.manifest.State.UpdateFailureEncoutered = false;
				updater.manifest.State.DownloadSource = "";
				updater.manifest.State.DownloadDestination = "";
				updater.manifest.Update();
			}

			// Update statistics:
			try {
				// The timestamp is recorded for failed runs as well as successful ones.
				updater.Config.LastUpdateDownload = DateTime.Now;
				updater.Config.Update();
			} catch {
			}

			// Call event handlers.
			if(downloadCompleteEvent!=null) {
				// An empty ErrorMessage is replaced before dispatch, whatever the value of
				// UpdateSucceeded.
				if(updateEventArgs.ErrorMessage=="") updateEventArgs.ErrorMessage = "Unknown Error";
				// Handlers run on the worker thread while the caller of Start is still blocked in
				// Join.
				downloadCompleteEvent(this, updateEventArgs);
			}

			// Called from the worker itself, Stop aborts the current thread. Nothing follows this
			// line, so no work is lost.
			Stop();
		}

		/// <summary>
		/// Finalize download.
		/// </summary>
		private void FinalizeDownload()
		{
			updater.Log.AddMessage("BXDownloader.FinalizeDownload, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState);

			// Creates one storage entry per downloaded package, identified by the gzip file name
			// and listing what the description declared.
			BXUpdaterStorageFile file = new BXUpdaterStorageFile();
			file.fileName = Path.GetFileName(updater.manifest.State.DownloadDestination);
			// Null or empty lists leave the matching storage list as it is on the new entry.
			if (modules != null && modules.Count > 0)
			{
				if (file.modules == null) file.modules = new BXUpdaterList<BXUpdaterModule>();
				foreach (BXUpdaterModule module in modules) file.modules.Add(module);
			}
			if (languages != null && languages.Count > 0)
			{
				if (file.languages == null) file.languages = new BXUpdaterList<BXUpdaterLanguage>();
				foreach (BXUpdaterLanguage language in languages) file.languages.Add(language);
			}
			if (helps != null && helps.Count > 0)
			{
				if (file.helps == null) file.helps = new BXUpdaterList<BXUpdaterHelp>();
				foreach (BXUpdaterHelp help in helps) file.helps.Add(help);
			}
			if (updateSystemVersion != null)
			{
				if (file.updateSystem == null) file.updateSystem = new BXUpdaterList<BXUpdaterVersion>();
				file.updateSystem.Add(updateSystemVersion);
			}
			// The entry is appended and the storage is persisted at once, so the package is
			// registered even though the manifest is reset right afterwards.
			updater.Storage.Files.Add(file);
			updater.Storage.Update();
		}

		/// <summary>
		/// Validate the downloaded file.
		/// </summary>
		private void Validate()
		{
			updater.Log.AddMessage("BXDownloader.Validate, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState);

			GZipStream localGZip = null;
			int totalSize = 0;
			int totalFiles = 0;
			string dataDescription = null;

			// Validate downloaded file.
			try
			{
				// The package is a gzip stream of records. Each record is a 5-byte ASCII length,
				// then a header of that length reading "size|path", then size bytes of content.
				// For example, "   15" is followed by "1234|/bin/a.dll" and then 1234 content
				// bytes.
				localGZip = new GZipStream(File.Open(updater.manifest.State.DownloadDestination, FileMode.Open), CompressionMode.Decompress);
				int totalRead = 0;
				while (true)
				{

					int read = 0;

					// Header length:
					byte[] buffer = new byte[5];
					read = BXUpdaterUpdateSystem.ReadBlock(localGZip, buffer, 5);
					// Reading zero bytes at a record boundary is the normal end of the package.
					if (read == 0) break;
					totalRead += read;
					string fileSizeStr;
					ASCIIEncoding encoding1 = new ASCIIEncoding();
					fileSizeStr = encoding1.GetString(buffer);
					fileSizeStr = fileSizeStr.Trim();
					int fileSize;
					// Errors [01] to [08] each name a single failed structural check. A
					// non-numeric or negative header length fails as [01].
					if (!Int32.TryParse(fileSizeStr, out fileSize) || fileSize < 0) throw new Exception("Bad file format [01]");

					// Header of exactly one file:
					byte[] file = new byte[fileSize];
					read = BXUpdaterUpdateSystem.ReadBlock(localGZip, file, fileSize);
					if (read == 0 || read != fileSize) throw new Exception("Bad file format [02]");
					totalRead += read;
					string fileStr;
					ASCIIEncoding encoding2 = new ASCIIEncoding();
					fileStr = encoding2.GetString(file);
					// Tokens after the second are ignored. The size token is parsed before the
					// token count is checked, so a header without '|' usually fails as [03].
					string[] tokens = fileStr.Split(new char[] { '|' });
					int contentSize;
					if (!Int32.TryParse(tokens[0], out contentSize) || contentSize < 0) throw new Exception("Bad file format [03]");
					if (tokens.Length < 2) throw new Exception("Bad file format [04]");
					string contentPath = tokens[1];
					if (string.IsNullOrEmpty(contentPath)) throw new Exception("Bad file format [04]");

					// Accumulate:
					bool isDataDescription = dataDescriptionFilename.Equals(contentPath, StringComparison.InvariantCultureIgnoreCase);
					if (!isDataDescription)
					{
						totalSize += contentSize;
						totalFiles++;
					}
					if (contentSize > 0)
					{
						// Only the description's content is buffered. Other contents are read and
						// discarded, because here they are only measured.
						MemoryStream content = isDataDescription ? new MemoryStream() : null;
						byte[] block = new byte[downloadBlockSize];
						int remaining = contentSize;
						while (remaining > 0)
						{
							// Never asks for more than the remaining bytes, so reading stops
							// exactly at the next record's length field.
							read = localGZip.Read(block, 0, Math.Min(block.Length, remaining));
							// A stream that ends inside a record's content fails as [05].
							if (read <= 0) throw new Exception("Bad file format [05]");
							if (content != null) content.Write(block, 0, read);
							remaining -= read;
							totalRead += read;
						}
						if (content != null)
						{
							byte[] contentBytes = content.ToArray();
							// If several records carry the description path, the last one
							// overwrites the earlier ones.
							dataDescription = BXUpdaterHelper.GetStringFromByteArray(contentBytes, 0, contentBytes.Length, Encoding.UTF8);
						}
					}

				}
			}
			catch
			{
				if (localGZip != null) localGZip.Close();
				throw;
			}
			finally
			{
				if (localGZip != null) localGZip.Close();
			}

			// Check data description.
			if (String.IsNullOrEmpty(dataDescription)) throw new Exception("Bad file format [06]");
			ParseDataDescription(dataDescription);

			// Validate:
			if (!(numberOfFiles == totalFiles)) throw new Exception("Bad file format [07]");
			if (!(totalSizeOfFiles == totalSize)) throw new Exception("Bad file format [08]");

		}

		/// <summary>
		/// Reads the description XML, whose root is DATA. Any ERROR element aborts parsing;
		/// otherwise the counts and the module, language, help and update system lists are
		/// replaced.
		/// </summary>
		private void ParseDataDescription(string dataDescription)
		{
			#region Error check.

			if (String.IsNullOrEmpty(dataDescription)) throw new ArgumentNullException("dataDescription");

			#endregion

			StringReader reader = new StringReader(dataDescription);
			XPathDocument document = new XPathDocument(reader);
			if (document == null) throw new Exception("Bad file format [09]");
			XPathNavigator navigator = document.CreateNavigator();

			// Error:
			StringBuilder error = null;
			// Every ERROR element contributes a "[TYPE] text " entry, and the combined text is
			// thrown as a single exception.
			XPathNodeIterator nodesErr = navigator.Select("/DATA/ERROR");
			while (nodesErr.MoveNext())
			{
				if (error == null) error = new StringBuilder();
				error.AppendFormat("[{0}] {1} ", nodesErr.Current.GetAttribute("TYPE", ""), nodesErr.Current.Value);
			}
			if (error != null) throw new Exception(error.ToString());

			// Info:
			numberOfFiles = 0;
			totalSizeOfFiles = 0;
			XPathNavigator nodeInfo = navigator.SelectSingleNode("/DATA/FILES");
			if (nodeInfo != null)
			{
				string numberOfFilesStr = nodeInfo.GetAttribute("COUNT", "");
				string totalSizeOfFilesStr = nodeInfo.GetAttribute("SIZE", "");
				if (!Int32.TryParse(numberOfFilesStr, out numberOfFiles)) throw new Exception("Bad description format [10]");
				if (!Int32.TryParse(totalSizeOfFilesStr, out totalSizeOfFiles)) throw new Exception("Bad description format [11]");
				// When FILES is present, both its count and its size must be positive.
				if (!(numberOfFiles > 0)) throw new Exception("Bad description format [12]");
				if (!(totalSizeOfFiles > 0)) throw new Exception("Bad description format [13]");
			}

			// Update system version:
			updateSystemVersion = null;
			nodeInfo = navigator.SelectSingleNode("/DATA/UPDATE_SYSTEM");
			if (nodeInfo != null)
			{
				// Left null when there is no UPDATE_SYSTEM element, in which case FinalizeDownload
				// adds no update system entry.
				updateSystemVersion = new BXUpdaterVersion(nodeInfo.GetAttribute("VERSION", ""));
			}

			// Modules:
			modules = null;
			nodesErr = navigator.Select("/DATA/MODULES/MODULE");
			while (nodesErr.MoveNext())
			{
				if (modules == null) modules = new List<BXUpdaterModule>();
				BXUpdaterModule module = new BXUpdaterModule();
				// Module, language and help IDs are lowercased so stored entries use one case
				// whatever the server sends.
				module.moduleId = nodesErr.Current.GetAttribute("ID", "").ToLowerInvariant();
				module.name = nodesErr.Current.GetAttribute("NAME", "");
				module.description = nodesErr.Current.GetAttribute("DESCRIPTION", "");
				module.versions = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();
				// Each VERSION child becomes one entry in the module's versions, keyed by its
				// parsed ID.
				XPathNodeIterator nodesVer = nodesErr.Current.SelectChildren("VERSION", "");
				while (nodesVer.MoveNext())
				{
					BXUpdaterModule.BXVersion version = new BXUpdaterModule.BXVersion();
					version.version = new BXUpdaterVersion(nodesVer.Current.GetAttribute("ID", ""));
					version.description = "";
					XPathNodeIterator nodesDesc = nodesVer.Current.SelectChildren("DESCRIPTION", "");
					while (nodesDesc.MoveNext()) version.description += nodesDesc.Current.Value;
					nodesDesc = nodesVer.Current.SelectChildren("VERSION_CONTROL", "");
					while (nodesDesc.MoveNext())
					{
						// versionControl stays null for a version with no VERSION_CONTROL
						// children. Each child names another module and its version.
						if (version.versionControl == null) version.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();
						BXUpdaterModule.BXVersionControl versionControl = new BXUpdaterModule.BXVersionControl();
						versionControl.moduleId = nodesDesc.Current.GetAttribute("MODULE", "");
						versionControl.version = new BXUpdaterVersion(nodesDesc.Current.GetAttribute("VERSION", ""));
						version.versionControl.Add(versionControl);
					}
					module.versions.Add(version.version, version);
				}
				modules.Add(module);
			}

			// Languages:
			languages = null;
			nodesErr = navigator.Select("/DATA/LANGS/LANG");
			while (nodesErr.MoveNext())
			{
				if (languages == null) languages = new List<BXUpdaterLanguage>();
				BXUpdaterLanguage language = new BXUpdaterLanguage();
				// Each LANG element yields one language entry with an ID, a name and a version.
				language.languageId = nodesErr.Current.GetAttribute("ID", "").ToLowerInvariant();
				language.name = nodesErr.Current.GetAttribute("NAME", "");
				language.version = new BXUpdaterVersion(nodesErr.Current.GetAttribute("VERSION", ""));
				languages.Add(language);
			}

			// Helps:
			helps = null;
			nodesErr = navigator.Select("/DATA/HELPS/HELP");
			while (nodesErr.MoveNext())
			{
				if (helps == null) helps = new List<BXUpdaterHelp>();
				BXUpdaterHelp help = new BXUpdaterHelp();
				// Each HELP element yields one help entry, built the same way as a language entry.
				help.helpId = nodesErr.Current.GetAttribute("ID", "").ToLowerInvariant();
				help.name = nodesErr.Current.GetAttribute("NAME", "");
				help.version = new BXUpdaterVersion(nodesErr.Current.GetAttribute("VERSION", ""));
				helps.Add(help);
			}

		}

		#region  Downloading

		/// <summary>
		/// Start the download process.
		/// </summary>
		private void Download()
		{
			updater.Log.AddMessage("BXDownloader.Download, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState);

			// The first pass sleeps for zero seconds; every later pass waits
			// SecondsBetweenDownloadRetry.
			bool needRetry = true;
			int retryAttepmts = 0;
			int delayBetweenDownloads = 0;
			while (needRetry)
			{

				// Delay:
				Thread.Sleep(TimeSpan.FromSeconds(delayBetweenDownloads));
				delayBetweenDownloads = SecondsBetweenDownloadRetry;
				// With 3 attempts, failures on attempts 1 and 2 are swallowed and retried. A
				// failure on attempt 3 sets ErrorMessage and is rethrown to RunThread.
				retryAttepmts++;

				try
				{
					LoadUpdates(updater.manifest.State.DownloadSource, updater.manifest.State.DownloadDestination);
					needRetry = false;
				}
				catch (System.Net.WebException webException)
				{
					if (retryAttepmts >= DownloadRetryAttempts)
					{
						updateEventArgs.ErrorMessage = "Download of a new update from '" + updater.manifest.State.DownloadSource +
							"' failed with the network error:  " + webException.Message;
						throw webException;
					}
				}
				catch (System.IO.IOException fileException)
				{
					if (retryAttepmts >= DownloadRetryAttempts)
					{
						updateEventArgs.ErrorMessage = "Saving the new update to disk at '" + updater.manifest.State.DownloadDestination +
							"' failed with the following error:  " + fileException.Message;
						throw fileException;
					}
				}
				catch (Exception exception)
				{
					if (retryAttepmts >= DownloadRetryAttempts)
					{
						updateEventArgs.ErrorMessage = "Update failed with the following error:  '" +
							exception.Message + "'";
						throw exception;
					}
				}
			}
		}

		private int LoadUpdates(string downloadSource, string downloadDestination)
		{
			updater.Log.AddMessage("BXDownloader.LoadUpdates, Thread.Name="+Thread.CurrentThread.Name+", Thread.ThreadState="+Thread.CurrentThread.ThreadState+", downloadSource=" + downloadSource + ", downloadDestination=" + downloadDestination);

			FileStream localDownloadStream = null;
			HttpWebResponse httpResponse = null;
			try
			{
				// The request carries the URL, the configured language, and parameters describing
				// the locally downloaded versions.
				httpResponse = updater.Requester.Request(
					downloadSource, 
					updater.Config.Language,
					updater.GetRequestParametersData(updater.Config.Language, updater.GetDownloadedModulesVersions(), updater.GetDownloadedLanguagesVersions(), updater.GetDownloadedUpdaterVersion(), null, null)
				);

				byte[] read = new byte[downloadBlockSize];
				int downloadStreamRead;
				Stream serverDownloadStream = httpResponse.GetResponseStream();
				// FileMode.Create truncates any partial file from an earlier attempt, so every
				// retry writes the package from the beginning.
				localDownloadStream = File.Open(downloadDestination, FileMode.Create, FileAccess.Write);
				// Copies in chunks of downloadBlockSize until the response stream returns zero
				// bytes.
				while ((downloadStreamRead = serverDownloadStream.Read(read, 0, downloadBlockSize)) > 0)
				{
					localDownloadStream.Write(read, 0, downloadStreamRead);
				} 
			}
			catch
			{
				throw;
			}
			finally
			{
				// Both the file and the response are closed on success and on failure, so a retry
				// can reopen the same destination.
				if (localDownloadStream != null) localDownloadStream.Close();
				if (httpResponse != null) httpResponse.Close();
			}
			// Always returns 1; Download does not use the return value.
			return 1;
		}

		#endregion

		#endregion
	}
}
