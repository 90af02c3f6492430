/*
 * A plain List of BXInfoBlockOld items, adding no members of its own.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.IBlock
{
	[Obsolete("use BXIBlockCollection instead")]
	public class BXInfoBlockCollectionOld : List<BXInfoBlockOld>
	{
	}
}
