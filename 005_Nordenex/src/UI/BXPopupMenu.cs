/*
 * Server control that writes no markup at run time. During PreRender it registers a script include
 * and a script block that creates a client PopupMenu object named after ClientID and fills it with
 * Items serialized to a JSON array. The block first checks window for an existing object, so a
 * repeated block does not recreate it. In design mode only the type name is written.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// This class provides port to asp.net
	/// </summary>
	[ParseChildren(true, "Items"), PersistChildren(false)]
	public class BXPopupMenu : Control
	{
		private string cssClass = "popupmenu";
		[System.ComponentModel.Category("Appearance")]
		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		[System.ComponentModel.DefaultValue("popupmenu")]
		[System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.Attribute)]
		public string CssClass
		{
			get { return this.cssClass; }
			set { this.cssClass = value; }
		}

		private Collection<BXPopupMenuBaseItem> items;
		[
			Editor(typeof(Nordenex.UI.Design.BXPopupMenuItemCollectionEditor), typeof(System.Drawing.Design.UITypeEditor)),
			PersistenceMode(PersistenceMode.InnerDefaultProperty),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
			MergableProperty(false)
		]
		public Collection<BXPopupMenuBaseItem> Items
		{
			get
			{
				// Created lazily, so Items is never null.
				if (this.items == null)
				{
					this.items = new Collection<BXPopupMenuBaseItem>();
				}
				return this.items;
			}
		}

		private void RegisterJavaScript()
		{
			BXPage.RegisterScriptInclude("~/nordenex/js/main/popup_menu_net.js");

			// The key combines the type and ClientID, giving one block per control instance; the
			// final true wraps the block in script tags.
			ScriptManager.RegisterClientScriptBlock(
				this.Page, // Note: only a class derived from System.Web.UI.Page inherits BXPage so ok here.
				this.GetType(),
				this.ClientID,

				string.Format("if(typeof(window.{0}) == 'undefined' || window.{0} == null){{ window.{0} = new PopupMenu('{0}', 1100);\nwindow.{0}.SetItems({1});\n}}",
				this.ClientID,
				BuildItemsArray()),

				true
			);
		}

		private string BuildItemsArray()
		{
			List<string> itemStrings = new List<string>();
			foreach (BXPopupMenuBaseItem item in this.Items)
			{
				itemStrings.Add(BXJSUtility.BuildJSON(item.SerializeParameters()));
			}
			// Each item becomes one JSON object: two items give "[{...},{...}]", and no items give
			// "[]".
			return "[" + string.Join(",", itemStrings.ToArray()) + "]";
		}

		protected override void OnPreRender(EventArgs e)
		{
			this.RegisterJavaScript();

			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Outside design mode nothing is written, because the client script builds the menu.
			if (this.DesignMode)
			{
				writer.Write(this.GetType().Name);
			}
		}
	}
}
