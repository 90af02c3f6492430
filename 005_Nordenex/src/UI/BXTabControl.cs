/*
 * An ASP.NET server control that renders a tabbed form: a strip of tab headers, a panel area with
 * the tab contents, and Save, Apply and Cancel buttons, all inside a 3x3 layout table. The
 * constructor adds the fixed children. CreateChildControls builds the table hierarchy inside
 * mainDiv, and PrepareControlForRendering styles it just before Render writes it out. The selected
 * tab index is carried in a hidden field: OnInit may take it from a "tabindex" query value, OnLoad
 * from the posted form, and Render writes it back and registers a client-side object. All three
 * buttons feed one Command event; the file also holds a delegate-driven renderer control, the
 * container for tab contents and a wizard-step user control.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex;
using Nordenex.UI.Design;
using Nordenex.DataTypes;
using Nordenex.Components;
using Nordenex.Services;
using Nordenex.Services.Js;

#endregion

namespace Nordenex.UI
{
	#region UITabControl1

	/// <summary>
	/// Inner markup is parsed into the Tabs collection, because Tabs is given as the ParseChildren
	/// default property.
	/// </summary>
	[ToolboxData("<{0}:BXTabControl runat=\"server\"></{0}:BXTabControl>")]
	[ParseChildren(true, "Tabs")]
	[DefaultEvent("Command")]
	[DefaultProperty("Tabs")]
	[Designer(typeof(BXTabControlDesigner))]
	public class BXTabControl
		: WebControl, INamingContainer, ICompositeControlDesignerAccessor
	{

		//--------------------------------------------------------------
		#region Private Properties

		private bool showApplyButton = true;
		private bool showSaveButton = true;
		private bool showCancelButton = true;
		/// <summary>
		/// Hidden hides the whole buttons panel, Disabled renders the buttons but disabled, and
		/// Visible renders them normally; PrepareControlForRendering applies this.
		/// </summary>
		private ButtonsModeType _ButtonsMode = ButtonsModeType.Visible;
		private bool _CanExpand = false;

		/// <summary>
		/// mainDiv's contents are cleared and rebuilt by every CreateControlHierarchy call; Render
		/// outputs only this panel and the hidden field directly.
		/// </summary>
		internal Panel mainDiv;
		internal Button saveButton;
		internal Button applyButton;
		internal Button cancelButton;
		internal Table mainTable;
		internal Table tabStripTable;
		internal Table tabPanelsTable;
		internal TableCell expandCell;
		internal BXTabControlTabContainer tabContainer;
		/// <summary>
		/// Not added to Controls in the constructor; CreateControlHierarchy places it in the
		/// central layout cell, and it renders the three buttons that are themselves children of
		/// this control.
		/// </summary>
		protected PanelButtonsRenderer buttonsDiv;
		protected HiddenField selectedTab;
		/// <summary>
		/// When true, OnPreRender rebuilds the whole hierarchy; CreateChildControls resets it to
		/// false.
		/// </summary>
		internal bool RequireControlsRecreated;
		#endregion Private Properties

		//--------------------------------------------------------------
		#region Public Properties - Behavior

		public enum ButtonsModeType { Hidden, Visible, Disabled }

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(ButtonsModeType.Visible)]
		public ButtonsModeType ButtonsMode
		{
			get { return _ButtonsMode; }
			set { _ButtonsMode = value; }
		}

		/// <summary>
		/// Created lazily on first access, with this control passed as its owner.
		/// </summary>
		private BXTabControlTabCollection _Tabs;

		[PersistenceMode(PersistenceMode.InnerDefaultProperty),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		 MergableProperty(false),
		 Editor(typeof(BXTabControlTabCollectionEditor), typeof(System.Drawing.Design.UITypeEditor))]
		public BXTabControlTabCollection Tabs {
			get {
				if (_Tabs == null)
					_Tabs = new BXTabControlTabCollection(this);

				return _Tabs;
			}
		}

		#endregion Public Properties - Behavior

		//--------------------------------------------------------------
		#region Public Properties - Appearance

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue("BXTabControl")]
		public override string CssClass
		{
			get { return base.CssClass;}
			set	{ base.CssClass = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(typeof(Unit), "100%")]
		public override Unit Width
		{
			get	{ return base.Width; }
			set	{ base.Width = value; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		 Browsable(false)]
		public override Unit Height
		{
			// Height always reads as empty and the setter discards its value, so the 50px set in
			// the constructor is stored as Unit.Empty.
			get	{ return Unit.Empty; }
			set	{ base.Height = Unit.Empty; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		 Browsable(false)]
		public int SelectedIndex {
			// Returns the index of the first tab whose Selected flag is set, or -1 when none is
			// set or there are no tabs.
			get {
				for (int i = 0; i < Tabs.Count; i++) {
					if (Tabs[i].Selected) {
						return i;
					}
				}

				return -1;
			}
			// Selects only the tab at value; an out-of-range value such as -1, or 5 with three
			// tabs, clears every selection. With ShowSelectedOnly on, it also hides every tab but
			// the selected one.
			set {
				for (int i = 0; i < Tabs.Count; i++) {
					Tabs[i].Selected = (i == value);
					if (ShowSelectedOnly) {
						Tabs[i].Visible = Tabs[i].Selected;
					}
				}
			}
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(false)]
		public bool CanExpand
		{
			get	{ return _CanExpand; }
			set	{ _CanExpand = value; }
		}
		#endregion Public Properties - Appearance

		//--------------------------------------------------------------
		#region Extened Public Properties - Appearance and Behavior

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(true)]
		public bool ShowSaveButton {
			get { return this.showSaveButton; }
			set { this.showSaveButton = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(true)]
		public bool ShowApplyButton {
			get { return this.showApplyButton; }
			set { this.showApplyButton = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(true)]
		public bool ShowCancelButton {
			get { return this.showCancelButton; }
			set { this.showCancelButton = value; }
		}
		private string _ValidationGroup = string.Empty;

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue("")]
		public string ValidationGroup {
			get { return _ValidationGroup; }
			// Null becomes empty. The group is pushed to Save and Apply only, since Cancel never
			// validates.
			set {
				if (value == null)
					value = string.Empty;
				_ValidationGroup = value;
				saveButton.ValidationGroup = value;
				applyButton.ValidationGroup = value;
			}
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(""),
		 Category("Behavior")]
		public string OnSaveClientClick {
			// These three properties read and write the buttons directly, which works because the
			// buttons exist from the constructor onward.
			get { return saveButton.OnClientClick; }
			set { saveButton.OnClientClick = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(""),
		 Category("Behavior")]
		public string OnApplyClientClick {
			get { return applyButton.OnClientClick; }
			set { applyButton.OnClientClick = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute),
		 DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		 DefaultValue(""),
		 Category("Behavior")]
		public string OnCancelClientClick {
			get { return cancelButton.OnClientClick; }
			set { cancelButton.OnClientClick = value; }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// The children are created here rather than in CreateChildControls, so the buttons, the
		/// tab container and the hidden field exist before any lifecycle step touches them.
		/// </summary>
		public BXTabControl() {
			CssClass = "BXTabControl";
			Width = Unit.Percentage(100);
			Height = Unit.Pixel(50);

			tabContainer = new BXTabControlTabContainer();
			tabContainer.ID = "tabs";
			this.Controls.Add(tabContainer);

			mainDiv = new Panel();
			mainDiv.ID = "div";
			this.Controls.Add(mainDiv);

			CreateButtonsPanel();

			this.selectedTab = new HiddenField();
			this.selectedTab.ID = "selected";
			this.Controls.Add(selectedTab);
		}

		#endregion Constructor

		//--------------------------------------------------------------
		#region Public Events

		private EventHandler<BXTabControlCommandEventArgs> _Command;
		/// <summary>
		/// The accessors are synchronized and combine delegates by hand in the private field that
		/// OnCommand invokes.
		/// </summary>
		public event EventHandler<BXTabControlCommandEventArgs> Command {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {
				_Command = _Command + value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {
				_Command = _Command - value;
			}
		}

		#endregion Public Events

		//--------------------------------------------------------------
		#region Protected Event Raised Methods

		protected virtual void OnCommand(BXTabControlCommandEventArgs e)
		{
			// Raised only when at least one handler is attached.
			if (_Command != null)
				_Command(this, e);
		}

		/// <summary>
		/// Plays role of a SaveButton_Command(), ApplyButton_Command() and CancelButton_Command() in a same time.
		/// Raised the Command event.
		/// </summary>
		protected virtual void CommandButton_Click(object sender, CommandEventArgs e)
		{
			// Forwards the button's CommandName, which is "save", "apply" or "cancel", and its
			// argument into the control's own Command event.
			if (e != null)
				OnCommand(new BXTabControlCommandEventArgs(e.CommandName, e.CommandArgument));
		}

		#endregion Protected Event Raised Methods

		//--------------------------------------------------------------
		#region Protected LifeCycle Methods

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			if (!DesignMode) {
				// The tab script is registered only at run time, not in the designer.
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXTabControl.js");

				//Check Post Back for active tab. Possibility redirect to special tab in control after postback.
				// For html request
				if (this.Page!=null && this.Page.Request != null && this.Page.Request.QueryString["tabindex"] != null)
				{
					// For example, "?tabindex=2" stores "2" in the hidden field and selects the
					// third tab. A non-numeric value is still stored in the field, but the
					// selection is left unchanged.
					string indexstr = this.Page.Request.QueryString["tabindex"];
					this.selectedTab.Value = indexstr;
					
					int index = 0;
					if (!String.IsNullOrEmpty(selectedTab.Value) && Int32.TryParse(indexstr, out index))
						SelectedIndex = index;
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			if (!DesignMode) {
				//Check Post Back for active tab. Possibility redirect to special tab in control after postback.
				int index = 0;
				// Prefers the hidden field's current value, for example one set in OnInit. When
				// that is empty it reads the raw posted form value under the field's UniqueID.
				string str = String.IsNullOrEmpty(selectedTab.Value) ? Page.Request.Form[selectedTab.UniqueID] : selectedTab.Value;
				if (!String.IsNullOrEmpty(str) && Int32.TryParse(str, out index))
					SelectedIndex = index;
			}

			// Runs even in design mode, so the field always ends up holding the current index, -1
			// when nothing is selected.
			selectedTab.Value = SelectedIndex.ToString();

			base.OnLoad(e);
		}

		/// <summary>
		/// If the selected tab has been hidden, the first visible tab is selected instead. For
		/// example, with tab 1 selected but hidden and tab 0 visible, tab 0 is chosen; if none is
		/// visible the index stays -1. A selection that is already -1 skips this check.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			//Validation
			if (SelectedIndex >= 0 && SelectedIndex < Tabs.Count)
			{
				if (!Tabs[SelectedIndex].Visible)
				{
					SelectedIndex = -1;
					for (int i = 0; i < Tabs.Count; i++)
					{
						if (Tabs[i].Visible)
						{
							SelectedIndex = i;
							break;
						}
					}
				}
			}

			//As controls collection should be changed, re-creating it
			if (RequireControlsRecreated)
				this.RecreateChildControls();

			this.RegisterJavaScript();

			// Adds the control's stylesheet from the current theme.
			BXPage.RegisterThemeStyle("BXTabControl.css");

			base.OnPreRender(e);
		}

		/// <summary>
		/// An empty div with class "empty", used to fill the decorative cells of the layout.
		/// </summary>
		private static Panel EmptyPanel()
		{
			return new Panel() { CssClass = "empty" };
		}

		/// <summary>
		/// Creates a control hierarchy for Tab strip section of the control.
		/// </summary>
		protected virtual void CreateTabCells(TableRow containerRow)
		{
			//
			// Tabs and its components
			//
			for (int index = 0; index < Tabs.Count; index++) {
				// Each tab gets a container cell holding a one-row table of left, text and right
				// cells. The cell references are stored on the tab object for its own rendering
				// step. Outside the designer, index 2 yields IDs such as "strip_tab2_container".
				BXTabControlTab tab = Tabs[index];

				//
				// Container cell
				//
				tab.containerCell = new TableCell();
				containerRow.Cells.Add(tab.containerCell);
				if (!DesignMode)
					tab.containerCell.ID = string.Format("strip_tab{0}_container", index);
				Table ctcTable = new Table();
				tab.containerCell.Controls.Add(ctcTable);

				ctcTable.CellSpacing = 0;

				TableRow ctcRow = new TableRow();
				ctcTable.Rows.Add(ctcRow);

				//
				// Left cell
				//
				tab.leftCell = new TableCell();
				ctcRow.Cells.Add(tab.leftCell);
				if (!DesignMode)
					tab.leftCell.ID = string.Format("strip_tab{0}_left", index);
				tab.leftCell.Controls.Add(EmptyPanel());

				//
				// Text cell
				//
				tab.textCell = new TableCell();
				ctcRow.Cells.Add(tab.textCell);
				if (!DesignMode)
					tab.textCell.ID = string.Format("strip_tab{0}_text", index);

				Panel textPanel = new Panel();
				tab.textCell.Controls.Add(textPanel);
				textPanel.CssClass = "tab-text";

				tab.textLiteral = new Literal();
				// Encode mode makes the literal HTML-encode whatever text is later assigned to it.
				tab.textLiteral.Mode = LiteralMode.Encode;
				textPanel.Controls.Add(tab.textLiteral);

				//
				// Right cell
				//
				tab.rightCell = new TableCell();
				ctcRow.Cells.Add(tab.rightCell);
				if (!DesignMode)
					tab.rightCell.ID = string.Format("strip_tab{0}_right", index);
				tab.rightCell.Controls.Add(EmptyPanel());
			}
		}


		/// <summary>
		/// Creates a control hierarchy of Tab panels - TablePanel content.
		/// </summary>
		protected virtual void CreateTabPanelsControlHierarchy(Control container)
		{
			// Builds the table "ct" whose single cell shows the tab contents.
			tabPanelsTable = new Table();
			tabPanelsTable.ID = "ct"; container.Controls.Add(tabPanelsTable);
			tabPanelsTable.CellSpacing = 0;

			var tabPanelsRow = new TableRow();
			tabPanelsTable.Rows.Add(tabPanelsRow);

			var tabPanelsCell = new TableCell();
			tabPanelsCell.CssClass = "tab-panel";
			tabPanelsRow.Cells.Add(tabPanelsCell);

			// The tab contents stay children of tabContainer, but their markup is emitted here
			// through the delegate, inside the panel cell. tabContainer itself is never rendered
			// directly.
			var ctc = new BXRenderer(delegate (HtmlTextWriter writer) {
				foreach (Control control in tabContainer.Controls)
					control.RenderControl(writer);
			}); tabPanelsCell.Controls.Add(ctc);

			//
			// All tab panels has associated tab strip and panel tables
			//
			for (int index = 0; index < Tabs.Count; index++) {
				// Links each tab to both tables. tabStripTable must already be built, which is why
				// CreateControlHierarchy builds the strip before the panels.
				BXTabControlTab tab = Tabs[index];
				tab.designRegion = index.ToString();
				tab.tabContainerTable = tabPanelsTable;
				tab.tabStripTable = tabStripTable;
			}

		}

		/// <summary>
		/// Creates a control hierarchy of Tab strip - TablePanel content.
		/// </summary>
		protected virtual void CreateTabStripControlHierarchy(Control container)
		{
			// The row is an indent cell, one cell per tab, then a trailing cell at 100% width that
			// takes the remaining space and later holds the expand link.
			tabStripTable = new Table();
			tabStripTable.ID = "tt";
			container.Controls.Add(tabStripTable);

			tabStripTable.CellSpacing = 0;	tabStripTable.Width = Unit.Percentage(100);

			TableRow tsRow = new TableRow();
			tabStripTable.Rows.Add(tsRow);

			tsRow.VerticalAlign = VerticalAlign.Top;

			//
			// Tab strip for tabs
			//
			TableCell tsIndentCell = new TableCell();
			tsRow.Cells.Add(tsIndentCell);
			tsIndentCell.CssClass = "inner tab-indent";
			tsIndentCell.Controls.Add(EmptyPanel());

			CreateTabCells(tsRow);

			//
			// Extra tab strip components
			//
			expandCell = new TableCell();
			tsRow.Cells.Add(expandCell);
			expandCell.CssClass = "inner tab-indent-last";
			expandCell.HorizontalAlign = HorizontalAlign.Right;
			expandCell.Width = Unit.Percentage(100);

			// In single-tab mode the header strip is hidden entirely.
			tabStripTable.Visible = !ShowSelectedOnly;
		}


		/// <summary>
		/// Called from the constructor. Texts come from localized messages and are HTML-encoded.
		/// </summary>
		protected virtual void CreateButtonsPanel()
		{
			//
			// Toolbox panel (Buttons: Save, Apply, Cancel)
			//
			saveButton = new Button();
			saveButton.Text = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "Kernel.Save"));
			saveButton.ToolTip = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "TabControl.ButtonToolTip.Save"));
			saveButton.ID = "save";	saveButton.CommandName = "save"; 
			// With UseSubmitBehavior off, the button posts back through script rather than acting
			// as a form submit button.
			saveButton.UseSubmitBehavior = false;


			applyButton = new Button();
			applyButton.Text = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "Kernel.Apply"));
			applyButton.ToolTip = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "TabControl.ButtonToolTip.Apply"));
			applyButton.ID = "apply"; applyButton.CommandName = "apply";
			applyButton.UseSubmitBehavior = false;

			cancelButton = new Button();
			cancelButton.Text = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "Kernel.Cancel"));
			cancelButton.ToolTip = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "TabControl.ButtonToolTip.Cancel"));
			cancelButton.ID = "cancel"; cancelButton.CommandName = "cancel";
			// Cancel must post back even when the form's validators fail.
			cancelButton.CausesValidation = false;
			cancelButton.UseSubmitBehavior = false;

			// The buttons are added as direct children so they take part in postback event
			// handling, while their markup is written by buttonsDiv.
			Controls.Add(saveButton);
			Controls.Add(applyButton);
			Controls.Add(cancelButton);
			saveButton.Command += new CommandEventHandler(CommandButton_Click);
			applyButton.Command += new CommandEventHandler(CommandButton_Click);
			cancelButton.Command += new CommandEventHandler(CommandButton_Click);

			Button[] buttons = new Button[]{saveButton, applyButton, cancelButton};
			buttonsDiv = new PanelButtonsRenderer(buttons);
			buttonsDiv.CssClass = "buttons";
		}

		protected virtual void CreateControlHierarchy()
		{
			// Null marks the central column. Cells get classes such as "inner left", "inner
			// content" and "inner right"; a top or bottom centre cell keeps just "inner ".
			string[] sides = new string[] { "left", null, "right" };

			//
			// Reset main div
			//
			mainDiv.Controls.Clear();

			//
			// Main layout table
			//
			mainTable = new Table(); 	mainDiv.Controls.Add(mainTable);
			mainTable.CellPadding = 0; mainTable.CellSpacing = 0;
			mainTable.BorderWidth = 0; mainTable.Width = Unit.Percentage(100);

			//
			// Top row
			//
			TableRow topRow = new TableRow(); 	mainTable.Rows.Add(topRow);
			topRow.CssClass = "top";

			foreach (string side in sides)
			{
				TableCell topCell = new TableCell(); topRow.Cells.Add(topCell);
				topCell.CssClass = "inner ";
				if (side != null) topCell.CssClass += side;

				topCell.Controls.Add(EmptyPanel());
			}

			//
			// Middle row
			//
			TableRow middleRow = new TableRow();	mainTable.Rows.Add(middleRow);

			foreach (string side in sides)
			{
				TableCell middleCell = new TableCell();	middleRow.Cells.Add(middleCell);
				middleCell.CssClass = "inner ";

				//
				// Left, right cell
				//
				if (side != null)
				{
					middleCell.CssClass += side;
					middleCell.Controls.Add(EmptyPanel());
					continue;
				}

				//
				// Central cell
				//
				middleCell.CssClass += "content";


				//
				//  Add content (tab strip, tab panels, buttons) to middleCell
				//
				CreateTabStripControlHierarchy(middleCell);
				// Must follow the strip call, because it copies tabStripTable onto every tab.
				CreateTabPanelsControlHierarchy(middleCell);

				// The same buttonsDiv instance, created once in the constructor, is placed in each
				// rebuilt central cell.
				middleCell.Controls.Add(buttonsDiv);
			}

			//
			// Bottom row
			//
			TableRow bottomRow = new TableRow();	mainTable.Rows.Add(bottomRow);
			bottomRow.CssClass = "bottom";

			foreach (string side in sides)
			{
				TableCell bottomCell = new TableCell();	bottomRow.Cells.Add(bottomCell);
				bottomCell.CssClass = "inner ";
				if (side != null) bottomCell.CssClass += side;

				bottomCell.Controls.Add(EmptyPanel());
			}

		}

		#endregion Protected LifeCycle Methods

		//--------------------------------------------------------------
		#region Protected Rendering Methods

		protected override void CreateChildControls()
		{
			//Hierarchy is no more to recreate after the call.
			RequireControlsRecreated = false;

			// Create control structure
			this.CreateControlHierarchy();

			// Marks the children as built so EnsureChildControls will not build them again.
			this.ChildControlsCreated = true;
		}

		protected virtual void PrepareControlForRendering()
		{
			// Needs the hierarchy to exist, since mainTable, the tables and expandCell are only
			// set by CreateControlHierarchy. With the default class the tables become
			// "BXTabControl-Tabs" and "BXTabControl-Tab".
			mainDiv.Width = Width;
			mainDiv.CssClass = CssClass;
			mainTable.CssClass = CssClass;

			tabStripTable.CssClass = CssClass + "-Tabs";
			tabPanelsTable.CssClass = CssClass + "-Tab";

			// Cleared on each call so repeated preparation does not pile up links.
			expandCell.Controls.Clear();
			if (CanExpand) {
				HyperLink expandLink = new HyperLink();
				expandCell.Controls.Add(expandLink);
				expandLink.CssClass = "context-button down";
				expandLink.NavigateUrl = "javascript:void(0)";
				expandLink.Attributes["hidefocus"] = "true";
				expandLink.ToolTip = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "TabControl.LinkToolTip.ExpandAllTabs"));
				if (!DesignMode) expandLink.ID = "expand_link";

				// The client call gets the link element, the strip table's client ID and the list
				// built by JSONTabsList, on the object named by ClientID that Render declares.
				expandLink.Attributes["onclick"] = string.Format(@"{4} {3}.ToggleTabs(document.getElementById('{0}'), '{1}'); {3}.ToggleView(this, {2});",
					expandLink.ClientID, tabStripTable.ClientID, JSONTabsList(), ClientID, BXJSUtility.ValidateVarScript(ClientID));
			} else {
				expandCell.Controls.Add(EmptyPanel());
			}

			//
			// Tabs, views and controls in views
			//
			for (int i = 0; i < Tabs.Count; i++) {
				// Controls[0] is the expand link, as the cell was just cleared and given only that
				// link.
				if (CanExpand)
					Tabs[i].viewToggler = expandCell.Controls[0] as HyperLink;
				Tabs[i].PrepareControlForRendering();
			}

			//
			// Buttons Mode
			//

			this.buttonsDiv.Visible = (ButtonsMode != ButtonsModeType.Hidden)
				&& (this.showApplyButton || this.showSaveButton || this.showCancelButton);
			// The panel above is hidden in Hidden mode or when all three flags are false;
			// otherwise each button follows its own flag.
			this.applyButton.Visible = this.showApplyButton;
			this.saveButton.Visible = this.showSaveButton;
			this.cancelButton.Visible = this.showCancelButton;

			// Disabled mode keeps the buttons visible but makes them unclickable.
			this.saveButton.Enabled = !(ButtonsMode == ButtonsModeType.Disabled);
			this.applyButton.Enabled = !(ButtonsMode == ButtonsModeType.Disabled);
			this.cancelButton.Enabled = !(ButtonsMode == ButtonsModeType.Disabled);

			//
			// Setup selected tab index
			//
			selectedTab.Value = SelectedIndex.ToString();
		}

		private void RegisterJavaScript()
		{
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The designer may render without running the normal lifecycle, so the hierarchy is
			// built here on demand.
			if (DesignMode)
				this.EnsureChildControls();

			//Select first tab when no tab is selected.
			if (!DesignMode && SelectedIndex == -1 && Tabs.Count != 0)
				SelectedIndex = 0;

			// Render does not call the base method, so the constructor's children are not rendered
			// automatically; only the hidden field and mainDiv are written below.
			this.PrepareControlForRendering();

			if (!DesignMode) {
				// Set again because the first-tab default above may have changed the index after
				// OnLoad.
				selectedTab.Value = SelectedIndex.ToString();
				selectedTab.RenderControl(writer);

				// Needs containerCell on every tab, so the hierarchy must be built; for two tabs
				// the list holds the client IDs ending in "strip_tab0_container" and
				// "strip_tab1_container".
				List<string> allTabs = new List<string>();
				foreach (BXTabControlTab tab in Tabs) 
					allTabs.Add("'" + tab.containerCell.ClientID + "'");

				// Keyed by UniqueID, so each control instance registers one script, which declares
				// a variable named after ClientID and passes it the CSS class, the hidden field ID
				// and the tab cell list.
				ScriptManager.RegisterStartupScript(this, typeof(BXTabControl), this.UniqueID,
					string.Format(
						"var {0} = new BXTabControl('{1}', '{2}', [{3}]);\r\n",
						this.ClientID, BXJSUtility.Encode(this.CssClass), selectedTab.ClientID, String.Join(",", allTabs.ToArray())),
					true);
			}

			mainDiv.RenderControl(writer);
		}

		#endregion Protected Rendering Methods

		//--------------------------------------------------------------
		#region Public Methods

		public void RecreateChildControls()
		{
			// Builds the whole hierarchy again and clears RequireControlsRecreated.
			CreateChildControls();
		}

		protected string JSONTabsList()
		{
			// With no tabs it returns an empty string. Otherwise it starts with an empty entry, so
			// two tabs give ['','id0','id1'], with tab 0 at position 1.
			if (Tabs.Count == 0) return string.Empty;

			StringBuilder sb = new StringBuilder();
			sb.Append("[''");
			foreach (BXTabControlTab tab in Tabs)
			{
				sb.AppendFormat(",'{0}'", tab.ClientID);
			}
			sb.Append("]");

			return sb.ToString();
		}

		#endregion Public Methods

		#region Public Methods SelectedOnly

		private bool mShowSelectedOnly = false;
		public bool ShowSelectedOnly
		{
			get { return mShowSelectedOnly; }
			set {
				// Setting the current value does nothing. Turning the mode off makes every tab
				// visible again, including tabs hidden for other reasons.
				if (mShowSelectedOnly == value) return;
				mShowSelectedOnly = value;
				if (tabStripTable != null) tabStripTable.Visible = !ShowSelectedOnly;
				for (int i = 0; i < Tabs.Count; i++) {
					Tabs[i].Visible = ShowSelectedOnly ? Tabs[i].Selected : true;
				}
			}
		}

		#endregion

		#region Public Methods - Helpers

		/// <summary>
		/// Tabs are matched by reference and the hidden field is updated at once. If the item is
		/// not in the collection, the exception comes after the loop, by which point every tab has
		/// already been deselected, and hidden too in single-tab mode.
		/// </summary>
		public void SetSelected(BXTabControlTab item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			bool found = false;
			int count = Tabs.Count;
			for (int i = 0; i < count; i++) {
				BXTabControlTab tab = Tabs[i];
				if (tab == item) {
					tab.Selected = true;
					selectedTab.Value = i.ToString();
					found = true;
				} else
					tab.Selected = false;

				if (ShowSelectedOnly)
					tab.Visible = tab.Selected;
			}

			if (!found)
				throw new InvalidOperationException("Item is not found!");
		}

		/// <summary>
		/// Returns the first selected tab, or null when none is selected.
		/// </summary>
		public BXTabControlTab GetSelected()
		{
			int count = Tabs.Count;
			for (int i = 0; i < count; i++) {
				BXTabControlTab tab = Tabs[i];
				if (tab.Selected)
					return tab;
			}

			return null;
		}
		#endregion Public Methods - Helpers

		#region PanelButtonsRenderer class

		/// <summary>
		/// Writes each button followed by a span holding a non-breaking space, including after the
		/// last button. A hidden button writes nothing, but its span is still written.
		/// </summary>
		protected sealed class PanelButtonsRenderer : Panel
		{
			private Button[] _buttons;
			public Button[] Buttons { get { return _buttons; } }

			public PanelButtonsRenderer(Button[] buttons)
			{
				if (buttons == null) {
					throw new ArgumentNullException();
				}
				_buttons = buttons;
			}

			protected override void RenderContents(HtmlTextWriter writer)
			{
				// With no tag name given, HtmlGenericControl renders a span.
				HtmlGenericControl nbspSpan = new HtmlGenericControl();
				nbspSpan.InnerHtml = "&nbsp;";

				foreach (Button button in _buttons) {
					button.RenderControl(writer);
					nbspSpan.RenderControl(writer);
				}
			}
		}

		#endregion PanelButtonsRenderer class
	}

	[ToolboxItem(false)]
	public class BXTabControlCommandEventArgs : CommandEventArgs
	{
		/// <summary>
		/// Carries the pressed button's command name and argument unchanged.
		/// </summary>
		public BXTabControlCommandEventArgs(string command, object args) : base(command, args) { }
	}

	[ToolboxItem(false)]
	public class BXRenderer : Control
	{
		public delegate void RenderMethod(HtmlTextWriter writer);
		private RenderMethod method;
		/// <summary>
		/// All output comes from the supplied delegate, which is called on every render and must
		/// not be null.
		/// </summary>
		public BXRenderer(RenderMethod method)
		{
			this.method = method;
		}
		protected override void Render(HtmlTextWriter writer)
		{
			method(writer);
		}

	}

	[ToolboxItem(false)]
	public class BXTabControlTabContainer : Control, INamingContainer
	{
		public BXTabControl TabControl
		{
			// Casts Parent directly, so this works only while the container sits inside a
			// BXTabControl.
			get	{ return (BXTabControl)Parent; }
		}

		protected override ControlCollection CreateControlCollection()
		{
			// Its child controls are held in a custom collection type instead of the default one.
			return new BXTabControlControlsCollection(this);
		}
	}

	#endregion UITabControl1

	#region UITabControl2

	/// <summary>
	/// A user control that serves as a step with a Next event; Activate is an empty hook for
	/// subclasses.
	/// </summary>
	public class BXWizardStep : UserControl
	{
		public event EventHandler Next;

		public virtual void Activate() { }

		/// <summary>
		/// Its signature matches EventHandler so it can be wired to a child control's event. It
		/// always raises Next with this step as sender and empty arguments, ignoring what it
		/// receives.
		/// </summary>
		protected virtual void OnNext(object sender, EventArgs arg)
		{
			if (Next != null)
				Next(this, EventArgs.Empty);
		}

	} // End BXWizardStep

	#endregion UITabControl2
}
