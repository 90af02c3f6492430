/*
 * Defines a collection type for BXIBlockType entities and a plain list of BXInfoBlockTypeOld
 * items.
 */
using System;
using System.Collections.Generic;
using Nordenex;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Adds no members; all behavior comes from the BXEntityCollection base.
	/// </summary>
	public class BXIBlockTypeCollection : BXEntityCollection<BXIBlockType, BXIBlockTypeCollection, BXIBlockType.Scheme>
	{
	}

	[Obsolete("use BXIBlockType instead")]
	public class BXInfoBlockTypeCollectionOld : List<BXInfoBlockTypeOld> { }
}
