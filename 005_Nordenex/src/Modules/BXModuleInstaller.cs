using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.IO;

namespace Nordenex.Modules
{
    /// <summary>
    /// Installs and removes one module from its folder under ~/nordenex/modules/{ModuleId}/. Each
    /// step logs a start and end entry to InstallerInfo, and a failed step throws rather than
    /// returning a status.
    /// </summary>
    public class BXModuleInstaller
    {
        private string sitePath;
        private BXModuleInstallerInfo installerInfo;
        private bool installError = false;
        private BXModule module;
        private string moduleId;
        public BXModuleInstaller(BXModule module)
        {
            // The exception names "moduleId", not the actual parameter "module".
            if (module == null)
                throw new ArgumentNullException("moduleId");
            this.module = module;
            this.moduleId = module.ModuleId;
            installerInfo = new BXModuleInstallerInfo();
            // The module folder must exist when the installer is built, so a module without a
            // folder fails here instead of partway through an install.
            string moduleFolder = BXPath.ToPhysicalPath("~/nordenex/modules/" + moduleId + "/");
            if (!Directory.Exists(moduleFolder))
            {
                throw new ArgumentException(String.Format("'{0}' module is not found", moduleId));
            }

        }

        /// <summary>
        /// FileSystem Path to folder with module install
        /// </summary>
        public string ModulePath
        {
            get
            {
                return BXPath.ToPhysicalPath("~/nordenex/modules/" + ModuleId + "/");
            }
        }

        /// <summary>
        /// Module's identifyer
        /// </summary>
        public string ModuleId { get { return moduleId; } }

        /// <summary>
        /// Module object
        /// </summary>
        public BXModule Module { get { return module; } }

        /// <summary>
        /// Installer information log
        /// </summary>
        public BXModuleInstallerInfo InstallerInfo { get { return installerInfo; } }

        /// <summary>
        /// Forced install of the specified options
        /// </summary>
        /// <param name="options"></param>
        internal void ForceInstall(BXModuleInstallOptions options)
        {
            // Options are flags tested independently. The order is always database, files, data,
            // events, so table-creating scripts run before any data or event step.
            if ((options & BXModuleInstallOptions.Database) == BXModuleInstallOptions.Database)
                InstallDB();

            if ((options & BXModuleInstallOptions.Files) == BXModuleInstallOptions.Files)
                InstallFiles();

            if ((options & BXModuleInstallOptions.Data) == BXModuleInstallOptions.Data)
                InstallData();

            if ((options & BXModuleInstallOptions.Events) == BXModuleInstallOptions.Events)
                InstallEvents();
        }

        /// <summary>
        /// forced uninstall of the specified options
        /// </summary>
        /// <param name="options"></param>
        internal void ForceUninstall(BXModuleInstallOptions options)
        {
            // Uninstall uses the same order as install, not the reverse. The database goes first,
            // before files and data are removed.
            if ((options & BXModuleInstallOptions.Database) == BXModuleInstallOptions.Database)
                UninstallDB();

            if ((options & BXModuleInstallOptions.Files) == BXModuleInstallOptions.Files)
                UninstallFiles();

            if ((options & BXModuleInstallOptions.Data) == BXModuleInstallOptions.Data)
                UninstallData();

            if ((options & BXModuleInstallOptions.Events) == BXModuleInstallOptions.Events)
                UninstallEvents();

        }

        /// <summary>
        /// Copy module files from module path + relativeSourcePath to destinationPath
        /// </summary>
        /// <param name="relativeSourcePath"></param>
        /// <param name="destinationPath"></param>
        protected void CopyModuleFiles( string relativeSourcePath, string destinationPath )
        {
            InstallerInfo.AddStart("Start coping files from " + relativeSourcePath + " to " + destinationPath);
            // Leading and trailing slashes are trimmed so Path.Combine treats the source as
            // relative. A rooted second argument would replace ModulePath entirely.
            DirectoryInfo di = new DirectoryInfo(Path.Combine(ModulePath, relativeSourcePath.Trim(new char[] { '\\', '/' })));
            if (!di.Exists)
            {
                // A missing source folder is not an error. The start entry stays logged with no
                // matching end entry.
                return;
            }


            // The copy is recursive. Each file keeps its path relative to the source root, so
            // "install\system\a\b.js" lands at destination\a\b.js.
            foreach (FileInfo fi in di.GetFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    // extract relative path
                    string directoryPath = fi.Directory.FullName.Substring(di.FullName.Length).Trim(new char[] { '\\', '/' });
                    InstallerInfo.AddInfo("Copying " + fi.Name);
                    // Clears read-only and other attributes on the source so the copied file can
                    // be overwritten later.
                    File.SetAttributes(fi.FullName, FileAttributes.Normal);
                    string d = Path.Combine(destinationPath, directoryPath);
                    BXDirectory.EnsureDirectoryExists(d);
                    // An existing destination file is always overwritten.
                    fi.CopyTo(Path.Combine(d, fi.Name), true);
                }
                catch (Exception ex)
                {
                    InstallerInfo.AddFailure(ex);
                    // "throw ex" resets the stack trace. The first failing file stops the whole
                    // copy, and files already copied stay in place.
                    throw ex;
                }
            }

