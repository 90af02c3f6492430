/*
 * Manages modules kept as folders under ~/nordenex/modules, each described by a module.config and
 * shipping an assembly in install/bin. Lookups go through the shared module factory. LoadModule
 * falls back to disk, checking dependencies before it loads the assembly by reflection. Install
 * runs the installer, adds a b_Modules row, then copies the module's files into the site bin, and
 * rolls back through Uninstall on any failure. Uninstall reverses these steps with the row removed
 * first. The factory is re-initialised after a successful install and right after unregistration.
 */
namespace Nordenex.Modules
{
	using System;
	using System.IO;
	using System.Collections.ObjectModel;
	using System.Reflection;
    using System.Web.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
	using Nordenex;
	using Nordenex.IO;
	using Nordenex.Main;
	using Nordenex.Services;

	/// <summary>
	/// Provides loading and installing the <see cref="BXModule"/>.
	/// </summary>
	public static class BXModuleManager
	{
		#region Properties

		/// <summary>
		/// Gets a collection of all the installed modules.
		/// </summary>
		/// <value>A collection of all installed modules.</value>
		public static Collection<BXModule> InstalledModules
		{
			get
			{
				// Returns whatever the factory currently holds, without reading the disk.
				return BXModuleFactory.GetFactory().AllModules;
			}
		}

		/// <summary>
		/// Gets a collection of all the modules.
		/// </summary>
		/// <value>A collection of all installed modules.</value>
		public static Collection<BXModuleConfig> AllModules
		{
			get
			{
				Collection<BXModuleConfig> modules = new Collection<BXModuleConfig>();
				// Searches every subfolder, so a module.config at any depth counts; configs that
				// fail to load are left out rather than reported.
				string[] files = Directory.GetFiles(BXPath.MapPath("~/nordenex/modules"), "module.config", SearchOption.AllDirectories);
				foreach ( string file in files)
				{
					BXModuleConfig config = new BXModuleConfig(file);
					if ( config.Loaded )
					{
						// Installed means only that the factory returns a module for this id, not
						// that an assembly exists on disk.
						config.Installed = BXModuleFactory.GetFactory().GetModule(config.ModuleId) != null;
						modules.Add(config);
					}
				}
				return modules;
			}
		}
		#endregion

		#region Load module
		public static BXModule GetModule(string moduleId)
		{
			// Consults only the factory; unlike LoadModule it never falls back to the module
			// folder.
			BXModuleFactory factory = BXModuleFactory.GetFactory();
			return factory.GetModule(moduleId);
		}

		/// <summary>
		/// Loads the module or a null reference.
		/// </summary>
		/// <param name="moduleId">Module identifier.</param>
		/// <returns>Returns module or null.</returns>
		/// <exception cref="InvalidOperationException" />
		/// <exception cref="DirectoryNotFoundException" />
		/// <exception cref="FileNotFoundException" />
		/// <exception cref="FileLoadException" />
		/// <exception cref="TypeLoadException" />
		public static BXModule LoadModule(string moduleId)
		{
			// A module already held by the factory is returned as is, skipping the folder,
			// dependency and assembly checks below.
			BXModule module = BXModuleFactory.GetFactory().GetModule(moduleId);
			if ( module != null )
				return module;

			DirectoryInfo moduleDirectory = new DirectoryInfo(BXPath.MapPath(String.Format("~/nordenex/modules/{0}/", moduleId)));

			if ( !moduleDirectory.Exists )
				throw new DirectoryNotFoundException(String.Format("/nordenex/modules/{0}/", moduleId));

			// The failed dependencies' messages are joined with <br /> separators, so the
			// exception text is HTML; for example, two failures give "err1<br />err2<br />".
			Collection<BXModuleDependency> deps = CheckBeforeInstall(moduleId);
			if ( deps != null && deps.Count > 0 )
			{
				StringBuilder sb = new StringBuilder();
				foreach ( BXModuleDependency dep in deps )
				{
					sb.Append(dep.ValidationError);
					sb.Append("<br />");
				}
				throw new InvalidOperationException(sb.ToString());
			}

			// The assembly must sit at install/bin/<moduleId>.dll inside the module folder; any
			// other name is not found.
			string assemblyFile = Path.Combine(moduleDirectory.FullName, String.Format("install/bin/{0}.dll", moduleId));
			
			FileInfo assemblyInfo = new FileInfo(assemblyFile);
			if ( !assemblyInfo.Exists )
				throw new FileNotFoundException(assemblyFile);

            // The assembly is loaded from the module folder, not from bin, so it can be loaded
            // before InstallModuleDll has copied it.
            return LoadModuleFrom(assemblyInfo.FullName);
		}

