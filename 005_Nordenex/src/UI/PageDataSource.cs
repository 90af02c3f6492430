/*
 * Supplies ASP.NET data-bound controls with a single view named "DefaultView", created lazily and
 * cached per control instance. MarkAsChanged lets page code tell bound controls that the data has
 * changed.
 */
using System;
using System.Collections;

using System.Web;
using System.Web.UI;
using System.Collections.Generic;

namespace Nordenex.UI
{
	[ToolboxData("<{0}:PageDataSource runat=server></{0}:PageDataSource>")]
	public class PageDataSource : DataSourceControl
	{
		private InterfacedDataView view;

		protected override DataSourceView GetView(string viewName)
		{
			// Accepts an empty name or "DefaultView" in any letter case. Null or any other name
			// throws.
			if (viewName == null || (viewName.Length != 0 && !viewName.Equals("DefaultView", StringComparison.InvariantCultureIgnoreCase)))
				throw new ArgumentException("Illegal viewName. Must be \"DefaultView\"", "viewName");

			if (view == null)
				view = new InterfacedDataView(this, "DefaultView", this.Page);

			return view;
		}

		protected override ICollection GetViewNames()
		{
			return base.GetViewNames();
		}

		public void MarkAsChanged()
		{
			// Raises DataSourceChanged, which data-bound controls attached to this source handle
			// by re-binding.
			this.RaiseDataSourceChangedEvent(EventArgs.Empty);
		}

		#region Optimized viewNames
		private static readonly List<String> viewNames = new List<String>(new String[] { "DefaultView" });
		#endregion
	}
}
