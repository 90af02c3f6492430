/*
 * Base type for a module, identified by its ModuleId. Equality, hashing and the module's folder,
 * URLs and messages all derive from that id. Version is read once from the assembly that declares
 * the concrete module type. The installation methods remain only as obsolete members that fail
 * compilation when called, pointing to the installer returned by GetInstaller.
 */
using System;
using System.Collections.Generic;
using Nordenex.IO;
using Nordenex.Services;
using System.Web;
using System.Reflection;

namespace Nordenex.Modules
{
	public abstract class BXModule : IBXMessageReceiver
    {
        private bool _isInstalled = true;
		private bool isPublicConfigRefreshed;
		private string version;

		public abstract string ModuleId { get; }
		public abstract string Name { get; }
		public abstract string Description { get; }

		public abstract void ReceiveMessage(BXCommand command);

		public virtual bool IsInstalled
		{
			get
			{
				return this._isInstalled;
			}
			set
			{
				this._isInstalled = value;
			}
		}

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual void Install(Dictionary<string, object> values)
		{
		}

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual void Uninstall(Dictionary<string, object> values, bool installationError)
		{
		}

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual bool InstallDB()
		{
			return true;
		}

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual bool UninstallDB()
		{
			return true;
		}

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual bool InstallData()
        {
            return true;
        }

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual bool UninstallData()
        {
            return true;
        }

        [Obsolete("Use BXModuleInstaller", true)]
        public virtual bool InstallPublicFiles()
		{
			return true;
		}

		public virtual BXModuleInstaller GetInstaller()
		{
			return new BXModuleInstaller(this);
		}

		public virtual string Version
		{
			get
			{
				if (version == null)
				{
					try
					{
						AssemblyName name = new AssemblyName(this.GetType().Assembly.FullName);
						version = name.Version.Major + "." + name.Version.Minor + "." + name.Version.Build;
					}
					catch
					{
					}
					if (version == null)
						throw new InvalidOperationException("Couldn't get module version");
				}
				return version;
			}
		}

		public string Directory
		{
			get
			{
				// Physical folder under ~/nordenex/modules/ named by ModuleId.
				return BXPath.ToPhysicalPath(string.Format("~/nordenex/modules/{0}/", ModuleId));
			}
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			BXModule module = obj as BXModule;
			if ((object)module == null)
				return false;

			return string.Equals(this.ModuleId, module.ModuleId, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Lower-cased so that ids Equals treats as equal, such as Main and main, produce the same
		/// hash.
		/// </summary>
		public override int GetHashCode()
		{
			return this.ModuleId.ToLower().GetHashCode();
		}

		public static bool operator ==(BXModule a, BXModule b)
		{
			// Two references to the same object, or two nulls, are equal, and exactly one null is
			// not. Otherwise the ids are compared with ordinal, case-sensitive string equality.
			if (Object.ReferenceEquals(a, b))
				return true;

			if (((object)a == null) || ((object)b == null))
				return false;

			return a.ModuleId == b.ModuleId;
		}

		public static bool operator !=(BXModule a, BXModule b)
		{
			return !(a == b);
		}

        public string ResolvePathAbsolute(string relativePath)
        {
            // Joins the relative path under ~/nordenex/modules/{ModuleId} and turns the
            // app-relative result into a path from the site root.
            return VirtualPathUtility.ToAbsolute(BXPath.Combine(new string[] { "~/nordenex/modules/" + this.ModuleId, relativePath }));
        }

        public string GetMessage(string id)
        {
            return BXLoc.GetModuleMessage(ModuleId, id);
        }
	}
}
