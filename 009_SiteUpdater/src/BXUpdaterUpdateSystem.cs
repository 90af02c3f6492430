/*
 * Replaces the updater's own files with a newer package from storage, driven by the phase kept in
 * the shared updater.manifest. Start claims the manifest as UpdateUpdating, saves it, then runs
 * RunThread on a named worker thread and joins it. RunThread walks Complete → UnPacking → Updating
 * → Finalizing, saving the manifest after each finished step, so a process stopped midway resumes
 * at the phase it reached. UnPacking extracts only "__updater" entries of a gzip archive into a
 * fresh folder, Updating moves them into place, and Finalizing records the new version. The
 * finally block always resets the manifest to Idle/Complete before the completion event is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;

using System.Threading;
using System.Text;

namespace SiteUpdater
{
    /// <summary>
    /// Системы обновления обновлений :-). Распаковывает и распределяет файлы обновления.
    /// </summary>
    public class BXUpdaterUpdateSystem
    {
        /// <summary>
        /// Размер блока при загрузке.
        /// </summary>
        private const int downloadBlockSize = 1024;

        /// <summary>
        /// Сообщает о том, что была завершена операция обновления системы обновлений.
        /// </summary>
        internal event UpdateUpdateCompleteEventHandler OnUpdateUpdateComplete;
        /// <summary>
        /// Класс, обновляющий сайт.
        /// </summary>
        private BXSiteUpdater updater;
        
        /// <summary>
        /// Поток обновления обновлений :-)
        /// </summary>
        private Thread updaterThread;

        /// <summary>
        /// Результат обновления обновления :-).
        /// </summary>
        private BXUpdateUpdateCompleteEventArgs updateEventArgs;

        /// <summary>
        /// Количество секунд между попытками загрузки.
        /// </summary>
        private int secondsBetweenDownloadRetry = 60;
        /// <summary>
        /// Количество попыток загрузки с интервалом в secondsBetweenDownloadRetry.
        /// </summary>
        private int downloadRetryAttempts = 3;

        /// <summary>
        /// Конструктор, узнает кто хочет его обновлять.
        /// </summary>
        /// <param name="updater"></param>
        public BXUpdaterUpdateSystem(BXSiteUpdater updater)
        {
            this.updater = updater;
            // Created once per instance and filled by RunThread and Downloading, so its fields
            // carry over between runs unless they are overwritten.
            this.updateEventArgs = new BXUpdateUpdateCompleteEventArgs();
        }

        /// <summary>
        /// Установка: в секундах, количества секунд между попытками загрузки.
        /// </summary>
        public int SecondsBetweenDownloadRetry
        {
            get { return this.secondsBetweenDownloadRetry; }
            // Read by Downloading as the pause before each retry, in seconds via
            // TimeSpan.FromSeconds.
            set { this.secondsBetweenDownloadRetry = value; }
        }

        /// <summary>
        /// Установка: количество попыток загрузки с интервалом в secondsBetweenDownloadRetry.
        /// </summary>
        public int DownloadRetryAttempts
        {
            get { return this.downloadRetryAttempts; }
            // Downloading rethrows when its attempt counter reaches this value, so any value of 1
            // or less means a single attempt.
            set { this.downloadRetryAttempts = value; }
        }

        /// <summary>
        /// Запустить обновление.
        /// </summary>
        public void Start()
        {
            updater.Log.AddMessage("BXUpdaterUpdateSystem.Start, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

            // Runs only when no other operation holds the manifest, or when an earlier
            // update-update was left in UpdateUpdating, which lets an interrupted run resume.
            if (updater.manifest.State.Type != BXUpdaterPhasesType.Idle && updater.manifest.State.Type != BXUpdaterPhasesType.UpdateUpdating)
                return;

            // The type is saved before the thread starts, so a restart during the run still finds
            // UpdateUpdating and is allowed back in by the check above.
            updater.manifest.State.Type = BXUpdaterPhasesType.UpdateUpdating;
            updater.manifest.Update();

            // Запускаем обновление обновления :-)
            if (this.updaterThread == null)
                this.updaterThread = new Thread(new ThreadStart(RunThread));
            else if (!this.updaterThread.IsAlive)
                this.updaterThread = new Thread(new ThreadStart(RunThread));

            // The name shows up in every log line this class writes from the worker thread.
            this.updaterThread.Name = "UpdateUpdate Thread";
            updater.Log.AddMessage(String.Format("BXUpdaterUpdateSystem.Start, Updater Thread IsAlive={0}", this.updaterThread.IsAlive));
            
            if (!this.updaterThread.IsAlive)
            {
                updater.Log.AddMessage("BXUpdaterUpdateSystem.Start, Thread Starting");
                this.updaterThread.Start();
                // Join blocks the caller until RunThread ends, so the completion event has already
                // fired when Start returns.
                this.updaterThread.Join();
            }
        }

        /// <summary>
        /// Остановить обновление.
        /// </summary>
        public void Stop()
        {
            updater.Log.AddMessage("BXUpdaterUpdateSystem.Stop, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

            // Останавливаем поток обновления
            if (this.updaterThread != null)
            {
                if (updaterThread.IsAlive)
                {
                    // Abort raises ThreadAbortException inside RunThread, whose catch resets it;
                    // the manifest is still reset by RunThread's finally block.
                    this.updaterThread.Abort();
                    this.updaterThread = null;
                }
            }
        }

        /// <summary>
        /// Запустить поток
        /// </summary>
        public void RunThread()
        {
            updater.Log.AddMessage("BXUpdaterUpdateSystem.RunThread, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString() + ", updater.manifest.State.Phase=" + updater.manifest.State.Phase.ToString());
            try
            {
                // Разбираемся с текущим состояним процесса обновления :-))
                if (updater.manifest.State.Phase == BXUpdaterPhases.Complete)
                {
                    BXUpdaterVersion newVersion;
                    string remoteUpdatePath;
                    // A new run starts only from the Complete phase and only when storage reports
                    // a newer update system; otherwise no phase block below matches and the run
                    // just resets the manifest and reports success.
                    if (updater.Storage.IsUpdateSystemUpdated(out newVersion, out remoteUpdatePath))
                    {
                        updater.manifest.State.Phase = BXUpdaterPhases.UnPacking;
                        // The failure counters are cleared for the new run, as they are again in
                        // the finally block.
                        updater.manifest.State.UpdateFailureCount = 0;
                        updater.manifest.State.UpdateFailureEncoutered = false;
                        // DownloadSource is a local path under UpdateDirectory; UnPacking opens it
                        // as the gzip archive.
                        updater.manifest.State.DownloadSource = Path.Combine(updater.UpdateDirectory, remoteUpdatePath);
                        // Создаем для каждого нового обновления уникальный каталог
                        updater.manifest.State.DownloadDestination = Path.Combine(updater.UpdateDirectory, String.Format("{0}", DateTime.Now.ToBinary()));
                        // Saving here means a restart after this point enters UnPacking directly.
                        updater.manifest.Update();
                    }
                }

                // The blocks fall through: each one sets the next phase, so a fresh run executes
                // all three in one pass, while a resumed run enters at its stored phase, e.g. a
                // saved Updating skips UnPacking and runs Updating, then Finalizing.
                if (updater.manifest.State.Phase == BXUpdaterPhases.UnPacking)
                {
                    UnPacking();
                    // The phase advances only after the step returns; an exception goes to the
                    // catch and the finally resets the phase to Complete, so only a process stop
                    // leaves a phase to resume.
                    updater.manifest.State.Phase = BXUpdaterPhases.Updating;
                    updater.manifest.Update();
                }

                if (updater.manifest.State.Phase == BXUpdaterPhases.Updating)
                {
                    Updating();
                    updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
                    updater.manifest.Update();
                }

                if (updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
                {
                    Finalizing();
                }
                

                // Also set when storage reported no newer version and no phase ran.
                updateEventArgs.UpdateSucceeded = true;
                try {
                    // Logging failures are swallowed so they cannot turn a finished update into an
                    // error.
                    updater.Log.AddSuccess(BXUpdaterPhasesType.UpdateUpdating, updater.manifest.State.Phase, null, null);
                } catch {}
            }
            catch (ThreadAbortException)
            {
                // ResetAbort stops the abort from being raised again at the end of the catch; the
                // return skips the completion event and Stop, but the finally block still runs.
                Thread.ResetAbort();
                return;
            }
            catch (Exception ex)
            {
                // The exception goes to subscribers through the event; Downloading may already
                // have put a readable message into ErrorMessage.
                updateEventArgs.FailureException = ex;
                updateEventArgs.UpdateSucceeded = false;

                try {
                    updater.Log.AddError(BXUpdaterPhasesType.UpdateUpdating, updater.manifest.State.Phase, ex.ToString());
                } catch {}
            }
            finally
            {
                // Runs on success, failure and abort alike, so a failed run is not resumed; the
                // next Start begins again from Complete.
                updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
                updater.manifest.State.Phase = BXUpdaterPhases.Complete;
                updater.manifest.State.UpdateFailureCount = 0;
                updater.manifest.State.UpdateFailureEncoutered = false;
                updater.manifest.State.DownloadSource = "";
                updater.manifest.State.DownloadDestination = "";
                updater.manifest.Update();
            }

            if (OnUpdateUpdateComplete != null)
            {
                // Subscribers always receive some message when none was set.
                if (updateEventArgs.ErrorMessage == "")
                    updateEventArgs.ErrorMessage = "Unknown Error";
                OnUpdateUpdateComplete(this, updateEventArgs);
            }

            Stop();
        }

        /// <summary>
        /// Загрузка новых файлов обновления.
        /// </summary>
        /// <returns></returns>
        private void Downloading()
        {
            updater.Log.AddMessage("BXUpdaterUpdateSystem.Downloading, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            
            // Попытки скачать файлы обновления
            bool blDownloading = true;
            // Timeout starts at 0 so the first attempt is immediate; every later attempt waits
            // SecondsBetweenDownloadRetry. With 3 attempts and 60 seconds, tries happen at about
            // 0, 60 and 120 seconds, then the last exception is rethrown.
            int countAttempts = 0;
            int timeout       = 0;
            while(blDownloading)
            {
                // Вешаемся на timeout
                Thread.Sleep(TimeSpan.FromSeconds(timeout));
                timeout = SecondsBetweenDownloadRetry;
                countAttempts++;
                try
                {
                    LoadUpdates(updater.manifest.State.DownloadSource, updater.manifest.State.DownloadDestination);
                    blDownloading = false;
                    break;
                }
                catch (WebException webEx)
                {
                    // Each exception type sets its own ErrorMessage only on the final attempt;
                    // earlier failures loop back to the sleep.
                    if (countAttempts >= DownloadRetryAttempts)
                    {
                        updateEventArgs.ErrorMessage = "Download of a new update from '" + updater.manifest.State.DownloadSource + "' failed with the network error:  " + webEx.Message;
                        throw webEx;
                    }
                    continue;
                }
                catch (IOException ioEx)
                {
                    if (countAttempts >= DownloadRetryAttempts)
                    {
                        updateEventArgs.ErrorMessage = "Saving the new update to disk at '" + updater.manifest.State.DownloadDestination + "' failed with the following error:  " + ioEx.Message;
                        throw ioEx;
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    if (countAttempts >= DownloadRetryAttempts)
                    {
                        updateEventArgs.ErrorMessage = "Update failed with the following error:  '" + ex.Message + "'" ;
                        throw ex;
                    }
                    continue;
                }
            }
        }

		/// <summary>
		/// Загрузка файлов обновления.
		/// </summary>
		/// <param name="downloadSource">Адрес загружаемого файла обновления.</param>
		/// <param name="downloadDestination">Файл, в который сохраняется обновление.</param>
		/// <returns>1 - updating success</returns>
        private int LoadUpdates(string downloadSource, string downloadDestination)
        {
            updater.Log.AddMessage("BXUpdaterUpdateSystem.LoadUpdates, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString() + ", downloadSource=" + downloadSource + ", downloadDestination=" + downloadDestination);

            FileStream downloadToStream = null;
            // The headers pass the configured language as "lang" and the updater's current version
            // as "suv" with the request.
            Dictionary<String, String> headers = new Dictionary<String, String>();
            headers.Add("lang", updater.Config.Language);
            headers.Add("suv", updater.Config.Version.ToString());

            try
            {
                // The response is read to its end in blocks of downloadBlockSize (1024) bytes.
                HttpWebResponse updateResponse = updater.Requester.Request(downloadSource, updater.Config.Language, headers);

                int countOfBytes = downloadBlockSize;
                byte[] data = new byte[downloadBlockSize];
                int  bytesSize;
                Stream updateToStream = updateResponse.GetResponseStream();
                // FileMode.Create replaces any file already at the destination, so a retry starts
                // from an empty file.
                downloadToStream = File.Open(downloadDestination, FileMode.Create, FileAccess.Write);
                while ((bytesSize = updateToStream.Read(data, 0, countOfBytes)) > 0)
                {
                    downloadToStream.Write(data, 0, bytesSize);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // The file is closed on success and on failure alike, so a retry can reopen it.
                if (downloadToStream != null)
                    downloadToStream.Close();
            }

            // Always 1 when no exception escapes.
            return 1;
        }

        /// <summary>
        /// Читает из потока указанное количество байт, пока поток не закончится.
        /// </summary>
        internal static int ReadBlock(Stream stream, byte[] buffer, int count)
        {
            // Stream.Read may return fewer bytes than asked, which is common with GZipStream, so
            // the loop keeps reading. For count 5, reads of 3 and 2 give 5; if the stream ends
            // after 3, the result is 3 and callers detect the short read.
            int total = 0;
            int read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
                total += read;
            return total;
        }
        
        /// <summary>
        /// Распаковка обновлений
        /// </summary>
        private void UnPacking()
		{
			updater.Log.AddMessage("BXUpdaterUpdateSystem.UnPacking, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            GZipStream binFile = null;
            try
            {       
            	// Each archive record is a 5-byte ASCII header holding the decimal length of a
            	// metadata string, then metadata "size|path", then size bytes of file content.
            	// Records repeat until the stream ends.
            	binFile = new GZipStream(File.Open(updater.manifest.State.DownloadSource, FileMode.Open), CompressionMode.Decompress);
	
				while (true)
				{
	                // Читаем БЛОК. Получаем HEADER
	                byte[] hBytes = new byte[5];
	                // Zero bytes here is the normal end, between two records.
	                int totalRead = ReadBlock(binFile, hBytes, 5);
					// Конец файла
	                if (totalRead == 0)
	                {
                        break;
	                }
					// Получаем инфу о размере блока
	                string hStr;
	                ASCIIEncoding hE = new ASCIIEncoding();
	                hStr = hE.GetString(hBytes);
	                // Trim lets the length be space-padded, e.g. "   42" parses as 42.
	                hStr = hStr.Trim();
	
					// Перфикс содержит информацию о размере записи оглавления
					int aBlockCellMetaSize;
					if (!int.TryParse(hStr, out aBlockCellMetaSize))
						throw new Exception("Bad file format [01]");
	
					// Получаем оглавление
	                byte[] aInfoBytes = new byte[aBlockCellMetaSize];
	                totalRead = ReadBlock(binFile, aInfoBytes, aBlockCellMetaSize);
	                // The metadata must be read in full, or the archive is rejected.
	                if (totalRead == 0 || totalRead != aBlockCellMetaSize)
	                    throw new Exception("Bad file format [02]");
	                
	                string aStakeBytes;
	                ASCIIEncoding aE = new ASCIIEncoding();
	                aStakeBytes = aE.GetString(aInfoBytes);
	                // The first part is the content size and the second the path; any further
	                // parts are ignored.
	                string[] aStakeInfo = aStakeBytes.Split(new char[] {'|'});
	                int fileSize;
	                if (!int.TryParse(aStakeInfo[0], out fileSize))
	                    throw new Exception("Bad file format [03]");
	                string filePath = aStakeInfo[1];
	                if (String.IsNullOrEmpty(filePath))
	                    throw new Exception("Bad file format [04]");
	
	                // A record with a size of 0 or less has no content bytes, so nothing is read
	                // or written for it.
	                if (fileSize > 0)
	                {
		                // Читаем файл
		                byte[] fileBytes = new byte[fileSize];
		                totalRead = ReadBlock(binFile, fileBytes, fileSize);
		                if (totalRead == 0 || totalRead != fileSize)
		                    throw new Exception("Bad file format [05]");
		
		                // Анализируем путь файла и сохраняем его в случае соответсвия префиксу
		                filePath = BXUpdaterHelper.NormalizePath(filePath, true);
		                // Only paths beginning with "__updater" plus a separator, in any case, are
		                // written; other records are still read in full, which keeps the stream
		                // aligned on the next header.
		                if (filePath.StartsWith(String.Format("__updater{0}", Path.DirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
		                {
		                    string destinationRoot = Path.GetFullPath(updater.manifest.State.DownloadDestination);
		                    // The prefix is removed and the remainder resolved under the run
		                    // folder, e.g. "__updater\bin\a.dll" with destination D becomes
		                    // D\bin\a.dll.
		                    string updaterRootDir = Path.GetFullPath(Path.Combine(destinationRoot, filePath.Substring(String.Format("__updater{0}", Path.DirectorySeparatorChar).Length)));
		                    // Rejects any entry that resolves outside the destination folder, such
		                    // as one with ".." segments; the added trailing separator stops a
		                    // sibling like "D2" from matching "D".
		                    if (!updaterRootDir.StartsWith(destinationRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		                        throw new Exception("Bad file format [06]");
		                    // Parent folders are created first so nested entries can be written.
		                    BXUpdaterHelper.CheckDirectoryPath(Path.GetDirectoryName(updaterRootDir));
		                    BXUpdaterHelper.CreateFile(updaterRootDir, fileBytes);
		                }
	                }
				}
			}
			catch
			{
				if (binFile != null)
					binFile.Close();
				
				throw;
			}
            finally
            {
                // Closing the GZipStream also closes the FileStream it wraps, which releases the
                // archive.
                if (binFile != null)
                    binFile.Close();
            }
		}

        /// <summary>
        /// Копирует новые файлы обновлений :-) в /nordenex/
        /// </summary>
        private void Updating()
        {
            updater.Log.AddMessage("BXUpdaterUpdateSystem.Updating, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            
            // This is the per-run folder UnPacking filled.
            DirectoryInfo bootUpdImg = new DirectoryInfo(updater.manifest.State.DownloadDestination);
            if (bootUpdImg.Exists)
            {
            	DirectoryInfo[] subfolders = bootUpdImg.GetDirectories();
            	foreach(DirectoryInfo folder in subfolders)
            	{
            		// bin is skipped here and moved later to RootPath\bin rather than under
            		// NordenexPath.
            		if (folder.Name.Equals("bin", StringComparison.InvariantCultureIgnoreCase))
            			continue;
            		
            		// The name relative to the run folder is taken by cutting the destination and
            		// one separator, e.g. D\modules gives "modules".
            		string folderName = folder.FullName.Substring(updater.manifest.State.DownloadDestination.Length + 1);
            		updater.Log.AddMessage("BXUpdaterUpdateSystem.Updating, BXUpdaterHelper.CopyDirectory(" + folder.FullName + ", " + Path.Combine(BXUpdaterModuleManager.NordenexPath, folderName) + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
                    // Each top-level folder is moved recursively over its namesake under
                    // NordenexPath, overwriting existing files.
                    BXUpdaterHelper.CopyDirectory(folder.FullName, Path.Combine(BXUpdaterModuleManager.NordenexPath, folderName), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null);

                }
            }
            else
            {
                // A missing folder means unpacking wrote nothing; the exception ends the run
                // through RunThread's catch.
                throw new Exception(String.Format("Directory '{0}' is not found", updater.manifest.State.DownloadDestination));
            }
            
            string rootUpdatePath = Path.Combine(updater.manifest.State.DownloadDestination, "bin");
            if (Directory.Exists(rootUpdatePath))
            {
                updater.Log.AddMessage("BXUpdaterUpdateSystem.Updating, BXUpdaterHelper.CopyDirectory(" + rootUpdatePath + ", " + Path.Combine(BXUpdaterModuleManager.RootPath, "bin") + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
                // bin is moved last, after the other folders are in place.
                BXUpdaterHelper.CopyDirectory(rootUpdatePath, Path.Combine(BXUpdaterModuleManager.RootPath, "bin"), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null);
            }
            
            // Удаляем временную папку распакованного обновления [manifest.State.DownloadDestination]
            Directory.Delete(updater.manifest.State.DownloadDestination, true);
		}

        /// <summary>
        /// Завершение обновления :-).
        /// </summary>
        private void Finalizing()
        {
            BXUpdaterVersion newVersion;
            string remoteUpdatePath;

            // Storage is asked again, so the version is written only if it still reports a newer
            // update system.
            if (updater.Storage.IsUpdateSystemUpdated(out newVersion, out remoteUpdatePath))
            {
                updater.Log.AddMessage("BXUpdaterUpdateSystem.Finalizing, " + updater.Config.Version + " -> " + newVersion);
                updater.Config.Version = newVersion;
                // The new version is saved to config, so the next check does not report the same
                // update.
                updater.Config.Update();
            }

            // Runs whether or not the version changed.
            updater.Storage.RemoveOldData(null, null, null, true);
        }

        /// <summary>
        /// Обработчик завершения обновления системы обновлений.
        /// </summary>
        internal delegate void UpdateUpdateCompleteEventHandler(object sender, BXUpdateUpdateCompleteEventArgs e);
    }
}
