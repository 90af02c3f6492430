/*
 * A server control that renders a framed, table-based toolbar. In View mode it shows image command
 * buttons, a "for all" checkbox, a drop-down of list commands with an apply button, and optional
 * custom controls; in Apply mode it shows save and cancel buttons instead. CreateControlHierarchy
 * builds both sets of cells once, turning each item in Items into either a table cell or a
 * drop-down entry. PrepareControlForRendering then only toggles which set is visible, according to
 * ToolBarType. Commands come back through the apply button or as a postback carrying
 * "command$argument", and both raise CommandClick. Save and cancel raise UserMadeChoice and return
 * the bar to View. ToolBarType, ApplyTarget and ApplyCommandName travel in control state, and
 * OnPreRender registers the client object that the generated onclick scripts call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.ComponentModel.Design;
using System.Collections.Generic;

using Nordenex;
using Nordenex.Services;
using Nordenex.UI.Design;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	[
		ToolboxData("<{0}:BXMultiActionMenuToolbar runat=\"server\"></{0}:BXMultiActionMenuToolbar>"),
		Designer(typeof(BXMultiActionMenuToolbarDesigner))
	]
	public sealed class BXMultiActionMenuToolbar : CompositeControl, IPostBackContainer, IPostBackEventHandler, IAjaxPostbackState
	{
		#region Constants and Fields
		private ApplyTargetType _ApplyTarget = ApplyTargetType.MultiActionToolBar;
		private string _ApplyCommandName = string.Empty;
		private ContentPanel _content = new ContentPanel();
		/// <summary>
		/// True only in a request where the ToolBarType setter actually changed the type. It is
		/// exposed through BarTypeChanged.
		/// </summary>
		private bool _barTypeChanged = false;
		private bool showCustomControls = false;
		/// <summary>
		/// Created lazily by the Items getter.
		/// </summary>
		private Collection<BXMultiActionMenuToolbarItem> _Items;
		private ScriptManager _ajaxScriptManager;
		private string validationGroup = string.Empty;
		#endregion
		#region Fields (Controls)
		private Table _toolbar1;
		private Table _toolbar2;

		/// <summary>
		/// The View-mode cells, in left-to-right order. The Apply-mode save/cancel cell lives in
		/// choiceCells. Both lists are rebuilt with the hierarchy and toggled just before
		/// rendering.
		/// </summary>
		private List<TableCell> commandsCells =  new List<TableCell>();
		private List<TableCell> choiceCells =  new List<TableCell>();
		/// <summary>
		/// Link buttons found as the first control of item cells. They are serialized for the
		/// client script and given their onclick guards. The collection is reused and cleared on
		/// each rebuild.
		/// </summary>
		private Collection<BXCmtLinkButton> _cmdImage = null;
		private DropDownList _cmdList;
		private Button _cmdApply;
		private CheckBox _forAllCB;
		internal TableCell ccContainer;
		private TableCell ccSeparator;
		private TableCell actionListSeparator;
		private TableCell actionListDDL;
		private TableCell actionListButton;
		#endregion
		#region Properties (Public)
		internal ApplyTargetType ApplyTarget
		{
			get { return _ApplyTarget; }
			set { _ApplyTarget = value; }
		}
		
		/// <summary>
		/// Kept in ViewState with View as the default. A real change records _barTypeChanged and
		/// rebuilds the child controls if they already exist. Assigning the current value does
		/// nothing.
		/// </summary>
		internal BarType ToolBarType
		{
			get
			{
				if ( this.ViewState["ToolBarType"] != null )
					return (BarType)this.ViewState["ToolBarType"];
				return BarType.View;
			}
			set
			{
				if ( ToolBarType != value )
				{
					_barTypeChanged = true;
					this.ViewState["ToolBarType"] = value;
					if ( ChildControlsCreated )
						RecreateChildControls();
				}
			}
		}
		
		/// <summary>
		/// Null is stored as an empty string, so the command name saved in control state is never
		/// null.
		/// </summary>
		internal string ApplyCommandName
		{
			get
			{
				return _ApplyCommandName;
			}
			set
			{
				if ( value == null )
					value = string.Empty;
				_ApplyCommandName = value;
			}
		}
		#endregion
		#region Controls (Public)
		[PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Collection<BXMultiActionMenuToolbarItem> Items
		{
			get
			{
				if  ( _Items == null )
					_Items = new Collection<BXMultiActionMenuToolbarItem>();
				return _Items;
			}
		}
		
		[DefaultValue("")]
		public string ValidationGroup
		{
			get { return validationGroup; }
			set { validationGroup = value; }
		}
		
		[DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), PersistenceMode(PersistenceMode.Attribute)]
		public bool ShowCustomControls
		{
			get { return showCustomControls; }
			set { showCustomControls = value; }
		}
		
		[PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Browsable(false)]
		public ContentPanel CustomControls
		{
			get { return _content; }
		}
		
		/// <summary>
		/// Defaults to true when unset. It is passed to each item cell to choose the enabled or
		/// disabled CSS class, and to the client SetCommandsActive call as "true" or "false".
		/// </summary>
		[DefaultValue(true)]
		public bool DefaultActive
		{
			get
			{
				return this.ViewState["DefaultActive"] == null ? true : (bool) this.ViewState["DefaultActive"];
			}

			set
			{
				this.ViewState["DefaultActive"] = value;
			}
		}

		/// <summary>
		/// ParseChildren(false) makes markup inside CustomControls become child controls. The panel
		/// is placed into ccContainer when the hierarchy is built.
		/// </summary>
		[ParseChildren(false), PersistChildren(true)]
		public class ContentPanel : Control, INamingContainer
		{
			[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), PersistenceMode(PersistenceMode.InnerDefaultProperty)]
			public override ControlCollection Controls { get { return base.Controls; } }
		}
		#endregion

		#region Public Enums
		public enum BarType
		{
			View,
			Apply
		}

		public enum ApplyTargetType
		{
			MultiActionToolBar,
			PopupPanel
		}
		#endregion

		#region Properties (Private)
		[Browsable(false)]
		internal bool IsAjaxReady
		{
			get
			{
				if ( !DesignMode && null == _ajaxScriptManager )
				{
					_ajaxScriptManager = ScriptManager.GetCurrent(Page);
				}
				return null != _ajaxScriptManager;
			}
		}
		
		[Browsable(false)]
		internal bool BarTypeChanged
		{
			get { return _barTypeChanged; }
		}

		#endregion
		#region Events

		public event EventHandler<PreRenderCompleteEventArgs> PreRenderComplete;
		public event EventHandler<CommandClickEventArgs> CommandClick;

		public event EventHandler<UserMadeChoiceEventArgs> UserMadeChoice;
		
		#endregion

		#region Event handlers (Private)
		/// <summary>
		/// Prefixes the id with "MultiActionMenuToolbar." and HTML-encodes the text. The G variants
		/// take the full id, and the Raw variants skip encoding for use in scripts and list items.
		/// </summary>
		string GetMessage ( string id )
		{
			return GetMessageG("MultiActionMenuToolbar." + id);
		}

		string GetMessageG ( string id )
		{
			return HttpUtility.HtmlEncode(GetMessageRawG(id));
		}

		string GetMessageRaw ( string id )
		{
			return GetMessageRawG("MultiActionMenuToolbar." + id);
		}

		string GetMessageRawG(string id)
		{
			// In design mode the message id itself is shown instead of a localized text.
			if ( DesignMode )
				return id;
			return BXLoc.GetModuleMessage("main", id);
		}

		private void OnPreRenderComplete()
		{
			if ( null != PreRenderComplete )
			{
				// Hands subscribers the image button collection (read-only), the drop-down, the
				// apply button and the checkbox as they stand after scripts have been prepared.
				PreRenderCompleteEventArgs toolbarItemsCtx = new PreRenderCompleteEventArgs ( _cmdImage,
																							 _cmdList,
																							 _cmdApply,
																							 _forAllCB );
				PreRenderComplete(this, toolbarItemsCtx);
			}
		}
		
		private void OnCommandClick(CommandEventArgs args)
		{
			if ( null != CommandClick )
			{
				// The "for all" flag is the checkbox state posted back with the click, or false
				// when there is no checkbox.
				bool applyForAll = false;
				if ( null != _forAllCB )
					applyForAll = _forAllCB.Checked;
				
				CommandClickEventArgs a = new CommandClickEventArgs (args, applyForAll );

				CommandClick (this, a);
			}
		}
		
		/// <summary>
		/// Handler for the Apply-mode save button. It reports ApplyCommand with the command name
		/// kept in ApplyCommandName and a null argument.
		/// </summary>
		private void ContextMenuToolbar_ApplyAction(object sender, EventArgs e)
		{
			if ( null != UserMadeChoice )
			{
				UserMadeChoiceEventArgs a = new UserMadeChoiceEventArgs (
																		UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand,
																		UserMadeChoiceEventArgs.ChoiceState.Confirmed);
				a.SetApplyForAll( _forAllCB == null ? false : _forAllCB.Checked );
				a.InitializeCommandArgs(ApplyCommandName, null);

				UserMadeChoice(this, a);
			}
			// The bar returns to View even when no one handles UserMadeChoice.
			ToolBarType = BarType.View;
		}
		
		/// <summary>
		/// Handler for the cancel button. It mirrors the save handler but reports CancelCommand.
		/// </summary>
		private void ContextMenuToolbar_CancelAction(object sender, EventArgs e)
		{
			if ( null != UserMadeChoice )
			{
				UserMadeChoiceEventArgs a = new UserMadeChoiceEventArgs (
																		UserMadeChoiceEventArgs.ApplyChoice.CancelCommand,
																		UserMadeChoiceEventArgs.ChoiceState.Confirmed);
				a.SetApplyForAll( _forAllCB == null ? false : _forAllCB.Checked );
				a.InitializeCommandArgs(ApplyCommandName, null);

				UserMadeChoice(this, a);
			}
			ToolBarType = BarType.View;
		}
		
		/// <summary>
		/// Handler for the apply button next to the drop-down. It raises CommandClick for the first
		/// list item whose CommandName equals the selected value.
		/// </summary>
		private void ContextMenuToolbar_ApplyButtonClick(object sender, EventArgs e)
		{
			if (_cmdList == null)
				return;

			ListItem selItem = _cmdList.SelectedItem;

			BXMamCommandItem item = null;
			foreach (BXMultiActionMenuToolbarItem i in Items)
			{
				if (i is BXMamListItem && ((BXMamListItem)i).CommandName == selItem.Value)
				{
					item = (BXMamCommandItem)i;
					break;
				}
			}
			// The default "noaction" entry normally matches no item, so submitting without a
			// choice raises nothing.
			if (item != null)
				OnCommandClick(new CommandEventArgs(item.CommandName, item));
		}
		#endregion
		#region Control Hierarchy

		/// <summary>
		/// Builds a 3x3 frame table. The eight border cells hold empty styled panels, and the
		/// centre cell holds an inner one-row table. That row receives the choice cell first, then
		/// the command cells: checkbox, label, separator, item cells, separator, drop-down, spacer,
		/// custom container, spacer and apply button.
		/// </summary>
		private void CreateControlHierarchy()
		{
			if ( null == _cmdImage )
			{
				_cmdImage = new Collection<BXCmtLinkButton>();
			}
			else
			{
				_cmdImage.Clear();
			}
			

			Table toolbar = new Table ( );

			TableRow topRow = new TableRow ();
			TableRow middRow = new TableRow ();
			TableRow botRow = new TableRow ();
			
			TableCell lt = new TableCell ();
			TableCell tc = new TableCell ();
			TableCell rt = new TableCell ();
			
			TableCell lc = new TableCell ();
			TableCell mc = new TableCell ();
			TableCell rc = new TableCell ();
			
			TableCell lb = new TableCell ();
			TableCell bc = new TableCell ();
			TableCell rb = new TableCell ();

			Controls.Add(toolbar);

			toolbar.Rows.Add ( topRow );
			toolbar.Rows.Add ( middRow );
			toolbar.Rows.Add ( botRow );

			topRow.Cells.Add ( lt );
			topRow.Cells.Add ( tc );
			topRow.Cells.Add ( rt );

			middRow.Cells.Add ( lc );
			middRow.Cells.Add ( mc );
			middRow.Cells.Add ( rc );

			botRow.Cells.Add ( lb );
			botRow.Cells.Add ( bc );
			botRow.Cells.Add ( rb );

			// Eight panels, one per border cell. The centre cell receives the inner table instead.
			WebControl[] bc_content = new WebControl[]{new Panel(), new Panel(), new Panel(),
													new Panel(), new Panel(), new Panel(),
													new Panel(), new Panel() };
			
			foreach(WebControl wc in bc_content)
				wc.CssClass = "empty";
			
			lb.Controls.Add ( bc_content[0] );
			bc.Controls.Add ( bc_content[1] );
			rb.Controls.Add ( bc_content[2] );
			lc.Controls.Add ( bc_content[3] );
			rc.Controls.Add ( bc_content[4] );
			lt.Controls.Add ( bc_content[5] );
			tc.Controls.Add ( bc_content[6] );
			rt.Controls.Add ( bc_content[7] );
			Table t2;

			
			t2 = new Table();
				TableRow trw = new TableRow ();
			mc.Controls.Add(t2);
			t2.Rows.Add(trw);
			
			_toolbar1 = toolbar;
			_toolbar2 = t2;

			// Recreated on each build so that a rebuild after a ToolBarType change does not keep
			// cells from the previous hierarchy.
			choiceCells = new List<TableCell>();
			TableCell inputCell = new TableCell ();
			choiceCells.Add(inputCell);
			
			Button saveBtn = new Button();
			Button cancelBtn = new Button();
			
			saveBtn.ToolTip = GetMessage("ButtonTitle.Save");
			cancelBtn.ToolTip = GetMessage("ButtonTitle.Cancel");
			saveBtn.Text = GetMessageG("Kernel.Save");
			saveBtn.ID = "SaveCommand";
			// Save validates against the toolbar's ValidationGroup, while cancel posts back
			// without validation.
			saveBtn.ValidationGroup = ValidationGroup;
			cancelBtn.Text = GetMessageG("Kernel.Cancel");
			cancelBtn.ID = "CancelCommand";
			cancelBtn.CausesValidation = false;
			
			Literal l1;
			l1 = new Literal();
			l1.Text = "&nbsp;";
			
			inputCell.Controls.Add(saveBtn);
			inputCell.Controls.Add(l1);
			inputCell.Controls.Add(cancelBtn);

			saveBtn.Click += new EventHandler(ContextMenuToolbar_ApplyAction);
			cancelBtn.Click += new EventHandler(ContextMenuToolbar_CancelAction);

			commandsCells =  new List<TableCell>();
			TableCell chBoxCell = new TableCell();
			commandsCells.Add(chBoxCell);

			CheckBox cb = new CheckBox();
			cb.ID = "action_target";
			chBoxCell.Controls.Add(cb);
			_forAllCB = cb;

			TableCell forAllCell = new TableCell ();
			commandsCells.Add(forAllCell);

			Label forAllLabel = new Label();
			forAllLabel.Text = GetMessage("CheckBoxText.ForAll");
			forAllLabel.ToolTip = GetMessage("CheckBoxTitle.ForAll");
			forAllLabel.Attributes["for"] = "action_target";

			forAllCell.Controls.Add(forAllLabel);
			TableCell sepCell1 = new TableCell();
			commandsCells.Add(sepCell1);
			
			Panel sep = new Panel ();
			sep.CssClass = "separator";
			sepCell1.Controls.Add(sep);
			
			foreach ( BXMultiActionMenuToolbarItem it in Items )
			{
				if ( it is IBXMamTableCellItem )
				{
					// Each table-cell item builds its own cell, starting enabled or disabled
					// according to DefaultActive. Only a cell whose first control is a link button
					// contributes to _cmdImage, so a button wrapped in an UpdatePanel is not
					// collected.
					TableCell cell = ((IBXMamTableCellItem)it).InitializeCell(this, DefaultActive);
					if ( cell.Controls.Count > 0 && cell.Controls[0] is BXCmtLinkButton )
					{
						_cmdImage.Add(cell.Controls[0] as BXCmtLinkButton);
					}
					commandsCells.Add( cell );
				}
			}

			TableCell sepCell2 = actionListSeparator = new TableCell ();
			commandsCells.Add(sepCell2);
			
			sep = new Panel ();
			sep.CssClass = "separator";
			sepCell2.Controls.Add(sep);

			TableCell listCell = actionListDDL = new TableCell ();
			commandsCells.Add(listCell);
			
			DropDownList list = new DropDownList();
			listCell.Controls.Add(list);
			_cmdList = list;
			
			// The first drop-down entry, "noaction", is preselected. List items follow in Items
			// order.
			list.Items.Add(new ListItem(GetMessageRaw("NoAction"), "noaction"));
			list.SelectedIndex = 0;
			foreach ( BXMultiActionMenuToolbarItem it in Items )
			{
				if ( it is IBXMamListItem )
				{
					list.Items.Add(((IBXMamListItem)it).InitializeListItem());
				}
			}

			TableCell lcSp = new TableCell ();
			lcSp.Text = "&nbsp;";
			commandsCells.Add(lcSp);

			ccContainer = new TableCell ();
			commandsCells.Add(ccContainer);
			
			ccContainer.Controls.Add(_content);

			ccSeparator = new TableCell ();
			ccSeparator.Text = "&nbsp;";
			commandsCells.Add(ccSeparator);

			TableCell buttonCell = actionListButton = new TableCell ();
			commandsCells.Add(buttonCell);

			Button applyBtn = new Button();
			applyBtn.ID = "RunCommand";
			applyBtn.Click += new EventHandler (ContextMenuToolbar_ApplyButtonClick);
			buttonCell.Controls.Add ( applyBtn );
			_cmdApply = applyBtn;
			// The client object must confirm the chosen option before the form submits. That
			// object is created by SetupJSScript under the name from GetJSObjectName.
			applyBtn.OnClientClick = string.Format("if (!window.{0}.ConfirmOption()) return false;", GetJSObjectName());
			applyBtn.Text = GetMessageG("Kernel.Apply");
			
			foreach(TableCell cell in choiceCells)
			{
				trw.Cells.Add(cell);
			}

			foreach(TableCell cell in commandsCells)
			{
				trw.Cells.Add(cell);
			}
		}
		
		/// <summary>
		/// Clears any previous children before building, so a rebuild never duplicates the
		/// hierarchy.
		/// </summary>
		protected override void CreateChildControls()
		{
			Controls.Clear();
			CreateControlHierarchy();
			ChildControlsCreated = true;
		}


		#endregion
		#region Web Control Lifecycle
		/// <summary>
		/// Registering for control state makes the page call SaveControlState and LoadControlState,
		/// so the bar type survives even with ViewState disabled.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			if ( !DesignMode && null != Page )
			{
				Page.RegisterRequiresControlState(this);
			}

			PrepareResourcesForRendering();
		}
		
		/// <summary>
		/// The PreRenderComplete event is raised last, so subscribers see the controls after their
		/// client scripts have been set up.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			BXPage.RegisterThemeStyle("bxmatoolbar.css");
			base.OnPreRender(e);
			
			PrepareControlClientScript();
			
			OnPreRenderComplete();
		}
		
		/// <summary>
		/// Visibility and styles are applied at render time, so ToolBarType changes made by
		/// postback event handlers still take effect.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			PrepareControlForRendering(writer);
			base.Render(writer);
		}
		
		private void PrepareResourcesForRendering()
		{
			BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXMultiActionMenuToolbar.js");
		}

		private void PrepareControlClientScript()
		{
			// Client scripts are prepared only in View mode. The Apply bar gets no client object.
			if ( ToolBarType != BarType.View )
				return;

			// The guard looks for a client script block under "BXMAMenuToolbarStart" plus the client
			// ID, a key that SetupJSScript registers as a startup script instead, so the block runs
			// for every toolbar.
			if ( !DesignMode 
				&& !Page.ClientScript.IsClientScriptBlockRegistered(GetType(), "BXMAMenuToolbarStart" + ClientID) )
			{
				//register onclick event for "for all" checkbox
				_forAllCB.Attributes["onclick"] = "if (this.checked) { con = window.confirm('" + BXJSUtility.Encode(GetMessageRaw("ForAllConfirmation")) + "'); this.checked = con; }";

				/*
				 * set client side actions for all image commands
				 */
				for ( int i = 0; i < _cmdImage.Count; i++ )
				{
					// The associated command is expected to be the image button item that built
					// this link.
					BXCmtLinkButton ctrl = _cmdImage[i];
					BXMamImageButton item = ctrl.AssociatedCommand as BXMamImageButton;
					
					StringBuilder sb = new StringBuilder();

					// The click script is built in a fixed order: the canClick guard, then the
					// optional confirmation, then the item's own script. With a confirmation and
					// OnClickScript "f();", the result is "if (!this.canClick) return false;if
					// (!window.X_js.ConfirmButton(this)) return false;f();".
					sb.Append("if (!this.canClick) return false;");

					/*
					* if CONFIRM
					*/
					
					if ( item.ShowConfirmDialog )
					{
						sb.AppendFormat("if (!window.{0}.ConfirmButton(this)) return false;", GetJSObjectName());
					}
					if (!string.IsNullOrEmpty(ctrl.OnClientClick))
					{
						sb.Append(ctrl.OnClientClick);
					}

					ctrl.OnClientClick = sb.ToString();
					sb.Length = 0;
				}

				//Если включен AJAX и есть активное обновление страницы с его помощью (релоад, а не поно.ПостБэк) то надо запустить на клиенте 
				//установку доступности контролов тулбара
				if ( IsAjaxReady
					&& _ajaxScriptManager.IsInAsyncPostBack)
					PrepareClientScriptAfterAsync();

				SetupJSScript();
			}
		}

		private void SetupJSScript()
		{
			// The localized confirmation texts go to the client constructor as a JSON object.
			Dictionary<string, object> m = new Dictionary<string, object>();
			m.Add("confirmText", GetMessageRaw("Confirmation"));
			m.Add("confirmAllText", GetMessageRaw("ConfirmationAll"));

			
			
			StringBuilder sb = new StringBuilder();
			// Creates window.<ClientID>_js from the serialized button list and the texts, then
			// tells it the client IDs of the checkbox, apply button and drop-down.
			sb.AppendFormat("window.{0} = new BXContextToolBar({1}, {2});", GetJSObjectName(), JSSerializeButtons2JSON(), BXJSUtility.BuildJSON(m));
			
			//Назначаем ID контролов
			if ( null != _forAllCB)
				sb.AppendFormat("window.{0}.ForAllCBId = '{1}';\n", GetJSObjectName(), _forAllCB.ClientID);
			if ( null != _cmdApply)
				sb.AppendFormat("window.{0}.ApplyButtonId = '{1}';\n", GetJSObjectName(), _cmdApply.ClientID);
			sb.AppendFormat("window.{0}.operationsListId = '{1}';\n", GetJSObjectName(), _cmdList.ClientID);
			
			// The init block uses one key per toolbar instance, so every toolbar on a page gets
			// its own init script.
			ScriptManager.RegisterClientScriptBlock(this, GetType(), "BXMAMenuToolbarInit" + ClientID, sb.ToString(), true);
			sb.Length = 0;
			//Выставляем доступность кнопкам
			string script = string.Format(
				"window.{0}.SetCommandsActive({1});",
				GetJSObjectName(),
				DefaultActive.ToString().ToLower());
			
			// The startup script runs after the page loads and sets the buttons' initial active
			// state from DefaultActive.
			ScriptManager.RegisterStartupScript(
				this,
				GetType(),
				"BXMAMenuToolbarStart" + ClientID,
				script,
				true);
		}
		
		/// <summary>
		/// One JSON object per collected link button, holding its client ID, command, enabled and
		/// disabled CSS classes, DisableForAll and both confirmation texts (null becomes empty).
		/// With no buttons it returns an empty array.
		/// </summary>
		private string JSSerializeButtons2JSON()
		{
			List<Dictionary<string, object>> serialized = new List<Dictionary<string, object>>();
			if (null != _cmdImage && _cmdImage.Count > 0)
			{
				for ( int i = 0; i < _cmdImage.Count; i++ )
				{
					BXCmtLinkButton ctrl = _cmdImage[i];
					BXMamImageButton item = ctrl.AssociatedCommand as BXMamImageButton;

					Dictionary<string, object> o = new Dictionary<string, object>();

					o.Add("ID", ctrl.ClientID);
					o.Add("COMMAND", ctrl.CommandName);
					o.Add("CSSON", item.EnabledCssClass);
					o.Add("CSSOFF", item.DisabledCssClass);
					o.Add("DISABLEALL", item.DisableForAll);
					o.Add("CONFIRM", item.ConfirmDialogText == null ? string.Empty : item.ConfirmDialogText);
					o.Add("CONFIRMALL", item.ConfirmDialogTextAll == null ? string.Empty : item.ConfirmDialogTextAll);
					serialized.Add(o);
				}
			}
			return BXJSUtility.BuildJSArray(serialized);
		}
		
		//This method should contain all code related to updating bar looking before
		//its will be rendered
		private void PrepareControlForRendering(TextWriter writer)
		{
			//Toggle visibility of toolbar
			foreach( TableCell cell in commandsCells )
			{
				// View mode shows the command cells and Apply mode shows the choice cell. The
				// checks below can hide some command cells again.
				cell.Visible = (ToolBarType == BarType.View);
			}

			foreach( TableCell cell in choiceCells )
			{
				cell.Visible = ToolBarType == BarType.Apply;
			}
			
			// Width is copied to the frame table only when it was set on the toolbar.
			if (Width != Unit.Empty)
				_toolbar1.Width = Width;
			_toolbar1.CellPadding = 0;
			_toolbar1.CellSpacing = 0;
			_toolbar1.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";
			
			_toolbar2.CellPadding = 0;
			_toolbar2.CellSpacing = 0;
			_toolbar2.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";

			//Set styles
			_toolbar1.CssClass = "multiaction";
			//top row
			_toolbar1.Rows[0].CssClass = "top";
			//bottom row
			_toolbar1.Rows[2].CssClass = "bottom";
			//top row cells
			_toolbar1.Rows[0].Cells[0].CssClass = "left";
			_toolbar1.Rows[0].Cells[2].CssClass = "right";
			//middle row cells
			_toolbar1.Rows[1].Cells[0].CssClass = "left";
			_toolbar1.Rows[1].Cells[1].CssClass = "content";
			_toolbar1.Rows[1].Cells[2].CssClass = "right";
			//bottom row cells
			_toolbar1.Rows[2].Cells[0].CssClass = "left";
			_toolbar1.Rows[2].Cells[2].CssClass = "right";

			//Give defaults
			_forAllCB.Checked = false;
			// The drop-down goes back to the no-action entry on every render, as the checkbox is
			// unchecked just before. A finished command therefore never stays preselected.
			_cmdList.SelectedIndex = 0;            

			// The separator, drop-down and apply button show only in View mode and only when there
			// is at least one real list command. With no list items, Count is 1 and all three are
			// hidden.
			if ( null != actionListSeparator )
				actionListSeparator.Visible = actionListDDL.Visible = actionListButton.Visible = ToolBarType == BarType.View && _cmdList.Items.Count > 1;
			
			// Custom controls and their spacer show in View mode when ShowCustomControls is set,
			// and always in the designer.
			if ( null != ccSeparator )
				ccSeparator.Visible = (ShowCustomControls || DesignMode) && ToolBarType == BarType.View;
			
			if ( null != ccContainer )
				ccContainer.Visible = (ShowCustomControls || DesignMode) && ToolBarType == BarType.View;

			// In the designer the custom-control area gets a visible border so it can be located.
			if ( DesignMode )
			{
				ccContainer.Style[HtmlTextWriterStyle.PaddingLeft] = "5px";
				ccContainer.Style[HtmlTextWriterStyle.PaddingRight] = "5px";
				ccContainer.BorderStyle = BorderStyle.Solid;
				ccContainer.BorderWidth = Unit.Pixel(1);
				ccContainer.BorderColor = Color.Black;
				ccContainer.Width = Unit.Percentage(100.0);
			}
		}

		
		#endregion

		#region Methods (Public)
		/// <summary>
		/// For example, a ClientID of "ctl00_Bar" gives "ctl00_Bar_js". Every script built here
		/// refers to this global name.
		/// </summary>
		public string GetJSObjectName()
		{
			return string.Format("{0}_js", this.ClientID);
		}
		#endregion

		#region State Management
		/// <summary>
		/// The state array is laid out as base state, ToolBarType, ApplyTarget, ApplyCommandName.
		/// ViewState is written directly, bypassing the setter, so restoring neither rebuilds
		/// children nor sets BarTypeChanged.
		/// </summary>
		protected override void LoadControlState(object savedState)
		{
			if ( null == savedState )
			{
				base.LoadControlState(null);
				return;
			}

			object[] savedStateArray = (object[])savedState;

			base.LoadControlState(savedStateArray[0]);

			if ( null != savedStateArray[1] ) this.ViewState["ToolBarType"] = (BarType)savedStateArray[1];
			// The apply target and command name are restored only when the restored type is Apply.
			// Otherwise they keep their defaults.
			if ( null != savedStateArray[2] && ToolBarType == BarType.Apply ) ApplyTarget = (ApplyTargetType)savedStateArray[2];
			if ( null != savedStateArray[3] && ToolBarType == BarType.Apply ) ApplyCommandName = (string) savedStateArray[3];
		}

		/// <summary>
		/// Always returns the four-element array that LoadControlState expects, in the same order.
		/// </summary>
		protected override object SaveControlState()
		{
			object baseObj = base.SaveControlState();

			object[] saveState = new object[]
				{
					baseObj,
					ToolBarType,
					ApplyTarget,
					ApplyCommandName
				};

			return saveState;
		}
		#endregion

		#region Control Implementation
		#region IPostBackContainer Members

		/// <summary>
		/// Encodes the button as "CommandName$CommandArgument". For example, "delete" with argument
		/// "5" posts "delete$5". Buttons that cause validation are refused.
		/// </summary>
		public PostBackOptions GetPostBackOptions(IButtonControl buttonControl)
		{
			if ( buttonControl == null )
			{
    			throw new ArgumentNullException("buttonControl");
			}
			if ( buttonControl.CausesValidation )
			{
				throw new InvalidOperationException("CannotUseParentPostBackWhenValidating");
			}
			string argument = buttonControl.CommandName + '$' + buttonControl.CommandArgument;
			PostBackOptions options = new PostBackOptions(this, argument);
			options.RequiresJavaScriptProtocol = true;
		    return options;
		}

		#endregion

		#region IPostBackEventHandler Members

		/// <summary>
		/// Text before the first '$' is the command name. The first image button item with that
		/// name becomes the command argument, or null when none matches. An argument without '$'
		/// raises nothing.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			int dollar = eventArgument.IndexOf('$');

			if ( dollar > -1 )
			{
				BXMamCommandItem b = null;
				string cmdName = eventArgument.Substring(0, dollar);
				foreach ( BXMultiActionMenuToolbarItem c in Items )
				{
					if ( c is BXMamImageButton && ((BXMamImageButton)c).CommandName == cmdName )
					{
						b = (BXMamCommandItem )c;
						break;
					}
				}
				CommandEventArgs args = new CommandEventArgs(cmdName,  b);

				OnCommandClick(args);
			}
		}

		#endregion
		#endregion
		#region Ajax support
		[Browsable(false)]
		public bool IsAsyncStarter
		{
			get
			{
				// True during an async postback whose source element ID equals or contains this
				// control's ID. For example, "ctl00$Bar$RunCommand" contains "Bar".
				return IsAjaxReady
					&& _ajaxScriptManager.IsInAsyncPostBack
					&& (_ajaxScriptManager.AsyncPostBackSourceElementID == ID
						|| -1 != _ajaxScriptManager.AsyncPostBackSourceElementID.IndexOf(ID));
			}
		}
		
		public bool RequiresScriptDataBinding
		{
			get { return false; } set { throw new Exception("The method or operation is not implemented."); }
		}

		/// <summary>
		/// Registered on the page with the key "&lt;ClientID&gt;_jsAsnc1", so after a partial
		/// update the buttons' active state is reset from DefaultActive.
		/// </summary>
		public void PrepareClientScriptAfterAsync()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat(
				"window.{0}.SetCommandsActive({1});\n",
				GetJSObjectName(),
				DefaultActive.ToString().ToLower());

			ScriptManager.RegisterStartupScript(
				Page,
				GetType(),
				string.Format("{0}Asnc1", GetJSObjectName()),
				sb.ToString(),
				true);
		}

		#endregion
	}
}
