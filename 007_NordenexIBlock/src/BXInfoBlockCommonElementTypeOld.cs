using System;

namespace Nordenex.IBlock
{
	/// <summary>
	/// What a common element of an information block list stands for.
	/// </summary>
	[Obsolete("use BXIBlockCommonCollection instead")]
	public enum BXInfoBlockCommonElementTypeOld
	{
		Element,
		Section
	}
}
