/*
 * Server control that holds popup menu items as child controls and turns them into a client-side
 * PopupMenu object. Items are added through AddItem. At PreRender each item's serialized
 * parameters are turned into JSON and registered as a script block keyed by ClientID. The control
 * itself renders no markup outside design mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI.Popup
{
	public class BXPopupMenuV2 : Control
	{
		[Category("Appearance"), DefaultValue("popupmenu"), PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public void AddItem(BXPopupMenuBaseItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			this.Controls.Add(item);
		}

		public void AddItem(BXPopupMenuBaseItem item, int index)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			// Controls.AddAt throws when the index is outside the range 0 to the current child
			// count.
			this.Controls.AddAt(index, item);
		}

		public Int32 ItemCount
		{
			get
			{
				Int32 count = 0;
				// Only BXPopupMenuBaseItem children are counted. Other child controls are skipped
				// here and in Items and BuildItemsArray.
				foreach (Control ctrl in this.Controls)
					if (ctrl is BXPopupMenuBaseItem)
						count++;

				return count;
			}
		}

		public BXPopupMenuBaseItem[] Items
		{
			get
			{
				List<BXPopupMenuBaseItem> items = new List<BXPopupMenuBaseItem>();
				BXPopupMenuBaseItem item;
				foreach (Control ctrl in this.Controls)
				{
					item = ctrl as BXPopupMenuBaseItem;
					if (item != null)
						items.Add(item);
				}

				return items.ToArray();
			}
		}

		private void RegisterJavaScript()
		{
			// The generated script creates window[ClientID] only when it is undefined or null, so
			// an existing menu object with that id is kept and its items are not reset.
			ScriptManager.RegisterClientScriptBlock(this.Page, this.GetType(), this.ClientID, String.Format(@"if(typeof(window.{0}) == 'undefined' || window.{0} == null){{window.{0} = new PopupMenu('{0}', {1});
window.{0}.SetItems({2});
}}", this.ClientID, 1100, this.BuildItemsArray()), true);
		}

		private String BuildItemsArray()
		{
			List<string> items = new List<string>();

			BXPopupMenuBaseItem item;
			foreach (Control ctrl in this.Controls)
			{
				item = ctrl as BXPopupMenuBaseItem;
				if (item != null)
					items.Add(BXJSUtility.BuildJSON(item.SerializeParameters()));
			}

			// With no items, this yields "[]".
			return "[" + String.Join(",", items.ToArray()) + "]";
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Registration happens at PreRender, so items added after this point are not included
			// in the client menu.
			this.RegisterJavaScript();
			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// At runtime nothing is written, and the menu exists only as script. In the designer,
			// the type name is shown as a placeholder.
			if (this.DesignMode)
				writer.Write(this.GetType().Name);
		}
	}
}
