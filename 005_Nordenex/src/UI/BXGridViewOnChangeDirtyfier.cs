/*
 * Collects the indexes of grid rows whose controls raised a change event, so FillDirtyRows can
 * report them.
 */
using System;
using System.Collections.Generic;

using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Нужно выставлять на OnChanged контрола, мечящего данные как изменённые
	/// </summary>
	internal class BXGridViewOnChangeDirtyfier: BXGridViewDirtyfier
	{
		protected override IEnumerable<int> DoProvideDirtyRows()
		{
			return rows;
		}

		List<int> rows = new List<int>();

		/// <summary>
		/// Event handler; the sender must be a Control. Repeated changes in one row add its index
		/// again, and FillDirtyRows drops the duplicates.
		/// </summary>
		public void DoChange(object sender, EventArgs e)
		{
			Control c = (Control)sender;
			GridViewRow r = null;
			Control t = c.NamingContainer;
			while ((r = t as GridViewRow) == null && !(t is GridView))
			{
				t = t.NamingContainer;
			}
			if (r == null)
				return;
			rows.Add(r.RowIndex);
		}
	}
}