            InstallerInfo.AddEnd("Finish coping files from " + relativeSourcePath + " to " + destinationPath);
        }

        /// <summary>
        /// Copies module files from module path ~/install/system to web site root path
        /// </summary>
        public virtual void InstallFiles()
        {
            // System files go under ~/nordenex/ and public files go under the site root.
            // UninstallFiles only removes the system set.
            CopyModuleFiles("install/system", BXPath.MapPath("~/nordenex/"));
            CopyModuleFiles("install/public", BXPath.MapPath("~"));
        }

        /// <summary>
        /// Deletes module files
        /// </summary>
        /// <param name="fromDir">Root path to module source files</param>
        /// <param name="toDir">Root path to module destination files</param>
        /// <param name="path">Relative path to module files</param>
        /// <param name="atomicDirs">List of directories names which should be deleted entirely.
        /// Other directories (except listed in atomicDirs) are deleted lately and conditionally,
        /// so not all files in them are deleted but only certain files.</param>
        internal static void DeleteModuleFiles(string fromDir, string toDir, string path, string[] atomicDirs)
        {
            // Walks the module's source tree and deletes only files of the same name in the
            // target. Target files with no source counterpart survive unless their folder matches
            // an atomic pattern.
            DirectoryInfo from = new DirectoryInfo(Path.Combine(fromDir, path));
            DirectoryInfo to = new DirectoryInfo(Path.Combine(toDir, path));
            // If either side is missing there is nothing to compare, so the call returns quietly.
            if (!from.Exists || !to.Exists)
            {
                return;
            }
            foreach (FileInfo fileInfo in from.GetFiles())
            {
                FileInfo to_fileInfo = new FileInfo(Path.Combine(to.FullName, fileInfo.Name));
                if (to_fileInfo.Exists)
                {
                    to_fileInfo.Attributes = FileAttributes.Normal;
                    to_fileInfo.Delete();
                }
            }
            foreach (DirectoryInfo dirInfo in from.GetDirectories())
            {
                if (atomicDirs != null)
                {
                    foreach (string atomicDir in atomicDirs)
                    {
                        // Patterns are matched against the relative path, for example
                        // "controls\mymodule". A match deletes the whole target folder, including
                        // files the module never shipped.
                        if (Regex.IsMatch(Path.Combine(path, dirInfo.Name), atomicDir))
                        {
                            DirectoryInfo toInfo = new DirectoryInfo(Path.Combine(to.FullName, dirInfo.Name));
                            if (toInfo.Exists)
                                toInfo.Delete(true);
                        }
                    }
                }

                // Recursion continues into an atomic folder even after it was deleted. The target
                // check at the top then returns straight away.
                DeleteModuleFiles(fromDir, toDir, Path.Combine(path, dirInfo.Name), atomicDirs);
            }
        }

        /// <summary>
        /// Removes files from web site root path which installed by InstallFiles method
        /// </summary>
        public virtual void UninstallFiles()
        {
            this.InstallerInfo.AddStart("Start files");

            // Patterns are anchored at the system root and take either separator, matching the
            // paths Path.Combine builds on Windows and on Linux. The module id goes in unescaped,
            // so regex characters in it change the pattern.
            string[] atomicDirs = new string[]
                {
                    String.Format(@"^admin[\\/]controls[\\/]{0}[\\/]?", this.ModuleId),
                    String.Format(@"^controls[\\/]{0}[\\/]?", this.ModuleId),
                    String.Format(@"^handlers[\\/]{0}[\\/]?", this.ModuleId),
                    String.Format(@"^js[\\/]{0}[\\/]?", this.ModuleId),
                    @"^components[\\/]nordenex[\\/][^\\/]+[\\/]?",
                    @"^customtypes[\\/][^\\/]+[\\/]?",
                };

            DeleteModuleFiles(Path.Combine(ModulePath, "install/system"), BXPath.MapPath(@"~/nordenex/"), string.Empty, atomicDirs);
            this.InstallerInfo.AddEnd("Finish files");
        }

