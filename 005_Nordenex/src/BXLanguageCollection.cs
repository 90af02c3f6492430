/*
 * Typed collection of BXLanguage entities that takes all its behavior from BXEntityCollection,
 * either empty or filled from a given list.
 */
using System.Collections.Generic;

using Nordenex.DataLayer;

namespace Nordenex
{
	/// <summary>
	/// Коллекция языков.
	/// </summary>
	public class BXLanguageCollection : BXEntityCollection<BXLanguage, BXLanguageCollection, BXLanguage.Scheme>
	{
		public BXLanguageCollection()
			: base()
		{
		}

		public BXLanguageCollection(List<BXLanguage> list)
			: base(list)
		{
		}
	}
}
