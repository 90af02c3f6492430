/*
 * Base for sources of changed grid row indexes. FillDirtyRows adds each index a subclass provides
 * to the caller's collection, skipping indexes already present.
 */
using System;
using System.Collections.Generic;

using System.Web.UI.WebControls;


namespace Nordenex.UI
{
	internal abstract class BXGridViewDirtyfier
	{
		protected abstract IEnumerable<int> DoProvideDirtyRows();

		public void FillDirtyRows(ICollection<int> rows)
		{
			foreach (int row in DoProvideDirtyRows())
			{
				if (!rows.Contains(row))
					rows.Add(row);
			}
		}
	}
}
