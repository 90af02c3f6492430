/*
 * A plain List of BXInfoBlockSectionOld items; GetList and GetTree return it filled in the query's
 * row order.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.IBlock
{
	[Obsolete("use BXIBlockSectionCollection instead")]
	public class BXInfoBlockSectionCollectionOld : List<BXInfoBlockSectionOld>
	{
	}
}
