using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Nordenex.UI
{
	/// <summary>
	/// Separator line between popup menu items.
	/// </summary>
	[ToolboxItem(false)]
	public class BXPopupMenuSeparator : BXPopupMenuBaseItem
	{
		public BXPopupMenuSeparator()
		{
		}

		/// <summary>
		/// A separator is sent to the client as {"SEPARATOR": true}.
		/// </summary>
		public override Dictionary<string, object> SerializeParameters()
		{
			Dictionary<string, object> r = new Dictionary<string, object>();
			r["SEPARATOR"] = true;
			return r;
		}
	}
}
