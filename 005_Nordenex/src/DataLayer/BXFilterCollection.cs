/*
 * A serializable list of filter items whose Add overloads append every element of an array, list
 * or another collection in order, duplicates included; the params constructor fills it through the
 * array overload.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	[System.Serializable]
	public class BXFilterCollection : List<IBXFilterItem>
	{
		public void Add(params IBXFilterItem[] items)
		{
			for (int i = 0; i < items.Length; i++)
				base.Add(items[i]);
		}

		public void Add(List<IBXFilterItem> items)
		{
			foreach (IBXFilterItem item in items)
				base.Add(item);
		}

		public void Add(BXFilterCollection filter)
		{
			foreach (IBXFilterItem item in filter)
				base.Add(item);
		}

		public BXFilterCollection()
		{
		}

		public BXFilterCollection(params IBXFilterItem[] items)
		{
			Add(items);
		}
	}
}
