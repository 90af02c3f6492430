using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Base of the items of a popup menu. An item renders nothing itself: the menu sends
	/// SerializeParameters() of each item to the client PopupMenu.SetItems.
	/// </summary>
	[ToolboxItem(false)]
	public abstract class BXPopupMenuBaseItem : Control
	{
		/// <summary>
		/// The key/value map of this item for the client menu (TEXT, TITLE, ONCLICK, ICONCLASS,
		/// ID, DEFAULT, BACKGROUND_IMAGE, MENU or SEPARATOR).
		/// </summary>
		public abstract Dictionary<string, object> SerializeParameters();
	}
}
