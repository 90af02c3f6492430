/*
 * Builds a 4x3 frame table whose centre cell holds an inner single-row table. That row gets one
 * cell per declared item, then one per command supplied by AddCommands handlers, then a separator
 * cell and a cell holding CustomControls. OnPreRender adds confirm and client scripts to the
 * collected link buttons. Render then sets CSS classes and table styling, shows or hides the
 * custom area and thins out separators. Buttons that post back through this container send
 * "CommandName$CommandArgument", which RaisePostBackEvent turns into CommandClick.
 */
using System;
using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;

using System.Resources;

using System.Security.Cryptography;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.Design;
using System.Web.UI.WebControls.WebParts;

using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// Composite toolbar that renders a four-row frame table around an inner row of item cells,
	/// raising CommandClick for postbacks routed through this control.
	/// </summary>
	[ToolboxData("<{0}:BXContextMenuToolbar runat=\"server\"></{0}:BXContextMenuToolbar>")]
	[Designer(typeof(Nordenex.UI.Design.BXContextMenuToolbarDesigner))]
	[DefaultEvent("CommandClick")]
	public class BXContextMenuToolbar : CompositeControl, IPostBackContainer, IPostBackEventHandler
	{
		// Data members
		private bool showCustomControls = false;

		/// <summary>
		/// These stay null until CreateControlHierarchy runs, which is why
		/// PrepareControlForRendering checks them before setting visibility.
		/// </summary>
		internal TableCell ccContainer, ccSeparator; // custom controls
		/// <summary>
		/// Holds the item cells in build order, followed by the separator and custom-content cells.
		/// </summary>
		private TableRow itemsRow;

		/// <summary>
		/// toolBar1 is the outer frame and toolBar2 the inner items table. Both are assigned only
		/// in CreateControlHierarchy and are dereferenced unchecked in PrepareControlForRendering,
		/// so they must be built before rendering.
		/// </summary>
		protected Table toolBar1;
		protected Table toolBar2;
		/// <summary>
		/// Holds the dictionary supplied by AddCommands handlers; it stays null when no handler
		/// adds a command.
		/// </summary>
		protected Dictionary<string, BXContextMenuToolbarItem> DynamicCommands;

		private Collection<BXContextMenuToolbarItem> _Items;
		/// <summary>
		/// Gets a collection of Toolbar items included in the toolbar
		/// </summary>
		[PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Collection<BXContextMenuToolbarItem> Items
		{
			get
			{
				// Created on first access; FindItemById reads _Items directly, so it never creates
				// the collection.
				if (_Items == null)
					_Items = new Collection<BXContextMenuToolbarItem>();

				return _Items;
			}
		}

		/// <summary>
		/// Matching ignores case; an empty or null id throws, while an empty item list simply
		/// returns null.
		/// </summary>
		public BXContextMenuToolbarItem FindItemById(string id)
		{
			if (String.IsNullOrEmpty(id))
				throw new ArgumentException("Is not specified!", "id");

			if (_Items == null || _Items.Count == 0)
				return null;

			for (int i = 0; i < _Items.Count; i++)
			{
				BXContextMenuToolbarItem currentItem = this._Items[i];
				if (string.Equals(currentItem.ID, id, StringComparison.InvariantCultureIgnoreCase))
					return currentItem;
			}

			return null;
		}

		/// <summary>
		/// Determines whether the toolbar contains any Custom Controls. Default is false.
		/// </summary>		
		[PersistenceMode(PersistenceMode.Attribute), DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool ShowCustomControls
		{
			get { return this.showCustomControls; }
			set { this.showCustomControls = value; }
		}


		/// <summary>
		/// Created with the control and always placed in ccContainer, even when that cell is
		/// hidden.
		/// </summary>
		ContentPanel _content = new ContentPanel();
		/// <summary>
		/// Gets or sets the content of the toolbar if <see cref="ShowCustomControls"/> is true
		/// </summary>		
		[Browsable(false), PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ContentPanel CustomControls
		{
			get { return this._content; }
		}

		/// <summary>
		/// ParseChildren(false) lets nested markup become child controls, and INamingContainer
		/// gives their IDs a separate scope.
		/// </summary>
		[PersistChildren(true), ParseChildren(false)]
		public class ContentPanel : Control, INamingContainer
		{
			/// <summary>
			/// Gets a <see cref="T:System.Web.UI.ControlCollection" /> object that represents the child controls for a specified server control in the UI hierarchy. 
			/// </summary>
			/// <returns>
			/// The collection of child controls for the specified server control.
			/// </returns>
			[PersistenceMode(PersistenceMode.InnerDefaultProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
			public override ControlCollection Controls
			{
				get
				{
					return base.Controls;
				}
			}
		}

		public event CommandEventHandler CommandClick;
		public event EventHandler<AddCommandsEventArgs> AddCommands;

		#region Protected and Private Functions

		/// <summary>
		/// Filled while the hierarchy is built and read by OnPreRender.
		/// </summary>
		protected Collection<BXCmtLinkButton> cmdImage = new Collection<BXCmtLinkButton>();

		private string GetMessage(string id)
		{
			// For example, GetMessage("Confirmation") looks up "ContextMenuToolbar.Confirmation";
			// the G variants take the full key, and the non-Raw ones HTML-encode the text.
			return GetMessageG("ContextMenuToolbar." + id);
		}

		private string GetMessageG(string id)
		{
			return HttpUtility.HtmlEncode(GetMessageRawG(id));
		}

		private string GetMessageRaw(string id)
		{
			return GetMessageRawG("ContextMenuToolbar." + id);
		}

		/// <summary>
		/// In the designer the resource key itself is returned, so message lookups never run at
		/// design time.
		/// </summary>
		private string GetMessageRawG(string id)
		{
			if (DesignMode)
				return id;

			return BXLoc.GetModuleMessage("main", id);
		}

		protected virtual void OnCommandClick(CommandEventArgs args)
		{
			if (CommandClick != null)
				CommandClick(this, args);
		}

		protected virtual void OnAddCommands(AddCommandsEventArgs e)
		{
			// Copying to a local means a handler removed between the null check and the call
			// cannot cause a null invocation.
			var h = this.AddCommands;
			if (h != null)
				h(this, e);
		}

		protected override void CreateChildControls()
		{
			// Clearing first stops a rebuild from duplicating the table. Setting
			// ChildControlsCreated stops EnsureChildControls from building it again.
			this.Controls.Clear();
			this.CreateControlHierarchy();
			ChildControlsCreated = true;
		}

		protected virtual void CreateControlHierarchy()
		{
			// The local toolBar1 shadows the field until it is assigned below; the 4x3 grid order
			// matters because PrepareControlForRendering addresses rows and cells by index.
			Table toolBar1 = new Table();
			TableRow tRow1 = new TableRow();
			TableRow tRow2 = new TableRow();
			TableRow tRow3 = new TableRow();
			TableRow tRow4 = new TableRow();

			TableCell tCell1 = new TableCell();
			TableCell tCell2 = new TableCell();
			TableCell tCell3 = new TableCell();
			TableCell tCell4 = new TableCell();
			TableCell tCell5 = new TableCell();
			TableCell tCell6 = new TableCell();
			TableCell tCell7 = new TableCell();
			TableCell tCell8 = new TableCell();
			TableCell tCell9 = new TableCell();
			TableCell tCell10 = new TableCell();
			TableCell tCell11 = new TableCell();
			TableCell tCell12 = new TableCell();

			this.Controls.Add(toolBar1);
			toolBar1.Rows.Add(tRow1);
			toolBar1.Rows.Add(tRow2);
			toolBar1.Rows.Add(tRow3);
			toolBar1.Rows.Add(tRow4);

			tRow1.Cells.Add(tCell1);
			tRow1.Cells.Add(tCell2);
			tRow1.Cells.Add(tCell3);

			tRow2.Cells.Add(tCell4);
			tRow2.Cells.Add(tCell5);
			tRow2.Cells.Add(tCell6);

			tRow3.Cells.Add(tCell7);
			tRow3.Cells.Add(tCell8);
			tRow3.Cells.Add(tCell9);

			tRow4.Cells.Add(tCell10);
			tRow4.Cells.Add(tCell11);
			tRow4.Cells.Add(tCell12);

			// Eleven filler panels cover every frame cell except the centre of row two, which
			// receives the items table.
			Panel[] empty = new Panel[] {
				new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel() };

			foreach (Panel p in empty)
				p.CssClass = "empty";

			// Cells are numbered row by row, three per row, so tCell5 is the middle of row two,
			// index [1][1] in PrepareControlForRendering.
			tCell10.Controls.Add(empty[0]);
			tCell11.Controls.Add(empty[1]);
			tCell12.Controls.Add(empty[2]);

			tCell7.Controls.Add(empty[3]);
			tCell8.Controls.Add(empty[4]);
			tCell9.Controls.Add(empty[5]);

			tCell4.Controls.Add(empty[6]);
			tCell6.Controls.Add(empty[7]);

			tCell1.Controls.Add(empty[8]);
			tCell2.Controls.Add(empty[9]);
			tCell3.Controls.Add(empty[10]);

			TableCell tableCell30;

			#region Buttons container
			{
				Table tableItemController = new Table();
				itemsRow = new TableRow();
				tCell5.Controls.Add(tableItemController);
				tableItemController.Rows.Add(itemsRow);

				this.toolBar1 = toolBar1;
				this.toolBar2 = tableItemController;


				int j = 0;

				foreach (BXContextMenuToolbarItem itm in Items)
				{
					// The flag is true only for the first item, so each item can style itself as
					// leading.
					itm.InitializeCell(this, j == 0);

					// LinkedCell is read after InitializeCell, which supplies the cell that is
					// added to the row.
					tableCell30 = itm.LinkedCell;
					itemsRow.Cells.Add(tableCell30);

					// Only cells whose first child is a BXCmtLinkButton are collected; OnPreRender
					// later attaches confirm and script handlers to exactly these.
					if (tableCell30.Controls.Count > 0 && tableCell30.Controls[0] is BXCmtLinkButton)
						cmdImage.Add(tableCell30.Controls[0] as BXCmtLinkButton);


					j++;
				}


				// Handlers may add commands at build time; they are appended after the declared
				// Items and continue the same counter j.
				AddCommandsEventArgs _e = new AddCommandsEventArgs();
				// The event is raised while child controls are built, so handlers must subscribe
				// before that happens.
				OnAddCommands(_e);
				if (_e._comms != null && _e._comms.Count > 0)
				{
					DynamicCommands = _e._comms;

					// GetCurrent returns null when the page has no ScriptManager.
					ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);

					foreach (BXContextMenuToolbarItem itm in _e._comms.Values)
					{
						// An update panel needs a ScriptManager on the page, so the option is
						// switched off when none is present.
						if (itm is BXCmImageButton && ((BXCmImageButton)itm).GenerateUpdatePanel && scriptManager == null)
							((BXCmImageButton)itm).GenerateUpdatePanel = false;

						// j is still 0 here only when Items is empty, so the first dynamic command
						// then gets the leading flag.
						itm.InitializeCell(this, j == 0);

						tableCell30 = itm.LinkedCell;
						itemsRow.Cells.Add(tableCell30);

						if (tableCell30.Controls.Count > 0 && tableCell30.Controls[0] is BXCmtLinkButton)
							cmdImage.Add(tableCell30.Controls[0] as BXCmtLinkButton);

						j++;
					}
				}
				#endregion

				#region Custom controls container
				{
					// The separator and custom-content cells are always created and only hidden at
					// render time, keeping the control tree stable across postbacks.
					ccSeparator = new TableCell();
					ccSeparator.Text = "&nbsp;";
					itemsRow.Cells.Add(ccSeparator);

					ccContainer = new TableCell();
					// The custom-content cell is vertically centred; the separator before it holds
					// a non-breaking space so it keeps some width.
					ccContainer.Style[HtmlTextWriterStyle.VerticalAlign] = "middle";
					itemsRow.Cells.Add(ccContainer);

					// Add custom controls
					ccContainer.Controls.Add(this._content);
				}
				#endregion
			}
		}

		protected virtual void PrepareControlForRendering(TextWriter writer)
		{
			// The frame width is copied only when Width is set; otherwise the table keeps no
			// explicit width.
			if (this.Width != Unit.Empty)
				this.toolBar1.Width = this.Width;

			this.toolBar1.CellPadding = 0;
			this.toolBar1.CellSpacing = 0;
			this.toolBar1.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";

			this.toolBar2.CellPadding = 0;
			this.toolBar2.CellSpacing = 0;
			this.toolBar2.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";

			toolBar1.CssClass = "contextmenu";
			// Rows 0 to 3 become top, main, bottom and bottom-all. Cells 0 and 2 are left and
			// right, and the centre of row 1 is the content cell.
			toolBar1.Rows[0].CssClass = "top";
			toolBar1.Rows[1].CssClass = "main";
			toolBar1.Rows[2].CssClass = "bottom";
			toolBar1.Rows[3].CssClass = "bottom-all";

			toolBar1.Rows[0].Cells[0].CssClass = "left";
			toolBar1.Rows[0].Cells[2].CssClass = "right";

			toolBar1.Rows[1].Cells[0].CssClass = "left";
			toolBar1.Rows[1].Cells[1].CssClass = "content";
			toolBar1.Rows[1].Cells[2].CssClass = "right";

			toolBar1.Rows[2].Cells[0].CssClass = "left";
			toolBar1.Rows[2].Cells[2].CssClass = "right";

			toolBar1.Rows[3].Cells[0].CssClass = "left";
			toolBar1.Rows[3].Cells[2].CssClass = "right";


			if (ccContainer != null)
				ccContainer.Visible = (DesignMode || ShowCustomControls);
			if (ccSeparator != null)
				ccSeparator.Visible = (DesignMode || ShowCustomControls);
			if (DesignMode)
			{
				ccContainer.Style[HtmlTextWriterStyle.PaddingLeft] = "5px";
				ccContainer.Style[HtmlTextWriterStyle.PaddingRight] = "5px";
				ccContainer.BorderStyle = BorderStyle.Solid;
				ccContainer.BorderWidth = Unit.Pixel(1);
				ccContainer.BorderColor = Color.Black;
				ccContainer.Width = Unit.Percentage(100D);
			}
			// Walks visible cells in order; each run of adjacent visible separators is reduced to
			// one when a non-separator follows, and any run left at the end is hidden entirely.
			if (this.itemsRow != null)
			{
				//Hide redundant separators
				List<BXCmSeparator> visibleSeparators = new List<BXCmSeparator>();
				foreach (TableCell cell in this.itemsRow.Cells)
				{
					if (!cell.Visible)
						continue;

					BXCmSeparator separator = null;
					var extCell = cell as BXContextMenuToolbarItem.ExtendedCell;
					if (extCell != null)
						separator = extCell.Item as BXCmSeparator;

					// Example: visible cells [sep1, A, sep2, sep3(section), B, sep4]. At A the run
					// [sep1] keeps sep1, so a leading run is reduced, not removed. At B the run
					// [sep2, sep3] keeps sep3. sep4 is hidden after the loop.
					if (separator != null)
						visibleSeparators.Add(separator);
					else
					{
						// Between two adjacent non-separator cells the list is empty, and this
						// call does nothing.
						PrepareSeparatorsForRendering(visibleSeparators);
						visibleSeparators.Clear();
					}
				}

				foreach (var separator in visibleSeparators)
					separator.Visible = false;
			}
		}

		/// <summary>
		/// Keeps the first separator of a run unless a later one is a section separator while the
		/// first is not; then that later one is kept instead. All others are hidden.
		/// </summary>
		private void PrepareSeparatorsForRendering(List<BXCmSeparator> visibleSeparators)
		{
			BXCmSeparator largeSeparator = null;

			foreach (BXCmSeparator separator in visibleSeparators)
			{
				if (largeSeparator == null)
				{
					largeSeparator = separator;
				}
				else if (separator.SectionSeparator && !largeSeparator.SectionSeparator)
				{
					largeSeparator = separator;
					// The loop stops at the first such section separator, so any later section
					// separators in the run are hidden.
					break;
				}
			}

			foreach (BXCmSeparator separator in visibleSeparators)
			{
				if (separator != largeSeparator)
					separator.Visible = false;
			}
		}

		#endregion

		#region Protected Overrides

		protected override void OnPreRender(EventArgs e)
		{
			// The theme stylesheet is registered on every pre-render, before the base handler
			// runs.
			BXPage.RegisterThemeStyle("BXContextMenuToolbar.css");

			base.OnPreRender(e);



			// Only link buttons whose AssociatedCommand is a BXCmImageButton are changed; others
			// keep their existing OnClientClick.
			foreach (BXCmtLinkButton btn in this.cmdImage)
			{
				BXCmImageButton cmdBtn = btn.AssociatedCommand as BXCmImageButton;
				if (cmdBtn != null)
				{
					// The confirm text is JS-encoded before being placed inside single quotes; a
					// cancelled confirm returns false and stops the click.
					string onClientClick = String.Empty;
					if (cmdBtn.ShowConfirmDialog)
						onClientClick += "con = window.confirm('" + Nordenex.Services.Js.BXJSUtility.Encode(String.IsNullOrEmpty(cmdBtn.ConfirmDialogText) ? GetMessageRaw("Confirmation") : cmdBtn.ConfirmDialogText) + "'); if (!con) return false; ";

					if (!String.IsNullOrEmpty(cmdBtn.OnClickScript))
					{
						onClientClick += cmdBtn.OnClickScript;
						// With a user script present the button is marked to run that script only.
						btn.UserScriptOnly = true;
					}

					// Assigned on every pre-render; with neither a confirm nor a script the value
					// is an empty string.
					btn.OnClientClick = onClientClick;
				}
			}
		}


		protected override void Render(HtmlTextWriter writer)
		{
			// Styling is applied during Render, after view state is saved, so none of it is
			// persisted and it is recomputed on every request.
			PrepareControlForRendering(writer);

			base.Render(writer);
		}

		#endregion

		#region Implementation of IPostBackContainer

		/// <summary>
		/// Gets post back options.
		/// </summary>
		/// <param name="buttonControl">Button control</param>
		/// <returns>Options.</returns>
		public PostBackOptions GetPostBackOptions(IButtonControl buttonControl)
		{
			if (buttonControl == null)
				throw new ArgumentNullException("buttonControl");

			// Validation cannot be combined with routing the postback through this container, so
			// such buttons throw.
			if (buttonControl.CausesValidation)
				throw new InvalidOperationException("CannotUseParentPostBackWhenValidating");

			// Argument format is "CommandName$CommandArgument"; RaisePostBackEvent splits on the
			// first '$', e.g. "Delete$5" gives "Delete".
			return new PostBackOptions(this, buttonControl.CommandName + "$" + buttonControl.CommandArgument)
				   {RequiresJavaScriptProtocol = true};
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			// Arguments without '$' are ignored. Only declared Items are searched, so a dynamic
			// command raises CommandClick with a null CommandSource.
			int index = eventArgument.IndexOf('$');
			if (index < 0)
				return;

			BXCmImageButton btn = null;

			// Only the text before the first '$' is used. The part after it, the original
			// CommandArgument, is not passed on.
			string cmdName = eventArgument.Substring(0, index);
			// The first declared item whose CommandName matches exactly (case-sensitive) wins.
			foreach (BXContextMenuToolbarItem item in this.Items)
				if (item is BXCmImageButton && ((BXCmImageButton)item).CommandName == cmdName)
				{
					btn = (BXCmImageButton)item;
					break;
				}


			// The matched button, or null, is passed as the argument of CommandEventArgs.
			CommandEventArgs _e = new CommandEventArgs(cmdName, btn);
			OnCommandClick(_e);
		}
		#endregion
	}
}
