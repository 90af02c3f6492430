/*
 * Renders a public panel button as a div around a one-row, three-cell table: a left decoration, a
 * centre icon and caption that carry the main click action, and a right arrow cell.
 * CurrentClientAction picks the main action. It is a custom script and postback when
 * ClientClickScript or ClientClickEventHandler is set, otherwise the default popup item's own
 * action, otherwise opening the attached popup menu. Postbacks return through RaisePostBackEvent,
 * which calls ClientClickEventHandler. BXAdminFilterDesigner shows each custom item of a
 * BXAdminFilter as an editable design-time region and persists and parses its content.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Nordenex;
using Nordenex.UI.Popup;
using Nordenex.Configuration;
using Nordenex.UI;

namespace Nordenex.UI
{
	public class BXPublicPanelMenu : Control, IPostBackEventHandler
	{
		private string mCaption = string.Empty;
		private string mHint = string.Empty;
		private string mNopHint = string.Empty;
		private string mIconCssClass = string.Empty;
		private string mBackgroundImagePath = string.Empty;
		private string mClientClickActionScript = string.Empty;
		/// <summary>
		/// The popup menu is also held in Controls, and the PopupMenu setter keeps the two in step.
		/// </summary>
		private BXPopupMenuV2 mPopupMenu = null;
		private int mSortOrder = 0;
		/// <summary>
		/// The value -1 means no popup item supplies the main button's action.
		/// </summary>
		private int mPopupMenuItemIndexForDefaultAction = -1;
		private bool influencePublicPanelVisibility = true;
		private BXShowMode showMode = BXShowMode.None;
		private EventHandler mClientClickEventHandler = null;

		public BXPublicPanelMenu()
		{
		}

		public BXPublicPanelMenu(string id, string caption, string hint)
		{
			ID = id;
			Caption = caption;
			Hint = hint;
		}

		public BXPublicPanelMenu(BXPublicPanelMenuInfo info)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			ID = info.ID;

			Caption = info.Caption;
			Hint = info.Hint;
			NopHint = info.NoActionHint;
			IconCssClass = info.IconCssClass;
			SortOrder = info.Order;
			InfluencePublicPanelVisibility = info.InfluencePublicPanelVisibility;
			ShowMode = info.ShowMode;
		}

		public string Caption
		{
			get { return mCaption; }
			set { mCaption = value; }
		}

		public string Hint
		{
			get { return mHint; }
			set { mHint = value; }
		}

		public string NopHint
		{
			get { return mNopHint; }
			set { mNopHint = value; }
		}

		public string IconCssClass
		{
			get { return mIconCssClass; }
			set { mIconCssClass = value; }
		}

		public string BackgroundImagePath
		{
			get { return mBackgroundImagePath; }
			set { mBackgroundImagePath = value; }
		}

		public string ClientClickActionScript
		{
			get { return mClientClickActionScript; }
			set { mClientClickActionScript = value; }
		}

		public BXPopupMenuV2 PopupMenu
		{
			get { return mPopupMenu; }
			set
			{
				// Assigning the current menu does nothing. Otherwise the old menu leaves Controls
				// and the new one joins. The default index drops to -1 when it no longer fits:
				// index 3 with a new two-item menu becomes -1.
				if (mPopupMenu == value)
					return;

				if (mPopupMenu != null)
					this.Controls.Remove(mPopupMenu);

				mPopupMenu = value;

				if (mPopupMenu != null)
					this.Controls.Add(mPopupMenu);

				if (mPopupMenu == null || mPopupMenuItemIndexForDefaultAction >= mPopupMenu.ItemCount)
					mPopupMenuItemIndexForDefaultAction = -1;
			}
		}

		public int PopupMenuItemIndexForDefaultAction
		{
			get { return mPopupMenuItemIndexForDefaultAction; }
			set
			{
				// A negative value is stored as given and leaves the items' IsDefault flags
				// untouched. A non-negative value needs a menu, an index below ItemCount, and a
				// BXPopupMenuItem at that position; otherwise it throws.
				if (value >= 0)
				{
					if (mPopupMenu == null)
						throw new InvalidOperationException("Popup menu is not defined!");

					if (value >= mPopupMenu.ItemCount)
						throw new InvalidOperationException("Popup menu item index out of range!");

					BXPopupMenuItem defaultItem = mPopupMenu.Items[value] as BXPopupMenuItem;
					if (defaultItem == null)
						throw new InvalidOperationException("Popup menu item has invalid type!");

					defaultItem.IsDefault = true;

					// Clears IsDefault on every other BXPopupMenuItem, so only the chosen item
					// stays marked.
					foreach (BXPopupMenuBaseItem item in mPopupMenu.Items)
					{
						BXPopupMenuItem menuItem = item as BXPopupMenuItem;

						if (menuItem != null && menuItem != defaultItem && menuItem.IsDefault)
							menuItem.IsDefault = false;
					}
				}

				mPopupMenuItemIndexForDefaultAction = value;
			}
		}

		private string ShowPopupMenuClientActionForMainBitton
		{
			get
			{
				if (mPopupMenu == null)
					return string.Empty;

				// The doubled braces in the format string emit literal braces for the JavaScript
				// offset object. The menu is anchored to the main table.
				return string.Format("{0}.ShowMenu(document.getElementById('{1}'), null, jsPanel.IsFixed(), {{top:0, bottom:0, left:0, right:0}});",
					mPopupMenu.ClientID, MainTableClientID);
			}
		}

		private string ShowPopupMenuClientActionForAuxiliaryButton
		{
			get
			{
				if (mPopupMenu == null)
					return string.Empty;

				// Anchors the menu to the clicked arrow cell and shifts it left by the width
				// difference between the table and the cell.
				return string.Format("var o=document.getElementById('{1}'); {0}.ShowMenu(this, null, jsPanel.IsFixed(), {{top:0, bottom:0, left:-(o.offsetWidth-this.offsetWidth), right:0}});",
					mPopupMenu.ClientID, MainTableClientID);
			}
		}		

		private string CurrentClientAction
		{
			get
			{
				// The custom script comes first, then the postback reference, each ending in ';'.
				// For "alert(1)" the result is "alert(1); " followed by the postback reference and
				// ';'. The postback is added even when only a script is set, and
				// RaisePostBackEvent then has no handler to call.
				if (!string.IsNullOrEmpty(mClientClickActionScript) || ClientClickEventHandler != null)
				{
					string clientPostbackActionReference = null;

					ClientScriptManager csm = (Page != null ? Page.ClientScript : null);
					// Rendering outside a page with a script or handler set therefore throws.
					if (csm == null)
						throw new InvalidOperationException("Could not find ClientScriptManager in current context!");

					clientPostbackActionReference = csm.GetPostBackEventReference(
						this, "PublicPanelMenuItemCommand");

					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(mClientClickActionScript))
					{
						sb.Append(mClientClickActionScript);

						if (!mClientClickActionScript.EndsWith(";", StringComparison.Ordinal))
							sb.Append(";");

					}

					if (!string.IsNullOrEmpty(clientPostbackActionReference))
					{
						if (sb.Length > 0)
							sb.Append(" ");

						sb.Append(clientPostbackActionReference);
						if (!clientPostbackActionReference.EndsWith(";", StringComparison.Ordinal))
							sb.Append(";");
					}

					return sb.ToString();
				}
				else
				{
					BXPopupMenuItem popupMenuItem = null;

					// The default item is used only while its index is in range and it is a
					// BXPopupMenuItem; otherwise the action falls through to opening the popup.
					if (mPopupMenuItemIndexForDefaultAction >= 0
							&& mPopupMenu != null && mPopupMenuItemIndexForDefaultAction < mPopupMenu.ItemCount)
					{
						if ((popupMenuItem = mPopupMenu.Items[mPopupMenuItemIndexForDefaultAction] as BXPopupMenuItem) != null)
						{
							System.Text.StringBuilder sb = new System.Text.StringBuilder();

							string script = popupMenuItem.ClientClickScript.Trim();
							if (!string.IsNullOrEmpty(script))
								sb.Append(script);

							// When the item has a handler, the postback targets the item itself
							// with an empty argument rather than this control. An item with
							// neither a script nor a handler yields an empty string, and the
							// button renders as having no action.
							if (popupMenuItem.ClientClickEventHandler != null)
							{
								if (
									sb.Length > 0
									&& sb[sb.Length - 1] != ';'
									)
								{
									sb.Append("; ");
								}

								ClientScriptManager csm =
									(Page != null
										? Page.ClientScript
										: null
									);

								if (csm == null)
									throw new InvalidOperationException("Could not find ClientScriptManager in current context!");

								sb.AppendFormat("{0};",
															csm.GetPostBackEventReference(
																popupMenuItem,
																""
															)
														 );
							}

							return sb.ToString();
						}
					}

					return ShowPopupMenuClientActionForMainBitton;
				}
			}
		}

		public bool HasCustomClientAction
		{
			get
			{
				// True whenever the main button does something other than open the popup. Render
				// uses it to decide whether the arrow cell opens the menu on its own.
				return
					(
						!string.IsNullOrEmpty(mClientClickActionScript)
						||
						ClientClickEventHandler != null
						||
						(
							mPopupMenuItemIndexForDefaultAction >= 0
							&& mPopupMenu != null && mPopupMenuItemIndexForDefaultAction < mPopupMenu.ItemCount
						)
					);
			}
		}

		private string MainTableClientID
		{
			get
			{
				// With ClientID "panel1" and the separator '_', the result is "panel1_maintable",
				// and MainButtonClientID gives "panel1_mainbutton".
				return string.Format("{0}{1}maintable",
					ClientID, ClientIDSeparator);
			}
		}

		private string MainButtonClientID
		{
			get
			{
				return string.Format("{0}{1}mainbutton",
					ClientID, ClientIDSeparator);
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Computed once per render. An empty action adds the bx-pnbutton-noaction class and
			// switches the tooltip from Hint to NopHint.
			string currentClientAction = CurrentClientAction;

			// all div
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-pnbutton");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			// main table begin
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Class,
					!string.IsNullOrEmpty(currentClientAction) ? "bx-pnbutton" : "bx-pnbutton bx-pnbutton-noaction");
			writer.AddAttribute(HtmlTextWriterAttribute.Id, MainTableClientID);
			writer.AddAttribute("onmouseover", "this.className+=' bx-pnbutton-over'");
			writer.AddAttribute("onmouseout", "this.className=this.className.replace(/\\s*bx-pnbutton-over/i, '')");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);

			// left part
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-left");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();
			writer.RenderEndTag();

			// center part
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-center");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			// icon
			writer.AddAttribute(HtmlTextWriterAttribute.Class,
				!string.IsNullOrEmpty(IconCssClass) ? string.Format("bx-button bx-pnicon {0}", IconCssClass) : "bx-button bx-pnicon");
			if (!string.IsNullOrEmpty(BackgroundImagePath))
			{
				// An app-relative path becomes absolute: "~/img/a.png" in an application rooted at
				// "/site" becomes "/site/img/a.png". Any other path is written unchanged.
				writer.AddAttribute(
						HtmlTextWriterAttribute.Style,
						string.Format("background-image:url({0});",
								(
									VirtualPathUtility.IsAppRelative(BackgroundImagePath)
									?	VirtualPathUtility.ToAbsolute(BackgroundImagePath)
									: BackgroundImagePath
								)
							)
				);
			}

			string mainButtonClientID = MainButtonClientID;

			writer.AddAttribute(HtmlTextWriterAttribute.Id, mainButtonClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Title,
				!string.IsNullOrEmpty(currentClientAction) ? Hint : NopHint);
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, currentClientAction);

			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-button-text");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			// The caption is HTML-encoded, so markup in Caption shows as text.
			writer.WriteEncodedText(Caption);
			writer.RenderEndTag();
			writer.RenderEndTag();

			writer.RenderEndTag();

			// right part
			if (this.PopupMenu != null)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, string.Format("bx-right {0}",
					(HasCustomClientAction ? "bx-arrow-separate" : "bx-arrow")
					));
			}
			else
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-right");
			}
			// With a custom action, the arrow opens the menu, and the script is empty when there
			// is no popup. Without one, the arrow forwards the click to the main button, so it
			// does whatever that button does.
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, (
				HasCustomClientAction
				? ShowPopupMenuClientActionForAuxiliaryButton
				: string.Format("jsUtils.IsIE() ? document.getElementById('{0}').click() : document.getElementById('{0}').onclick()",
					mainButtonClientID)
				));

			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();
			writer.RenderEndTag();

			// end table
			writer.RenderEndTag();
			writer.RenderEndTag();

			// end div
			writer.RenderEndTag();
		}

		public int SortOrder
		{
			get { return mSortOrder; }
			set { mSortOrder = value; }
		}

		public bool InfluencePublicPanelVisibility
		{
			get { return influencePublicPanelVisibility; }
			set { influencePublicPanelVisibility = value; }
		}

		public BXShowMode ShowMode
		{
			get { return showMode; }
			set { showMode = value; }
		}

		public bool ShouldRender
		{
			get
			{
				// Renders only when this menu's show-mode flags share at least one bit with the
				// configured BXConfigurationUtility.ShowMode.
				if ((this.ShowMode & BXConfigurationUtility.ShowMode) == 0)
					return false;

				return true;
			}
		}

		public EventHandler ClientClickEventHandler
		{
			get { return mClientClickEventHandler; }
			set { mClientClickEventHandler = value; }
		}

		#region IPostBackEventHandler Members

		public void RaisePostBackEvent(string eventArgument)
		{
			// The event argument is ignored, and the handler receives this control and empty
			// EventArgs.
			if (ClientClickEventHandler != null)
			{
				EventArgs args = new EventArgs();
				ClientClickEventHandler(this, args);
			}
		}

		#endregion
	}
}

namespace Nordenex.UI.Design
{
	internal class BXAdminFilterDesigner : System.Web.UI.Design.WebControls.CompositeControlDesigner
	{
		private BXAdminFilter filter;

		public override void Initialize(System.ComponentModel.IComponent component)
		{
			base.Initialize(component);
			// Any other component type makes this cast throw InvalidCastException.
			this.filter = (BXAdminFilter)this.Component;
		}

		public override bool AllowResize
		{
			get { return true; }
		}

		public override string GetDesignTimeHtml(
			System.Web.UI.Design.DesignerRegionCollection regions)
		{
			// Child controls are created before customItems is read. Each entry then becomes one
			// editable region named by its key, and the content methods use that name to find the
			// item again.
			if (regions == null) return base.GetDesignTimeHtml();

			CreateChildControls();
			foreach (System.Collections.Generic.KeyValuePair<string, BXCustomAdminFilter> pair in filter.customItems)
			{
				System.Web.UI.Design.EditableDesignerRegion region = new System.Web.UI.Design.EditableDesignerRegion(this, pair.Key);
				regions.Add(region);
			}

			return base.GetDesignTimeHtml();
		}



		public override string GetEditableDesignerRegionContent(System.Web.UI.Design.EditableDesignerRegion region)
		{
			if (region == null) return string.Empty;

			// Serializes the matching item's inner properties. An empty string comes back when
			// there is no designer host or the region names no known item.
			System.ComponentModel.Design.IDesignerHost host = (System.ComponentModel.Design.IDesignerHost)this.Component.Site.GetService(typeof(System.ComponentModel.Design.IDesignerHost));

			return
				host != null && filter.customItems.ContainsKey(region.Name)
				? System.Web.UI.Design.ControlPersister.PersistInnerProperties(filter.customItems[region.Name], host)
				: string.Empty;
		}

		public override void SetEditableDesignerRegionContent(
			System.Web.UI.Design.EditableDesignerRegion region, string content)
		{
			if (content == null) return;
			if (region == null) return;
			if (!filter.customItems.ContainsKey(region.Name)) return;

			BXCustomAdminFilter cai = filter.customItems[region.Name];
			// The item's controls are cleared before parsing, so with no designer host it is left
			// empty. The parsed controls are appended in their order of appearance.
			cai.Controls.Clear();

			System.ComponentModel.Design.IDesignerHost host = (System.ComponentModel.Design.IDesignerHost)this.Component.Site.GetService(typeof(System.ComponentModel.Design.IDesignerHost));
			if (host != null)
			{
				System.Web.UI.Control[] controls = System.Web.UI.Design.ControlParser.ParseControls(host, content);
				if (controls != null)
				{
					for (int i = 0; i < controls.Length; i++)
						cai.Controls.Add(controls[i]);
				}
			}
		}
	}
}
