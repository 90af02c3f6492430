using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Http;

namespace Nordenex.Stubs.UpdateServer
{
	/// <summary>
	/// The folder of update packages: &lt;module id&gt;/&lt;version&gt;/ with the files of that version.
	/// </summary>
	public sealed class PackageFolder
	{
		public readonly string Root;

		public PackageFolder(string root)
		{
			Root = root;
		}

		/// <summary>
		/// The versions newer than the m_&lt;module&gt; version the request sends, every version of a
		/// module it does not name; by module id, then version.
		/// </summary>
		public List<ModuleVersion> Offer(IFormCollection form)
		{
			List<ModuleVersion> offer = new List<ModuleVersion>();
			foreach (string moduleFolder in Directory.GetDirectories(Root))
			{
				string moduleId = Path.GetFileName(moduleFolder).ToLowerInvariant();
				Version installed;
				if (!Version.TryParse(form["m_" + moduleId], out installed))
					installed = null;
				foreach (string versionFolder in Directory.GetDirectories(moduleFolder))
				{
					Version version;
					if (Version.TryParse(Path.GetFileName(versionFolder), out version) && (installed == null || version > installed))
						offer.Add(new ModuleVersion(moduleId, version, versionFolder));
				}
			}
			offer.Sort((a, b) => a.ModuleId != b.ModuleId ? string.CompareOrdinal(a.ModuleId, b.ModuleId) : a.Version.CompareTo(b.Version));
			return offer;
		}
	}
}
