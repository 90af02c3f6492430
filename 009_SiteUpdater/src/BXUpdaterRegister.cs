/*
 * Runs registration against the update server as a sequence of steps, each saved to the updater's
 * manifest state. Start marks the manifest as Register, runs RunThread on a worker thread and
 * waits for it. RunThread fetches a server manifest, then downloads a gzip package, unpacks it
 * into a folder, and moves its bin and main folders into the site. After each step it records the
 * next phase and saves the manifest, and every step checks the saved phase, so a run that restarts
 * from a saved phase continues there. Whatever the outcome, the finally block returns the manifest
 * to Idle/Complete and clears the download paths. The result then goes to OnRegisterComplete
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Data;
using System.Text;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SiteUpdater
{
	internal enum BXCryptoKeyType
	{
		Encryption, // 0 
		Validation, // 1 
		IV, // 2 
	}

	public enum BXUpdaterSiteEncodeType
	{
		Demo, // 0 
		Encoded, // 1 
		Source, // 2 
	}

	/// <summary>
	/// RunThread follows these values in its own order, not in numeric order: Complete, Downloading
	/// (1), UnPacking (4), Updating (5), Finalizing (3).
	/// </summary>
	public enum BXUpdaterPhases
	{
		Complete, // 0 
		Downloading, // 1 
		Validating, // 2 
		Finalizing, // 3 
		UnPacking, // 4 
		Updating, // 5 
	}

	/// <summary>
	/// Start proceeds only while this is Idle or Register, so a download or update already under
	/// way keeps registration from starting.
	/// </summary>
	public enum BXUpdaterPhasesType
	{
		Idle, // 0 
		Downloading, // 1 
		Updating, // 2 
		UpdateUpdating, // 3 
		Register, // 4 
	}

	public class BXUpdaterRegister
	{
		/// <summary>
		/// Number of bytes read from the response and written to the file in each loop pass.
		/// </summary>
		private const int downloadBlockSize = 1024;
		private BXSiteUpdater updater;
		private System.Threading.Thread updaterThread;
		/// <summary>
		/// Created once in the constructor and filled again by each run, so a value a run does not
		/// overwrite keeps what an earlier run set.
		/// </summary>
		private BXRegisterCompleteEventArgs updateEventArgs;
        /// <summary>
        /// Used by Downloading only after a failed attempt; the first attempt never waits.
        /// </summary>
        private int secondsBetweenDownloadRetry = 60;
        /// <summary>
        /// Total attempts, not extra retries. With the defaults (3 attempts, 60 s), a download that
        /// keeps failing waits 0, 60 and 60 seconds before its three attempts, then rethrows.
        /// </summary>
        private int downloadRetryAttempts = 3;

		internal delegate void RegisterCompleteEventHandler(object sender, BXRegisterCompleteEventArgs e);
		/// <summary>
		/// Raised from the worker thread at the end of RunThread after a success or an ordinary
		/// failure, but not after a thread abort.
		/// </summary>
		internal event RegisterCompleteEventHandler OnRegisterComplete;

        public int SecondsBetweenDownloadRetry
        {
            get { return this.secondsBetweenDownloadRetry; }
            set { this.secondsBetweenDownloadRetry = value; }
        }

        public int DownloadRetryAttempts
        {
            get { return this.downloadRetryAttempts; }
            set { this.downloadRetryAttempts = value; }
        }

		public BXUpdaterRegister(BXSiteUpdater updater)
		{
			this.updater = updater;
			this.updateEventArgs = new BXRegisterCompleteEventArgs();
		}

		/// <summary>
		/// Saves the Register type before the thread starts. A thread that has finished is
		/// replaced, because a .NET thread cannot be started twice. Join blocks the caller until
		/// the run ends, so Start returns only after the whole registration.
		/// </summary>
		public void Start()
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.Start, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState);

			if (this.updater.manifest.State.Type != BXUpdaterPhasesType.Idle
				&& this.updater.manifest.State.Type != BXUpdaterPhasesType.Register)
				return;
			this.updater.manifest.State.Type = BXUpdaterPhasesType.Register;
			this.updater.manifest.Update();

			if (this.updaterThread == null)
				this.updaterThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.RunThread));
			else if (!this.updaterThread.IsAlive)
				this.updaterThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.RunThread));

			this.updaterThread.Name = "Register Thread";

			if (!this.updaterThread.IsAlive)
			{
				this.updater.Log.AddMessage("BXUpdaterRegister.Start, Thread Starting");
				this.updaterThread.Start();
				this.updaterThread.Join();
			}
		}

		public void Stop()
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.Stop, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState.ToString());

			if (this.updaterThread != null && this.updaterThread.IsAlive)
			{
				updaterThread.Abort();
				updaterThread = null;
			}
		}

		public void RunThread()
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.RunThread, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState + ", updater.manifest.State.Phase=" + updater.manifest.State.Phase);
			try
			{
				// Only a Complete phase fetches a new server manifest. A phase saved earlier skips
				// ahead; for example, a saved UnPacking phase goes straight to unpacking the file
				// named in DownloadDestination.
				if (this.updater.manifest.State.Phase == BXUpdaterPhases.Complete)
				{
					BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(this.updater);
					serverManifest.Load("register", this.updater.Config.Language, this.updater.GetDownloadedModulesVersions(), this.updater.GetDownloadedLanguagesVersions(), this.updater.GetDownloadedUpdaterVersion());
					this.updater.ServerManifest = serverManifest;
					// All server errors are joined into one message, such as "[code] text. [code]
					// text. ", and thrown, which ends the run in the general catch below.
					if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
					{
						var errorMessage = new StringBuilder();
						foreach (BXUpdaterServerManifestError error in serverManifest.Errors)
							errorMessage.AppendFormat("[{0}] {1}. ", error.errorCode, error.errorMessage);
						throw new Exception(errorMessage.ToString());
					}
					// Registration stops with an exception asking that the update system be
					// updated first, when the server offers a newer one.
					if (serverManifest.IsServerUpdateSystemVersionNewer())
						throw new Exception("Необходимо обновить систему обновлений");
					
					this.updater.manifest.State.Phase = BXUpdaterPhases.Downloading;
					this.updater.manifest.State.UpdateFailureCount = 0;
					this.updater.manifest.State.UpdateFailureEncoutered = false;

					// The package file gets a unique name from the current time in binary form,
					// with a .gzip extension, inside the update directory.
					this.updater.manifest.State.DownloadDestination = System.IO.Path.Combine(this.updater.UpdateDirectory, string.Format("{0}.gzip", DateTime.Now.ToBinary()));
					this.updater.manifest.State.DownloadSource = serverManifest.RegisterUrl;

					// Source, destination and phase are saved before any download, so a later run
					// resuming at Downloading knows what to fetch and where.
					this.updater.manifest.Update();
				}

				if (this.updater.manifest.State.Phase == BXUpdaterPhases.Downloading)
				{
					Downloading();
					this.updater.manifest.State.Phase = BXUpdaterPhases.UnPacking;
					this.updater.manifest.Update();
				}

				if (this.updater.manifest.State.Phase == BXUpdaterPhases.UnPacking)
				{
					UnPacking();
					this.updater.manifest.State.Phase = BXUpdaterPhases.Updating;
					this.updater.manifest.Update();
				}

				if (this.updater.manifest.State.Phase == BXUpdaterPhases.Updating)
				{
					Updating();
					this.updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
					this.updater.manifest.Update();
				}

				if (this.updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
				{
					Finalizing();
				}

				// Reached only after every step has run without an exception.
				this.updateEventArgs.UpdateSucceeded = true;

				// Write log
				try
				{
					// Logging errors are swallowed so a failed log write cannot turn a successful
					// run into a failure.
					updater.Log.AddSuccess(BXUpdaterPhasesType.Register, updater.manifest.State.Phase, null, null);
				}
				catch
				{
				}
			}
			catch (System.Threading.ThreadAbortException ex)
			{
				// ResetAbort cancels the abort so the thread can end normally. The finally block
				// still resets the manifest, but the return skips the completion event and Stop.
				System.Threading.Thread.ResetAbort();
				return;
			}
			catch (Exception ex)
			{
				// ErrorMessage is not set here; only Downloading fills it before rethrowing, so
				// other failures carry just the exception.
				this.updateEventArgs.UpdateSucceeded = false;
				this.updateEventArgs.FailureException = ex;

				// Write log
				try
				{
					updater.Log.AddError(BXUpdaterPhasesType.Register, updater.manifest.State.Phase, updateEventArgs.FailureException.ToString());
				}
				catch
				{
				}
			}
			finally
			{
				// Runs after success, failure and abort alike. It resets the manifest to
				// Idle/Complete and clears both paths, so the next Start always begins again from
				// a fresh server manifest.
				this.updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
				this.updater.manifest.State.Phase = BXUpdaterPhases.Complete;
				this.updater.manifest.State.UpdateFailureCount = 0;
				this.updater.manifest.State.UpdateFailureEncoutered = false;
				this.updater.manifest.State.DownloadSource = "";
				this.updater.manifest.State.DownloadDestination = "";
				this.updater.manifest.Update();
			}

			if (this.OnRegisterComplete != null)
			{
				// Only an exactly empty message is replaced with "Unknown Error", and this check
				// also runs after a success; a null message is passed on as it is.
				if (this.updateEventArgs.ErrorMessage == "")
					this.updateEventArgs.ErrorMessage = "Unknown Error";
				this.OnRegisterComplete(this, this.updateEventArgs);
			}

			Stop();
		}

		private void Downloading()
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.Downloading, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState);
			bool retry = true;
			int retryCount = 0;
			// This local hides the field of the same name: it starts at 0 so the first attempt
			// runs at once, then takes the configured delay for every retry.
			int secondsBetweenDownloadRetry = 0;
			while (retry)
			{
                System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(secondsBetweenDownloadRetry));
                secondsBetweenDownloadRetry = this.SecondsBetweenDownloadRetry;
				retryCount++;
				try
				{
					int fileSize = LoadUpdates(this.updater.manifest.State.DownloadSource, this.updater.manifest.State.DownloadDestination);
                    retry = false;
				}
				catch (System.Net.WebException wex)
				{
					// Below the attempt limit, the error is dropped and the loop tries again; at
					// the limit, a message naming the source or destination is stored and the
					// exception rethrown.
					if (retryCount >= this.DownloadRetryAttempts)
					{
						this.updateEventArgs.ErrorMessage = "Download of a new update from '" + this.updater.manifest.State.DownloadSource + "' failed with the network error:  " + wex.Message;
						throw wex;
					}
				}
				catch (System.IO.IOException ioex)
				{
					if (retryCount >= this.DownloadRetryAttempts)
					{
						this.updateEventArgs.ErrorMessage = "Saving the new update to disk at '" + this.updater.manifest.State.DownloadDestination + "' failed with the following error:  " + ioex.Message;
						throw ioex;
					}
				}
				catch (System.Exception ex)
				{
					if (retryCount >= this.DownloadRetryAttempts)
					{
						this.updateEventArgs.ErrorMessage = "Update failed with the following error:  '" + ex.Message + "'";
						throw ex;
					}
				}
			}
		}

		/// <summary>
		/// Sends the language, the key and the current version of main as query parameters. The
		/// response is copied block by block into the destination, and FileMode.Create overwrites
		/// any file left by an earlier attempt.
		/// </summary>
		private int LoadUpdates(string downloadSource, string downloadDestination)
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.LoadUpdates, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState + ", downloadSource=" + downloadSource + ", downloadDestination=" + downloadDestination);
			System.IO.FileStream localFile = null;
			System.Collections.Generic.Dictionary<string, string> queryParameters = new Dictionary<string, string>();
			queryParameters.Add("lang", this.updater.Config.Language);
			queryParameters.Add("key", this.updater.Config.KeyMD5);

			var currVersions = BXUpdaterModuleManager.GetCurrentVersions();
			queryParameters.Add("m_main", currVersions["main"].ToString());

			try
			{
				HttpWebResponse response = updater.Requester.Request(downloadSource, this.updater.Config.Language, queryParameters);

				byte[] tempBuffer = new byte[downloadBlockSize];
				int bytesSize;
				System.IO.Stream fileStream = response.GetResponseStream();

				localFile = File.Open(downloadDestination, FileMode.Create, FileAccess.Write);

				// разбираем поток на блоки данных и пишем их сразу в файл
				while ((bytesSize = fileStream.Read(tempBuffer, 0, downloadBlockSize)) > 0)
				{
					localFile.Write(tempBuffer, 0, bytesSize);
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				// The file is closed on success and on failure, so a retry can open the same path
				// again.
				if (localFile != null)
					localFile.Close();
			}

			return 1;
		}

		/// <summary>
		/// Reads the decompressed package as a run of records. Each record is a 5-byte ASCII length
		/// padded with spaces, a header of that many bytes of the form "size|path", then that many
		/// content bytes. For example, "   12" then "10|dir/a.txt" then 10 bytes writes dir/a.txt
		/// under a new timestamp-named folder.
		/// </summary>
		private void UnPacking()
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.UnPacking, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState);
			GZipStream stream = null;

			string outputPath = System.IO.Path.Combine(updater.UpdateDirectory, string.Format("{0}", DateTime.Now.ToBinary()));

			try
			{
				stream = new GZipStream(System.IO.File.Open(this.updater.manifest.State.DownloadDestination, System.IO.FileMode.Open), System.IO.Compression.CompressionMode.Decompress);

				while (true)
				{
					// 5 bytes суть размер блока
					var sizeBuffer = new byte[5];
					var sizeBytesCount = stream.Read(sizeBuffer, 0, 5);

					// A read of zero bytes at a record boundary is the normal end of the package.
					if (sizeBytesCount == 0)
					{
						// конец потока
						break;
					}

					// преобразовываем к строке и очищаем от пробелов
					var sizeInfoEncoding = new ASCIIEncoding();
					var sizeInfoString = sizeInfoEncoding.GetString(sizeBuffer);
					sizeInfoString = sizeInfoString.Trim();

					// получаем число
					int blockSize;
					if (!int.TryParse(sizeInfoString, out blockSize))
						throw new Exception("Bad file format [01]");

					var headerBuffer = new byte[blockSize];
					var headerBytesCount = stream.Read(headerBuffer, 0, blockSize);

					// A header or content block read with fewer bytes than announced is reported
					// as a bad format rather than read again.
					if (headerBytesCount == 0 || headerBytesCount != blockSize)
						throw new Exception("Bad file format [02]");

					var headerInfoEncoding = new ASCIIEncoding();
					var headerInfoString = headerInfoEncoding.GetString(headerBuffer);

					var headerInfo = headerInfoString.Split('|');

					int contentSizeValue;
					if (!int.TryParse(headerInfo[0], out contentSizeValue))
						throw new Exception("Bad file format [03]");

					string filenameValue = headerInfo[1];
					if (string.IsNullOrEmpty(filenameValue))
						throw new Exception("Bad file format [04]");

					// получаем контент
					if (contentSizeValue > 0)
					{
						var contentBuffer = new byte[contentSizeValue];
						var contentBytesCount = stream.Read(contentBuffer, 0, contentSizeValue);

						if (contentBytesCount == 0 || contentBytesCount != contentSizeValue)
							throw new Exception("Bad file format [05]");

						filenameValue = BXUpdaterHelper.NormalizePath(filenameValue, true);
						var outputFileName = System.IO.Path.Combine(outputPath, filenameValue);

						// Creates any missing folders on the file's path before the file is
						// written.
						BXUpdaterHelper.CheckDirectoryPath(System.IO.Path.GetDirectoryName(outputFileName));
						BXUpdaterHelper.CreateFile(outputFileName, contentBuffer);
					}
				}
			}
			catch
			{
				if (stream != null) stream.Close();
				throw;
			}
			finally
			{
				if (stream != null) stream.Close();
			}

			// запоминаем в состояние путь до источника
			var dest = updater.manifest.State.DownloadDestination;

			// запоминаем путь до назначения
			updater.manifest.State.DownloadDestination = outputPath;
			updater.manifest.Update();

			// удаляем временный файл
			System.IO.File.Delete(dest);
		}

		/// <summary>
		/// Moves the package's bin folder into the site root's bin and its main folder into the
		/// modules path, overwriting files. Each folder is optional, and the unpacked folder is
		/// deleted afterwards either way.
		/// </summary>
		private void Updating()
		{
			this.updater.Log.AddMessage("BXUpdaterRegister.Updating, Thread.Name=" + System.Threading.Thread.CurrentThread.Name + ", Thread.ThreadState=" + System.Threading.Thread.CurrentThread.ThreadState);
			string sourceDir = System.IO.Path.Combine(updater.manifest.State.DownloadDestination, "bin");
			if (System.IO.Directory.Exists(sourceDir))
			{
				this.updater.Log.AddMessage("BXUpdaterRegister.Updating, CopyDirectory(" + sourceDir + ", " + System.IO.Path.Combine(BXUpdaterModuleManager.RootPath, "bin") + ", " + BXUpdaterHelper.BXCopyType.Recursive + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite + ", null);");
				BXUpdaterHelper.CopyDirectory(sourceDir, System.IO.Path.Combine(BXUpdaterModuleManager.RootPath, "bin"), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null);
			}

			string sourceDir2 = System.IO.Path.Combine(updater.manifest.State.DownloadDestination, "main");
			if (System.IO.Directory.Exists(sourceDir2))
			{
				this.updater.Log.AddMessage("BXUpdaterRegister.Updating, CopyDirectory(" + sourceDir2 + ", " + System.IO.Path.Combine(BXUpdaterModuleManager.ModulesPath, "main") + ", " + BXUpdaterHelper.BXCopyType.Recursive + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite + ", null);");
				BXUpdaterHelper.CopyDirectory(sourceDir2, System.IO.Path.Combine(BXUpdaterModuleManager.ModulesPath, "main"), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null);
			}

			System.IO.Directory.Delete(updater.manifest.State.DownloadDestination, true);
		}

		private void Finalizing()
		{
		}
	}
}
