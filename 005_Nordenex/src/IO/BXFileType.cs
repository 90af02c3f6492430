using System;

namespace Nordenex.IO
{
	/// <summary>
	/// Kind of a file for the file-rights checks.
	/// </summary>
	[Flags]
	public enum BXFileType
	{
		None = 0,
		Executable = 1
	}
}
