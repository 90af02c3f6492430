using System;

namespace Nordenex.Stubs.UpdateServer
{
	/// <summary>One version of a module in the package folder.</summary>
	public sealed class ModuleVersion
	{
		/// <summary>The module id in lower case, as the updater keys its modules.</summary>
		public readonly string ModuleId;
		public readonly Version Version;
		/// <summary>The folder of the version's files.</summary>
		public readonly string Folder;

		public ModuleVersion(string moduleId, Version version, string folder)
		{
			ModuleId = moduleId;
			Version = version;
			Folder = folder;
		}

		/// <summary>The optional &lt;VERSION&gt; element beside the folder.</summary>
		public string DescriptionFile
		{
			get { return Folder + ".xml"; }
		}
	}
}
