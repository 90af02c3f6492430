/*
 * Lays out a list of filter items as table rows, each with a visibility toggle, together with a
 * popup menu of the items and Find/Cancel buttons, and exposes the resulting conditions as
 * CurrentFilter. CreateChildControls builds a wrapper panel, the items table, the menu and the
 * buttons. On a first request the saved options are read from the user's profile and the
 * conditions are rebuilt from the visible items. Find rebuilds the conditions and Cancel resets
 * them; both ask the associated grid to rebind and mark the options to be saved in OnUnload. The
 * conditions survive postbacks through control state, because view state is turned off. Output
 * goes through the nested container, which writes the header markup, the items table and a footer
 * holding the buttons.
 */
namespace Nordenex.UI
{
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	using Nordenex;
	using Nordenex.IO;
	using Nordenex.DataLayer;
	using Nordenex.Components;
	using Nordenex.Configuration;
	using Nordenex.Security;
	using Nordenex.Services;
	using Nordenex.UI.Design;

	[Designer(typeof(BXAdminFilterDesigner))]
	[ParseChildren(true, "Items")]
	[PersistChildren(false)]
	public class BXAdminFilter : CompositeControl
	{
		/// <summary>
		/// Panel that copies the owner's CssClass and makes the Find button its DefaultButton at
		/// render time. RenderContents ignores its own child list and writes the owner's header,
		/// the items table and the footer, so the buttons in its Controls appear only through
		/// RenderFooter.
		/// </summary>
		private class BXContainer : Panel
		{
			private BXAdminFilter owner;

			public BXContainer(BXAdminFilter owner)
			{
				this.owner = owner;
			}

			protected override void Render(HtmlTextWriter writer)
			{
				this.CssClass = owner.CssClass;
				// Needs findButton to exist, so child controls must have been created before this
				// renders.
				this.DefaultButton = owner.findButton.ID;
				base.Render(writer);
			}

			protected override void RenderContents(HtmlTextWriter writer)
			{
				owner.RenderHeader(writer);
				owner.itemsContainer.RenderControl(writer);
				owner.RenderFooter(writer);
			}
		}

		private Button findButton;
		private Button cancelButton;

		private BXAdminFilter.BXContainer container;
		private Table itemsContainer;
		private BXPopupMenu itemsSelector;
		/// <summary>
		/// Set by both button handlers and read in OnUnload, so the profile is written only after
		/// Find or Cancel.
		/// </summary>
		private bool saveUserOptions = false;
		/// <summary>
		/// Cleared in CreateItems when any item supplies an initial value, so that value is not
		/// overwritten by options loaded from the profile.
		/// </summary>
		private bool loadUserOptions = true;

		private string associatedGridViewId;

		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue("BXAdminFilter")]
		public override string CssClass
		{
			get
			{
				return base.CssClass;
			}
			set
			{
				base.CssClass = value;
			}
		}