        /// <summary>
        /// Run SQL install scripts
        /// </summary>
        public virtual void InstallDB()
        {
            // Only files matching install*.sql run, in ordinal name order. For example,
            // install1.sql runs before install2.sql, but install10.sql also runs before
            // install2.sql.
            ExecuteModuleSql("install/db", "install*.sql");
        }

        /// <summary>
        /// Execures SQL uninstal scripts, deletes all entities by this module
        /// </summary>
        public virtual void UninstallDB()
        {
            ExecuteModuleSql("install/db", "uninstall*.sql");
            // After the uninstall scripts, file records owned by this module are deleted. Quotes
            // in the id are doubled because the value is built into the SQL text.
            using (BXSqlCommand cmd = new BXSqlCommand(String.Format("DELETE FROM [{0}] WHERE [{1}] = N'{2}'",
                BXEntity<BXFile, BXFileCollection, BXFile.Scheme>.Fields.FieldsTable,
                BXEntity<BXFile, BXFileCollection, BXFile.Scheme>.Fields.OwnerModuleId.Name,
                (this.ModuleId ?? string.Empty).Replace("'", "''")), System.Data.CommandType.Text))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes SQL scripst from specified path by specified search pattern
        /// </summary>
        /// <param name="relativePath">Relative Installer SQL scripts path path</param>
        /// <param name="searchPattern">File pettern mask</param>
        protected void ExecuteModuleSql(string relativePath, string searchPattern)
        {
            InstallerInfo.AddStart("Start SQL");
            string sqlDir = Path.Combine(ModulePath, relativePath);
            if (Directory.Exists(sqlDir))
            {
                string[] dbFiles = Directory.GetFiles(sqlDir, searchPattern);
                // Sorting gives a fixed run order, since GetFiles returns files in no guaranteed
                // order.
                Array.Sort(dbFiles);
                foreach (var file in dbFiles)
                {
                    // GetFiles already returns full paths, so Combine returns the file path
                    // unchanged.
                    this.ExecuteSqlScript(Path.Combine(sqlDir, file));
                }
            }
            InstallerInfo.AddEnd("Finish SQL");
        }

        /// <summary>
        /// Execures SQL script from file by specified path
        /// </summary>
        /// <param name="path">Path to SQL script file</param>
        protected void ExecuteSqlScript(string path)
        {
            this.InstallerInfo.AddStart("Start executing " + path);
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            string s = File.ReadAllText(path);
            // Split command by GO command
            using (BXSqlTransaction trans = new BXSqlTransaction())
            {
                using (BXSqlCommand cmd = new BXSqlCommand().InTransaction(trans))
                {
                    // Splits the script on lines holding only GO, as in SQL Server batch scripts.
                    // GO itself is not T-SQL and would fail if sent to the server.
                    Regex regex1 = new Regex(@"^GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    string[] splitted = regex1.Split(s);
                    try
                    {
                        foreach (string exStr in splitted)
                        {
                            // Empty pieces, such as the text after a trailing GO, are skipped.
                            if (exStr.Trim().Length > 0)
                            {
                                cmd.CommandText = exStr;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // All batches of one file commit together. Earlier files that already
                        // committed are not undone.
                        trans.Commit();
                    }
                    catch
                    {
                        try
                        {
                            trans.Rollback();
                        }
                        catch
                        {
                            // Error Rollbacking is not available to rthrow, so let throw first one
                        }
                        // Rethrows the original error so a failed rollback does not hide the
                        // cause.
                        throw;
                    }
                }
            }
            this.InstallerInfo.AddEnd("Finish executing " + path);
        }

        /// <summary>
        /// Installs data: i.e. related to database entities
        /// </summary>
        public virtual void InstallData()
        {
        }

        /// <summary>
        /// Uninstalls data: i.e. related to database entities
        /// </summary>
        public virtual void UninstallData()
        {
        }

        /// <summary>
        /// Installs events
        /// </summary>
        public virtual void InstallEvents()
        {
        }

        /// <summary>
        /// Uninstalls events
        /// </summary>
        public virtual void UninstallEvents()
        {
        }
    }
}
