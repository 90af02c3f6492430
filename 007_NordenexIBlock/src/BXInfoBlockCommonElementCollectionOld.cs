/*
 * A plain generic list of BXInfoBlockCommonElementOld items, marked obsolete.
 */
using System;
using System.Collections.Generic;

using Nordenex.IBlock;

namespace Nordenex.IBlock
{
	[Obsolete("use BXIBlockCommonCollection instead")]
	public class BXInfoBlockCommonElementCollectionOld : List<BXInfoBlockCommonElementOld>
	{
	}
}