		/// <summary>
		/// Проверяет зависимости перед установкой модуля
		/// Проверяется необходимость установки modules, fonts, theme-файлов
		/// </summary>
		/// <param name="moduleId">ИД модуля</param>
		/// <returns>Коллекция из элементов BXModuleDependency, установка которых обязательна перед установкой</returns>
		public static Collection<BXModuleDependency> CheckBeforeInstall(string moduleId)
		{
			// If the config does not load, the empty collection is returned, so the module is
			// treated as having no dependencies.
			string modulePath = BXPath.MapPath(String.Format("~/nordenex/modules/{0}/module.config", moduleId));
			BXModuleConfig config = new BXModuleConfig(modulePath);

			Collection<BXModuleDependency> errorDeps = new Collection<BXModuleDependency>();

			if ( config.Loaded )
			{
				foreach ( BXModuleDependency dep in config.Dependencies )
				{
					// Only dependencies whose Validate returns false are collected.
					if ( !dep.Validate() )
						errorDeps.Add(dep);
				}
			}
			return errorDeps;
		}
        /// <summary>
        /// Проверяет зависимости перед удалением модуля
        /// </summary>
        /// <param name="moduleId">ИД модуля</param>
        /// <returns>Коллекция из элементов BXModuleDependency, установка которых обязательна перед установкой</returns>
        public static Collection<BXModuleDependency> CheckBeforeUninstall(string moduleId)
        {
            // Scans every module.config, the target module's own included, for version
            // dependencies that name moduleId, compared case-insensitively.
            string[] dependdedCfg = Directory.GetFiles(BXPath.MapPath("~/nordenex/modules"), "module.config", SearchOption.AllDirectories);
            Collection<BXModuleDependency> deps = new Collection<BXModuleDependency>();


            foreach(string module in dependdedCfg)
            {
                BXModuleConfig config = new BXModuleConfig(module);
                if (config.Loaded)
                {
                    foreach(BXModuleDependency dep in config.Dependencies)
                    {
                        if(dep is BXModuleVersionDependency)
                        {
                            BXModuleVersionDependency verDep = dep as BXModuleVersionDependency;
                            if(String.Equals(verDep.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase))
                            {
                                // A dependent module that is present on disk but not installed
                                // does not block removal.
                                if (IsModuleInstalled(config.ModuleId))
                                {
                                    // Gives the dependency object a localized message naming the
                                    // dependent module first and the module being removed second;
                                    // GetModuleName falls back to the id when no localized name
                                    // exists.
                                    verDep.ValidationError = String.Format(BXMain.GetModuleMessage("Modules", "Error.ModuleIsDedendentOnModule"), GetModuleName(config.ModuleId), GetModuleName(moduleId));
                                    deps.Add(verDep);
                                }
                            }
                        }
                    }
                }

            }
            return deps;
        }
		#endregion

		#region Load module history
		internal static BXModule LoadModuleFrom(string assemblyFile)
		{
			Assembly asm = Assembly.LoadFrom(assemblyFile);
			Type[] types = null;
			try
			{
				// If some types cannot be loaded, the exception's Types array still holds the ones
				// that did, with null in place of the failed ones, which the loop below skips.
				types = asm.GetTypes();
			}
			catch ( ReflectionTypeLoadException ex )
			{
				types = ex.Types;
			}

			if ( types == null )
				return null;

			BXModule module = null;
			Type BXModuleType = typeof(BXModule);
			foreach ( Type type in types )
			{
				if ( type == null || !type.IsClass )
					continue;
				// The first class assignable to BXModule ends the search; if creating it throws
				// MethodAccessException, module stays null and the TypeLoadException below is
				// raised instead of trying later classes.
				if ( BXModuleType == null || BXModuleType.IsAssignableFrom(type) )
				{
					try
					{
						// The false argument means only a public parameterless constructor is
						// used.
						module = Activator.CreateInstance(type, false) as BXModule;
					}
					catch ( MethodAccessException) { }
					break;
				}
			}

			if ( module == null )
				throw new TypeLoadException("BXModule not found in " + assemblyFile);

			return module;
		}
        #endregion

