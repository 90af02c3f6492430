using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex.Modules
{
	/// <summary>
	/// The installed modules: one instance of each module class of the loaded assemblies whose id
	/// is registered in b_Modules; the main module is always among them.
	/// </summary>
	public class BXModuleFactory
	{
		private const string MainModuleId = "main";

		private static readonly BXModuleFactory factory = new BXModuleFactory();

		private readonly object sync = new object();
		private Collection<BXModule> modules;

		private BXModuleFactory()
		{
		}

		public static BXModuleFactory GetFactory()
		{
			return factory;
		}

		/// <summary>
		/// The installed modules.
		/// </summary>
		public Collection<BXModule> AllModules
		{
			get
			{
				lock (sync)
				{
					if (modules == null)
						modules = LoadModules();
					return modules;
				}
			}
		}

		/// <summary>
		/// The installed module with the id (compared without case), or null.
		/// </summary>
		public BXModule GetModule(string moduleId)
		{
			foreach (BXModule module in AllModules)
				if (string.Equals(module.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase))
					return module;
			return null;
		}

		/// <summary>
		/// The module classes (non-abstract subclasses of <see cref="BXModule"/>) of the loaded
		/// assemblies outside the global assembly cache.
		/// </summary>
		public IEnumerable<Type> AppDomainModules
		{
			get
			{
				List<Type> result = new List<Type>();
				Type moduleType = typeof(BXModule);
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.GlobalAssemblyCache)
						continue;

					Type[] types;
					try
					{
						types = assembly.GetTypes();
					}
					catch (ReflectionTypeLoadException e)
					{
						types = e.Types;
					}
					catch (NotSupportedException)
					{
						// A dynamic assembly cannot list its types.
						continue;
					}

					foreach (Type type in types)
					{
						try
						{
							if (type != null && type.IsClass && !type.IsAbstract && moduleType.IsAssignableFrom(type))
								result.Add(type);
						}
						catch (TypeLoadException)
						{
							// A type whose fields name an assembly the site lacks is no module.
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Reads the installed modules again, e.g. after a module was installed or removed.
		/// </summary>
		public void Init()
		{
			Collection<BXModule> loaded = LoadModules();
			lock (sync)
				modules = loaded;
		}

		private Collection<BXModule> LoadModules()
		{
			List<string> installedIds = GetInstalledIds();
			Collection<BXModule> result = new Collection<BXModule>();
			foreach (Type type in AppDomainModules)
			{
				BXModule module;
				try
				{
					module = Activator.CreateInstance(type) as BXModule;
				}
				catch (MissingMethodException)
				{
					// Module classes are made with their public parameterless constructor.
					continue;
				}
				if (module == null)
					continue;

				string id = module.ModuleId;
				if (string.IsNullOrEmpty(id)
					|| (!string.Equals(id, MainModuleId, StringComparison.OrdinalIgnoreCase) && !installedIds.Contains(id.ToLowerInvariant())))
					continue;

				bool duplicate = false;
				foreach (BXModule other in result)
					if (string.Equals(other.ModuleId, id, StringComparison.OrdinalIgnoreCase))
						duplicate = true;
				if (duplicate)
					continue;

				module.IsInstalled = true;
				result.Add(module);
			}
			return result;
		}

		/// <summary>
		/// The ids of b_Modules (kept in lower case); none while the site is being installed.
		/// </summary>
		private static List<string> GetInstalledIds()
		{
			List<string> ids = new List<string>();
			if (BXConfigurationUtility.IsInstallMode)
				return ids;

			using (BXSqlCommand cmd = new BXSqlCommand("SELECT ID FROM b_Modules"))
			using (BXSqlDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					string id = reader.GetValue(0) as string;
					if (!string.IsNullOrEmpty(id))
						ids.Add(id.Trim().ToLowerInvariant());
				}
			}
			return ids;
		}
	}
}
