/*
 * Installs downloaded updates for site modules and languages on a worker thread, moving through
 * phases held in the updater's manifest. Start records which modules and languages are wanted,
 * sets the state to Updating and runs RunThread. RunThread walks Complete, Validating, UnPacking,
 * Updating and Finalizing, calling manifest.Update after each phase, and each phase block runs
 * only when the recorded phase matches it. The maps of available updates come from the storage
 * file descriptions and are cached in fields that Validate, UnPack, Update and the result
 * collectors share. Whatever the outcome, the manifest is reset to Idle/Complete and the
 * completion event is raised.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Compression;
using System.IO;

using BXVersion = SiteUpdater.BXUpdaterModule.BXVersion;
using BXVersionControl = SiteUpdater.BXUpdaterModule.BXVersionControl;
using System.Web.Hosting;

namespace SiteUpdater
{
	/// <summary>
	/// Drives one update run at a time. A null RequiredModules or RequiredLanguages list in the
	/// manifest means no filter, and every method that walks the available updates skips only the
	/// keys missing from a non-null list.
	/// </summary>
	public class BXUpdaterModifier
	{
		/// <summary>
		/// Owner of the manifest, log, config, storage and update directory that every step reads
		/// and writes.
		/// </summary>
		private BXSiteUpdater updater;

		/// <summary>
		/// The single worker thread. Start refuses to begin while it is alive, and Stop aborts it
		/// and drops the reference.
		/// </summary>
		private Thread updaterThread;
		/// <summary>
		/// Reused for every run: RunThread fills in the result, the failure and the new versions,
		/// then passes it to OnUpdateSiteComplete.
		/// </summary>
		private BXUpdateSiteCompleteEventArgs updateEventArgs;

		/// <summary>
		/// Raised from RunThread on the worker thread once the manifest has been reset, whether the
		/// run succeeded or failed.
		/// </summary>
		internal event UpdateSiteCompleteEventHandler OnUpdateSiteComplete;
		internal delegate void UpdateSiteCompleteEventHandler(object sender, BXUpdateSiteCompleteEventArgs e);

		/// <summary>
		/// Module id, then versions newer than the installed one in ascending order, then the
		/// storage file name and its version info. It is built lazily, and Validate always rebuilds
		/// it.
		/// </summary>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> availableModulesUpdates;
		/// <summary>
		/// Language id, then the newer versions in ascending order, then the storage file that
		/// carries each one. UnPack always rebuilds it.
		/// </summary>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> availableLanguagesUpdates;

		public BXUpdaterModifier(BXSiteUpdater updater)
		{
			this.updater = updater;
			this.updateEventArgs = new BXUpdateSiteCompleteEventArgs();
		}

		/// <summary>
		/// Resumes with the module and language lists already in the manifest. The state is set to
		/// Updating first so that the overload's own Idle/Updating check passes.
		/// </summary>
		public void Start()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Start, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			if (this.updater.manifest.State.Type != BXUpdaterPhasesType.Idle && this.updater.manifest.State.Type != BXUpdaterPhasesType.Updating)
				return;

			this.updater.manifest.State.Type = BXUpdaterPhasesType.Updating;

			// Left null when the manifest has no list, which the overload stores back as null and
			// which means every available module.
			List<string> modules = null;
			if (this.updater.manifest.RequiredModules != null)
				modules = this.updater.manifest.RequiredModules.ToList();
			List<string> languages = null;
			if (this.updater.manifest.RequiredLanguages != null)
				languages = this.updater.manifest.RequiredLanguages.ToList();

			this.Start(modules, languages);
		}

		/// <summary>
		/// Returns without effect unless the manifest is Idle or Updating and no worker is alive.
		/// When it does start a run, the caller is blocked until that run has finished.
		/// </summary>
		public void Start(List<string> modules, List<string> languages)
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Start, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			if (this.updater.manifest.State.Type != BXUpdaterPhasesType.Idle && this.updater.manifest.State.Type != BXUpdaterPhasesType.Updating)
				return;

			if (this.updaterThread != null && this.updaterThread.IsAlive)
				return;

			// Marks the run as Updating before the thread exists, so a second caller is refused by
			// the state check.
			this.updater.manifest.State.Type = BXUpdaterPhasesType.Updating;

			// A copy of the caller's list goes into the manifest. Null clears the filter so that
			// all modules with updates are processed.
			if (modules != null)
				this.updater.manifest.RequiredModules = new BXUpdaterList<string>(modules);
			else
				this.updater.manifest.RequiredModules = null;

			if (languages != null)
				this.updater.manifest.RequiredLanguages = new BXUpdaterList<string>(languages);
			else
				this.updater.manifest.RequiredLanguages = null;

			// Written back before the thread starts, because RunThread and its phases read the
			// filters and state only from the manifest.
			this.updater.manifest.Update();

			// A finished Thread object cannot be started again, so a new one is created whenever
			// the old one is missing or no longer alive.
			if (this.updaterThread == null)
				this.updaterThread = new Thread(new ThreadStart(this.RunThread));
			else
			{
				if (!this.updaterThread.IsAlive)
					this.updaterThread = new Thread(new ThreadStart(this.RunThread));
			}
			this.updaterThread.Name = "Modifier Thread";

			//Запустим поток, только когда закончится предыдущий
			if (!this.updaterThread.IsAlive)
			{
				this.updater.Log.AddMessage("BXUpdaterModifier.Start, Thread Starting");
				// Start followed by Join runs the whole update synchronously from the caller's
				// point of view: Start returns only after RunThread has ended.
				this.updaterThread.Start();
				this.updaterThread.Join();
			}
		}

		/// <summary>
		/// Aborts a live worker and forgets it, so the next Start creates a fresh thread. RunThread
		/// calls this as its last step.
		/// </summary>
		public void Stop()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Stop, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			if (this.updaterThread != null && this.updaterThread.IsAlive)
			{
				this.updaterThread.Abort();
				this.updaterThread = null;
			}
		}

		/// <summary>
		/// The body of the worker thread. Phase blocks are checked in a fixed order, so a run
		/// begins at whatever phase the manifest records and continues from there. The finally
		/// block always returns the manifest to Idle/Complete and clears the filters.
		/// </summary>
		public void RunThread()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.RunThread, Thread.Name={0}, Thread.ThreadState={1}, updater.manifest.State.Phase={2}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState, this.updater.manifest.State.Phase));

			Dictionary<string, BXUpdaterVersion> updatedModules = null;
			Dictionary<string, BXUpdaterVersion> updatedLanguages = null;

			try
			{
				#region Initialise
					// Only a run starting from Complete performs initialisation. A resumed run
					// keeps its earlier DownloadDestination and failure counters.
					if (this.updater.manifest.State.Phase == BXUpdaterPhases.Complete)
					{
						//Проверим, нет ли у нас обноления Системы Обновлений
						if (this.updater.IsUpdateSystemUpdated())
							throw new Exception("Необходимо установить обновление системы обновлений");

						// The new download folder is named from DateTime.Now.ToBinary(), which
						// gives each run its own directory under UpdateDirectory. FinalizeModifier
						// later deletes this folder.
						this.updater.manifest.State.Phase = BXUpdaterPhases.Validating;
						this.updater.manifest.State.UpdateFailureCount = 0;
						this.updater.manifest.State.UpdateFailureEncoutered = false;
						this.updater.manifest.State.DownloadDestination = Path.Combine(this.updater.UpdateDirectory, string.Format("{0}", DateTime.Now.ToBinary()));
						this.updater.manifest.Update();
					}
				#endregion

				#region Validating
					if (this.updater.manifest.State.Phase == BXUpdaterPhases.Validating)
					{
						// Throws when a module needs another module at a version that is neither
						// installed nor part of this run. That leaves the phase at Validating, and
						// the catch below records the failure.
						this.Validate();

						this.updater.manifest.State.Phase = BXUpdaterPhases.UnPacking;
						this.updater.manifest.Update();
					}
				#endregion

				#region UnPacking
					if (this.updater.manifest.State.Phase == BXUpdaterPhases.UnPacking)
					{
						// Must run before Update, which reads the files that UnPack extracts into
						// DownloadDestination.
						this.UnPack();

						this.updater.manifest.State.Phase = BXUpdaterPhases.Updating;
						this.updater.manifest.Update();
					}
				#endregion

				#region Updating
					if (this.updater.manifest.State.Phase == BXUpdaterPhases.Updating)
					{
						// Copies files and runs scripts. If it throws, the phase is not advanced
						// and the run is reported as failed.
						this.Update();

						this.updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
						this.updater.manifest.Update();
					}
				#endregion

				#region Finalizing
					if (this.updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
					{
						this.FinalizeModifier();
					}
				#endregion

				// Both maps are computed here, while the manifest filters are still set. The
				// finally block clears those filters, and after that the maps would list every
				// module.
				this.updateEventArgs.UpdateSucceeded = true;
				updatedModules = this.GetUpdatedModules();
				updatedLanguages = this.GetUpdatedLanguages();

				// A logging failure is swallowed so that it cannot turn a successful update into a
				// reported failure.
				try
				{
					this.updater.Log.AddSuccess(BXUpdaterPhasesType.Updating, this.updater.manifest.State.Phase, updatedModules, updatedLanguages);
				}
				catch { }
			}
			catch (ThreadAbortException)
			{
				// ResetAbort stops the abort from being rethrown at the end of this catch. The
				// return skips the config stamp and the event, but the finally block still resets
				// the manifest.
				Thread.ResetAbort();
				return;
			}
			catch (Exception ex)
			{
				// Any phase failure ends up here. The exception is kept for event subscribers, and
				// the manifest still goes back to Idle through the finally block.
				this.updateEventArgs.FailureException = ex;
				this.updateEventArgs.UpdateSucceeded = false;

				try
				{
					this.updater.Log.AddError(BXUpdaterPhasesType.Updating, this.updater.manifest.State.Phase, ex.ToString());
				}
				catch { }
			}
			finally
			{
				// The filters are cleared and the state is reset however the run ended, so the
				// next Start begins a new run from the Initialise phase.
				if (this.updater.manifest.RequiredModules != null)
					this.updater.manifest.RequiredModules.Clear();
				this.updater.manifest.RequiredModules = null;
				if (this.updater.manifest.RequiredLanguages != null)
					this.updater.manifest.RequiredLanguages.Clear();
				this.updater.manifest.RequiredLanguages = null;

				this.updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
				this.updater.manifest.State.Phase = BXUpdaterPhases.Complete;
				this.updater.manifest.State.UpdateFailureCount = 0;
				this.updater.manifest.State.UpdateFailureEncoutered = false;
				this.updater.manifest.State.DownloadSource = "";
				this.updater.manifest.State.DownloadDestination = "";
				this.updater.manifest.Update();
			}

			try
			{
				// Stamped after success or failure alike. An error while saving the config is
				// ignored.
				this.updater.Config.LastUpdateInstall = DateTime.Now;
				this.updater.Config.Update();
			}
			catch { }

			#region Fire onComplete Event
				if (this.OnUpdateSiteComplete != null)
				{
					// On failure both dictionaries are still null, because they are assigned only
					// after every phase has succeeded.
					this.updateEventArgs.NewModuleVersions = updatedModules;
					this.updateEventArgs.NewLanguageVersions = updatedLanguages;

					if (this.updateEventArgs.ErrorMessage == "")
						this.updateEventArgs.ErrorMessage = "Unknown Error";

					this.OnUpdateSiteComplete(this, this.updateEventArgs);
				}
			#endregion

			//Стопаем модификатор
			this.Stop();
		}

		/// <summary>
		/// For each filtered module, reports the highest version that this run installed.
		/// SortedDictionary enumerates keys in ascending order, so the last key seen is the
		/// maximum. For example, keys 1.0.1 and 1.0.2 give 1.0.2.
		/// </summary>
		private Dictionary<string, BXUpdaterVersion> GetUpdatedModules()
		{
			Dictionary<string, BXUpdaterVersion> updatedModules = new Dictionary<string, BXUpdaterVersion>();

			if (this.availableModulesUpdates == null)
				this.availableModulesUpdates = GetAvailableModulesUpdates();
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> module in this.availableModulesUpdates)
			{
				if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(module.Key))
					continue;

				BXUpdaterVersion version = null;
				foreach (BXUpdaterVersion key in module.Value.Keys)
					version = key;
				updatedModules.Add(module.Key, version);
			}

			return updatedModules;
		}

		/// <summary>
		/// Same as GetUpdatedModules for languages: the last key of each ascending SortedDictionary
		/// is the newest version installed.
		/// </summary>
		private Dictionary<string, BXUpdaterVersion> GetUpdatedLanguages()
		{
			Dictionary<string, BXUpdaterVersion> updatedLanguages = new Dictionary<string, BXUpdaterVersion>();

			if (this.availableLanguagesUpdates == null)
				this.availableLanguagesUpdates = GetAvailableLanguagesUpdates();
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> language in this.availableLanguagesUpdates)
			{
				if (this.updater.manifest.RequiredLanguages != null && !this.updater.manifest.RequiredLanguages.Contains(language.Key))
					continue;

				BXUpdaterVersion version = null;
				foreach (BXUpdaterVersion key in language.Value.Keys)
					version = key;
				updatedLanguages.Add(language.Key, version);
			}

			return updatedLanguages;
		}

		/// <summary>
		/// Removes storage data that the current modules and languages no longer need, then deletes
		/// this run's extraction folder recursively. The lists passed on hold the keys of the
		/// currently installed versions that fall within the filters. A list stays null when
		/// nothing qualifies.
		/// </summary>
		private void FinalizeModifier()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.FinalizeModifier, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			#region Create Actual Modules List
				Dictionary<string, BXUpdaterVersion> currentModules = BXUpdaterModuleManager.GetCurrentVersions();
				List<string> actualModules = null;
				if (currentModules != null)
				{
					foreach (KeyValuePair<string, BXUpdaterVersion> module in currentModules)
					{
						if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(module.Key))
							continue;

						if (actualModules == null)
							actualModules = new List<string>();
						actualModules.Add(module.Key);
					}
				}
			#endregion

			#region Create Actual Languages List
				Dictionary<string, BXUpdaterVersion> currentLanguages = BXUpdaterModuleManager.GetCurrentLangVersions();
				List<string> actualLanguages = null;
				if (currentLanguages != null)
				{
					foreach (KeyValuePair<string, BXUpdaterVersion> language in currentLanguages)
					{
						if (this.updater.manifest.RequiredLanguages != null && !this.updater.manifest.RequiredLanguages.Contains(language.Key))
							continue;

						if (actualLanguages == null)
							actualLanguages = new List<string>();
						actualLanguages.Add(language.Key);
					}
				}
			#endregion

			// The folder is deleted only after RemoveOldData returns. If either call throws,
			// RunThread treats the run as failed.
			this.updater.Storage.RemoveOldData(actualModules, actualLanguages, null, false);
			Directory.Delete(this.updater.manifest.State.DownloadDestination, true);
		}

		/// <summary>
		/// Runs in three stages. First it copies every filtered module's files. Then it runs SQL
		/// and custom commands, but only once all copies have succeeded. Finally it moves the
		/// language files into place.
		/// </summary>
		private void Update()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Update, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			#region Update Modules
			if (this.availableModulesUpdates == null)
				this.availableModulesUpdates = GetAvailableModulesUpdates();

			// If the installed list cannot be read, it stays null, and every module is then
			// treated as installed, including its install/system and install/bin files.
			List<string> installedModules = null;
			try
			{  installedModules = GetInstalledModules();  }
			catch {}

			try
			{
				foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> module in this.availableModulesUpdates)
				{
					if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(module.Key))
						continue;

					#region Update Module Files
						bool updateInstallation = true;
						// The comparison is done in lower case because GetInstalledModules
						// lower-cases every name it returns.
						if (installedModules != null && !installedModules.Contains(module.Key.ToLowerInvariant()))
							updateInstallation = false;
						this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Update, Module {0} is {1}", module, (updateInstallation) ? "installed" : "not installed"));
						this.UpdateModuleFiles(module.Key, updateInstallation);
					#endregion
				}
			}
			catch (Exception ex)
			{
				this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Update, COPY ERROR: {0}{1}", ex.Message, (ex.InnerException != null) ? " (" +  ex.InnerException.Message + ")" : ""));

				//Если ошибка при обновлении, то нам надо восстановиться из резервной копии
				if (this.updater.Config.SafeUpdating && Directory.Exists(Path.Combine(this.updater.UpdateDirectory, "__update_backup")))
				{
					// If SafeUpdating is on and a backup folder exists, a failed copy moves the
					// backup back over the site root before the error is rethrown.
					this.updater.Log.AddMessage("BXUpdaterModifier.Update, Try restore from backup");

					BXUpdaterHelper.CopyDirectory(
						Path.Combine(this.updater.UpdateDirectory, "__update_backup"),
						BXUpdaterHelper.MapPath("~"),
						BXUpdaterHelper.BXCopyType.Recursive,
						BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null, false, true
					);
				}
				// Rethrowing stops the SQL, command and language stages, and RunThread reports the
				// failure.
				throw;
			}
			finally
			{
				//Если резервное копирование успешно завершилось, то удалим ее
				if (this.updater.Config.SafeUpdating && Directory.Exists(Path.Combine(this.updater.UpdateDirectory, "__update_backup")))
					Directory.Delete(Path.Combine(this.updater.UpdateDirectory, "__update_backup"), true);
			}

			// The scripts run only after the copy loop has finished without error. They run module
			// by module, in dictionary order, SQL first and then commands.
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> module in this.availableModulesUpdates)
			{
				if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(module.Key))
					continue;

				#region Execute SQL & Custom Commands
					this.ExecuteSql(module.Key);
					this.ExecuteCustomCommand(module.Key);
				#endregion
			}
			#endregion

			#region Update Languages
			// Reused if Validate or UnPack has already built it. Otherwise it is built from the
			// storage files.
			if (this.availableLanguagesUpdates == null)
				this.availableLanguagesUpdates = GetAvailableLanguagesUpdates();
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> language in this.availableLanguagesUpdates)
			{
				if (this.updater.manifest.RequiredLanguages != null && !this.updater.manifest.RequiredLanguages.Contains(language.Key))
					continue;

				#region Update Language Files
					// Throws if the downloaded folder __lang/<language> does not exist, because
					// UpdateLanguageFiles lists its directories without checking for it first.
					this.UpdateLanguageFiles(language.Key);
				#endregion
			}
			#endregion
		}

		/// <summary>
		/// Returns the lower-cased names of the modules that both have a current version and appear
		/// in the database list. For example, current {Main, Blog} and database {main} give {main}.
		/// Database names are matched exactly, so they must already be in lower case to match.
		/// </summary>
		private List<string> GetInstalledModules()
		{
			List<string> list = new List<string>();

			Dictionary<string, BXUpdaterVersion> versions = BXUpdaterModuleManager.GetCurrentVersions();
			foreach (string module in versions.Keys)
				if (!String.IsNullOrEmpty(module))
					list.Add(module.ToLowerInvariant());

			List<string> db = BXUpdaterHelper.GetModulesFromDB();
			// Keeps only the names found in the database list, as an intersection.
			list.RemoveAll(delegate(string value) { return !db.Contains(value); });

			return list;
		}

		/// <summary>
		/// Moves the extracted language tree into place. Each subfolder under modules/ goes to
		/// ModulesPath/&lt;module&gt;, but only for modules that have a current version. Every
		/// other top-level folder goes under NordenexPath.
		/// </summary>
		private void UpdateLanguageFiles(string language)
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.UpdateLanguageFiles, language={0}", language));

			string langPath = Path.Combine(Path.Combine(this.updater.manifest.State.DownloadDestination, "__lang"), language);
			// Looked up with the folder name in lower case, so a module whose version key is not
			// in lower case gets no language files.
			Dictionary<string, BXUpdaterVersion> availableModules = BXUpdaterModuleManager.GetCurrentVersions();

			string[] dirs = Directory.GetDirectories(langPath);
			if (dirs.Length > 0)
			{
				foreach (string dir in dirs)
				{
					// The folder name is compared case-insensitively by lower-casing it, so both
					// Modules and modules select the per-module branch.
					if (Path.GetFileName(dir).ToLowerInvariant() == "modules")
					{
						string[] modules = Directory.GetDirectories(dir);
						if (modules.Length > 0)
						{
							foreach (string module in modules)
							{
								if (availableModules.ContainsKey(Path.GetFileName(module).ToLowerInvariant()))
								{
									this.updater.Log.AddMessage(string.Format(
										"BXUpdaterModifier.UpdateLanguageFiles, BXUpdaterHelper.CopyDirectory({0}, {1}, {2}, {3}, null);",
										module, Path.Combine(BXUpdaterModuleManager.ModulesPath, Path.GetFileName(module)), BXUpdaterHelper.BXCopyType.Recursive.ToString(), BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString())
									);
									BXUpdaterHelper.CopyDirectory(
										module,
										Path.Combine(BXUpdaterModuleManager.ModulesPath, Path.GetFileName(module)),
										BXUpdaterHelper.BXCopyType.Recursive,
										BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null);
								}
							}
						}
					}
					else
					{
						this.updater.Log.AddMessage(string.Format(
							"BXUpdaterModifier.UpdateLanguageFiles, BXUpdaterHelper.CopyDirectory({0}, {1}, {2}, {3}, null);",
							dir, Path.Combine(BXUpdaterModuleManager.NordenexPath, Path.GetFileName(dir)), BXUpdaterHelper.BXCopyType.Recursive.ToString(), BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString())
						);
						// Non-module language folders are moved with overwrite under NordenexPath,
						// keeping the folder's own name.
						BXUpdaterHelper.CopyDirectory(dir, Path.Combine(BXUpdaterModuleManager.NordenexPath, Path.GetFileName(dir)), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null);
					}
				}
			}
		}

		/// <summary>
		/// Runs the module's top-level *.sqlupdater files in ascending version order. The first
		/// non-empty result from BXUpdaterHelper.ExecuteSql is thrown as an exception, and later
		/// files are not run.
		/// </summary>
		private void ExecuteSql(string module)
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.ExecuteSql, module={0}", module));

			string modulePath = Path.Combine(this.updater.manifest.State.DownloadDestination, module);

			string[] files = Directory.GetFiles(modulePath, "*.sqlupdater");
			if (files.Length > 0)
			{
				#region Prepare Commands
					SortedDictionary<BXUpdaterVersion, string> commands = new SortedDictionary<BXUpdaterVersion, string>();
					foreach (string file in files)
					{
						string fileName = Path.GetFileName(file);
						int start = fileName.IndexOf('.');
						// The version is the text between the first dot and the extension. For
						// main.1.2.3.sqlupdater (21 characters), start is 4 and the length is 21 -
						// 11 - 4 - 1 = 5, which gives 1.2.3.
						fileName = fileName.Substring(start + 1, fileName.Length - ".sqlupdater".Length - start - 1);
						// Two files that parse to the same version make Add throw, which fails the
						// run before any script in this module executes.
						commands.Add(new BXUpdaterVersion(fileName), file);
					}
				#endregion

				foreach (KeyValuePair<BXUpdaterVersion, string> pair in commands)
				{
					this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.ExecuteSql, file={0}", pair.Value));

					string commandText = File.ReadAllText(pair.Value);
					// A null or empty result is treated as success.
					string result = BXUpdaterHelper.ExecuteSql(commandText);
					if (!String.IsNullOrEmpty(result))
						throw new Exception(result);
				}
			}
		}

		/// <summary>
		/// Same scheme as ExecuteSql for *.command files. Each file's text is run by
		/// ExecuteCustomCommands with the module's download folder as the second argument, and the
		/// first non-empty result aborts.
		/// </summary>
		private void ExecuteCustomCommand(string module)
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.ExecuteCustomCommand, module={0}", module));

			string modulePath = Path.Combine(this.updater.manifest.State.DownloadDestination, module);

			string[] files = Directory.GetFiles(modulePath, "*.command");
			if (files.Length > 0)
			{
				#region Prepare Commands
					SortedDictionary<BXUpdaterVersion, string> commands = new SortedDictionary<BXUpdaterVersion, string>();
					foreach (string file in files)
					{
						string fileName = Path.GetFileName(file);
						int start = fileName.IndexOf('.');
						// Strips the first dot segment and the .command suffix. For
						// main.2.0.command (16 characters), start is 4 and the length is 16 - 8 -
						// 4 - 1 = 3, which gives 2.0.
						fileName = fileName.Substring(start + 1, fileName.Length - ".command".Length - start - 1);
						commands.Add(new BXUpdaterVersion(fileName), file);
					}
				#endregion

				foreach (KeyValuePair<BXUpdaterVersion, string> pair in commands)
				{
					this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.ExecuteCustomCommand, file={0}", pair.Value));

					string commandText = File.ReadAllText(pair.Value);
					string result = BXUpdaterHelper.ExecuteCustomCommands(commandText, modulePath);
					if (!String.IsNullOrEmpty(result))
						throw new Exception(result);
				}
			}
		}

		/// <summary>
		/// Copies the extracted module into ModulesPath/&lt;module&gt;, passing patterns that match
		/// the version-numbered .sqlupdater and .command scripts so they are not copied. For
		/// installed modules, it then copies install/system into NordenexPath and install/bin into
		/// the site's bin folder. SafeUpdating is passed through to every copy.
		/// </summary>
		private void UpdateModuleFiles(string module, bool updateInstallation)
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.UpdateModuleFiles, module={0}", module));

			string modulePath = Path.Combine(this.updater.manifest.State.DownloadDestination, module);

			this.updater.Log.AddMessage(string.Format(
				"BXUpdaterModifier.UpdateModuleFiles, BXUpdaterHelper.CopyDirectory({0}, {1}, {2}, {3}, new string[] {{ @\"\\d\\.sqlupdater\" }}, {4}, false);",
				modulePath, Path.Combine(BXUpdaterModuleManager.ModulesPath, module), BXUpdaterHelper.BXCopyType.Recursive.ToString(), BXUpdaterHelper.BXCopyMode.CopyWithOverwrite.ToString(), this.updater.Config.SafeUpdating.ToString())
			);
			BXUpdaterHelper.CopyDirectory(
				modulePath, Path.Combine(BXUpdaterModuleManager.ModulesPath, module), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.CopyWithOverwrite,
				new string[] { @"\d\.sqlupdater", @"\d\.command" }, this.updater.Config.SafeUpdating, false
			);

			// Modules that are not installed get only their module folder updated. Their
			// installation payload is left in the download folder.
			if (updateInstallation)
			{
				// A missing install/system or install/bin folder is skipped rather than treated as
				// an error.
				string instPath = Path.Combine(modulePath, "install/system");
				if (Directory.Exists(instPath))
				{
					this.updater.Log.AddMessage(string.Format(
						"BXUpdaterModifier.UpdateModuleFiles, BXUpdaterHelper.CopyDirectory({0}, {1}, {2}, {3}, new string[] {{ @\"\\d\\.sqlupdater\" }}, {4}, false);",
						instPath, BXUpdaterModuleManager.NordenexPath, BXUpdaterHelper.BXCopyType.Recursive.ToString(), BXUpdaterHelper.BXCopyMode.CopyWithOverwrite.ToString(), this.updater.Config.SafeUpdating.ToString())
					);
					BXUpdaterHelper.CopyDirectory(
						instPath, BXUpdaterModuleManager.NordenexPath, BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.CopyWithOverwrite,
						new string[] { @"\d\.sqlupdater", @"\d\.command" }, this.updater.Config.SafeUpdating, false
					);
				}

				instPath = Path.Combine(modulePath, "install/bin");
				if (Directory.Exists(instPath))
				{
					this.updater.Log.AddMessage(string.Format(
						"BXUpdaterModifier.UpdateModuleFiles, BXUpdaterHelper.CopyDirectory({0}, {1}, {2}, {3}, null, {4}, false);",
						instPath, Path.Combine(BXUpdaterModuleManager.RootPath, "bin"), BXUpdaterHelper.BXCopyType.Recursive.ToString(), BXUpdaterHelper.BXCopyMode.CopyWithOverwrite.ToString(), this.updater.Config.SafeUpdating.ToString())
					);
					BXUpdaterHelper.CopyDirectory(
						instPath, Path.Combine(BXUpdaterModuleManager.RootPath, "bin"), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.CopyWithOverwrite,
						null, this.updater.Config.SafeUpdating, false
					);
				}
			}
		}

		/// <summary>
		/// Collects the version requirements that the pending updates declare on other modules. A
		/// requirement is dropped when the installed version or an update in this run already
		/// reaches it. Whatever remains becomes one exception listing each module pair. For
		/// example, if A needs B 2.0 while B is installed at 1.5 with updates 1.8 and 2.1
		/// available, 2.0 is above 1.5 and so is kept at first, but 2.0 &lt;= 2.1 removes it.
		/// </summary>
		private void Validate()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.Validate, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			// versions we need to check
			// module, requireModule, requireVersion
			Dictionary<string, Dictionary<string, List<BXUpdaterVersion>>> checkVersions = new Dictionary<string, Dictionary<string, List<BXUpdaterVersion>>>();

			// Always rebuilt here, so a run works from the storage contents as they stand when
			// validation starts. UnPack and Update reuse this result.
			this.availableModulesUpdates = GetAvailableModulesUpdates();
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> module in this.availableModulesUpdates)
			{
				if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(module.Key))
					continue;

				foreach (KeyValuePair<BXUpdaterVersion, Dictionary<string, BXVersion>> version in module.Value)
				{
					foreach (KeyValuePair<string, BXVersion> first in version.Value)
					{
						// Each version maps to exactly one storage file, because
						// GetAvailableModulesUpdates skips duplicates, so the break below only
						// reads that entry.
						if (first.Value.versionControl != null && first.Value.versionControl.Count > 0)
						{
							if (!checkVersions.ContainsKey(module.Key))
								checkVersions.Add(module.Key, new Dictionary<string, List<BXUpdaterVersion>>());

							foreach (BXVersionControl versionControl in first.Value.versionControl)
							{
								if (!checkVersions[module.Key].ContainsKey(versionControl.moduleId))
									checkVersions[module.Key].Add(versionControl.moduleId, new List<BXUpdaterVersion>());
								checkVersions[module.Key][versionControl.moduleId].Add(versionControl.version);
							}
						}
						break;
					}
				}
			}

			// First pass: a required version is kept only when it is strictly greater than the
			// installed one. A list that becomes empty is replaced with null, which later passes
			// treat as satisfied.
			Dictionary<string, BXUpdaterVersion> currentModules = BXUpdaterModuleManager.GetCurrentVersions();
			foreach (KeyValuePair<string, Dictionary<string, List<BXUpdaterVersion>>> module in checkVersions)
			{
				foreach (KeyValuePair<string, BXUpdaterVersion> required in currentModules)
				{
					if (module.Value.ContainsKey(required.Key))
					{
						List<BXUpdaterVersion> checkVersion = new List<BXUpdaterVersion>();
						foreach (BXUpdaterVersion version in module.Value[required.Key])
						{
							if (version > required.Value)
								checkVersion.Add(version);
						}

						checkVersions[module.Key][required.Key].Clear();
						if (checkVersion.Count > 0)
							checkVersions[module.Key][required.Key] = checkVersion;
						else
							checkVersions[module.Key][required.Key] = null;
					}
				}

				// Second pass, limited to modules inside the filter: a requirement survives only
				// if it is greater than every update version available for the required module in
				// this run.
				foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> required in this.availableModulesUpdates)
				{
					if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(required.Key))
						continue;

					// A null list means the requirement was already satisfied in the first pass,
					// so it is skipped.
					if (module.Value.ContainsKey(required.Key) && module.Value[required.Key] != null)
					{
						List<BXUpdaterVersion> checkVersion = new List<BXUpdaterVersion>();
						foreach (BXUpdaterVersion version in module.Value[required.Key])
						{
							bool allow = true;
							foreach (KeyValuePair<BXUpdaterVersion, Dictionary<string, BXVersion>> value in required.Value)
							{
								if (version <= value.Key)
								{
									allow = false;
									break;
								}
							}
							if (allow)
								checkVersion.Add(version);
						}
						checkVersions[module.Key][required.Key].Clear();
						if (checkVersion.Count > 0)
							checkVersions[module.Key][required.Key] = checkVersion;
						else
							checkVersions[module.Key][required.Key] = null;
					}
				}
			}

			// Any non-null, non-empty list left after both passes is reported. No message means
			// validation passed.
			StringBuilder missingRequirements = new StringBuilder();
			foreach (KeyValuePair<string, Dictionary<string, List<BXUpdaterVersion>>> module in checkVersions)
			{
				foreach (KeyValuePair<string, List<BXUpdaterVersion>> requireModule in module.Value)
				{
					if (requireModule.Value != null && requireModule.Value.Count > 0)
					{
						missingRequirements.AppendFormat("Модулю {0} для установки обновления необходим обновленный модуль {1}. ", module.Key, requireModule.Key);
					}
				}
			}
			string result = missingRequirements.ToString();
			if (!String.IsNullOrEmpty(result))
				throw new Exception(result);
		}

		/// <summary>
		/// Extracts the filtered modules and languages from their storage archives into
		/// DownloadDestination. For modules, an archive is extracted once for each run of
		/// consecutive versions that share it. For languages, only the archive holding the newest
		/// version is extracted.
		/// </summary>
		private void UnPack()
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.UnPack, Thread.Name={0}, Thread.ThreadState={1}", System.Threading.Thread.CurrentThread.Name, System.Threading.Thread.CurrentThread.ThreadState));

			#region Extract Modules
			if (this.availableModulesUpdates == null)
				this.availableModulesUpdates = GetAvailableModulesUpdates();

			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> module in this.availableModulesUpdates)
			{
				if (this.updater.manifest.RequiredModules != null && !this.updater.manifest.RequiredModules.Contains(module.Key))
					continue;

				string storageFile = "";
				foreach (KeyValuePair<BXUpdaterVersion, Dictionary<string, BXVersion>> version in module.Value)
				{
					foreach (KeyValuePair<string, BXVersion> first in version.Value)
					{
						#region Execute Update File
						// Consecutive versions in ascending order that come from the same storage
						// file (compared case-insensitively) cause a single extraction. A change
						// of file triggers another extraction, and files extracted later overwrite
						// earlier ones.
						if (string.IsNullOrEmpty(storageFile) || !storageFile.Equals(first.Key, StringComparison.InvariantCultureIgnoreCase))
							this.ExtractUpdateFromStorage("module", first.Key, module.Key);
						#endregion
						storageFile = first.Key;
						break;
					}
				}
			}
			#endregion

			#region Extract Languages
			// Always rebuilt, because Validate builds only the module map.
			this.availableLanguagesUpdates = GetAvailableLanguagesUpdates();

			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> language in this.availableLanguagesUpdates)
			{
				if (this.updater.manifest.RequiredLanguages != null && !this.updater.manifest.RequiredLanguages.Contains(language.Key))
					continue;

				string storageFile = "";
				foreach (KeyValuePair<BXUpdaterVersion, string> version in language.Value)
					storageFile = version.Value;
				this.ExtractUpdateFromStorage("language", storageFile, language.Key);
			}
			#endregion
		}

		/// <summary>
		/// Reads a gzip archive made of repeated records. Each record is a 5-byte ASCII decimal
		/// header length, then an ASCII header "size|path", then size bytes of data. It writes only
		/// the entries whose path lies under this module's folder for the given type. A zero-byte
		/// read where a length is expected ends the archive, and any other short read throws.
		/// </summary>
		private void ExtractUpdateFromStorage(string type, string storageFile, string module)
		{
			this.updater.Log.AddMessage(string.Format("BXUpdaterModifier.ExtractUpdateFromStorage, storageFile={0}, module={1}", storageFile, module));

			GZipStream gzipStream = null;
			try
			{
				gzipStream = new GZipStream(File.Open(Path.Combine(this.updater.UpdateDirectory, storageFile), FileMode.Open), CompressionMode.Decompress);
				int total = 0;
				while (true)
				{
					#region Read File Size

					// Padded to 5 characters and trimmed before parsing. For example, "   14"
					// announces a 14-byte header such as "120|main/a.txt".
					byte[] fileSize = new byte[5];
					int readed = BXUpdaterUpdateSystem.ReadBlock(gzipStream, fileSize, 5);
					if (readed == 0)
					{
						break;
					}
					else
					{
						total += readed;

						string fileSizeStr;

						ASCIIEncoding asen = new ASCIIEncoding();
						fileSizeStr = asen.GetString(fileSize);
						fileSizeStr = fileSizeStr.Trim();
						int fileSizeInt;
						// A length field that cannot be parsed as an integer means the stream is
						// corrupt or misaligned, so extraction stops.
						if (!int.TryParse(fileSizeStr, out fileSizeInt))
							throw new Exception("Bad file format [01]");

						#endregion

						#region Read Header

						byte[] header = new byte[fileSizeInt];
						readed = BXUpdaterUpdateSystem.ReadBlock(gzipStream, header, fileSizeInt);
						if (readed == 0 || readed != fileSizeInt)
							throw new Exception("Bad file format [02]");
						else
						{
							total += readed;

							string strHeader;

							ASCIIEncoding headerEncoding = new ASCIIEncoding();
							strHeader = headerEncoding.GetString(header);
							// The header text is split on '|'. The first part is the data size and
							// the second is the relative path.
							string[] parts = strHeader.Split('|');

							int fileDataSize;
							if (!int.TryParse(parts[0], out fileDataSize))
								throw new Exception("Bad file format [03]");
							string fileDataPath = parts[1];
							if (String.IsNullOrEmpty(fileDataPath))
								throw new Exception("Bad file format [04]");
							#endregion

							#region Write Data

							// An entry with size zero creates no file. Only its header is
							// consumed.
							if (fileDataSize > 0)
							{
								byte[] fileData = new byte[fileDataSize];
								readed = BXUpdaterUpdateSystem.ReadBlock(gzipStream, fileData, fileDataSize);
								if (readed == 0 || readed != fileDataSize)
									throw new Exception("Bad file format [05]");
								else
								{
									total += readed;

									// The path is normalised before the prefix checks, so the
									// separator in the expected prefixes is
									// Path.DirectorySeparatorChar.
									fileDataPath = BXUpdaterHelper.NormalizePath(fileDataPath, true);

									if (type.Equals("module", StringComparison.InvariantCultureIgnoreCase))
									{
										// Module archives may hold several modules. Entries
										// outside <module>/ are read, so the stream stays aligned,
										// and then discarded.
										if (fileDataPath.StartsWith(String.Format("{0}{1}", module, Path.DirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
										{
											// Every write goes through GetExtractionPath, which
											// rejects a path that would resolve outside
											// DownloadDestination.
											string filePath = GetExtractionPath(this.updater.manifest.State.DownloadDestination, fileDataPath);
											BXUpdaterHelper.CheckDirectoryPath(Path.GetDirectoryName(filePath));
											BXUpdaterHelper.CreateFile(filePath, fileData);
										}
									}
									else if (type.Equals("language", StringComparison.InvariantCultureIgnoreCase))
									{
										// Language entries are taken only from __lang/<language>/,
										// which is the layout that UpdateLanguageFiles reads.
										if (fileDataPath.StartsWith(String.Format("__lang{0}{1}{2}", Path.DirectorySeparatorChar, module, Path.DirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
										{
											string filePath = GetExtractionPath(this.updater.manifest.State.DownloadDestination, fileDataPath);
											BXUpdaterHelper.CheckDirectoryPath(Path.GetDirectoryName(filePath));
											BXUpdaterHelper.CreateFile(filePath, fileData);
										}
									}
									else if (type.Equals("help", StringComparison.InvariantCultureIgnoreCase))
									{
										if (fileDataPath.StartsWith(String.Format("__help{0}{1}{2}", Path.DirectorySeparatorChar, module, Path.DirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
										{
											string filePath = GetExtractionPath(this.updater.manifest.State.DownloadDestination, fileDataPath);
											BXUpdaterHelper.CheckDirectoryPath(Path.GetDirectoryName(filePath));
											BXUpdaterHelper.CreateFile(filePath, fileData);
										}
									}
								}
							}
							#endregion

						}
					}
				}
			}
			catch
			{
				// The stream is closed before the error is rethrown, and the finally block closes
				// it again.
				if (gzipStream != null)
					gzipStream.Close();
				throw;
			}
			finally
			{
				if (gzipStream != null)
					gzipStream.Close();
			}
		}

		private static string GetExtractionPath(string baseDirectory, string relativePath)
		{
			string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Bad file format [06]");
			return fullPath;
		}

		/// <summary>
		/// Получаем список модулей доступных для обновления
		/// </summary>
		/// <returns>module => version => file => version_info</returns>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> GetAvailableModulesUpdates()
		{
			// Collects, for each module, every version that is newer than the installed one, or
			// every version when the module is not installed. When several storage files offer the
			// same version, the file that comes first in Storage.Files wins, so each inner
			// dictionary holds exactly one file.
			Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>> list = new Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXVersion>>>();

			Dictionary<string, BXUpdaterVersion> availableModules = BXUpdaterModuleManager.GetCurrentVersions();
			if (this.updater.Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile dataFile in this.updater.Storage.Files)
				{
					if (dataFile.modules != null)
					{
						foreach (BXUpdaterModule module in dataFile.modules)
						{
							if (module.versions != null)
							{
								foreach (KeyValuePair<BXUpdaterVersion, BXVersion> value in module.versions)
								{
									// A module missing from the current versions counts as
									// installable at any offered version.
									if ((availableModules.ContainsKey(module.moduleId) && availableModules[module.moduleId] < value.Key) || !availableModules.ContainsKey(module.moduleId))
									{
										if (!list.ContainsKey(module.moduleId))
											list.Add(module.moduleId, new SortedDictionary<BXUpdaterVersion,Dictionary<string,BXVersion>>());
										// Only the first file for a given version is recorded, and
										// later files with that version are ignored.
										if (!list[module.moduleId].ContainsKey(value.Key))
										{
											list[module.moduleId].Add(value.Key, new Dictionary<string, BXVersion>());
											list[module.moduleId][value.Key].Add(dataFile.fileName, value.Value);
										}
									}
								}
							}
						}
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Получаем список языков
		/// </summary>
		/// <returns>Список доступных языков для обновления</returns>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> GetAvailableLanguagesUpdates()
		{
			// Collects, for each language, the versions offered by storage that are newer than the
			// current one, or all of them when the language is not installed. Each version maps to
			// the first storage file that lists it.
			Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> list = new Dictionary<string, SortedDictionary<BXUpdaterVersion, string>>();

			Dictionary<string, BXUpdaterVersion> availableLanguages = BXUpdaterModuleManager.GetCurrentLangVersions();
			if (this.updater.Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile dataFile in this.updater.Storage.Files)
				{
					if (dataFile.languages != null)
					{
						foreach (BXUpdaterLanguage language in dataFile.languages)
						{
							// Same newer-or-not-installed rule as for modules, compared with the
							// language versions reported by GetCurrentLangVersions.
							if ((availableLanguages.ContainsKey(language.languageId) && availableLanguages[language.languageId] < language.version) || !availableLanguages.ContainsKey(language.languageId))
							{
								if (!list.ContainsKey(language.languageId))
									list.Add(language.languageId, new SortedDictionary<BXUpdaterVersion,string>());
								// The first file for a version wins, and repeats in later storage
								// files are skipped.
								if (!list[language.languageId].ContainsKey(language.version))
									list[language.languageId].Add(language.version, dataFile.fileName);
							}
						}
					}
				}
			}

			return list;
		}
	}
}