        #region Install/UnInstall module

        /// <summary>
        /// Installs the specified module. Может упасть с исключением.
        /// </summary>
        /// <param name="installer">Инсталлер модуля</param>
        /// <param name="options">Параметры установки модуля</param>
        public static void Install(BXModuleInstaller installer, BXModuleInstallOptions options)
        {
            if (installer == null)
                throw new ArgumentNullException("installer");

            try
            {
                // Order: installer work, then the database row, then copying the dll into bin,
                // last because a changed bin may end the application at once (Mono does not wait
                // for the running request); a failure at any step triggers the rollback below.
                installer.InstallerInfo.AddStart("Start installation");
                installer.ForceInstall(options);
                installer.InstallerInfo.AddEnd("Finish installation");

                installer.InstallerInfo.AddStart("Start module registration");
                // Registration adds a row only when none exists for the id, so an existing
                // b_Modules row is left as is.
                RegisterModule(installer.ModuleId);
                installer.InstallerInfo.AddEnd("Finish module registration");

                installer.InstallerInfo.AddStart("Start copy dll");
                InstallModuleDll(installer.ModuleId);
                installer.InstallerInfo.AddEnd("Finish copy dll");
            }
            catch (Exception ex)
            {
                // Перехватим ошибку, запишем в лог и отменим установку
                installer.InstallerInfo.AddFailure(ex);
              
                // Удаляем все компоненты и файлы
                try
                {
                    // Rollback errors are swallowed so that the original installation exception is
                    // the one that reaches the caller; the rollback runs unregistration, the
                    // installer's uninstall and dll deletion, in that order.
                    Uninstall(installer, options);
                }
                catch { }

                throw ex;
            }
            // Reached only when all three steps succeed; after a failure the factory is
            // re-initialised only inside the rollback's Uninstall.
            BXModuleFactory.GetFactory().Init();
        }

        /// <summary>
        /// Uninstalls the specified module. Может упасть с исключением.
        /// </summary>
        /// <param name="installer">Инсталлер модуля</param>
        /// <param name="options">Параметры удаления модуля</param>
        public static void Uninstall(BXModuleInstaller installer, BXModuleInstallOptions options)
        {
            if (installer == null)
                throw new ArgumentNullException("installer");

            try
            {
                // Удаляем информацию о модуле
                installer.InstallerInfo.AddStart("Start module unregistration");
                // Unregistering first and reloading the factory right after means the factory is
                // reloaded before the installer's own uninstall work runs.
                UnregisterModule(installer.ModuleId);
                installer.InstallerInfo.AddEnd("Finish module unregistration");
                BXModuleFactory.GetFactory().Init(); // reload modules.

                installer.InstallerInfo.AddStart("Start uninstallation");
                installer.ForceUninstall(options);
                installer.InstallerInfo.AddEnd("Finish uninstallation");

                // Last, because a changed bin may end the application at once.
                installer.InstallerInfo.AddStart("Start delete dll");
                UninstallModuleDll(installer.ModuleId);
                installer.InstallerInfo.AddEnd("Finish delete dll");
            }
            catch (Exception ex)
            {
                // Перехватим ошибку и запишем в лог
                installer.InstallerInfo.AddFailure(ex);
                // The failure is logged and rethrown with its original stack; steps that already
                // finished are not restored.
                throw;
            }
        }
        #endregion

