using System;

namespace Nordenex.Services
{
	/// <summary>
	/// Flags of a log message; they go into the message code.
	/// </summary>
	[Flags]
	public enum BXLogFlags
	{
		None = 0
	}
}