		private Collection<BXAdminFilterBaseItem> _Items;
		[PersistenceMode(PersistenceMode.InnerDefaultProperty), Editor(typeof(BXAdminFilterItemCollectionEditor), typeof(UITypeEditor)), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), MergableProperty(false)]
		public Collection<BXAdminFilterBaseItem> Items
		{
			get
			{
				if (_Items == null)
				{
					_Items = new Collection<BXAdminFilterBaseItem>();
				}
				return _Items;
			}
		}

		[TypeConverter(typeof(BXGridViewIdConverter)), DefaultValue(""), IDReferenceProperty(typeof(BXGridView)), Category("Behavior")]
		public string AssociatedGridView
		{
			get
			{
				return associatedGridViewId;
			}
			set
			{
				associatedGridViewId = value;
			}
		}

		private class BXGridViewIdConverter : ControlIDConverter
		{
			protected override bool FilterControl(Control control)
			{
				return control is BXGridView;
			}
		}

		/// <summary>
		/// Conditions built from the visible items. They are saved in control state and read by
		/// CurrentFilter and by the header's active lamp.
		/// </summary>
		private BXFormFilter itemsState = new BXFormFilter();

		private List<BXAdminFilterBaseItem> createdItems = new List<BXAdminFilterBaseItem>();
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden) , Browsable(false)]
		public BXFormFilter CurrentFilter
		{
			get
			{
				return itemsState;
			}
		}

		/// <summary>
		/// Filled only in design mode. Keys are sequential designer region ids ("0", "1", …) in
		/// item order, counting only BXCustomAdminFilter items.
		/// </summary>
		internal Dictionary<string, BXCustomAdminFilter> customItems; // for rendering

		public BXAdminFilter()
		{
			this.CssClass = "BXAdminFilter";
			// With view state off, the built conditions survive postbacks only through the control
			// state registered in OnInit.
			this.EnableViewState = false;
		}

		private string GetMessage(string id)
		{
			return this.GetMessageG("AdminFilter." + id);
		}

		private string GetMessageG(string id)
		{
			return HttpUtility.HtmlEncode(this.GetMessageRawG(id));
		}

		private string GetMessageRaw(string id)
		{
			return this.GetMessageRawG("AdminFilter." + id);
		}

		private string GetMessageRawG(string id)
		{
			// In design mode the key itself is returned in place of localized text.
			return this.DesignMode ? id : BXLoc.GetModuleMessage("main", id);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			if (this.Page != null)
			{
				this.Page.RegisterRequiresControlState(this);
			}
		}

		/// <summary>
		/// Runs only on a first request at run time: it ensures the children exist, loads profile
		/// options unless an item's initial value disabled that, and then rebuilds the conditions.
		/// On postbacks the conditions come from LoadControlState and the button handlers instead.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			if (!DesignMode)
			{
				if (!this.Page.IsPostBack)
				{
					this.EnsureChildControls();
					if (this.loadUserOptions)
					{
						LoadUserOptions();
					}

					RebuildControlState();
				}
			}
		}

		protected override void OnUnload(EventArgs e)
		{
			if (saveUserOptions)
			{
				SaveUserOptions();
			}

			base.OnUnload(e);
		}

		/// <summary>
		/// Rebuilds the conditions from the current item inputs. If AssociatedGridView does not
		/// resolve to a BXGridView, nothing is rebound, but the options are still saved.
		/// </summary>
		private void findButton_Click(object sender, EventArgs e)
		{
			RebuildControlState();
			if (!string.IsNullOrEmpty(AssociatedGridView))
			{
				BXGridView gridView = BXControlUtility.FindControl(this, AssociatedGridView) as BXGridView;
				if (gridView != null)
				{
					gridView.RequireDataBinding();
				}
			}

			saveUserOptions = true;
		}

		/// <summary>
		/// Mirrors Find, but clears all item values and restores each item's default visibility
		/// instead of rebuilding.
		/// </summary>
		private void cancelButton_Click(object sender, EventArgs e)
		{
			ClearControlState();
			if (!string.IsNullOrEmpty(AssociatedGridView))
			{
				BXGridView gridView = BXControlUtility.FindControl(this, AssociatedGridView) as BXGridView;
				if (gridView != null)
				{
					gridView.RequireDataBinding();
				}
			}

			saveUserOptions = true;
		}

		private string ProfileKey
		{
			get
			{
				// For example, ClientID "ctl00_filter" on "~/Admin/Users.aspx" gives
				// "ctl00_filter@~/admin/users.aspx", so each control on each page keeps its own
				// saved options.
				return (ClientID + "@" + this.Page.AppRelativeVirtualPath).ToLowerInvariant();
			}
		}

		private string ProfileCategory
		{
			get
			{
				return "BXAdminFilter";
			}
		}

		private void SaveUserOptions()
		{
			BXProfileManager<string>.SetOption(ProfileCategory, ProfileKey, false, SerializeOptions());
		}

		private void LoadUserOptions()
		{
			string value = BXProfileManager<string>.GetOption(this.ProfileCategory, this.ProfileKey, null);
			if (value != null)
			{
				DeserializeOptions(value);
			}
		}

		/// <summary>
		/// Produces two parallel arrays indexed by item position: visibility flags and per-item
		/// saved state. A hidden item, or one whose SaveState throws, gets null, so one failing
		/// item does not block the rest. Because the data is positional, reordering Items makes old
		/// saved options apply to the wrong items.
		/// </summary>
		private string SerializeOptions()
		{
			IDictionary[] items = new IDictionary[Items.Count];
			bool[] visibility = new bool[Items.Count];

			for (int i = 0; i < Items.Count; i++)
			{
				BXAdminFilterBaseItem item = Items[i];

				visibility[i] = this.ItemVisible(item);

				items[i] = null;
				if (visibility[i])
				{
					try
					{
						items[i] = item.SaveState();
					}
					catch
					{ }
				}
			}

			return BXSerializer.Serialize(new object[] { visibility, items });
		}

		private void DeserializeOptions(string data)
		{
			// Data that fails to deserialize to an object array becomes two empty arrays, so every
			// item falls back to its default visibility.
			object[] stateObject = BXSerializer.Deserialize(data) as object[];

			if (stateObject == null)
			{
				stateObject = new object[] { new bool[0], new IDictionary[0] };
			}

			bool[] visibility = null;
			IDictionary[] items = null;

			if (stateObject.Length > 0)
			{
				visibility = stateObject[0] as bool[];
			}
			if (visibility == null)
			{
				visibility = new bool[0];
			}
			if (stateObject.Length > 1)
			{
				items = stateObject[1] as IDictionary[];
			}
			if (items == null)
			{
				items = new IDictionary[0];
			}

			// Visibility is resolved per item. AlwaysVisible forces "T"; otherwise the saved flag
			// is used when its index exists, else the default for the item's mode. For example,
			// with saved flags [true,false] and a third item in Hidden mode, the third item gets
			// "F".
			for (int i = 0; i < Items.Count; i++)
			{
				BXAdminFilterBaseItem item = Items[i];
				if (item.visibleField != null)
				{
					if (item.Visibility == BXAdminFilterBaseItem.VisibilityMode.AlwaysVisible)
					{
						item.visibleField.Value = "T";
					}
					else if (i < visibility.Length)
					{
						item.visibleField.Value = visibility[i] ? "T" : "F";
					}
					else
					{
						item.visibleField.Value = item.Visibility == BXAdminFilterBaseItem.VisibilityMode.Hidden ? "F" : "T";
					}
				}

				// Saved values are applied only to items visible after the step above. If
				// LoadState throws, the exception is swallowed and the item keeps its current
				// value.
				if (ItemVisible(item) && i < items.Length && items[i] != null)
				{
					try
					{
						item.LoadState(items[i]);
					}
					catch
					{ }
				}
			}
		}

		private bool ItemVisible(BXAdminFilterBaseItem item)
		{
			// Read as: (a hidden field exists and holds "T" in any case) OR the item is
			// AlwaysVisible.
			return item.visibleField != null && item.visibleField.Value.Equals("T", StringComparison.InvariantCultureIgnoreCase) || item.Visibility == BXAdminFilterBaseItem.VisibilityMode.AlwaysVisible;
		}

		protected override void LoadControlState(object savedState)
		{
			itemsState.Clear();
			if (savedState != null)
			{
				// Assumes the saved state is the BXFormFilterItem array produced by
				// SaveControlState.
				itemsState.AddRange((BXFormFilterItem[]) savedState);
			}
		}

		protected override object SaveControlState()
		{
			return itemsState.ToArray();
		}

		/// <summary>
		/// Concatenates BuildFilter results in Items order. Hidden items add nothing, even when
		/// they hold values.
		/// </summary>
		private void RebuildControlState()
		{
			itemsState.Clear();
			foreach (BXAdminFilterBaseItem item in Items)
			{
				if (ItemVisible(item))
				{
					itemsState.AddRange(item.BuildFilter());
				}
			}
		}

		/// <summary>
		/// Resets every item's value and restores each visibility field to its mode's default
		/// (Hidden gives "F", anything else "T").
		/// </summary>
		private void ClearControlState()
		{
			itemsState.Clear();
			foreach (BXAdminFilterBaseItem item in Items)
			{
				item.Reset();
				if (item.visibleField != null)
				{
					item.visibleField.Value = item.Visibility == BXAdminFilterBaseItem.VisibilityMode.Hidden ? "F" : "T";
				}
			}
		}

		/// <summary>
		/// Each item gets a main row (label cell, item cell, and a button cell with the visibility
		/// field and hide link) plus a delimiter row. IDs follow the item index, for example
		/// "row_0", "row_0_visible" and "row_0_delimiter", and client script reaches these rows
		/// through their ClientIDs.
		/// </summary>
		private void CreateItems()
		{
			itemsContainer = new Table();
			this.container.Controls.Add(itemsContainer);
			itemsContainer.ID = "items";
			itemsContainer.CellPadding = 0;
			itemsContainer.CellSpacing = 0;
			itemsContainer.Attributes["border"] = "0";
			itemsContainer.Width = Unit.Percentage(100);
			itemsContainer.CssClass = "filtercontent";

			this.createdItems.Clear();

			int index = 0;
			int designerRegionId = 0;

			if (this.DesignMode) // for design-time
			{
				this.customItems = new Dictionary<string, BXCustomAdminFilter>();
			}

			bool clearControlState = false;

			foreach (BXAdminFilterBaseItem item in Items)
			{
				item.containerRow = new TableRow();
				item.delimiterRow = new TableRow();
				this.itemsContainer.Rows.Add(item.containerRow);
				this.itemsContainer.Rows.Add(item.delimiterRow);

				// Build item container
				item.containerRow.ID = "row_" + index;
				item.textCell = new TableCell();
				item.containerCell = new TableCell();
				TableCell buttonsCell = new TableCell();
				item.containerRow.Cells.Add(item.textCell);
				item.containerRow.Cells.Add(item.containerCell);
				item.containerRow.Cells.Add(buttonsCell);
				item.containerCell.Controls.Add(item);
				buttonsCell.CssClass = "filterless";

				// Generate a hidden value to handle visibility state
				item.visibleField = new HiddenField();
				item.visibleField.ID = item.containerRow.ID + "_visible";
				item.visibleField.Value = item.Visibility == BXAdminFilterBaseItem.VisibilityMode.Hidden ? "F" : "T";
				buttonsCell.Controls.Add(item.visibleField);

				// Build visibility hider
				item.hiderAnchor = new HtmlAnchor();
				item.hiderAnchor.HRef = "javascript:void(0)";
				item.hiderAnchor.Attributes["hidefocus"] = "true";
				item.hiderAnchor.Title = GetMessage("FilterLess");
				item.hiderAnchor.Attributes["class"] = "context-button icon filterless";
				buttonsCell.Controls.Add(item.hiderAnchor);

				// Add delimiter to the end
				item.delimiterRow.ID = item.containerRow.ID + "_delimiter";
				TableCell delimiter = new TableCell();
				item.delimiterRow.Cells.Add(delimiter);
				// Spans all three cells of the main row.
				delimiter.ColumnSpan = item.containerRow.Cells.Count;
				delimiter.CssClass = "delimiter";
				delimiter.Text = "<div class=\"empty\"></div>";

				// Select initial value
				bool needInit = !DesignMode && !this.Page.IsPostBack && item.InitValue();
				if (needInit)
				{
					item.visibleField.Value = "T";
					loadUserOptions = false;
					clearControlState = true;
				}

				createdItems.Add(item);
				++index;

				// store designer region info
				if (this.DesignMode && item is BXCustomAdminFilter)
				{
					this.customItems.Add(designerRegionId.ToString(), (BXCustomAdminFilter)item);
					++designerRegionId;
				}
			}

			// Runs after the loop so that every item has had its initial value set before the
			// conditions are built.
			if (clearControlState)
			{
				RebuildControlState();
			}
		}

		private void CreateButtons()
		{
			findButton = new Button();
			findButton.ID = "find";
			findButton.Text = this.GetMessageRawG("Kernel.Find");
			findButton.ToolTip = this.GetMessageRaw("ButtonTitle.Find");
			findButton.Click += new EventHandler(findButton_Click);
			this.container.Controls.Add(findButton);

			cancelButton = new Button();
			cancelButton.ID = "cancel";
			cancelButton.Text = this.GetMessageRawG("Kernel.Cancel");
			cancelButton.ToolTip = this.GetMessageRaw("ButtonTitle.Cancel");
			cancelButton.Click += new EventHandler(cancelButton_Click);
			this.container.Controls.Add(cancelButton);
		}

		private void CreatePopupMenu()
		{
			itemsSelector = new BXPopupMenu();
			Controls.Add(itemsSelector);
			itemsSelector.ID = "menu";
		}

		/// <summary>
		/// Order matters: the container must exist before CreateItems and CreateButtons add to it.
		/// The popup menu goes on the filter itself, not the container, and Render draws it
		/// separately.
		/// </summary>
		protected override void CreateChildControls()
		{
			this.Controls.Clear();

			this.container = new BXContainer(this);
			this.Controls.Add(container);
			container.ID = "wrapper";

			CreateItems();
			CreatePopupMenu();
			CreateButtons();

			ChildControlsCreated = true;
		}

		private void RegisterJavaScript()
		{
			BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXAdminFilter.js");
			// Creates a client object named after ClientID and passes the indices of the
			// AlwaysVisible rows, for example "[0,2]". The menu items and hide links call methods
			// on this object by that name.
			ScriptManager.RegisterStartupScript(Page, this.GetType(), ClientID, string.Format("var {0} = new BXAdminFilter('{0}', {1});\n", ClientID, BuildAlwaysVisibleRows()), true);
		}

		/// <summary>
		/// Adds one menu entry per item that is not AlwaysVisible, marked checked while the item is
		/// visible. GutterID is the item's index. This runs in PreRender, so it reflects visibility
		/// after the postback handlers have run.
		/// </summary>
		private void BuildMenu()
		{
			for (int i = 0; i < this.createdItems.Count; i++)
			{
				BXAdminFilterBaseItem item = this.createdItems[i];
				if (item.Visibility == BXAdminFilterBaseItem.VisibilityMode.AlwaysVisible)
				{
					continue;
				}

				item.menuItem = new BXPopupMenuItem();
				item.menuItem.GutterID = i.ToString();
				item.menuItem.IconCssClass = item.visibleField.Value.Equals("T", StringComparison.InvariantCultureIgnoreCase) ? "checked" : string.Empty;
				item.menuItem.Text = item.Text;
				item.menuItem.ClientClickScript = string.Format("{0}.ToggleFilterRow('{1}');", ClientID, item.containerRow.ClientID);
				itemsSelector.Items.Add(item.menuItem);
			}
		}

		private void AddExtraOptionsToMenu()
		{
			itemsSelector.Items.Add(new BXPopupMenuSeparator());

			BXPopupMenuItem showAll = new BXPopupMenuItem();
			showAll.Text = GetMessage("ShowAll");
			showAll.Title = GetMessage("ShowAllTitle");
			showAll.ClientClickScript = string.Format("{0}.PopupHide();{1}.ToggleAllFilterRows(true);", itemsSelector.ClientID, ClientID);
			itemsSelector.Items.Add(showAll);

			BXPopupMenuItem hideAll = new BXPopupMenuItem();
			hideAll.Text = GetMessage("HideAll");
			hideAll.Title = GetMessage("HideAllTitle");
			hideAll.ClientClickScript = string.Format("{0}.PopupHide();{1}.ToggleAllFilterRows(false);", itemsSelector.ClientID, ClientID);
			itemsSelector.Items.Add(hideAll);
		}

		protected override void OnPreRender(EventArgs e)
		{
			RegisterJavaScript();
			BuildMenu();
			AddExtraOptionsToMenu();
			BXPage.RegisterThemeStyle("BXAdminFilter.css");

			base.OnPreRender(e);
		}

		/// <summary>
		/// Labels are HTML-encoded with ": " appended and shown bold for AlwaysVisible items.
		/// Invisible rows get display:none rather than being removed, so client script can show
		/// them again.
		/// </summary>
		private void PrepareControlForRendering()
		{
			for (int index = 0; index < createdItems.Count; index++)
			{
				BXAdminFilterBaseItem item = createdItems[index];

				if (!string.IsNullOrEmpty(item.Text))
				{
					item.textCell.Text = string.Format(item.Visibility == BXAdminFilterBaseItem.VisibilityMode.AlwaysVisible ? "<b>{0}</b>" : "{0}", HttpUtility.HtmlEncode(item.Text) + ": ");
				}
				if (!ItemVisible(item))
				{
					item.containerRow.Style[HtmlTextWriterStyle.Display] = "none";
					item.delimiterRow.Style[HtmlTextWriterStyle.Display] = "none";
				}
				if (item.Visibility == BXAdminFilterBaseItem.VisibilityMode.AlwaysVisible)
				{
					item.hiderAnchor.Visible = false;
				}
				else
				{
					item.hiderAnchor.Attributes["onclick"] = string.Format("this.blur();{0}.ToggleFilterRow('{1}');", ClientID, item.containerRow.ClientID);
				}
			}
		}

		private void RenderHeader(HtmlTextWriter writer)
		{
			// Render an outer master
			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" class=\"" + HttpUtility.HtmlEncode(this.CssClass) + "\"" + (this.Width != Unit.Empty ? (" width=\"" + Width.ToString() + "\"") : string.Empty) + (this.Height != Unit.Empty ? (" height=\"" + Height.ToString() + "\"")  : string.Empty) + ">" + Environment.NewLine +
				"\t<tr class=\"top\">" + Environment.NewLine +
				"\t\t<td class=\"left\"><div class=\"empty\"></div></td>" + Environment.NewLine +
				"\t\t<td>" + Environment.NewLine +
				"\t\t\t<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\">" + Environment.NewLine +
				"\t\t\t\t<tr>" + Environment.NewLine);

			// Render control buttons
			writer.Write("\t\t\t \t\t<td><div class=\"section-separator first\"></div></td>" + Environment.NewLine + "\t\t\t\t\t<td><a href=\"javascript:void(0)\" onclick=\"this.blur();" + ClientID + ".ToggleAllFilterRows(true);\" hidefocus=\"true\" title=\"" + GetMessage("ShowAllTitle") + "\" class=\"context-button icon filtershow\"></a></td>" + Environment.NewLine + "\t\t\t\t\t<td><a href=\"javascript:void(0)\" onclick=\"this.blur();" + ClientID + ".ToggleAllFilterRows(false);\" hidefocus=\"true\" title=\"" + GetMessage("HideAllTitle") + "\" class=\"context-button icon filterhide\"></a></td>" + Environment.NewLine + "\t\t\t \t\t<td><div class=\"separator\"></div></td>" + Environment.NewLine + "\t\t\t\t\t<td><a href=\"javascript:void(0);\" onclick=\"this.blur();" + itemsSelector.ClientID + ".ShowMenu(this, null);\" hidefocus=\"true\" title=\"" + GetMessage("FilterListTitle") + "\" class=\"context-button icon filtermore\">" + GetMessage("FilterListText") + (this.DesignMode ? string.Empty : "<img class=\"arrow\" src=\"" + BXUrlPath.ToAbsolute(BXThemeHelper.SimpleCombineWithCurrentThemePath("images/arr_down.gif")) + "\" />") + "</a></td>" + Environment.NewLine);
			// The lamp shows as active whenever at least one condition has been built.
			writer.Write("\t\t\t\t\t<td width=\"100%\"></td>" + Environment.NewLine + "\t\t\t\t\t<td><div class=\"" + (itemsState.Count > 0 ? "active" : "inactive") + "\" id=\"" + ClientID + "_active_lamp\" title=\"" + (itemsState.Count > 0 ? GetMessage("FilterOn") : GetMessage("FilterOff")) + "\"></div></td>" + Environment.NewLine + "\t\t\t\t</tr>" + Environment.NewLine + "\t\t\t</table>" + Environment.NewLine + "\t\t</td>" + Environment.NewLine + "\t\t<td class=\"right\"><div class=\"empty\"></div></td>" + Environment.NewLine + "\t</tr>" + Environment.NewLine + "\t<tr>" + Environment.NewLine + "\t\t<td class=\"left\"><div class=\"empty\"></div></td>" + Environment.NewLine + "\t\t<td class=\"content\">" + Environment.NewLine);
		}

		private void RenderFooter(HtmlTextWriter writer)
		{
			writer.Write("\t\t\t<div class=\"buttons\">" + Environment.NewLine);

			findButton.RenderControl(writer);
			writer.Write("&nbsp;");
			cancelButton.RenderControl(writer);

			writer.Write("\t\t\t</div>" + Environment.NewLine +
				"\t\t</td>" + Environment.NewLine +
				"\t\t<td class=\"right\"><div class=\"empty\"></div></td>" + Environment.NewLine +
				"\t</tr>" + Environment.NewLine +
				"\t<tr class=\"bottom\">" + Environment.NewLine +
				"\t\t<td class=\"left\"><div class=\"empty\"></div></td>" + Environment.NewLine +
				"\t\t<td><div class=\"empty\"></div></td>" + Environment.NewLine +
				"\t\t<td class=\"right\"><div class=\"empty\"></div></td>" + Environment.NewLine +
				"\t</tr>" + Environment.NewLine +
				"</table>" + Environment.NewLine);
		}

		/// <summary>
		/// For example, AlwaysVisible items at positions 0 and 2 give "[0,2]"; when there are none
		/// the result is "[]".
		/// </summary>
		private string BuildAlwaysVisibleRows()
		{
			List<string> indices = new List<string>();
			for (int i = 0; i < createdItems.Count; i++)
			{
				if (createdItems[i].Visibility == BXAdminFilterBaseItem.VisibilityMode.AlwaysVisible)
				{
					indices.Add(i.ToString());
				}
			}
			return "["+string.Join(",", indices.ToArray())+"]";
		}

		/// <summary>
		/// In design mode each custom item's cell is tagged as a designer region and outlined.
		/// base.Render is not called, so output consists of the popup menu (at run time only)
		/// followed by the container.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (this.DesignMode) // for design-time
			{
				this.EnsureChildControls();
				foreach (KeyValuePair<string, BXCustomAdminFilter> item in this.customItems)
				{
					item.Value.containerCell.Attributes["_designerRegion"] = item.Key;
					item.Value.containerCell.Style["border"] = "solid 1px black";
					item.Value.containerCell.Style["margin"] = "3px";
				}
			}

			PrepareControlForRendering();
			
			if (!DesignMode)
			{
				itemsSelector.RenderControl(writer);
			}

			container.RenderControl(writer);
		}
	}
}
