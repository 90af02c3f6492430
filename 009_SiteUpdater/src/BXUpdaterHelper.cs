/*
 * Provides the updater's file and database helpers: copying or moving directory trees with
 * exclusion patterns and optional backup, running update SQL scripts split into transactional and
 * plain segments, and running a small 'delete'/'copy' command language against paths under the
 * site root. The public CopyDirectory overloads funnel into one private overload that carries the
 * compiled exclusion regexes down the recursion. RunCustomCommand combines NormalizePath,
 * IsOutsideRoot, CopyDirectory and the attribute helpers. Database work goes through
 * UpdateConnectionString, built once and cached in a static field. Statement and command errors
 * are collected into the returned text instead of being thrown.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Web.Configuration;

namespace SiteUpdater
{
	/// <summary>
	/// Summary description for UpdaterHelper.
	/// </summary>
	public class BXUpdaterHelper
	{
		/// <summary>
		/// Cache for UpdateConnectionString; filled on first read and reused afterwards.
		/// </summary>
		private static string updateConnectionString;
		/// <summary>
		/// Cache for ConnectionString, which always comes from web.config; compared with
		/// UpdateConnectionString in ExecuteSql.
		/// </summary>
		private static string connectionString;

		/// <summary>
		/// Bit 1 selects overwrite and bit 2 selects move; the two flags are derived from these
		/// four values in CopyDirectory.
		/// </summary>
		public enum BXCopyMode
		{
			Copy = 0,
			CopyWithOverwrite = 1,
			Move = 2,
			MoveWithOverwrite = 3
		}

		/// <summary>
		/// Recursive descends into subdirectories; NonRecursive handles only the top directory's
		/// files.
		/// </summary>
		public enum BXCopyType
		{
			NonRecursive = 0,
			Recursive = 1
		}

		public static string GetStringFromByteArray(byte[] buffer, int offset, int length, Encoding encoding)
		{
			return new String(encoding.GetChars(buffer, offset, length));
		}

		/// <summary>
		/// Same as the full overload with no backup and with copy errors rethrown.
		/// </summary>
		public static void CopyDirectory(string srcDir, string destDir, BXCopyType copyType, BXCopyMode copyMode, string[] excludePattern)
		{
			CopyDirectory(srcDir, destDir, copyType, copyMode, excludePattern, false, false);
		}

		public static void CopyDirectory(string srcDir, string destDir, BXCopyType copyType, BXCopyMode copyMode, string[] excludePattern, bool makeBackUp, bool ignoreErrors)
		{
			CopyDirectory(srcDir, destDir, copyType, copyMode, excludePattern, null, makeBackUp, ignoreErrors);
		}

		/// <summary>
		/// Copies the files of srcDir into destDir, then, if Recursive, each subdirectory through a
		/// recursive call. Exclusions, backup and move deletion are decided per directory.
		/// </summary>
		private static void CopyDirectory(string srcDir, string destDir, BXCopyType copyType, BXCopyMode copyMode, string[] excludePattern, Regex[] regExprs, bool makeBackUp, bool ignoreErrors)
		{
			DirectoryInfo srcDirInfo;
			FileInfo[] files;
			DirectoryInfo[] dirs;
			string path;
			bool copyFailed = false;

			// Backups go under the updater's UpdateDirectory, mirroring each file's path relative
			// to the site root.
			string backupPath = Path.Combine(BXSiteUpdater.GetUpdater().UpdateDirectory, "__update_backup");
			string subPath = "";
			// For example MoveWithOverwrite sets both overwrite and move, while Copy sets neither.
			bool overwrite = (copyMode == BXCopyMode.CopyWithOverwrite || copyMode == BXCopyMode.MoveWithOverwrite);
			bool move = (copyMode == BXCopyMode.Move || copyMode == BXCopyMode.MoveWithOverwrite);

			// Patterns are compiled only on the outermost call. Recursive calls receive the array,
			// so a tree is matched with one set of compiled regexes.
			if (regExprs == null)
			{
				if (excludePattern != null && excludePattern.Length > 0)
				{
					regExprs = new Regex[excludePattern.Length];

					for (int i = 0; i < excludePattern.Length; i++)
						regExprs[i] = new Regex(excludePattern[i], RegexOptions.Compiled | RegexOptions.IgnoreCase);
				}
			}

			if (!Directory.Exists(destDir))
				Directory.CreateDirectory(destDir);

			// Backup applies only when destDir lies under the site root. For example, root
			// "C:\site" and destDir "C:\site\bin" give subPath "bin", so files are backed up to
			// "__update_backup\bin". Each recursive call recomputes subPath from its own destDir.
			if (makeBackUp)
			{
				string rootPath = MapPath("~").TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				string sRootPath = string.Concat(rootPath, Path.DirectorySeparatorChar);

				if (destDir.StartsWith(sRootPath, StringComparison.InvariantCultureIgnoreCase))
					subPath = destDir.Substring(sRootPath.Length);
				else
					makeBackUp = false;
			}

			if(makeBackUp)
			{
				if (!Directory.Exists(Path.Combine(backupPath, subPath)))
					Directory.CreateDirectory(Path.Combine(backupPath, subPath));			
			}						

			srcDirInfo = new DirectoryInfo(srcDir);
			if (!srcDirInfo.Exists)
				throw new System.ArgumentException(string.Format("Source directory '{0}' does not exist", srcDir));

			files = srcDirInfo.GetFiles();
			foreach (FileInfo file in files)
			{
				// Exclusion patterns are tested case-insensitively against the destination path,
				// not the source path; the first match skips the file.
				path = Path.Combine(destDir, file.Name);

				if (regExprs != null && regExprs.Length > 0)
				{
					bool ruleMatch = false;

					foreach (Regex reg in regExprs)
					{
						if (reg.IsMatch(path))
						{
							ruleMatch = true;
							break;
						}
					}

					if (ruleMatch)
						continue;
				}

				// The existing destination file is saved before it can be overwritten, replacing
				// any earlier backup copy of the same name.
				if (makeBackUp)
				{
					if (File.Exists(path))
						File.Copy(path, Path.Combine(Path.Combine(backupPath, subPath), file.Name), true);
				}

				try
				{
					// Attributes such as read-only are cleared so the overwrite can succeed, then
					// the destination's previous attributes are put back. A destination that did
					// not exist yields Normal, because FileClearAttributes swallows the lookup
					// error.
					FileAttributes fileAttr = FileClearAttributes(path);

					file.CopyTo(path, overwrite);

					FileSetAttributes(path, fileAttr);
				}
				catch
				{
					if (!ignoreErrors)
						throw;
					// A file that was not copied is not deleted either, nor is its folder, even in
					// move mode.
					copyFailed = true;
					continue;
				}

				// In move mode the source file is deleted once it has been copied.
				if (move)
				{
					file.Delete();
				}
			}

			files = null;

			// Returning here also skips the source-directory delete below. In a non-recursive move
			// only the copied files are removed, and the folder and its subfolders stay.
			if(copyType == BXCopyType.NonRecursive)
				return;

			dirs = srcDirInfo.GetDirectories();

			foreach(DirectoryInfo dir in dirs)
			{
				path = Path.Combine(destDir, dir.Name);

				// A matching directory is skipped with its whole subtree.
				if (regExprs != null && regExprs.Length > 0)
				{
					bool ruleMatch = false;

					foreach (Regex reg in regExprs)
					{
						if (reg.IsMatch(path))
						{
							ruleMatch = true;
							break;
						}
					}

					if (ruleMatch)
						continue;
				}

				CopyDirectory(dir.FullName, path, copyType, copyMode, excludePattern, regExprs, makeBackUp, ignoreErrors);
				// A subfolder that a move left in place holds a file that was not copied.
				if (move && Directory.Exists(dir.FullName))
					copyFailed = true;
			}

			// The source directory is deleted with everything left in it, including excluded files
			// and subdirectories, unless a file in it could not be copied.
			if (move && !copyFailed)
				srcDirInfo.Delete(true);

			dirs = null;
			srcDirInfo = null;
		}

		/// <summary>
		/// HostingEnvironment.MapPath; outside a request (the updater's own threads), where Mono maps
		/// nothing, an application-relative path is taken from the application's folder.
		/// </summary>
		internal static string MapPath(string virtualPath)
		{
			string path = HostingEnvironment.MapPath(virtualPath);
			if (path == null && HostingEnvironment.IsHosted)
				path = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, virtualPath.TrimStart('~', '/'));
			return path;
		}

		/// <summary>
		/// Writes content to fileName, replacing any existing file.
		/// </summary>
		public static void CreateFile(string fileName, byte[] content)
		{
			// Attributes are reset first so a read-only existing file can be truncated by
			// FileMode.Create.
			if (File.Exists(fileName))
				File.SetAttributes(fileName, FileAttributes.Normal);

			FileStream stream = null;

			try
			{
				stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
				stream.Write(content, 0, content.Length);
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
		}

		/// <summary>
		/// Prefers the updater config's connection string and falls back to web.config's
		/// "BXConnectionString" when the config has none. Either way it is rebuilt with MARS
		/// enabled.
		/// </summary>
		internal static string UpdateConnectionString
		{
			get
			{
				if (String.IsNullOrEmpty(updateConnectionString))
				{
					string connectionString = BXSiteUpdater.GetUpdater().Config.ConnectionString;

					if (String.IsNullOrEmpty(connectionString)) // isDesignMode
						connectionString = WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString;

					// Passing both strings through SqlConnectionStringBuilder puts them in the
					// same form, so the comparison in ExecuteSql compares like with like.
					updateConnectionString = new SqlConnectionStringBuilder(connectionString) { MultipleActiveResultSets = true }.ToString();
				}

				return updateConnectionString;
			}
		}

		private static string ConnectionString
		{
			get
			{
				if (String.IsNullOrEmpty(connectionString))
				{
					string str = WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString;
					connectionString = new SqlConnectionStringBuilder(str) { MultipleActiveResultSets = true }.ToString();
				}

				return connectionString;
			}
		}

		/// <summary>
		/// Runs an update script and returns the collected error text, which is empty on success.
		/// Text between {StartTransaction} and {EndTransaction} runs in one transaction, and the
		/// rest runs statement by statement. {databaseOwner} and {IgnoreErrors} tokens are handled
		/// per statement.
		/// </summary>
		public static string ExecuteSql(string content)
		{
			string strError = "";

			// Batches are separated by a "GO" followed by CRLF; a GO followed by a bare LF does
			// not split.
			string splitter = "GO\r\n";

			// The {databaseOwner} token becomes the owner plus a dot, for example "dbo.", or
			// vanishes when no owner is configured.
			string databaseOwner = BXSiteUpdater.GetUpdater().Config.DatabaseOwner;

			if (!String.IsNullOrEmpty(databaseOwner))
				databaseOwner += ".";
			else
				databaseOwner = "";

			List<string> sqlList = new List<string>();
			List<bool> transInd = new List<bool>();

			string sql;
			// Splits the script into ordered segments flagged as transactional or not. For example
			// "A {StartTransaction} B {EndTransaction} C" gives A (plain), B (transaction), C
			// (plain). Empty segments are dropped.
			int pos = content.IndexOf("{StartTransaction}");

			while (pos >= 0)
			{
				// Stray end markers outside a transaction are removed instead of being sent to the
				// server.
				sql = content.Substring(0, pos).Replace("{EndTransaction}", "").Trim();

				if (!string.IsNullOrEmpty(sql))
				{
					// The appended CRLF turns a trailing "GO" into a splitter. For example
					// "X\r\nGO" becomes "X\r\nGO\r\n" and splits to just "X".
					sqlList.Add(sql + "\r\n");
					transInd.Add(false);
				}

				content = content.Substring(pos + "{StartTransaction}".Length);

				pos = content.IndexOf("{EndTransaction}");

				if (pos >= 0)
				{
					sql = content.Substring(0, pos).Replace("{StartTransaction}", "").Trim();

					if (!String.IsNullOrEmpty(sql))
					{
						sqlList.Add(sql + "\r\n");
						transInd.Add(true);
					}

					content = content.Substring(pos + "{EndTransaction}".Length);
				}
				else
				{
					// A start marker without a matching end makes the rest of the script one
					// transaction.
					sql = content.Replace("{StartTransaction}", "").Trim();

					if (!String.IsNullOrEmpty(sql))
					{
						sqlList.Add(sql + "\r\n");
						transInd.Add(true);
					}

					content = "";

					break;
				}

				pos = content.IndexOf("{StartTransaction}");
			}

			sql = content.Trim();
			if (!string.IsNullOrEmpty(sql))
			{
				sqlList.Add(sql + "\r\n");
				transInd.Add(false);
			}

			for (int i = 0; i < sqlList.Count; i++)
			{
				string query = sqlList[i];

				// Empty batches are skipped, both by RemoveEmptyEntries and by the Trim check
				// below.
				string[] strArray = query.Split(new[] { splitter }, StringSplitOptions.RemoveEmptyEntries);

				if (transInd[i])
				{
					// Each transactional segment uses its own connection and transaction. Plain
					// statements each open a connection through RunSql.
					using (SqlConnection sqlConnection = new SqlConnection(UpdateConnectionString))
					{
						sqlConnection.Open();

						try
						{
							SqlTransaction transaction = sqlConnection.BeginTransaction();

							foreach (string item in strArray)
							{
								string sqlQuery = item.Trim();

								if (!String.IsNullOrEmpty(sqlQuery))
								{
									sqlQuery = sqlQuery.Replace("{databaseOwner}", databaseOwner);

									bool ignore = false;

									// A statement prefixed with {IgnoreErrors} still runs, but its
									// SqlException is not recorded, so inside a transaction it
									// does not trigger a rollback.
									if (sqlQuery.StartsWith("{IgnoreErrors}", StringComparison.InvariantCultureIgnoreCase))
									{
										ignore = true;
										sqlQuery = sqlQuery.Replace("{IgnoreErrors}", "");
									}

									try
									{
										RunSql(transaction, sqlQuery);
									}
									catch (SqlException exc)
									{
										if (!ignore)
											strError += exc.Message + "\r\n" + sqlQuery + "\r\n\r\n";
									}
								}
							}

							// strError holds the errors of every segment so far, so an error
							// recorded in an earlier segment also makes this transaction roll
							// back.
							if (strError.Length <= 0)
							{
								transaction.Commit();
							}
							else
							{
								transaction.Rollback();
								strError += "SQL Execution failed.  Database was rolled back\r\n\r\n";
							}

						}
						finally
						{
							sqlConnection.Close();
						}
					}
				}
				else
				{
					foreach (string item in strArray)
					{
						string sqlQuery = item.Trim();

						if (!string.IsNullOrEmpty(sqlQuery))
						{
							sqlQuery = sqlQuery.Replace("{databaseOwner}", databaseOwner);

							bool ignore = false;

							if (sqlQuery.StartsWith("{IgnoreErrors}", StringComparison.InvariantCultureIgnoreCase))
							{
								ignore = true;
								sqlQuery = sqlQuery.Replace("{IgnoreErrors}", "");
							}

							try
							{
								RunSql(sqlQuery);
							}
							catch (SqlException exc)
							{
								if (!ignore)
									strError += exc.Message + "\r\n" + sqlQuery + "\r\n\r\n";
							}
						}
					}
				}
			}

			// Grants run only when the updater connects with a different connection string from
			// the site's web.config one.
			if (ConnectionString != UpdateConnectionString)
			{
				try
				{
					strError += GrantStoredProceduresPermission("EXECUTE", "public");
				}
				catch (SqlException exc)
				{
					strError += exc.Message + "\r\n\r\n";
				}

				try
				{
					strError += GrantUserDefinedFunctionsPermission("EXECUTE", "SELECT", "public");
				}
				catch (SqlException exc)
				{
					strError += exc.Message + "\r\n\r\n";
				}
			}

			return strError;
		}

		private static void RunSql(SqlTransaction trans, string sql)
		{
			// A CommandTimeout of 0 lets the statement run without a time limit.
			new SqlCommand(sql, trans.Connection) { Transaction = trans, CommandTimeout = 0 }.ExecuteNonQuery();
		}

		private static void RunSql(string sql)
		{
			// Opens and closes a connection for this one statement.
			SqlConnection conn = new SqlConnection(UpdateConnectionString);
			SqlCommand comm = new SqlCommand(sql, conn);
			comm.CommandTimeout = 0;

			conn.Open();

			try
			{
				comm.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Builds and runs a T-SQL cursor script over sysobjects that grants the permission to the
		/// login on each non-system procedure whose name starts with "b_". A SqlException is
		/// returned as text together with the script.
		/// </summary>
		private static string GrantStoredProceduresPermission(string permission, string login)
		{
			StringBuilder script = new StringBuilder();
			string error = "";

			try
			{
				script.Append("declare @exec nvarchar(2000) ");
				script.Append("declare @name varchar(150) ");
				script.Append("declare sp_cursor cursor for select o.name as name ");
				script.Append("from dbo.sysobjects o ");
				script.Append("where ( OBJECTPROPERTY(o.id, N'IsProcedure') = 1 or OBJECTPROPERTY(o.id, N'IsExtendedProc') = 1 or OBJECTPROPERTY(o.id, N'IsReplProc') = 1 ) ");
				script.Append("and OBJECTPROPERTY(o.id, N'IsMSShipped') = 0 ");
				script.Append("and o.name not like N'#%%' ");
				script.Append("and left(o.name,len('b_')) = 'b_' ");
				script.Append("open sp_cursor ");
				script.Append("fetch sp_cursor into @name ");
				script.Append("while @@fetch_status >= 0 ");
				script.Append("begin");
				script.AppendFormat("  select @exec = 'grant {0} on ' +  @name  + ' to {1}'", permission, login);
				script.Append("  execute (@exec)");
				script.Append("  fetch sp_cursor into @name ");
				script.Append("end ");
				script.Append("deallocate sp_cursor");

				RunSql(script.ToString());
			}
			catch (SqlException exc)
			{
				error += exc.Message + "\r\n" + script + "\r\n\r\n";
			}

			return error;
		}

		/// <summary>
		/// Same cursor approach for user functions whose names start with "b_": scalar functions
		/// get scalarPermission and table functions get tablePermission.
		/// </summary>
		private static string GrantUserDefinedFunctionsPermission(string scalarPermission, string tablePermission, string login)
		{
			StringBuilder script = new StringBuilder();
			string error = "";

			try
			{
				script.Append("declare @exec nvarchar(2000) ");
				script.Append("declare @name varchar(150) ");
				script.Append("declare @isscalarfunction int ");
				script.Append("declare @istablefunction int ");
				script.Append("declare sp_cursor cursor for select o.name as name, OBJECTPROPERTY(o.id, N'IsScalarFunction') as IsScalarFunction ");
				script.Append("from dbo.sysobjects o ");
				script.Append("where ( OBJECTPROPERTY(o.id, N'IsScalarFunction') = 1 OR OBJECTPROPERTY(o.id, N'IsTableFunction') = 1 ) ");
				script.Append("and OBJECTPROPERTY(o.id, N'IsMSShipped') = 0 ");
				script.Append("and o.name not like N'#%%' ");
				script.Append("and left(o.name,len('b_')) = 'b_' ");
				script.Append("open sp_cursor ");
				script.Append("fetch sp_cursor into @name, @isscalarfunction ");
				script.Append("while @@fetch_status >= 0 ");
				script.Append("begin ");
				script.Append("if @IsScalarFunction = 1 ");
				script.Append("begin");
				script.AppendFormat("  select @exec = 'grant {0} on ' +  @name  + ' to {1}'", scalarPermission, login);
				script.Append("  execute (@exec)");
				script.Append("  fetch sp_cursor into @name, @isscalarfunction  ");
				script.Append("end ");
				script.Append("else ");
				script.Append("begin");
				script.AppendFormat("  select @exec = 'grant {0} on ' +  @name  + ' to {1}'", tablePermission, login);
				script.Append("  execute (@exec)");
				script.Append("  fetch sp_cursor into @name, @isscalarfunction  ");
				script.Append("end ");
				script.Append("end ");
				script.Append("deallocate sp_cursor");

				RunSql(script.ToString());
			}
			catch (SqlException exc)
			{
				error += exc.Message + "\r\n" + script + "\r\n\r\n";
			}

			return error;
		}

		/// <summary>
		/// Converts separators, cuts at the first path-list separator, optionally strips leading
		/// "~\" and "\" prefixes, and drops trailing separators. On Windows "~/bin/App.dll;old"
		/// with trimStart gives "bin\App.dll".
		/// </summary>
		public static string NormalizePath(string path, bool trimStart)
		{
			path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

			// remove all after first ";"
			if (path.IndexOf(Path.PathSeparator) != -1)
				path = path.Substring(0, path.IndexOf(Path.PathSeparator));

			if (trimStart)
			{
				string start1 = string.Format("~{0}", Path.DirectorySeparatorChar);
				string start2 = string.Format("{0}", Path.DirectorySeparatorChar);

				// The loop handles repeated or mixed prefixes, for example "~\\~\x" becomes
				// "\~\x", then "~\x", then "x".
				while (path.StartsWith(start1) || path.StartsWith(start2))
				{
					if (path.StartsWith(start1))
						path = path.Substring(start1.Length);

					if (path.StartsWith(start2))
						path = path.Substring(start2.Length);
				}
			}

			return path.TrimEnd(Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Walks up from path, collecting missing segments until an existing ancestor is found,
		/// then creates them top-down. For example, with only "C:\a" present, "C:\a\b\c" collects
		/// "c" and "b", then creates "C:\a\b" and "C:\a\b\c".
		/// </summary>
		public static void CheckDirectoryPath(string path)
		{
			List<string> toCreate = new List<string>();

			path = NormalizePath(path, false);
			int pos = path.LastIndexOf(Path.DirectorySeparatorChar);

			while (pos != -1)
			{
				if (Directory.Exists(path))
				{
					break;
				}
				else
				{
					toCreate.Add(path.Substring(pos + 1));
					path = path.Substring(0, pos);
					pos = path.LastIndexOf(Path.DirectorySeparatorChar);
				}
			}

			for (int i = toCreate.Count - 1; i >= 0; i--)
			{
				path += string.Format("{0}{1}", Path.DirectorySeparatorChar, toCreate[i]);
				Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// Sets the file's attributes to Normal and returns what they were. On any failure, such as
		/// a missing file, it returns Normal and throws nothing.
		/// </summary>
		public static FileAttributes FileClearAttributes(string path)
		{
			FileAttributes attr = FileAttributes.Normal;
			FileAttributes requiredAttr = FileAttributes.Normal;

			try
			{
				attr = File.GetAttributes(path);

				if (attr != requiredAttr)
					File.SetAttributes(path, requiredAttr);
			}
			catch
			{
			}

			return attr;
		}

		/// <summary>
		/// Restores attributes saved by FileClearAttributes; failures are swallowed.
		/// </summary>
		public static void FileSetAttributes(string path, FileAttributes attr)
		{
			try
			{
				File.SetAttributes(path, attr);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs one custom command per CRLF-separated line. A line prefixed with {IgnoreErrors}
		/// does not record its exception, and other failures are appended to the returned text
		/// while the following lines still run.
		/// </summary>
		public static string ExecuteCustomCommands(string content, string path)
		{
			string strError = "";

			// split commands by splitter:
			string splitter = "\r\n";
			string[] strArray = content.Split(new[] { splitter }, StringSplitOptions.RemoveEmptyEntries);
			bool ignoreErrors;

			foreach (string item in strArray)
			{
				string customCommand = item.Trim();

				if (!string.IsNullOrEmpty(customCommand))
				{
					ignoreErrors = false;

					if (customCommand.StartsWith("{IgnoreErrors}", StringComparison.InvariantCultureIgnoreCase))
					{
						ignoreErrors = true;
						customCommand = customCommand.Replace("{IgnoreErrors}", "").Trim();
					}

					try
					{
						RunCustomCommand(customCommand, path);
					}
					catch (Exception exc)
					{
						if (!ignoreErrors)
							strError += exc.Message + "\r\n" + customCommand + "\r\n\r\n";
					}
				}
			}

			return strError;
		}

		/// <summary>
		/// The first space-separated token, lowercased, is the command, and the rest is split on
		/// commas into parameters. For example "copy #UPDATE_ROOT#\a.dll, bin\a.dll" yields two
		/// parameters, with "#UPDATE_ROOT#" replaced by path. Unknown commands throw.
		/// </summary>
		private static void RunCustomCommand(string execCommand, string path)
		{
			BXSiteUpdater.GetUpdater().Log.AddMessage("BXUpdaterHelper.RunCustomCommand, execCommand=" + execCommand);

			string[] splitArray = execCommand.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

			if (splitArray.Length > 0)
			{
				string command = splitArray[0].ToLowerInvariant();
				string parameters = execCommand.Substring(command.Length).Trim();

				string[] param;

				if (!string.IsNullOrEmpty(parameters))
					param = parameters.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
				else
					param = new string[] { };

				switch (command)
				{
					case "delete":

						foreach (string itemParam in param)
						{
							DirectoryInfo dirInfo;
							FileInfo[] files;
							DirectoryInfo[] dirs;

							// "delete cache" empties the cache folder under NordenexPath but keeps
							// the folder itself, creating it first if missing.
							if (itemParam.Trim().Equals("cache", StringComparison.InvariantCultureIgnoreCase))
							{
								// special clear "cache" command - jsut delete data from cache directory
								string cachePath = Path.Combine(BXUpdaterModuleManager.NordenexPath, "cache");

								if (!Directory.Exists(cachePath))
									Directory.CreateDirectory(cachePath);

								dirInfo = new DirectoryInfo(cachePath);

								if (!dirInfo.Exists)
									throw new System.ArgumentException(string.Format("Directory '{0}' does not exist", cachePath));

								files = dirInfo.GetFiles();
								foreach (FileInfo file in files)
									file.Delete();

								dirs = dirInfo.GetDirectories();

								foreach (DirectoryInfo dir in dirs)
									dir.Delete(true);
							}
							else
							{
								// remove file or directory:
								string toDelete = NormalizePath(itemParam.Replace("#UPDATE_ROOT#", path).Trim(), true);

								// Rejects parent-directory segments and rooted paths outside the
								// site root, so the combined path stays under the site root. The check runs after "#UPDATE_ROOT#" is
								// substituted and the path is normalised.
								if (IsOutsideRoot(toDelete))
									throw new System.ArgumentException(string.Format("Path '{0}' is not valid", toDelete));

								// Path.Combine returns the second argument unchanged when it is
								// rooted, so a rooted path under RootPath is used as given.
								toDelete = Path.Combine(BXUpdaterModuleManager.RootPath, toDelete);

								// A path that is neither a directory nor a file is ignored without
								// an error.
								if (Directory.Exists(toDelete))
								{
									Directory.Delete(toDelete, true);
								}
								else if (File.Exists(toDelete))
								{
									File.Delete(toDelete);
								}
							}
						}

						break;

					case "copy":

						// Copy needs exactly a source and a target, for example "copy a\x.txt,
						// b\x.txt".
						if (param.Length != 2)
							throw new System.ArgumentException("Number of parameters of 'copy' command is not equal 2.");

						string copyFrom = NormalizePath(param[0].Replace("#UPDATE_ROOT#", path).Trim(), true);

						if (IsOutsideRoot(copyFrom))
							throw new System.ArgumentException(string.Format("Path '{0}' is not valid", copyFrom));

						copyFrom = Path.Combine(BXUpdaterModuleManager.RootPath, copyFrom);

						string copyTo = NormalizePath(param[1].Replace("#UPDATE_ROOT#", path).Trim(), true);

						if (IsOutsideRoot(copyTo))
							throw new System.ArgumentException(string.Format("Path '{0}' is not valid", copyTo));

						copyTo = Path.Combine(BXUpdaterModuleManager.RootPath, copyTo);

						// A directory source is copied recursively with overwrite, without
						// exclusions or backup. A file overwrites the target and keeps the
						// target's previous attributes. A missing source does nothing.
						if (Directory.Exists(copyFrom))
						{
							CopyDirectory(copyFrom, copyTo, BXCopyType.Recursive, BXCopyMode.CopyWithOverwrite, null);
						}
						else if (File.Exists(copyFrom))
						{
							FileAttributes fileAttr = FileClearAttributes(copyTo);

							File.Copy(copyFrom, copyTo, true);

							FileSetAttributes(copyTo, fileAttr);
						}

						break;

					default:
						throw new System.ArgumentException(string.Format("Unknown command '{0}'.", command));
				}
			}
		}

		/// <summary>
		/// Only ".." standing as a whole path segment is matched, so a name such as "a..b" passes;
		/// rooted paths pass only when they start with RootPath, compared case-insensitively.
		/// </summary>
		private static bool IsOutsideRoot(string relPath)
		{
			return relPath.Contains(string.Format("..{0}", Path.DirectorySeparatorChar))
				|| relPath == ".."
				|| relPath.EndsWith(string.Format("{0}..", Path.DirectorySeparatorChar))
				|| (Path.IsPathRooted(relPath) && !relPath.StartsWith(BXUpdaterModuleManager.RootPath, StringComparison.InvariantCultureIgnoreCase));
		}

		public static string XmlEncode(string text)
		{
			// It is not possible to XML encode all $#x26;, $#3c;, $#3e;, $#22;, $#27; and $#3d; combinations. 
			// This is not possible to know which "&#" is encoded "&" and which is not. 
			// On the other hand these combinations rarely occure in the real text and do not need to be encoded.
			int[] arSymbols = new int[] { '&', '<', '>', '\"', '=', '\'' };

			// "&" is replaced first, so the "&" in entities produced for later symbols is not
			// encoded again. Symbols are written as decimal entities, for example "<" becomes
			// "&#60;".
			for (int i = 0; i < arSymbols.Length - 1; i++)
				text = text.Replace(((char)arSymbols[i]).ToString(), string.Format("&#{0};", arSymbols[i]));

			return text;
		}

		/// <summary>
		/// Replaces the same decimal entities as XmlEncode with their characters, going through the
		/// symbols in the same order, "&amp;" first.
		/// </summary>
		public static string XmlDecoder(string text)
		{
			int[] arSymbols = new int[] { '&', '<', '>', '\"', '=', '\'' };

			for (int i = 0; i < arSymbols.Length - 1; i++)
				text = text.Replace(string.Format("&#{0};", arSymbols[i]), ((char)arSymbols[i]).ToString());

			return text;
		}

		/// <summary>
		/// Returns the ID column of every b_Modules row, lowercased, with the owner prefix applied
		/// to the table name. Null, non-string and empty IDs are skipped.
		/// </summary>
		internal static List<string> GetModulesFromDB()
		{
			List<string> modules = new List<string>();

			string databaseOwner = BXSiteUpdater.GetUpdater().Config.DatabaseOwner;
			if (!String.IsNullOrEmpty(databaseOwner))
				databaseOwner += ".";
			else
				databaseOwner = "";

			using (SqlConnection conn = new SqlConnection(UpdateConnectionString))
			{
				using (SqlCommand command = new SqlCommand("SELECT ID FROM " + databaseOwner + "b_Modules", conn))
				{
					conn.Open();
					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							string moduleId = reader[0] as string;
							if (!String.IsNullOrEmpty(moduleId))
								modules.Add(moduleId.ToLowerInvariant());
						}
					}
				}
			}

			return modules;
		}
	}
}