        #region InstallModuleDll/UnInstallModuleDll
        internal static void InstallModuleDll(string moduleId)
        {
            // Копирование библиотек модуля (nordenex/modules/[ID_МОДУЛЯ]/install/bin => bin)
            string binPath = BXPath.MapPath("~/bin");
            DirectoryInfo srcDir = new DirectoryInfo(BXPath.MapPath(String.Format("~/nordenex/modules/{0}/install/bin/", moduleId)));
            // если компонент не содержит библиотек модуля
            if (!srcDir.Exists)
                return;

            // Only files named after the module id are copied; for id forum, forum.dll and
            // forum.pdb are copied but a helper.dll beside them is not. Existing copies in bin are
            // overwritten.
            foreach (FileInfo file in srcDir.GetFiles(string.Format("{0}.*", moduleId)))
            {
                // Clears attributes such as read-only on the source file before it is copied.
                File.SetAttributes(file.FullName, FileAttributes.Normal);
                file.CopyTo(Path.Combine(binPath, file.Name), true);
            }
        }

        /// <summary>
        /// Passes the module's install/bin folder and the site bin to the installer's file
        /// deletion; DeleteModuleFiles decides what is removed.
        /// </summary>
        internal static void UninstallModuleDll(string moduleId)
        {
            // Удаление библиотек модуля (nordenex/modules/[ID_МОДУЛЯ]/install/bin => bin)
            BXModuleInstaller.DeleteModuleFiles(BXPath.MapPath(String.Format("~/nordenex/modules/{0}/install/bin/", moduleId)),
                                                     BXPath.MapPath("~/bin/"),
                                                     String.Empty,
                                                     null);
        }
        #endregion

        #region RegisterModule/UnregisterModule

        internal static void RegisterModule(string moduleId)
        {
            // An empty id is rejected with ArgumentNullException, the same as a null id.
            if (String.IsNullOrEmpty(moduleId))
                throw new ArgumentNullException("moduleId");

            SqlConnection connection = null;
            try
            {
                // Uses the BXConnectionString entry from web.config; a new connection is opened
                // for each call and closed in the finally block even when the insert fails.
                connection = new SqlConnection(WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString);
                //Создаем команду с текстом запроса.
                SqlCommand command = new SqlCommand(@"
					IF NOT EXISTS (SELECT ID FROM b_Modules WHERE ID=@ModuleID) 
						INSERT INTO b_Modules (ID, Type, DateAdd) VALUES (@ModuleID, @ModuleType, GETDATE())", connection);

                command.CommandType = CommandType.Text;
                command.Parameters.Add("@ModuleID", SqlDbType.VarChar);
                // Ids are stored lower-cased, so registering Forum and then forum yields one row,
                // because the IF NOT EXISTS guard turns the second call into a no-op.
                command.Parameters["@ModuleID"].Value = moduleId.ToLower();
                command.Parameters.Add("@ModuleType", SqlDbType.VarChar);
                command.Parameters["@ModuleType"].Value = "BXModule";
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }
        
        internal static void UnregisterModule(string moduleId)
        {
            if (String.IsNullOrEmpty(moduleId))
                throw new ArgumentNullException("moduleId");

            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString);
                //Создаем команду с текстом запроса.
                SqlCommand command = new SqlCommand(@"DELETE FROM b_Modules WHERE ID = @ModuleID", connection);

                command.CommandType = CommandType.Text;
                command.Parameters.Add("@ModuleID", SqlDbType.VarChar);
                // Lower-cased the same way as in RegisterModule so that the delete matches the
                // stored row; an id with no row deletes nothing and raises no error.
                command.Parameters["@ModuleID"].Value = moduleId.ToLower();

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }
        #endregion

        internal static string GetModuleName(string moduleId)
        {
            // Falls back to the raw id when no localized Module.Name message is returned.
            return BXLoc.GetModuleMessage(moduleId, "Module.Name", true) ?? moduleId;
        }


        public static bool IsModuleInstalled(string moduleId)
        {
            try
            {
                // A null module from the factory throws on IsInstalled and, like any other
                // exception, yields false, so unknown ids report as not installed.
                BXModule module =  BXModuleFactory.GetFactory().GetModule(moduleId);
                return module.IsInstalled;
            }
            catch
            {
                return false;
            }
        }
    }
}
