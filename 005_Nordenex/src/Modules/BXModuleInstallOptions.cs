using System;

namespace Nordenex.Modules
{
	/// <summary>
	/// Parts of a module that an install or uninstall works on.
	/// </summary>
	[Flags]
	public enum BXModuleInstallOptions
	{
		None = 0,
		Database = 1,
		Files = 2,
		Data = 4,
		Events = 8
	}
}
