/*
 * Appends timestamped lines to a log file in the updater's UpdateDirectory, tagging each line with
 * a level (SUCCESS, ERROR or INFO) and with the updater's start time. AddSuccess, both AddError
 * overloads and the one-argument AddMessage only build text. They route it through
 * AddMessage(type, message), which does all file work under one process-wide lock. When the file
 * grows past maxLogSize, its older half is dropped before the append. AddMessage swallows every
 * exception, so a failed write loses the message silently.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SiteUpdater
{
	public class BXUpdaterLog
	{
		/// <summary>
		/// Static, so writes from every BXUpdaterLog instance in the process are serialized, not
		/// just calls on one instance.
		/// </summary>
		static private object syncLock = new object();

		/// <summary>
		/// Threshold in bytes, checked before each write rather than after it.
		/// </summary>
		private const long maxLogSize = 500000;

		private BXSiteUpdater updater;

		private string logFileName = "_updater_log.config";
		private string logFilePath;
		
		public BXUpdaterLog(BXSiteUpdater updater)
		{
			this.updater = updater;
            // The path is fixed here; later changes to UpdateDirectory do not move the log.
            logFilePath = Path.Combine(this.updater.UpdateDirectory, logFileName);
		}

		public void AddSuccess(
			BXUpdaterPhasesType phaseType,
			BXUpdaterPhases phase,
			Dictionary<string, BXUpdaterVersion> modules, 
			Dictionary<string, BXUpdaterVersion> languages)
		{
			StringBuilder msg = new StringBuilder();

			msg.AppendFormat("Successful complete phase {0} of type {1}", phase.ToString(), phaseType.ToString());

			if (modules != null && modules.Count > 0)
			{
				msg.Append(". Modules:");

				bool first = true;
				foreach (KeyValuePair<string, BXUpdaterVersion> kvp in modules)
				{
					// The first entry gets a leading space and later ones get ", ". Two modules a
					// and b give ". Modules: a (x), b (y)", where x and y are the versions' string
					// forms.
					msg.AppendFormat("{0}{1} ({2})", first ? " " : ", ", kvp.Key, kvp.Value);
					first = false;
				}
			}

			if (languages != null && languages.Count > 0)
			{
				msg.Append(". Languages:");

				bool first = true;
				foreach (KeyValuePair<string, BXUpdaterVersion> kvp in languages)
				{
					msg.AppendFormat("{0}{1} ({2})", first ? " " : ", ", kvp.Key, kvp.Value);
					first = false;
				}
			}

			AddMessage("SUCCESS", msg.ToString());
		}

        public void AddError(BXUpdaterPhasesType phaseType, BXUpdaterPhases phase, string errorMessage)
        {
            AddMessage("ERROR", String.Format("UPDATE FAILED on phase {0} of type {1} with the following error message:\r\n{2}", phase, phaseType, errorMessage));
        }


		public void AddError(string errorMessage)
		{
			AddMessage("ERROR", String.Format("UPDATE FAILED with the following error message:\r\n{0}", errorMessage));
		}

		public void AddMessage(string message)
		{
			AddMessage("INFO", message);
		}

		public void AddMessage(string type, string message)
		{
			lock (syncLock)
			{
				try
				{
					FileStream fs = null;

					FileInfo logFile = new FileInfo(logFilePath);
					if (!logFile.Exists)
					{
						// If creation fails here, for example because the file appeared after the
						// Exists check, the outer catch drops this message.
						fs = File.Open(logFilePath, FileMode.CreateNew, FileAccess.Write);
					}
					else
					{
						if (logFile.Length > maxLogSize)
						{
							try
							{
								string sTmpFile = Path.Combine(Path.GetDirectoryName(logFilePath), "tmp" + Path.GetFileName(logFilePath));

								using (FileStream read = new FileStream(logFilePath, FileMode.Open, FileAccess.Read))
								{
									using (FileStream write = new FileStream(sTmpFile, FileMode.Create, FileAccess.Write))
									{
										// Keeps only the second half. For a 600000-byte file,
										// reading starts at byte 300000 and about 300000 bytes are
										// copied to the temporary file.
										read.Seek(logFile.Length / 2, SeekOrigin.Begin);
										StreamReader sr = new StreamReader(read);
										StreamWriter sw = new StreamWriter(write);
										sw.Write(sr.ReadToEnd());
										sw.Flush();
									}
								}
								// The trimmed copy overwrites the log and the temporary file is
								// removed. Any failure in trimming is ignored and the append below
								// still runs on the untrimmed file.
								File.Copy(sTmpFile, logFilePath, true);
								File.Delete(sTmpFile);
							}
							catch
							{
							}
						}
						fs = File.Open(logFilePath, FileMode.Append, FileAccess.Write);
					}


					StreamWriter stream = new StreamWriter(fs);
					// Each line reads current time, then level, then BXSiteUpdater.startDateTime,
					// then the message, separated by colons.
					stream.WriteLine(string.Format("{0}:{1}:{2}: {3}", DateTime.Now, type, BXSiteUpdater.startDateTime, message));
					stream.Close();
					fs.Close();
				}
				catch
				{
				}
			}
		}
	}
}
