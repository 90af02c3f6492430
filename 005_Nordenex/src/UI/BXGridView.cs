/*
 * A GridView subclass that exposes Select, SelectCount, Delete, Update and Insert events and acts
 * as its own IDataSource with a single DefaultView. It adds a checkbox selector column, a popup
 * command column, a custom pager with a rows-per-page selector, a user settings dialog and
 * client-side scripting. Columns are captured at init and rearranged from stored user settings.
 * CreateColumns then adds the automatic selector and command fields, and the resulting
 * ColumnsFullList maps header cells, sort highlights and script indexes to fields. Edit rows, page
 * size, sort and a hash of the data keys are kept in control state because view state is switched
 * off, and popup and toolbar commands compare that hash before acting. Commands from the popup
 * panel or the multi-action toolbar may pass through a confirm step that puts rows into edit mode,
 * then save dirty rows or delete checked rows, and many of them end by setting RequiresDataBinding
 * so the grid is rebuilt before rendering.
 */
namespace Nordenex.UI
{
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Collections.ObjectModel;
	using Nordenex.DataLayer;
	using System.Drawing;
	using System.Text;
	using System;
	using Nordenex;
	using System.Web;
	using Nordenex.IO;
	using Nordenex.UI;
	using Nordenex.Services;
	using Nordenex.Services.Js;
	

	/// <summary>
	/// The grid implements IDataSource itself, so GetView can hand out a view bound to this control
	/// instead of requiring a DataSourceID.
	/// </summary>
	[ToolboxData("<{0}:BXGridView runat=server></{0}:BXGridView>")]
	[DefaultProperty("Text"), DefaultEvent("Select")]
	public class BXGridView : GridView, IAjaxPostbackState, IDataSource
	{
#region HtmlMarkup Build Helper caches
		
		// Пустая строка, служащая для создания заголовка, когда грид пуст.
		private GridViewRow emptyHeader = null;

		/// <summary>
		/// Defaults to true; after child controls are built, CreateChildControls makes every pager
		/// row visible when this is set.
		/// </summary>
		private bool _PagerAlwaysVisible = true;
		/// <summary>
		/// When true, popup and toolbar commands are cancelled if the data-key hash saved with the
		/// last response differs from one rebuilt from the current DataKeys.
		/// </summary>
		private bool _ValidateDataKeysHash = true;

		/// <summary>
		/// Page-relative indexes of rows to build in edit mode. CreateRow adds the Edit state to
		/// them, and the list travels between requests through control state.
		/// </summary>
		private List<int> rowsToEdit = new List<int>();
		/// <summary>
		/// The data-key hash restored from control state by LoadControlState. It is compared with
		/// BuildDataKeysHash before commands run.
		/// </summary>
		private int oldKeyHash;

		// Пустые строки-тело грида
		private List<GridViewRow> emptyRows = new List<GridViewRow>();

		// Состояние checkbox (выделен или нет)
		private Label _selRowsStatus = null;

		// Кеш для пейджеров
		protected Collection<int> dirtyRows = new Collection<int>();
		/// <summary>
		/// Every rows-per-page dropdown built during this request, one per pager row. It is cleared
		/// in CreateChildControls, and a change in one dropdown is copied to the others.
		/// </summary>
		private List<DropDownList> pagersDD = new List<DropDownList>();
		/// <summary>
		/// Pager rows passed to InitializePager during the current build, so CreateChildControls
		/// can force them visible.
		/// </summary>
		private List<GridViewRow> pagers = new List<GridViewRow>();

		/// <summary>
		/// A LinkButton that takes its postback options and optional callback script from the
		/// owning IPostBackContainer. The custom pager uses it.
		/// </summary>
		[SupportsEventValidation]
		internal class DataControlLinkButton : LinkButton
		{
			/// <summary>
			/// Callback settings recorded by EnableCallback and applied only at render time.
			/// </summary>
			private bool _enableCallback;
			private string _callbackArgument;
			private IPostBackContainer _container;


			/// <summary>
			/// With a null container the button behaves like a plain LinkButton for postback
			/// options and validation.
			/// </summary>
			internal DataControlLinkButton(IPostBackContainer container) {
				this._container = container;
			}

			/// <summary>
			/// Only records the argument. SetCallbackProperties turns it into OnClientClick during
			/// Render, when the container can build the script.
			/// </summary>
			internal void EnableCallback(string argument) {
				this._enableCallback = true;
				this._callbackArgument = argument;
			}
			
			/// <summary>
			/// Delegating to the container lets the grid encode CommandName and CommandArgument
			/// into its own postback target.
			/// </summary>
			protected override PostBackOptions GetPostBackOptions() {
				if (this._container != null) {
					return this._container.GetPostBackOptions(this);
				}
				return base.GetPostBackOptions();
			}

			/// <summary>
			/// Callback script and colour are settled just before rendering, once the button sits
			/// in its final parent chain.
			/// </summary>
			protected override void Render(HtmlTextWriter writer) {
				this.SetCallbackProperties();
				this.SetForeColor();
				base.Render(writer);
			}
			
			/// <summary>
			/// OnClientClick is replaced only when the container is an ICallbackContainer and
			/// returns a non-empty script. Otherwise the normal postback stays.
			/// </summary>
			private void SetCallbackProperties() {
				if (this._enableCallback) {
					ICallbackContainer container1 = this._container as ICallbackContainer;
					if (container1 != null) {
						string text1 = container1.GetCallbackScript(this, this._callbackArgument);
						if (!string.IsNullOrEmpty(text1)) {
							this.OnClientClick = text1;
						}
					}
				}
			}

			/// <summary>
			/// Copies the first non-empty ForeColor found among the nearest three ancestors, so the
			/// link takes on the colour of its cell, row or table.
			/// </summary>
			protected virtual void SetForeColor() {
				Control c = this;
				for (int i = 0; i < 3; i++) {
					c = c.Parent;
					Color color = ((WebControl)c).ForeColor;
					if (color != Color.Empty) {
						this.ForeColor = color;
						return;
					}
				}
			}

			/// <summary>
			/// Buttons owned by a container never validate, and trying to change that throws.
			/// Without a container the base LinkButton behaviour applies.
			/// </summary>
			public override bool CausesValidation {
				get {
					if (this._container != null) {
						return false;
					}
					return base.CausesValidation;
				}
				set {
					if (this._container != null) {
						throw new NotSupportedException("CannotSetValidationOnDataControlButtons");
					}
					base.CausesValidation = value;
				}
			}
		}

		/// <summary>
		/// The pager's page, next and last links. They differ from the base button only in how far
		/// up they look for a colour and in never validating.
		/// </summary>
		[SupportsEventValidation]
		internal class DataControlPagerLinkButton : DataControlLinkButton
		{
			internal DataControlPagerLinkButton(IPostBackContainer container) : base(container) {
			}


			/// <summary>
			/// Searches six ancestors because pager links are nested deeper: pager cell, pager row,
			/// pager table, outer cell, grid pager row, and then the grid's table.
			/// </summary>
			protected override void SetForeColor() {
				Control c = this;
				for (int i = 0; i < 6; i++) {
					c = c.Parent;
					Color color = ((WebControl)c).ForeColor;
					if (color != Color.Empty) {
						this.ForeColor = color;
						return;
					}
				}
			}

			/// <summary>
			/// Pager buttons report no validation whether or not they have a container, and setting
			/// the property always throws.
			/// </summary>
			public override bool CausesValidation {
				get {
					return false;
				}
				set {
					throw new NotSupportedException("CannotSetValidationOnPagerButtons");
				}
			}
		}


		/*
		 * Кеширует служебные колонки, автоматически созданые при первом формировании колонок таблицы
		 */
		private List<DataControlField> originalFields = new List<DataControlField>();
		/// <summary>
		/// Indexes in Columns of the fields that were visible at init, for example [0, 2] for
		/// columns A (visible), B (hidden), C (visible). The settings dialog receives them as the
		/// default permutation.
		/// </summary>
		private List<int> originalFieldPermutation = new List<int>();

		// Кеширование привязки колонок к набору полей для подготовки ключей полей.
		private Dictionary<DataControlField, List<string>> columnKeys = new Dictionary<DataControlField, List<string>>();

		private class BXGridViewControlCollection : ControlCollection
		{
			private BXGridView owner;
			public BXGridViewControlCollection(BXGridView owner)
				: base(owner) {
				this.owner = owner;
			}
		}

		/// <summary>Набор флагов грязи, с помощью которых грид определяет, требуется ли пересохранить данные таблицы</summary>
		private List<BXGridViewDirtyfier> dirtyfiers = new List<BXGridViewDirtyfier>();
		/// <summary>
		/// The change tracker and the upload tracker are always registered. InitializeRow feeds
		/// them controls, and SaveDirtyRows asks each one for the rows that changed.
		/// </summary>
		private BXGridViewFileUploadDirtifyer fileUploadDirtyfier = new BXGridViewFileUploadDirtifyer();
		private BXGridViewOnChangeDirtyfier onChangeDirtyfier = new BXGridViewOnChangeDirtyfier();


#endregion
#region Construction & Initialization code

		/// <summary>
		/// PageSize starts at 50. Control state or user settings can replace it later.
		/// </summary>
		public BXGridView()
			: base() {
			this.PageSize = 50;
			
			// Setup forced dirtyfiers
			this.dirtyfiers.Add(this.fileUploadDirtyfier);
			this.dirtyfiers.Add(this.onChangeDirtyfier);
		}

		/// <summary>
		/// View state is turned off before base initialisation. The markup columns are snapshotted
		/// before user settings can reorder Columns, so originalFields always reflects the declared
		/// layout.
		/// </summary>
		protected override void OnInit(EventArgs e) {
			this.EnableViewState = false;
			base.OnInit(e);

			foreach (DataControlField column in this.Columns) {
				this.originalFields.Add(column);
				if (column.Visible)
					this.originalFieldPermutation.Add(this.Columns.IndexOf(column));
			}
			
			// The client BXGridView class built in PrepareControlClientScript comes from this
			// script.
			if (!this.DesignMode)
				Nordenex.UI.BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXGridView.js");

			// Settings-dialog and settings-toolbar events are wired only when a settings toolbar
			// ID is configured. Reading SettingsCommandToolBar here throws if that ID cannot be
			// resolved.
			if (!string.IsNullOrEmpty(SettingsToolbarId)) {
				this.SettingsDialog.CommandClick += new CommandEventHandler(this.SettingsDialog_CommandClick);
				this.SettingsDialog.LoadDataSourceFields += new EventHandler(this.SettingsDialog_LoadFields);
				this.SettingsDialog.SettingsChanged += new EventHandler<GridSettingsEventArgs>(this.SettingsDialog_SettingsChanged);

				this.SettingsCommandToolBar.AddCommands += new EventHandler<AddCommandsEventArgs>(this.SettingsCommandToolBar_AddCommands);
			}
			
			// Page size and sort are applied first, then the column order. Both calls share the
			// settings object cached by TryUserSettings.
			this.LoadUserSettings();
			this.ProcessUserColumnSettings();
		}

		/// <summary>
		/// Toolbar handlers are attached at load, after the page has built the controls the toolbar
		/// ID refers to.
		/// </summary>
		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			
			// Reading ContextCommandToolBar resolves the toolbar by ID and throws if a configured
			// ID is missing or has the wrong type. The toolbar starts inactive and takes the grid
			// width when one is set.
			if (this.ContextCommandToolBar != null) {
				this.ContextCommandToolBar.DefaultActive = false;
				if (this.Width != Unit.Empty)
					this.ContextCommandToolBar.Width = this.Width;
				this.ContextCommandToolBar.PreRenderComplete +=
					new EventHandler<PreRenderCompleteEventArgs>(this.ContextMenuToolBar_PreRenderComplete);
				this.ContextCommandToolBar.CommandClick +=
					new EventHandler<CommandClickEventArgs>(this.ContextMenuToolBar_CommandClick);
				this.ContextCommandToolBar.UserMadeChoice +=
					new EventHandler<UserMadeChoiceEventArgs>(this.ContextMenuToolBar_UserMadeChoice);
			}
		}
#endregion

		/// <summary>
		/// Возвращает упорядоченный набор строк, видимость которых была определена пользователем
		/// </summary>
		[Browsable(false), Themeable(false)]
		public Collection<int> RowsToEdit {
			// Collection<T> wraps the list it is given, so changes made through the returned
			// collection reach rowsToEdit directly.
			get {
				return new Collection<int>(this.rowsToEdit);
			}
		}

		#region IAjaxPostbackState

		/// <summary>
		/// True during an async postback whose source element ID equals this grid's ID or contains
		/// it. For example, a source ID such as "ctl00_grid1_row_3" counts as started by "grid1".
		/// </summary>
		public bool IsAsyncStarter
		{
			get
			{
				return
					this.IsAjaxReady &&
					this._ajaxScriptManager.IsInAsyncPostBack &&
					(this._ajaxScriptManager.AsyncPostBackSourceElementID == this.ID ||
					this._ajaxScriptManager.AsyncPostBackSourceElementID.IndexOf(this.ID) != -1);
			}
		}

		/// <summary>
		/// An external flag. When set during an async postback, PrepareControlClientScript re-sends
		/// the row list to the client even if this grid did not start the postback.
		/// </summary>
		private bool _requiresScriptDataBinding;
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool RequiresScriptDataBinding
		{
			get { return this._requiresScriptDataBinding; }
			set { this._requiresScriptDataBinding = value; }
		}

		#endregion

		#region HTML Markup Components
		#region Пустые строки

		/// <summary>Задает пустую строку для таблицы, когда кол-во строк данных равно 0</summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public override string EmptyDataText {
			// The empty-data text always comes from the localised "NoData" message, so markup
			// cannot override it.
			get {
				// Перехват метода возвращения пустой строки, когда в таблице не существует данных. 
				return this.GetMessageRaw("NoData");
			}
			// Assignments are ignored on purpose, keeping the localised message in place.
			set {
				// Отключаем установку пустой строки в таблицу
			}
		}
		#endregion
		
		#region Context menus

		/// <summary>
		/// Id of pop up panel control containing list commands of popupcommand menu. This property valid only if column CommandField exist (and was formed automatically).
		/// </summary>
		[Category("Behavior"), TypeConverter(typeof(BXPopupPanelIdConverter)), DefaultValue(""), IDReferenceProperty(typeof(BXPopupPanel)), Themeable(false), Description("ID of pop up command menu for command column.")]
		public virtual string PopupCommandMenuId {
			// Stored in ViewState, which only lasts for the current request because view state is
			// disabled. The value must come from markup or code each time.
			get {
				object o = this.ViewState["PopupCommandMenuId"];
				if (o != null)
					return o as string;
				return string.Empty;
			}
			// A change of ID drops the cached panel, so the next PopupCommandMenu read resolves
			// the new ID.
			set {
				this.ViewState["PopupCommandMenuId"] = value;
				if (this._popupMenu != null && this._popupMenu.ID != value)
					this._popupMenu = null;
			}
		}

		/// <summary>
		/// Container control with ID= ContextMenuToolId.
		/// </summary>
		[Category("Behavior"), TypeConverter(typeof(BXMultiActionMenuToolbarTC)), DefaultValue(""), IDReferenceProperty(typeof(BXMultiActionMenuToolbar)), Themeable(false), Description("ID of context menu toolbar.")]
		public virtual string ContextMenuToolbarId {
			get {
				object o = this.ViewState["ContextMenuToolbarId"];
				if (o != null)
					return (string)o;
				return string.Empty;
			}
			set {
				this.ViewState["ContextMenuToolbarId"] = value;
				if (this._contextMenuTB != null && this._contextMenuTB.ID != value)
					this._contextMenuTB = null;
			}
		}

		/// <summary>
		/// Container control with ID= CommandMenuToolbarId
		/// </summary>
		[Category("Behavior"), TypeConverter(typeof(BXContextMenuToolbarTC)), DefaultValue(""), IDReferenceProperty(typeof(BXContextMenuToolbar)), Themeable(false), Description("ID of settings context menu toolbar.")]
		public virtual string SettingsToolbarId {
			get {
				object o = this.ViewState["SettingsToolbarId"];
				if (o != null)
					return (string)o;
				return string.Empty;
			}
			set {
				this.ViewState["SettingsToolbarId"] = value;
				if (this._settingsToolbar != null && this._settingsToolbar.ID != value)
					this._settingsToolbar = null;
			}
		}

		/// <summary>
		/// Control with ID=PopupCommandMenuId. Control which will be associated with control with ID=EventControlId
		/// </summary>
		[Browsable(false), Themeable(false)]
		public virtual BXPopupPanel PopupCommandMenu {
			// Resolves the panel lazily by ID across the page and caches it. Outside design mode,
			// a configured ID that resolves to nothing or to another type throws
			// InvalidOperationException. With no ID it returns null.
			get {
				if (this._popupMenu != null)
					return this._popupMenu;
				if (!string.IsNullOrEmpty(this.PopupCommandMenuId)) {
					if (!this.DesignMode) {
						Control c = Nordenex.UI.BXControlUtility.FindControlEx(this.PopupCommandMenuId, this.Page);
						if (c != null)
							this._popupMenu = c as BXPopupPanel;
						if (this._popupMenu == null)
							throw new InvalidOperationException("Control can't find linked control with ID='"
								+ this.PopupCommandMenuId + "' or finded control is not of valid type.");
					}
				}
				return this._popupMenu;
			}
		}

		/// <summary>
		/// Контрол с id MultiCmdbarId, связанный с данным Grid.
		/// </summary>
		[Browsable(false), Themeable(false)]
		public virtual BXMultiActionMenuToolbar ContextCommandToolBar {
			// Resolved and cached in the same way as PopupCommandMenu, but without a design-mode
			// guard, so a bad ID throws in the designer too.
			get {
				if (this._contextMenuTB != null)
					return this._contextMenuTB;
				if (!string.IsNullOrEmpty(this.ContextMenuToolbarId)) {
					Control c = Nordenex.UI.BXControlUtility.FindControlEx(this.ContextMenuToolbarId, this.Page);
					if (c != null)
						this._contextMenuTB = c as BXMultiActionMenuToolbar;
					if (this._contextMenuTB == null)
						throw new InvalidOperationException("Control can't find linked control with ID='"
							+ this.ContextMenuToolbarId + "' or finded control is not of valid type.");
				}
				return this._contextMenuTB;
			}
		}

		/// <summary>
		/// Контрол с id CmdbarId, связанный с данным Grid.
		/// </summary>
		[Browsable(false), Themeable(false)]
		public virtual BXContextMenuToolbar SettingsCommandToolBar {
			// The settings toolbar, resolved lazily from SettingsToolbarId. It throws when the ID
			// is set but no BXContextMenuToolbar is found.
			get {
				if (this._settingsToolbar != null)
					return this._settingsToolbar;
				if (!string.IsNullOrEmpty(this.SettingsToolbarId)) {
					Control c = Nordenex.UI.BXControlUtility.FindControlEx(this.SettingsToolbarId, this.Page);
					if (c != null)
						this._settingsToolbar = c as BXContextMenuToolbar;
					if (this._settingsToolbar == null)
						throw new InvalidOperationException("Control can't find linked control with ID='"
							+ this.SettingsToolbarId + "' or finded control is not of valid type.");
				}
				return this._settingsToolbar;
			}
		}

		/// <summary>is popup panel prepared correctly?</summary>
		[Browsable(false), Themeable(false)]
		public bool IsPopupMenuReady {
			get {
				// Because the getter it calls throws on a bad ID, this check either returns true,
				// returns false when no ID is set, or throws.
				return !string.IsNullOrEmpty(this.PopupCommandMenuId) && this.PopupCommandMenu != null;
			}
		}

		/// <summary>is multi command toolbar prepared correctly?</summary>
		[Browsable(false), Themeable(false)]
		public bool IsMultiToolbarReady {
			get {
				return !string.IsNullOrEmpty(this.ContextMenuToolbarId) && this.ContextCommandToolBar != null;
			}
		}

		[Browsable(false), Themeable(false)]
		public bool IsSettingToolbarReady {
			get {
				return !string.IsNullOrEmpty(this.SettingsToolbarId) && this.SettingsCommandToolBar != null;
			}
		}

		private BXPopupPanel _popupMenu;
		private BXMultiActionMenuToolbar _contextMenuTB;
		private BXContextMenuToolbar _settingsToolbar;
		#endregion
		
		/// <summary>
		/// Помощник команд таблицы. Заменяет колонку Commands, делая её динамической. При отсутствии, колонка таблицы Commands создается в ручном режиме пользователями.
		/// Колонка Commands так же может быть не видимой, но необходимость создания колонки в любом случае остается.
		/// </summary>
		private BXCommandField _commandField;

		/// <summary>
		/// Аналог BXCommandField для создания и управления колонкой выделения (select) строк. При установки свойства AutoSelectField в true, создается колонка с чекбоксом для выделения строк.
		/// Если свойство установленно в false, конвейер процесса обработок будет работать, как и раньше, не включая при этом применение мультикнопок
		/// </summary>
		private BXSelectorField _selField;

		/// <summary>
		/// Расширяет DataView для реализации интерфейса IDataSource. 
		/// Такой способ необходим, для обхода нежелательного навязывания stateless интерфейса. 
		/// Кроме того, черех это DataView можно избавиться от DataSourceID привязки. 
		/// </summary>
		private BXGridViewDataView view;

		
		#region 4.0 Условия визуализации

		


		/// <summary>
		/// Возможность отображения пейджера, даже когда данные не загружены в таблицу. Актуально для AllowPaging = true
		/// </summary>
		[Category("Paging"), DefaultValue(true), Themeable(false), Description("Gets or sets, is pager always visible, no matter of data count (if paging is enabled, of course).")]
		public virtual bool PagerAlwaysVisible {
			get {
				return this._PagerAlwaysVisible;
			}
			set {
				this._PagerAlwaysVisible = value;
			}
		}

		/// <summary>
		/// If true control will validate data keys by hash value before executing any command.
		/// </summary>
		[Category("Behavior"), DefaultValue(true), Themeable(false), Description("Gets or sets, should the primary data key be validated by hash value before executing any command.")]
		public virtual bool ValidateDataKeysHash {
			get {
				return this._ValidateDataKeysHash;
			}
			set {
				this._ValidateDataKeysHash = value;
			}
		}

		/// <summary>
		/// Folds the data keys into one int. Each key's hash is XOR-ed in and then the row index is
		/// added, with unchecked wrap-around. For integer keys 5 and 3: i=0 gives 5^0=5, then +0
		/// gives 5; i=1 gives 5^3=6, then +1 gives 7. Null keys contribute only their index, and no
		/// keys give 0.
		/// </summary>
		private int BuildDataKeysHash() {
			int h = 0;
			for (int i = 0; i < this.DataKeys.Count; i++) {
				DataKey k = this.DataKeys[i];
				if (k.Value != null)
					h ^= k.Value.GetHashCode();
				h += i;
			}
			return h;
		}
		#endregion

		#region 4.3 AJAX
		private AjaxReadyConfiguration _ajaxConf;
		[PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), DefaultValue((string)null), NotifyParentProperty(true)]
		public AjaxReadyConfiguration AjaxConfiguration {
			// Created on first access so markup can fill the inner property.
			get {
				if (this._ajaxConf == null)
					this._ajaxConf = new AjaxReadyConfiguration();
				return this._ajaxConf;
			}
		}

		private UpdatePanel _ajaxUpdatePanel;
		private ScriptManager _ajaxScriptManager;
		[Browsable(false), Themeable(false)]
		public bool IsAjaxReady {
			// Finds the UpdatePanel from the configured ID, or else the nearest parent
			// UpdatePanel, plus the page's ScriptManager. Results are cached. In design mode
			// nothing is resolved, so the grid reports not ready unless something was cached
			// earlier.
			get {
				if (!this.DesignMode) {
					if (this._ajaxUpdatePanel == null && !string.IsNullOrEmpty(this.AjaxConfiguration.UpdatePanelId))
						this._ajaxUpdatePanel = Nordenex.UI.BXControlUtility.FindControlEx(this.AjaxConfiguration.UpdatePanelId, this.Page) as UpdatePanel;
					if (this._ajaxUpdatePanel == null)
						this._ajaxUpdatePanel = Nordenex.UI.BXControlUtility.FindParentControlOfType<UpdatePanel>(this);
					if (this._ajaxScriptManager == null)
						this._ajaxScriptManager = ScriptManager.GetCurrent(this.Page);
				}
				return this._ajaxUpdatePanel != null && this._ajaxScriptManager != null;
			}
		}

		#endregion

		#region 4.1.1 Автоматические колонки

		[DefaultValue(true)]
		public virtual bool AutoCommandField {
			// An unset value counts as true, so the popup command column is added by default
			// whenever a popup menu is configured.
			get {
				object o = this.ViewState["AutoCommandField"];
				return (o == null || (bool)o);
			}
			// A rebind is requested only for a real change made after initialisation.
			set {
				bool b = this.AutoCommandField;
				if (value != b) {
					this.ViewState["AutoCommandField"] = value;
					if (this.Initialized)
						RequiresDataBinding = true;
				}
			}
		}

		[DefaultValue(true)]
		public virtual bool AutoSelectField {
			// An unset value counts as true. This flag also forces the header on and drives
			// ShowFooter.
			get {
				object o = this.ViewState["AutoSelectField"];
				return (o == null || (bool)o);
			}
			set {
				bool b = this.AutoSelectField;
				if (value != b) {
					this.ViewState["AutoSelectField"] = value;
					if (this.Initialized)
						RequiresDataBinding = true;
				}
			}
		}

		/// <summary>
		/// The header is forced on while the selector column is active, because the select-all
		/// checkbox sits in the header and OnCheckboxValueChanged expects it at Items[0].
		/// </summary>
		public override bool ShowHeader {
			get {
				if (this.AutoSelectField)
					return true;
				return base.ShowHeader;
			}
			set {
				if (this.AutoSelectField && !value)
					throw new InvalidOperationException("Control can't operate with AutoSelectField = true and ShowHeader = false.");
				base.ShowHeader = value;
			}
		}

		[Themeable(false), Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), EditorBrowsable(EditorBrowsableState.Never)]
		public override bool ShowFooter {
			// ShowFooter simply reports AutoSelectField. Setting it also sets AutoSelectField, so
			// turning the footer off removes the selector column as well.
			get {
				return this.AutoSelectField;
			}
			set {
				base.ShowFooter = value;
				this.AutoSelectField = value;
			}
		}
		#endregion
		
		/// <summary>
		/// Falls back to the "BXGridViewSkin" skin when no SkinID is set.
		/// </summary>
		public override string SkinID {
			get {
				string s = base.SkinID;
				if (string.IsNullOrEmpty(s))
					return "BXGridViewSkin";
				return s;
			}
			set {
				base.SkinID = value;
			}
		}
		
		/// <summary>
		/// View state is permanently off. State that must survive postbacks goes through
		/// SaveControlState and LoadControlState instead.
		/// </summary>
		public override bool EnableViewState {
			get {
				return false;
			}
			set {
				base.EnableViewState = false;
			}
		}

		#region 4.2.2.2 Сортировка
		private string _sortExpressions;
		private SortDirection _sortDirection;

		/// <summary>
		/// When bound by DataSourceID the base GridView owns the sort. Otherwise the value sits in
		/// ViewState and reaches the next request through control state.
		/// </summary>
		public virtual string SortExpression {
			get {
				if (this.IsBoundUsingDataSourceID)
					return base.SortExpression;
				return (string)this.ViewState["_sortExpressions"];
			}
			set {
				// Setting the sort is rejected when the grid is bound through DataSourceID.
				if (this.IsBoundUsingDataSourceID)
					throw new InvalidOperationException("Not suported operation when IsBoundUsingDataSourceID = false");
				this._sortExpressions = value;
				this.ViewState["_sortExpressions"] = value;
			}
		}

		/// <summary>
		/// Outside DataSourceID binding, the direction defaults to Ascending until one is stored.
		/// </summary>
		public virtual SortDirection SortDirection {
			get {
				if (this.IsBoundUsingDataSourceID)
					return base.SortDirection;
				if (this.ViewState["_sortDirection"] != null)
					return (SortDirection)this.ViewState["_sortDirection"];
				return SortDirection.Ascending;
			}
			set {
				if (this.IsBoundUsingDataSourceID)
					throw new InvalidOperationException("Not suported operation when IsBoundUsingDataSourceID = false");
				this._sortDirection = value;
				this.ViewState["_sortDirection"] = value;
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// The built-in generated buttons are disabled. Commands come from the popup command field
		/// and the multi-action toolbar instead.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public override bool AutoGenerateEditButton {
			get {
				return false;
			}
			set {
				throw new InvalidOperationException("Not supported");
			}
		}

		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override bool AutoGenerateSelectButton {
			get {
				return false;
			}
			set {
				throw new InvalidOperationException("Not supported");
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public override bool AutoGenerateDeleteButton {
			get {
				return false;
			}
			set {
				throw new InvalidOperationException("Not supported");
			}
		}

		/// <summary>
		/// Always false; the column set is built from declared Columns plus the automatic fields in
		/// CreateColumns.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), EditorBrowsable(EditorBrowsableState.Never)]
		public override bool AutoGenerateColumns {
			get {
				return false;
			}
			set {
				throw new InvalidOperationException("Not supported");
			}
		}

		#region Информация для рендеринга

		/// <summary>Название контента</summary>
		[Description("Name of content in grid"), Themeable(false)]
		public string ContentName {
			get {
				object o = this.ViewState["ContentName"];
				if (o != null)
					return (string)o;
				return "";
			}
			set {
				string o = this.ContentName;
				if (value != o)
					this.ViewState["ContentName"] = value;
			}
		}

		/// <summary>
		/// The global JavaScript variable that holds this grid's client object, for example
		/// "ctl00_grid_js" for ClientID "ctl00_grid". Every emitted script addresses
		/// window.&lt;this name&gt;.
		/// </summary>
		[Themeable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
		public string JSObjectName {
			get {
				return string.Format("{0}_js", ClientID);
			}
		}
		#endregion

		#region Paging 

		[DefaultValue(50)]
		public override int PageSize {
			get {
				return base.PageSize;
			}
			set {
				base.PageSize = value;
			}
		}


		/// <summary>
		/// Индекс столбца, по которому применяется сортировка
		/// </summary>
		private int SortColumnIndex {
			// Finds the first declared column whose SortExpression equals the current one and
			// returns its position in ColumnsFullList, which is also its cell index. A match on a
			// hidden column gives -1, and so does no match at all.
			get {
				// Если есть поля в таблице
				if (this.Columns.Count >= 0 && this.ColumnsFullList != null && this.ColumnsFullList.Count >= 0) {
					// Ищем индекс сортируемого элемента
					for (int i = 0; i < this.Columns.Count; i++) {
						DataControlField dcf = this.Columns[i];
						if (dcf == null)
							// Тыкнули в пустое место
							continue;
						if (dcf.SortExpression == this.SortExpression)
							// Этот элемент уже отсортирован
							return this.ColumnsFullList.IndexOf(dcf);
					}
				}
				// Ничего не нашли - то всегда можно сортировать
				return -1;
			}
		}
		#endregion

		#region Settings
		private BXGridViewSettings _settings;
		/// <summary>
		/// Created lazily with the fixed ID "SettingsDialog", and added to the control tree by
		/// CreateSettingsDialog.
		/// </summary>
		internal BXGridViewSettings SettingsDialog
		{
			get
			{
				if (this._settings == null)
				{
					this._settings = new BXGridViewSettings();
					this._settings.ID = "SettingsDialog";
				}
				return this._settings;
			}
		}

		// ---------------------------- emitted Events ------------------------
		#region Events
		internal virtual bool CanDelete {
			// The Can* flags report whether anyone has subscribed to the matching data event.
			get{
				return this.Delete != null;
			}
		}

		internal virtual bool CanUpdate {
			get{
				return this.Update != null;
			}
		}

		internal virtual bool CanInsert {
			get{
				return this.Insert != null;
			}
		}

		internal virtual bool CanSelectCount {
			get{
				return this.SelectCount != null;
			}
		}



		#region Data events

		/// <summary>Occurs to get the data items for data-bound controls.</summary>
		[Category("Data")]
		public event EventHandler<BXSelectEventArgs> Select;

		/// <summary>Retrieves the number of data items that are represented by a SelectArguments with the MaximumRows or SortExpression properties set.</summary>
		[Category("Data")]
		public event EventHandler<BXSelectCountEventArgs> SelectCount;

		/// <summary>Occurs to delete item from the underlying data source.</summary>
		[Category("Data")]
		public event EventHandler<BXDeleteEventArgs> Delete;

		/// <summary>Occurs to update item in the underlying data source.</summary>
		[Category("Data")]
		public event EventHandler<BXUpdateEventArgs> Update;

		/// <summary>Occurs to insert item into the underlying data source.</summary>
		[Category("Data")]
		public event EventHandler<BXInsertEventArgs> Insert;
		#endregion

		/// <summary>Occurs when user clicks in one of the commands of the pop up command menu</summary>
		[Category("Action"), Description("Raises when user clicks in one of the commands in pop up menu")]
		public event EventHandler<BXPopupMenuClickEventArgs> PopupMenuClick;

		/// <summary>Occurs when the PreRender stage has finished.</summary>
		[Category("Action"), Description("Raises when PreRender action finished")]
		public event EventHandler AfterPreRender;

		/// <summary>Occurs when user made choice in MultiAction CommandBar to preform operation on inter-selected rows.</summary>
		public event EventHandler<UserMadeChoiceEventArgs> MultiOperationActionRun;

		#endregion
		
		#region Emmit event methods
		/// <summary>
		/// Each Raise method invokes its event only when it has subscribers. With no handler the
		/// operation does nothing.
		/// </summary>
		internal virtual void RaiseSelect(BXSelectEventArgs e) {
			if (this.Select != null)
				this.Select(this, e);
		}
		internal virtual void RaiseSelectCount(BXSelectCountEventArgs e) {
			if (this.SelectCount != null)
				this.SelectCount(this, e);
		}
		internal virtual void RaiseDelete(BXDeleteEventArgs e) {
			if (this.Delete != null)
				this.Delete(this, e);
		}
		internal virtual void RaiseUpdate(BXUpdateEventArgs e) {
			if (this.Update != null)
				this.Update(this, e);
		}
		internal virtual void RaiseInsert(BXInsertEventArgs e) {
			if (this.Insert != null)
				this.Insert(this, e);
		}
		#endregion
		#endregion

		#region State management code
		/// <summary>
		/// A null state means nothing was saved, so only the base state is restored.
		/// </summary>
		protected override void LoadControlState(object savedState)
		{
			if (savedState == null)
			{
				base.LoadControlState(null);
				return;
			}
			// The slot order must match SaveControlState: base state, page size, edit rows,
			// data-key hash, sort expression, sort direction.
			object[] s = (object[])savedState;
			base.LoadControlState(s[0]);
			if (s[1] != null)
				this.PageSize = (int)s[1];
			if (s[2] != null)
				this.rowsToEdit = new List<int>((int[])s[2]);
			if (s[3] != null)
				this.oldKeyHash = (int)s[3];
			// The sort is copied back into ViewState, where SortExpression and SortDirection read
			// it in manual binding mode.
			this.ViewState["_sortExpressions"] = s[4];
			this.ViewState["_sortDirection"] = s[5];
			// If state arrives after initialisation, the grid rebinds so rows reflect the restored
			// page size and edit rows.
			if (this.Initialized)
				this.RequiresDataBinding = true;
		}

		/// <summary>
		/// The hash saved here is built from the keys of the rows rendered in this response. The
		/// next postback compares it with the keys it rebuilds.
		/// </summary>
		protected override object SaveControlState()
		{
			object bas = base.SaveControlState();
			object[] s = new object[] { bas, this.PageSize, this.rowsToEdit.ToArray(), BuildDataKeysHash(), this.ViewState["_sortExpressions"], this.ViewState["_sortDirection"] };
			return s;
		}
		#endregion

		#region helpers
		/// <summary>
		/// Возвращает список индексов выделенных строк (индексы совпадают с индексами массива Rows)
		/// </summary>
		public int[] GetSelectedRowsIndices()
		{
			List<int> rows = new List<int>();
			if (!this.Initialized
				|| this._selField == null
				|| this._selField.RowsChecked == null)
				return rows.ToArray();
			bool[] siList = null;

			// A zero-length flag array is treated like a missing one.
			if (this._selField.RowsChecked.Length > 0)
				siList = this._selField.RowsChecked;
			if (siList == null)
				return rows.ToArray();
			// RowsChecked grows its array to at least Rows.Count, so indexing by row is within
			// range.
			for (int i = 0; i < this.Rows.Count; i++)
				if (siList[i])
					rows.Add(i);

			return rows.ToArray();
		}

		/// <summary>
		/// Looks up a field by reference in ColumnsFullList. That index is also the cell index in
		/// every row, and -1 means absent or no list.
		/// </summary>
		public int FindIndexOfColumn(DataControlField sfield)
		{
			if (this.ColumnsFullList == null
				|| this.ColumnsFullList.Count == 0
				|| sfield == null)
				return -1;
			for (int i = 0; i < this.ColumnsFullList.Count; i++)
				if (ColumnsFullList[i] == sfield)
					return i;
			return -1;
		}
		#endregion

		#region Postback statement code
		/// <summary>
		/// Wraps "index|" in double quotes for the callback script. Page 3 gives "3|" with the
		/// quotes included.
		/// </summary>
		private static string BuildCallbackArgument(int pageIndex) {
			return "\"" + pageIndex + "|\"";
		}



		#region DirtyRow build Helpers

		/// <summary>
		/// Walks the control tree recursively and wires each input to a dirty tracker. List
		/// controls are tested first, so they are tracked through SelectedIndexChanged. The else-if
		/// chain attaches at most one hook per control, and file uploads are only registered, not
		/// hooked.
		/// </summary>
		private void AddRowsChangedHandlers(ControlCollection controls) {
			foreach (Control c in controls) {
				ListControl lc = c as ListControl;
				IEditableTextControl tc;
				ICheckBoxControl ccb;
				FileUpload fu;
				if (lc != null) {
					lc.SelectedIndexChanged += this.onChangeDirtyfier.DoChange;
				} else if ((tc = c as IEditableTextControl) != null) {
					tc.TextChanged += this.onChangeDirtyfier.DoChange;

				} else if ((ccb = c as ICheckBoxControl) != null) {
					ccb.CheckedChanged += this.onChangeDirtyfier.DoChange;
				} else if ((fu = c as FileUpload) != null) {
					this.fileUploadDirtyfier.Uploads.Add(fu);
				}

				if (c.Controls.Count != 0)
					this.AddRowsChangedHandlers(c.Controls);
			}
		}
		#endregion
		#endregion

		#region Construction & render code		

		/// <summary>
		/// Shapes each row as it is created: header cells become sort links, data and empty rows
		/// get edge classes, the pager gets a class, and the footer becomes the summary bar.
		/// </summary>
		protected override void OnRowCreated(GridViewRowEventArgs e) {
			base.OnRowCreated(e);
			BXGridViewRow r = (BXGridViewRow)e.Row;
			// The grid's popup click handler is attached only when the menu reports none
			// registered under that name, so rows created repeatedly do not stack handlers.
			if (r.PopupMenu != null && !this.PopupCommandMenu.IsCommandClickHandlerRegistered("OnPopupMenuClick"))
				this.PopupCommandMenu.CommandClick += new EventHandler<CommandItemEventArgs>(this.OnPopupMenuClick);
			if (e.Row.RowType == DataControlRowType.Header) {
				e.Row.BorderWidth = Unit.Parse("1px");
				e.Row.BorderColor = Color.FromArgb(12437216);
				e.Row.CssClass = "head";

				for (int i = 0; i < e.Row.Cells.Count; i++) {
					TableCell cell = e.Row.Cells[i];
					if (i == 0)
						cell.CssClass = "left";
					cell.Attributes["onmouseover"] = string.Format("this.classNameX = this.className; this.className += ' over';");
					cell.Attributes["onmouseout"] = string.Format("this.className = ''; if (this.classNameX) this.className = this.classNameX; ");
					cell.Font.Bold = false;
					if (cell.Controls.Count == 0) {
						cell.HorizontalAlign = HorizontalAlign.Left;
						cell.VerticalAlign = VerticalAlign.Middle;
						cell.Style[HtmlTextWriterStyle.Cursor] = "pointer";
					}
					// Sortable header cells are rebuilt as a small table: the title in one cell
					// and a direction sign in another. Cells without a sort expression keep their
					// original content.
					if (this.AllowSorting && cell.Controls.Count > 0) {
						try {
							string title = null;
							string sortExp = null;
							// Header cell i maps to ColumnsFullList[i] because that list includes
							// the automatic selector and command fields in cell order.
							if (this.ColumnsFullList != null && this.ColumnsFullList.Count > i) {
								DataControlField sfield = this.ColumnsFullList[i];
								if (sfield != null) {
									sortExp = sfield.SortExpression;
									title = sfield.HeaderText;
								}
							}
							if (string.IsNullOrEmpty(sortExp))
								continue;
							StringBuilder b = new StringBuilder();
							// Clicking the cell posts "Sort$<expression>" to the grid, which
							// GridView turns into a sort. OnSorting then decides the direction.
							b.Append("Sort$");
							b.Append(sortExp);
							cell.Attributes["onclick"] = this.Page.ClientScript.GetPostBackEventReference(this, b.ToString());
							cell.ToolTip = string.Format("{0}: {1}", this.GetMessageRaw("Sorting"), title);
							if (i == this.SortColumnIndex)
								cell.CssClass = "sorted";
							cell.Text = sortExp;
							cell.Controls.Clear();
							Table t = new Table();
							t.CellPadding = 0;
							t.CellSpacing = 0;
							t.CssClass = "sorting";
							cell.Controls.Add(t);
							TableRow tr = new TableRow();
							t.Rows.Add(tr);
							TableCell tc1 = new TableCell();
							tc1.HorizontalAlign = HorizontalAlign.Left;
							tc1.VerticalAlign = VerticalAlign.Middle;
							tc1.Text = title;
							tr.Cells.Add(tc1);
							TableCell tc2 = new TableCell();
							tc2.CssClass = "sign";
							tr.Cells.Add(tc2);
							Panel p = new Panel();
							p.CssClass = "empty";
							tc2.Controls.Add(p);
							// The sign cell reads "sign up" or "sign down" only on the currently
							// sorted column.
							if (this.SortExpression == sortExp) {
								if (this.SortDirection == SortDirection.Ascending)
									tc2.CssClass = "sign up";
								else
									tc2.CssClass = "sign down";
							}
							else
								tc2.CssClass = "sign";
						}
						catch (InvalidCastException) {
							;
						}
					}
				}
			} else if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.EmptyDataRow) {
				// Marks the first and last cell of each data or empty row so the theme can style
				// the table edges.
				if (e.Row.Cells.Count > 0) {
					e.Row.Cells[0].CssClass += " left";
					e.Row.Cells[e.Row.Cells.Count - 1].CssClass += " right";
				}
				if (e.Row.RowType == DataControlRowType.EmptyDataRow) {
					e.Row.CssClass = "lastrow footernext";
					if (!this.ShowFooter || !this.AutoSelectField)
						e.Row.CssClass = "lastrow nofooter";
				}
			} else if (e.Row.RowType == DataControlRowType.Pager) {
				e.Row.CssClass = "pager";
			} else if (e.Row.RowType == DataControlRowType.Footer) {
				// Количество колонок
				int columnsCount = 1;
				// The footer spans as many columns as the header has cells. For an empty grid that
				// is the header built by CreateEmptyDataControls, and otherwise the count stays 1.
				if (HeaderRow != null)
					columnsCount = this.HeaderRow.Cells.Count;
				else if (this.emptyHeader != null)
					columnsCount = this.emptyHeader.Cells.Count;

				GridViewRow fr = e.Row;
				fr.CssClass = "footer";
				// By the time the footer is created the data rows exist, so the last one is
				// restyled depending on whether the summary footer follows it.
				if (this.Rows.Count > 0) {
					TableRow br = this.Rows[this.Rows.Count - 1];
					br.CssClass = "lastrow footernext";
					if (!this.ShowFooter || !this.AutoSelectField)
						br.CssClass = "lastrow nofooter";
				}

				// ShowFooter returns AutoSelectField, so this block runs exactly when the selector
				// column is on.
				if (this.ShowFooter && this.AutoSelectField) {
					TableCell tcWithRows = null;
					TableCell tcWithSelects = null;
					TableCell tcActions = null;
					// At run time the footer cells are replaced by a single spanning cell that
					// holds a three-cell table: rows shown, rows checked and an action area.
					if (!DesignMode) {
						fr.Cells.Clear();
						TableCell footerCell = new TableCell();
						footerCell.CssClass = "footertd";
						footerCell.ColumnSpan = columnsCount;
						footerCell.Style[HtmlTextWriterStyle.Margin] = "0px";
						footerCell.Style[HtmlTextWriterStyle.Padding] = "0px";
						fr.Cells.Add(footerCell);

						Table footerTable = new Table();
						footerCell.Controls.Add(footerTable);

						TableRow fooerTableRow = new TableRow();
						footerTable.Rows.Add(fooerTableRow);

						footerTable.CellPadding = 0;
						footerTable.CellSpacing = 0;
						footerTable.Width = Unit.Parse("100%");

						tcWithRows = new TableCell();
						tcWithSelects = new TableCell();
						tcActions = new TableCell();

						tcWithRows.BorderStyle = BorderStyle.None;
						tcWithSelects.BorderStyle = BorderStyle.None;
						tcActions.BorderStyle = BorderStyle.None;

						fooerTableRow.Cells.Add(tcWithRows);
						fooerTableRow.Cells.Add(tcWithSelects);
						fooerTableRow.Cells.Add(tcActions);
						fooerTableRow.Height = Unit.Parse("21px");
					}
					else {
						// In the designer the existing footer cells are reused, and the summary is
						// skipped when fewer than three exist.
						if (fr.Cells.Count > 0)
							tcWithRows = fr.Cells[0];
						if (fr.Cells.Count > 1)
							tcWithSelects = fr.Cells[1];
						if (fr.Cells.Count > 2)
							tcActions = fr.Cells[2];
						if (tcWithRows == null || tcWithSelects == null || tcActions == null)
							return;
					}

					Label wrDesc = new Label();
					Label wrCount = new Label();
					Label wsDesc = new Label();
					Label wsCount = new Label();
					tcWithRows.Controls.Add(wrDesc);
					tcWithRows.Controls.Add(wrCount);
					tcWithSelects.Controls.Add(wsDesc);
					tcWithSelects.Controls.Add(wsCount);
					tcActions.Text = "&nbsp;";

					tcWithRows.Width = Unit.Parse("100px");
					tcWithSelects.Width = Unit.Parse("100px");

					tcWithRows.Style["border-right"] = "1px solid #BDC6E0";
					tcWithSelects.Style["border-right"] = "1px solid #BDC6E0";

					tcWithRows.HorizontalAlign = HorizontalAlign.Center;
					tcWithSelects.HorizontalAlign = HorizontalAlign.Center;

					tcWithRows.VerticalAlign = VerticalAlign.Middle;
					tcWithSelects.VerticalAlign = VerticalAlign.Middle;
					tcActions.HorizontalAlign = HorizontalAlign.Right;
					tcActions.VerticalAlign = VerticalAlign.Middle;

					wrDesc.Text = this.GetMessage("Shown") + ": ";
					wrDesc.ForeColor = Color.FromArgb(5599954);
					wrDesc.Font.Name = "Arial";
					wrDesc.Font.Size = FontUnit.Parse("9pt");
					wrCount.Font.Name = "Arial";
					wrCount.Font.Size = FontUnit.Parse("9pt");
					// Rows.Count at footer time counts only the rows on the current page.
					wrCount.Text = this.Rows.Count.ToString();

					wsDesc.Text = this.GetMessage("Checked") + ": ";
					wsDesc.ForeColor = Color.FromArgb(5599954);
					wsDesc.Font.Name = "Arial";
					wsDesc.Font.Size = FontUnit.Parse("9pt");
					wsCount.Font.Name = "Arial";
					wsCount.Font.Size = FontUnit.Parse("9pt");
					wsCount.Text = "0";
					// The checked-count label is kept in _selRowsStatus and later passed to the
					// client as StatusWindowId, so the script can update the count. It starts at
					// "0".
					wsCount.ID = "selRowsInfo";
					_selRowsStatus = wsCount;

					e.Row.BorderWidth = Unit.Parse("1px");
					e.Row.BorderColor = Color.FromArgb(12437216);
				}
			}
		}

		/// <summary>
		/// For example, GetMessage("Shown") looks up "GridView.Shown" in the "main" module and
		/// HTML-encodes it. The Raw variants skip the encoding.
		/// </summary>
		private string GetMessage(string id)
		{
			return GetMessageG("GridView." + id);
		}
		private string GetMessageG(string id)
		{
			return HttpUtility.HtmlEncode(GetMessageRawG(id));
		}
		private string GetMessageRaw(string id)
		{
			return GetMessageRawG("GridView." + id);
		}
		/// <summary>
		/// In design mode the key itself is returned, so the designer shows message IDs instead of
		/// loading localisation.
		/// </summary>
		private string GetMessageRawG(string id)
		{
			if (this.DesignMode)
				return id;
			return Nordenex.Services.BXLoc.GetModuleMessage("main", id); 
		}

		/// <summary>
		/// After the base dispatch, the "showsettings" command can open the settings dialog.
		/// </summary>
		protected override void OnRowCommand(GridViewCommandEventArgs e)
		{
			base.OnRowCommand(e);
			this.SettingsDialog_OnRowCommand(e);
		}

		/// <summary>
		/// A toolbar left in Apply mode that no handler switched this request is reset to View.
		/// Checks and edit rows are cleared and a rebind is queued, so an abandoned confirm step
		/// does not carry over.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			if (this.ContextCommandToolBar != null && !this.ContextCommandToolBar.BarTypeChanged && this.ContextCommandToolBar.ToolBarType == BXMultiActionMenuToolbar.BarType.Apply) {
				this.ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.View;
				if (this._selField != null)
					this._selField.ClearRowsCheckedList();
				this.rowsToEdit.Clear();
				this.RequiresDataBinding = true;
			}
			// Base pre-render binds any pending data, so the rows that the client script and popup
			// wiring describe exist after this call.
			base.OnPreRender(e);
			this.OnAfterPreRender(EventArgs.Empty);

			this.PrepareControlClientScript();
			this.PreparePopupCmdPanelForRender();

			Nordenex.UI.BXPage.RegisterThemeStyle("BXGridView.css");
		}

		protected virtual void OnAfterPreRender(EventArgs e)
		{
			if (this.AfterPreRender != null)
				this.AfterPreRender(this, e);
		}

		/// <summary>
		/// Handles a popup command for one row. A data-key hash mismatch cancels everything.
		/// Otherwise the PopupMenuClick event can inspect or cancel the click before the built-in
		/// "delete" and "inline" commands run.
		/// </summary>
		protected virtual void OnPopupMenuClick(object sender, CommandItemEventArgs args)
		{
			// Проверка правильности данных отсылаемых клиентом / если срабатывает эта проверка, то необходим страшный аларм,
			// так как это не нормальное поведение элементов, а вмешательство в систему и эксплоит
			if (this.ValidateDataKeysHash && this.oldKeyHash != this.BuildDataKeysHash()) {
				this.CancelCommand();
				return;
			}

			BXPopupMenuClickEventArgs e = new BXPopupMenuClickEventArgs(args, sender);
			e.TryParseArguments();
			// The row index is taken from the parsed arguments against the current Rows
			// collection.
			e.LoadRowArgument(this.Rows);
			DataKey k = this.DataKeys[e.EventRowIndex];

			if (this.PopupMenuClick != null)
				this.PopupMenuClick(this, e);

			if (e == null || e.Cancel)
				return;

			switch (e.CommandName) {
				case "delete":
					// GridView.DeleteRow runs the normal row-deleting path for that page index,
					// and the rebind shows the result.
					this.DeleteRow(e.EventRowIndex);
					if (this.Initialized)
						this.RequiresDataBinding = true;
					break;
				// Inline editing needs the multi-action toolbar, which provides the Apply and
				// Cancel choice that ends the edit.
				case "inline":
					if (!this.IsMultiToolbarReady)
						return;
					this.rowsToEdit.Clear();
					GridViewEditEventArgs editArgs = new GridViewEditEventArgs(e.EventRowIndex);
					this.OnRowEditing(editArgs);
					// The editing args' Cancel is tested, so an editing handler that cancels
					// keeps the row out of edit mode.
					if (!editArgs.Cancel)
						this.rowsToEdit.Add(editArgs.NewEditIndex);
					if (this.Initialized)
						this.RequiresDataBinding = true;
					// With the toolbar in Apply mode aimed at the popup panel, the user's next
					// toolbar choice goes to PopupCommandConfirm instead of the multi-row
					// handlers.
					this.ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.Apply;
					this.ContextCommandToolBar.ApplyTarget = BXMultiActionMenuToolbar.ApplyTargetType.PopupPanel;
					this.ContextCommandToolBar.ApplyCommandName = "inline";
					break;
			}
		}
		#endregion

		#region GridView overrides

		#region Sorting somthing
		/// <summary>
		/// In manual mode, a sort resets the edit state and goes to the first page. A repeated
		/// click on the same expression flips the direction: for example, "Name" Ascending clicked
		/// again becomes Descending, while clicking "Price" keeps the direction from the event
		/// args.
		/// </summary>
		protected override void OnSorting(GridViewSortEventArgs e)
		{
			if (!this.IsBoundUsingDataSourceID)
			{
				// Перход на 1 страницу и сброс состояния строк
				this.EditIndex = -1;
				this.rowsToEdit.Clear();
				if (this.SortExpression == e.SortExpression)
				{
					// Вторичная сортировка - изменения направления сортировки
					if (this.SortDirection == SortDirection.Ascending)
						e.SortDirection = SortDirection.Descending;
					else
						e.SortDirection = SortDirection.Ascending;
				}
				this.SortExpression = e.SortExpression;
				this.SortDirection = e.SortDirection;
				this.PageIndex = 0;
			}
			// With DataSourceID binding the base handler owns the sort, and the direction flip is
			// applied to the args after it.
			base.OnSorting(e);
			if (this.IsBoundUsingDataSourceID && e.SortExpression == this.SortExpression)
			{
				// Вторичная сортировка - изменения направления сортировки
				if (this.SortDirection == SortDirection.Ascending)
					e.SortDirection = SortDirection.Descending;
				else
					e.SortDirection = SortDirection.Ascending;
			}
			// Checked flags refer to row positions, so they are cleared whenever sorting or paging
			// changes which items those positions hold.
			if (this._selField != null)
				this._selField.ClearRowsCheckedList();
		}
		#endregion

		protected override void OnPageIndexChanging(GridViewPageEventArgs e)
		{
			base.OnPageIndexChanging(e);
			if (this._selField != null)
				this._selField.ClearRowsCheckedList();
		}

		/// <summary>
		/// Any postback aimed at the grid ends inline editing and returns the toolbar to View
		/// before the base dispatches the command.
		/// </summary>
		protected override void RaisePostBackEvent(string eventArgument)
		{
			this.rowsToEdit.Clear();
			if (this.IsMultiToolbarReady)
				this.ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.View;
			if (this.Initialized)
				this.RequiresDataBinding = true;
			base.RaisePostBackEvent(eventArgument);
		}



		#region CreateChildControls

		#region Custom batch columns' constructors and initializers

		#region custom pagers

		/// <summary>
		/// Handles the rows-per-page dropdown. "all" turns on paging with a page size of 500, and a
		/// number such as "20" becomes the page size. Every other pager dropdown is synced, and the
		/// grid goes back to the first page.
		/// </summary>
		private void PagerPageCountIndexChanged(object sender, EventArgs e)
		{
			int pcount = 0;
			DropDownList ddl = (DropDownList)sender;
			if (ddl.SelectedValue == "all") {
				this.AllowPaging = true;
				this.PageSize = 500;
			} else {
				this.AllowPaging = true;
				pcount = int.Parse(ddl.SelectedValue);
				this.PageSize = pcount;
			}
			foreach (DropDownList ddlo in this.pagersDD)
				if (ddlo != ddl)
					ddlo.SelectedValue = ddl.SelectedValue;
			this.PageIndex = 0;
		}

		/// <summary>
		/// Fills one pager table row: first/prev links, a window of page numbers with ellipses,
		/// next/last links, then a rows-per-page selector and a "first - last of total" caption.
		/// With a null data source only the selector is built.
		/// </summary>
		private void CreateNordenexPager(TableRow row, PagedDataSource pagedDataSource)
		{
			if (pagedDataSource != null) {
				PagerSettings ps = this.PagerSettings;
				// Установка нашего пейджера
				int pc = pagedDataSource.CurrentPageIndex + 1;
				// pc is the current page counted from 1, and pn is the number of pages.
				int pn = pagedDataSource.PageCount;

				// Кнопки навигации по гриду
				// Ссылка на первую страницу
				TableCell lk_first = new TableCell();
				lk_first.CssClass = "pager_cmd";
				row.Cells.Add(lk_first);
				DataControlLinkButton lb_first = new DataControlLinkButton(this);
				// The icon class switches to its "_dis" variant, and the link is disabled, on the
				// first page.
				lb_first.CssClass = "icon " + ((pc > 1) ? "btn_pager_first" : "btn_pager_first_dis");
				lb_first.Enabled = pc > 1;
				if (pc > 1) {
					lb_first.ToolTip = this.GetMessage("FirstPage");
					// The callback argument carries a zero-based page index, while pc is
					// one-based. So "previous" passes pc - 2 and "next" passes pc, the indices
					// of those pages.
					// CommandArgument uses one-based numbers.
					lb_first.EnableCallback(BuildCallbackArgument(0));
					lb_first.CommandName = "Page";
					lb_first.CommandArgument = "First";
				}
				lk_first.Controls.Add(lb_first);

				// Ссылка на предыдущую страницу
				TableCell lk_prev = new TableCell();
				lk_prev.CssClass = "pager_cmd";
				row.Cells.Add(lk_prev);
				DataControlLinkButton lb_prev = new DataControlLinkButton(this);
				lb_prev.CssClass = "icon " + ((pc > 1) ? "btn_pager_prev" : "btn_pager_prev_dis");
				lb_prev.Enabled = pc > 1;
				if (pc > 1) {
					lb_prev.ToolTip = this.GetMessage("PrevPage");
					lb_prev.EnableCallback(BuildCallbackArgument(pc - 2));
					lb_prev.CommandName = "Page";
					lb_prev.CommandArgument = string.Format("{0}", pc - 1);
				}
				lk_prev.Controls.Add(lb_prev);

				// Ссылки на страницы
				int startcounter = 1;
				// The page-number window runs from startcounter to startcounter+6, up to seven
				// links. With PageIndex 10 of 20 pages the start is 10-3+1=8, df=20-8-6=6 needs no
				// shift, and the links are 8..14 with ellipses on both sides.
				int gccount = 6;
				int df = 0;

				// Near the end the window is shifted back. With PageIndex 18 of 20, start 16 gives
				// df=-2, so it becomes 14 and the links are 14..20 with no trailing ellipsis. With
				// only 3 pages the start is clamped to 1 and the loop stops after page 3.
				if (this.PageIndex - gccount / 2 < 1)
					startcounter = 1;
				else
					startcounter = this.PageIndex - gccount / 2 + 1;
				df = this.PageCount - startcounter - gccount;
				if (df <= 0)
					startcounter += df;
				if (startcounter < 1)
					startcounter = 1;
				if (startcounter > 1) {
					TableCell lk_dots1 = new TableCell();
					lk_dots1.CssClass = "pager_cmd";
					lk_dots1.Text = "...";
					row.Cells.Add(lk_dots1);
				}

				// Страницы
				for (int i = startcounter; i <= (startcounter + gccount); i++) {
					// Numbers past the last page are not drawn. The current page is a bold label,
					// and the others are links whose CommandArgument is 1-based while their
					// callback index is 0-based.
					if (i > pn)
						break;
					// Создание ячейки
					TableCell lk = new TableCell();
					lk.CssClass = "pager_cmd";
					row.Cells.Add(lk);
					string ddix = i.ToString();
					// Если это текущая страница
					if (i == pc) {
						Label lb = new Label();
						// IDs include the row ID and the page number, keeping controls unique
						// within the pager row.
						lb.ID = string.Format("pc{0}{1}", row.ID, i);
						lb.Text = "&nbsp;" + ddix + "&nbsp;";
						lb.Style["color"] = "#3333CC";
						lb.Style["background-color"] = "#EAEDF7";
						lb.Style["font-weight"] = "bold";
						lk.Controls.Add(lb);
					} else {
						DataControlPagerLinkButton lb = new DataControlPagerLinkButton(this);
						lb.ID = string.Format("pc{0}{1}", row.ID, i);
						lb.Text = ddix;
						lb.CommandName = "Page";
						lb.CommandArgument = ddix;
						lb.Style["color"] = "#2747BF";
						lb.Style["text-decoration"] = "underline";
						lb.EnableCallback(BuildCallbackArgument(i - 1));
						lk.Controls.Add(lb);
					}
				}

				// A trailing ellipsis shows that pages exist past the window.
				if ((startcounter + gccount) < this.PageCount) {
					TableCell lk_dots2 = new TableCell();
					lk_dots2.CssClass = "pager_cmd";
					lk_dots2.Text = "...";
					row.Cells.Add(lk_dots2);
				}

				// Ссылка на следующую страницу
				TableCell lk_next1 = new TableCell();
				lk_next1.CssClass = "pager_cmd";
				row.Cells.Add(lk_next1);
				DataControlPagerLinkButton lb_next = new DataControlPagerLinkButton(this);
				lb_next.CssClass = "icon " + ((pc < pn) ? "btn_pager_next" : "btn_pager_next_dis");
				lb_next.Enabled = pc < pn;
				if (pc < pn) {
					lb_next.ToolTip = this.GetMessage("NextPage");
					lb_next.EnableCallback(BuildCallbackArgument(pc));
					lb_next.CommandName = "Page";
					lb_next.CommandArgument = string.Format("{0}", pc + 1);
				}
				lk_next1.Controls.Add(lb_next);

				// Ссылка на последнюю страницу
				TableCell lk_next = new TableCell();
				lk_next.CssClass = "pager_cmd";
				row.Cells.Add(lk_next);
				DataControlPagerLinkButton lb_last = new DataControlPagerLinkButton(this);
				lb_last.CssClass = "icon " + ((pc < pn) ? "btn_pager_last" : "btn_pager_last_dis");
				lb_last.Enabled = pc < pn;
				if (pc < pn) {
					lb_last.ToolTip = this.GetMessage("LastPage");
					// The last-page callback passes the 0-based index of the final page.
					lb_last.EnableCallback(BuildCallbackArgument(pagedDataSource.PageCount - 1));
					lb_last.CommandName = "Page";
					lb_last.CommandArgument = "Last";
				}
				lk_next.Controls.Add(lb_last);

				// Разделитель
				TableCell dd = new TableCell();
				dd.CssClass = "pager_cmd";
				row.Cells.Add(dd);
				dd.Text = "&nbsp;|&nbsp;";
				dd.Style["color"] = "#ABADB3";
			}

			// Ссылка на изменение количества строк в таблице
			TableCell pager_2 = new TableCell();
			// The rows-per-page selector is built even when no data source is given, so an empty
			// grid can still change its page size.
			pager_2.HorizontalAlign = HorizontalAlign.Left;
			pager_2.Style[HtmlTextWriterStyle.VerticalAlign] = "middle";

			row.Cells.Add(pager_2);
			Label rp = new Label(); // Строк на странице:
			rp.Text = this.GetMessage("RowsOnPage");
			rp.Text += ": ";
			rp.Style["color"] = "#ABADB3";
			DropDownList ddl = new DropDownList();
			this.pagersDD.Add(ddl);
			// Each pager row is a GridViewRow, which is a naming container, so the repeated ID
			// "pssel" stays unique.
			ddl.ID = "pssel";
			ddl.Font.Size = FontUnit.Point(8);
			ddl.AutoPostBack = true;
			ddl.Width = Unit.Pixel(52);
			ddl.Height = Unit.Pixel(18);
			ddl.BorderStyle = BorderStyle.Solid;
			ddl.BorderWidth = Unit.Pixel(1);
			ddl.BorderColor = Color.FromArgb(171, 173, 179);

			ddl.Items.Add(new ListItem("2"));
			ddl.Items.Add(new ListItem("5"));
			ddl.Items.Add(new ListItem("10"));
			ddl.Items.Add(new ListItem("20"));
			ddl.Items.Add(new ListItem("50"));
			ddl.Items.Add(new ListItem("100"));
			ddl.Items.Add(new ListItem("200"));
			ddl.Items.Add(new ListItem("500"));
			ddl.Items.Add(new ListItem(this.GetMessageRaw("All"), "all"));
			ddl.SelectedIndexChanged += new EventHandler(this.PagerPageCountIndexChanged);

			// The current PageSize is preselected by matching item values. A size not in the list,
			// such as 30, matches no item, so no selection is set here.
			for (int i = 0; i < ddl.Items.Count; i++)
				if (ddl.Items[i].Value == PageSize.ToString()) {
					ddl.SelectedIndex = i;
					break;
				}

			pager_2.Controls.Add(rp);
			pager_2.Controls.Add(ddl);
			#region Show headers 
			if (pagedDataSource != null) {
				TableCell headertd = new TableCell();
				headertd.HorizontalAlign = HorizontalAlign.Right;
				row.Cells.Add(headertd);

				StringBuilder headertext = new StringBuilder();
				if (!string.IsNullOrEmpty(this.ContentName))
					headertext.Append(this.ContentName);
				headertext.Append(" ");
				// For PageSize 50 on page index 2 with 120 items, the first item is 50*2+1=101 and
				// the last is min(150, 120)=120, giving "101 - 120 <out of> 120".
				int firstElementShownIndex = pagedDataSource.PageSize * (pagedDataSource.CurrentPageIndex) + 1;
				int lastElementShownIndex = Math.Min(pagedDataSource.PageSize * (pagedDataSource.CurrentPageIndex + 1), pagedDataSource.DataSourceCount);
				headertext.Append(string.Format("{0} - {1} {2} ", firstElementShownIndex, lastElementShownIndex, this.GetMessage("OutOf")));
				headertext.Append(pagedDataSource.DataSourceCount);

				Label headerlbl = new Label();
				headerlbl.Style["color"] = "#ABADB3";
				headerlbl.Text = headertext.ToString();
				headertd.Controls.Add(headerlbl);
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// Replaces the standard pager with a full-width table in one cell spanning the grid's
		/// columns. The row is recorded in pagers so it can be forced visible.
		/// </summary>
		protected override void InitializePager(GridViewRow row, int columnSpan, PagedDataSource pagedDataSource)
		{
			this.pagers.Add(row);
			Table pagerTable = new Table();
			pagerTable.CssClass = "pager";
			pagerTable.CellPadding = 0;
			pagerTable.CellSpacing = 0;
			pagerTable.Width = Unit.Percentage(100);
			TableRow pagerRow = new TableRow();
			this.CreateNordenexPager(pagerRow, pagedDataSource);
			TableCell pagerCell = new TableCell();
			if (columnSpan > 1)
				pagerCell.ColumnSpan = columnSpan;
			pagerCell.Controls.Add(pagerTable);
			pagerTable.Rows.Add(pagerRow);
			row.Cells.Add(pagerCell);
		}

		/// <summary>
		/// Once the base has created the cells, inputs inside bound and template fields are hooked
		/// to the dirty trackers, so SaveDirtyRows can later find which edited rows changed.
		/// </summary>
		protected override void InitializeRow(GridViewRow row, DataControlField[] fields)
		{
			base.InitializeRow(row, fields);
			foreach (TableCell cell in row.Cells) {
				DataControlFieldCell fieldCell = cell as DataControlFieldCell;
				if (fieldCell != null
					&& (fieldCell.ContainingField is BoundField || fieldCell.ContainingField is TemplateField)
					&& cell.Controls.Count > 0)
					this.AddRowsChangedHandlers(cell.Controls);
			}
		}

		/// <summary>
		/// After base binding, writes column markers and each template field's item template to
		/// debug.info.
		/// </summary>
		protected override void DataBind(bool raiseOnDataBinding)
		{
			base.DataBind(raiseOnDataBinding);
			debug.info("+columns");
			foreach (DataControlField column in this.Columns) {
				TemplateField templateField = column as TemplateField;
				if (templateField != null)
					debug.info("object - " + templateField.ItemTemplate);
			}
			debug.info("-columns");
		}

		/// <summary>
		/// Rows whose page index is in rowsToEdit get the Edit state added, which makes their
		/// fields render edit controls. Each row is linked to the popup menu when one is ready.
		/// </summary>
		protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
		{
			BXGridViewRow r = null;
			if (this.rowsToEdit.Contains(rowIndex))
				r = this.CreateBXRow(rowIndex, dataSourceIndex, rowType, rowState | DataControlRowState.Edit);
			if (r == null)
				r = this.CreateBXRow(rowIndex, dataSourceIndex, rowType, rowState);
			if (this.IsPopupMenuReady)
				r.PopupMenu = this.PopupCommandMenu;
			return r;
		}

		/// <summary>
		/// Outside design mode, data rows get IDs "row_&lt;index&gt;", the header "row_header" and
		/// the footer "row_footer". Pager and empty rows get no ID.
		/// </summary>
		protected virtual BXGridViewRow CreateBXRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
		{
			BXGridViewRow r = new BXGridViewRow(rowIndex, dataSourceIndex, rowType, rowState);
			if (!this.DesignMode)
				if (rowIndex >= 0 && rowType == DataControlRowType.DataRow)
					r.ID = "row_" + rowIndex;
				else if (rowType == DataControlRowType.Header)
					r.ID = "row_header";
				else if (rowType == DataControlRowType.Footer)
					r.ID = "row_footer";
			return r;
		}

		/// <summary>
		/// The field list in cell order, including the automatic selector and command fields.
		/// Header, sort, script and popup code index cells through it.
		/// </summary>
		internal protected List<DataControlField> ColumnsFullList;
		/// <summary>
		/// Builds the field list from the visible declared columns. The command field replaces the
		/// first CommandField or is inserted at 0, and the selector is then inserted at 0. With
		/// visible [Name, Price] and both features on, the result is [selector, command, Name,
		/// Price].
		/// </summary>
		protected override ICollection CreateColumns(PagedDataSource dataSource, bool useDataSource)
		{
			List<DataControlField> sfieldlist = new List<DataControlField>();
			foreach (DataControlField field in this.Columns)
				if (field.Visible)
					sfieldlist.Add(field);
			// ColumnsFullList holds the same list object that the inserts below modify, so it ends
			// up with the automatic fields in place.
			this.ColumnsFullList = sfieldlist;
			ICollection coll;
			if (this.AutoCommandField && this.IsPopupMenuReady) {
				BXCommandField bxc = new BXCommandField(this.Page);
				this._commandField = bxc;
				bxc.ButtonType = ButtonType.Link;
				bxc.ButtonType = ButtonType.Image;
				CommandField cmdf = null;
				int i = 0;
				for (; i < sfieldlist.Count; i++) {
					if (sfieldlist[i] is CommandField) {
						cmdf = (CommandField)sfieldlist[i];
						break;
					}
				}
				if (cmdf == null)
					sfieldlist.Insert(0, bxc);
				else
					sfieldlist[i] = bxc;
			}
			// A new selector field is created for each build. It takes over the check flags saved
			// from the previous field so that selections survive the rebuild.
			if (this.AutoSelectField) {
				BXSelectorField bxsf = new BXSelectorField(this);
				this._selField = bxsf;
				if (this.rowsCheckedList != null && this._selField != null)
					bxsf.LoadRowsCheckedList(this.rowsCheckedList);
				sfieldlist.Insert(0, bxsf);
			}
			coll = sfieldlist;
			return coll;
		}

		/// <summary>
		/// Carries the previous selector's flags across CreateColumns, which replaces _selField.
		/// </summary>
		private bool[] rowsCheckedList = null;

		/// <summary>
		/// Clears the pager caches and saves the selector flags before the base rebuild calls
		/// CreateColumns and InitializePager again.
		/// </summary>
		protected override int CreateChildControls(System.Collections.IEnumerable dataSource, bool dataBinding)
		{
			this.pagers.Clear();
			this.pagersDD.Clear();
			if (this._selField != null)
				this.rowsCheckedList = this._selField.RowsChecked;
			int c = base.CreateChildControls(dataSource, dataBinding);

			// Reset before the empty-grid build, so the footer's column count cannot use a header
			// left over from an earlier build.
			this.emptyHeader = null;
			if (c == 0) {
				this.CreateEmptyDataControls();
			}
			if (this.PagerAlwaysVisible)
				foreach (GridViewRow row in this.pagers)
					row.Visible = true;
			// With only the grid table present, the settings dialog is appended as the second
			// child, which Render draws separately.
			if (this.Controls.Count == 1)
				this.CreateSettingsDialog();
			return c;
		}

		/// <summary>
		/// Used when binding produced no rows. It rebuilds the table as pager, header, empty data
		/// row, footer and pager, raising OnRowCreated for each so they are styled like normal
		/// rows.
		/// </summary>
		private void CreateEmptyDataControls()
		{
			Table table = null;
			foreach (Control c in this.Controls)
				if (c is Table) {
					table = (Table)c;
					break;
				}
			if (table == null) {
				table = CreateChildTable();
				this.Controls.Clear();
				this.Controls.Add(table);
			}

			table.Rows.Clear();

			GridViewRow row = CreateRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);
			// A null paged data source makes the pager show only the rows-per-page selector.
			InitializePager(row, this.Columns.Count, null);
			OnRowCreated(new GridViewRowEventArgs(row));
			table.Rows.Add(row);

			DataControlField[] fields = new DataControlField[ColumnsFullList.Count];
			ColumnsFullList.CopyTo(fields, 0);
			// The header is built and stored in emptyHeader before the footer, because the footer
			// reads its cell count to set its column span.
			if (ShowHeader) {
				row = CreateRow(-1, -1, DataControlRowType.Header, DataControlRowState.Normal);
				InitializeRow(row, fields);
				OnRowCreated(new GridViewRowEventArgs(row));
				table.Rows.Add(row);
				this.emptyHeader = row;
			}

			row = CreateRow(-1, -1, DataControlRowType.EmptyDataRow, DataControlRowState.Normal);
			InitializeRow(row, fields);
			OnRowCreated(new GridViewRowEventArgs(row));
			table.Rows.Add(row);

			if (ShowFooter) {
				row = CreateRow(-1, -1, DataControlRowType.Footer, DataControlRowState.Normal);
				InitializeRow(row, fields);
				OnRowCreated(new GridViewRowEventArgs(row));
				table.Rows.Add(row);
			}
			row = CreateRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);
			InitializePager(row, this.Columns.Count, null);
			OnRowCreated(new GridViewRowEventArgs(row));
			table.Rows.Add(row);
		}

		// ============ CLIENT RENDERING =============== 

		/// <summary>Корректирует рендеринг базового контрола</summary>
		protected override void Render(HtmlTextWriter writer)
		{
			// Render-time styling is forced on each render, including ShowHeader=true, whatever
			// was set earlier.
			this.PrepareControlForRender();
			base.Render(writer);
			// Mono's GridView renders its table only, so the settings dialog beside it is
			// rendered here.
			for (int i = 1; i < this.Controls.Count; i++)
				this.Controls[i].RenderControl(writer);
			// The startup script calls window.<ClientID>_js.ResetCheckBoxes(), the same object
			// name that JSObjectName produces.
			if (this._selField != null)
				ScriptManager.RegisterStartupScript(this, this.GetType(), "resetCBXs" + this.ClientID,
					BXSelectorField.GetJSCBCheckOutScript(this.ClientID), true);
		}

		#region Rendering stuff
		private void PrepareControlForRender()
		{
			this.ForeColor = Color.FromArgb(0x33, 0x33, 0x33);
			this.BorderWidth = Unit.Pixel(0);
			this.BorderColor = Color.White;
			this.BorderStyle = BorderStyle.None;

			this.ShowHeader = true;
			this.CssClass = "list";
			this.Style[HtmlTextWriterStyle.FontSize] = "small";
			this.Style[HtmlTextWriterStyle.FontFamily] = "Arial";
			this.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";
		}

		/// <summary>Запись HTML  выделенности сортируемого столбца</summary>
		protected virtual void HighlightCellSortedColumn()
		{
			// Appends "sorted" to the sorted column's cell in each data or empty row.
			// SortColumnIndex is the cell index through ColumnsFullList, and -1 skips
			// highlighting.
			foreach (GridViewRow row in this.Rows)
				if (row.RowType == DataControlRowType.DataRow || row.RowType == DataControlRowType.EmptyDataRow)
					if (this.SortColumnIndex < row.Cells.Count && this.SortColumnIndex >= 0)
						row.Cells[this.SortColumnIndex].CssClass += " sorted";
		}

		#endregion

		/// <summary>
		/// Highlighting runs after the base has applied its styles to the hierarchy, so the added
		/// class is kept.
		/// </summary>
		protected override void PrepareControlHierarchy()
		{
			base.PrepareControlHierarchy();
			this.HighlightCellSortedColumn();
		}

		#endregion

		protected virtual void OnMultiOperationActionRun(UserMadeChoiceEventArgs e)
		{
			if (this.MultiOperationActionRun != null)
				this.MultiOperationActionRun(this, e);
		}

		/// <summary>
		/// On ShowConfirm, each checked row goes into edit mode unless RowEditing cancels it. Any
		/// other state ends the edit, saving changes only when the user chose Apply.
		/// </summary>
		protected virtual void OnMultiOperationRunEdit(UserMadeChoiceEventArgs e)
		{
			if (e.State == UserMadeChoiceEventArgs.ChoiceState.ShowConfirm) {
				this.rowsToEdit.Clear();
				foreach (int ri in this.GetSelectedRowsIndices()) {
					GridViewEditEventArgs editArgs = new GridViewEditEventArgs(ri);
					this.OnRowEditing(editArgs);
					if (!editArgs.Cancel)
						this.rowsToEdit.Add(editArgs.NewEditIndex);
				}
				if (this.Initialized)
					this.RequiresDataBinding = true;
			}
			else {
				if (e.UserChoice == UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand) {
					this.SaveDirtyRows();
				}
				this.dirtyRows.Clear();
				this.rowsToEdit.Clear();
				if (this.Initialized)
					this.RequiresDataBinding = true;
			}
		}

		/// <summary>
		/// Each tracker adds the indexes of rows it saw change to dirtyRows. Each of those rows is
		/// then updated through GridView.UpdateRow with validation off, and the set is emptied.
		/// </summary>
		public void SaveDirtyRows() {
			// Помечаем грязные строки
			foreach (BXGridViewDirtyfier fier in this.dirtyfiers) {
				fier.FillDirtyRows(this.dirtyRows);
			}
			
			// Обрабатываем грязные строки
			foreach (int ri in this.dirtyRows) {
				this.UpdateRow(ri, false);
			}
			// Помечаем чистыми все строки 
			this.dirtyRows.Clear();
		}
		/// <summary>
		/// Without ApplyForAll only checked rows are deleted. With ApplyForAll and DataSourceID
		/// binding, Delete is sent to the data source view with no keys or values, and the callback
		/// queues a rebind.
		/// </summary>
		protected virtual void OnMultiOperationRunDelete(UserMadeChoiceEventArgs e)
		{
			if (!e.ApplyForAll) {
				this.DeleteDirtyRows();
				return;
			}
			if (this.IsBoundUsingDataSourceID) {
				DataSourceView dsv = this.GetData();
				dsv.Delete(null, null, this.HandleDeleteAllCallback);
			}
		}

		/// <summary>
		/// Works only with DataSourceID binding and a selector column. Each checked position is
		/// deleted with GridView.DeleteRow, and one rebind follows.
		/// </summary>
		public void DeleteDirtyRows() {
			if (!this.IsBoundUsingDataSourceID)
				return;
			if (this._selField == null || this._selField.RowsChecked.Length == 0)
				return;
			List<int> deletedIndices = new List<int>();
			for (int i = 0; i < this._selField.RowsChecked.Length; i++) {
				if (this._selField.RowsChecked[i])
					deletedIndices.Add(i);
			}
			foreach (int ri in deletedIndices) {
				this.DeleteRow(ri);
			}
			if (this.Initialized)
				this.RequiresDataBinding = true;
		}

		/// <summary>
		/// Both delete callbacks only queue a rebind and report the error as handled.
		/// </summary>
		private bool HandleDeleteAllCallback(int affectedRows, Exception ex)
		{
			this.RequiresDataBinding = true;
			return true;
		}

		private bool HandleDeleteCallback(int affectedRows, Exception ex)
		{
			this.RequiresDataBinding = true;
			return true;
		}

		/// <summary>
		/// Central handler for multi-action toolbar choices. After the hash check, an Apply aimed
		/// at the popup panel finishes the inline edit. Otherwise the MultiOperationActionRun event
		/// runs first and can cancel, then the built-in inline and delete handling runs.
		/// </summary>
		protected virtual void ContextMenuToolBar_UserMadeChoice(object sender, UserMadeChoiceEventArgs e)
		{
			if (this.ValidateDataKeysHash && this.oldKeyHash != this.BuildDataKeysHash()) {
				this.CancelCommand();
				return;
			}
			// This is the second step of a popup "inline" command, which set the toolbar to Apply
			// with the PopupPanel target.
			if (this.ContextCommandToolBar.ToolBarType == BXMultiActionMenuToolbar.BarType.Apply
				&& this.ContextCommandToolBar.ApplyTarget == BXMultiActionMenuToolbar.ApplyTargetType.PopupPanel) {
				this.PopupCommandConfirm(e);
				return;
			}

			this.OnMultiOperationActionRun(e);


			// Inline runs in both states: ShowConfirm opens the edit, and a later confirm or
			// cancel closes it. Delete runs only once confirmed with Apply.
			if (e.CommandOfChoice.CommandName == "inline"
				&& !e.Cancel)
				this.OnMultiOperationRunEdit(e);
			if (e.CommandOfChoice.CommandName == "delete"
				&& e.State == UserMadeChoiceEventArgs.ChoiceState.Confirmed
				&& e.UserChoice == UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand
				&& !e.Cancel)
				this.OnMultiOperationRunDelete(e);
			if (e.State == UserMadeChoiceEventArgs.ChoiceState.ShowConfirm) {
				// котнрол озадачен подтверждением выбора пользователем выбранного им действия - запрещаем ему вносить другие изменения
				this.ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.Apply;
				this.ContextCommandToolBar.ApplyTarget = BXMultiActionMenuToolbar.ApplyTargetType.MultiActionToolBar;
				this.ContextCommandToolBar.ApplyCommandName = e.CommandOfChoice.CommandName;
			}
			// Checks are cleared last, after the edit and delete branches have read them.
			if (this._selField != null)
				this._selField.ClearRowsCheckedList();
		}

		/// <summary>
		/// Drops every pending selection, edit and dirty mark and rebinds, so a command with
		/// mismatched keys changes nothing.
		/// </summary>
		private void CancelCommand()
		{
			if (this._selField != null)
				this._selField.ClearRowsCheckedList();
			this.rowsToEdit.Clear();
			this.dirtyRows.Clear();
			if (this.Initialized)
				this.RequiresDataBinding = true;
		}

		/// <summary>
		/// Ends an inline edit started from the popup menu. Changed rows are saved if the user
		/// applied, then every row leaves edit mode and the toolbar returns to View.
		/// </summary>
		private void PopupCommandConfirm(UserMadeChoiceEventArgs e)
		{
			// Ознакомление со всеми грязными полями
			if (e.UserChoice == UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand)
				this.SaveDirtyRows();
			// Помечаем чистыми все строки
			this.dirtyRows.Clear();
			// Завершение редактирования данной строки и приведения всех строк в первоначальное (не грязное) состояние
			this.EditIndex = -1;
			this.rowsToEdit.Clear();
			if (this.IsMultiToolbarReady)
				this.ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.View;
			if (this.Initialized)
				this.RequiresDataBinding = true;
		}


		protected virtual void ContextMenuToolBar_PreRenderComplete(object sender, PreRenderCompleteEventArgs e)
		{
			this.PrepareContextMenuToolbarForRender(e);
		}

		/// <summary>
		/// Converts a toolbar click into a user choice. Items with a confirm bar start in
		/// ShowConfirm when the toolbar exists, and items without one go straight to Confirmed.
		/// Items disabled for "apply to all" are ignored in that mode, and a CommandArgument that
		/// is not a BXMamCommandItem throws.
		/// </summary>
		protected virtual void ContextMenuToolBar_CommandClick(object sender, CommandClickEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.CommandName)) {
				BXMamCommandItem item = null;
				if (e.CommandArgument != null)
					item = e.CommandArgument as BXMamCommandItem;
				if (item != null) {
					if (e.ApplyForAll && item.DisableForAll)
						return;
					UserMadeChoiceEventArgs ue;
					if (this.ContextCommandToolBar != null
						&& item.ShowConfirmBar)
						ue = new UserMadeChoiceEventArgs(UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand, UserMadeChoiceEventArgs.ChoiceState.ShowConfirm);
					else if (!item.ShowConfirmBar)
						ue = new UserMadeChoiceEventArgs(UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand, UserMadeChoiceEventArgs.ChoiceState.Confirmed);
					else
						return;
					ue.InitializeCommandArgs(e.CommandName, e.CommandArgument);
					ue.SetApplyForAll(e.ApplyForAll);
					this.ContextMenuToolBar_UserMadeChoice(sender, ue);
				} else {
					throw new InvalidOperationException("CommandArgument is null, instead of object of type ContextMenuToolbarItem during event command click processing.");
				}
			}
		}
		#endregion
		#endregion

		#region Settings support code

		/// <summary>
		/// Loads the stored settings for this page and ClientID once and caches them. In design
		/// mode nothing is loaded.
		/// </summary>
		protected virtual bool TryUserSettings()
		{
			if (this._userSettings == null && !this.DesignMode)
				this._userSettings = BXGridViewSettings.GetCurrentSettings(this.Page, this.ClientID);
			return this._userSettings != null;
		}

		/// <summary>
		/// When the settings yield a permutation of the original fields, Columns is rebuilt: the
		/// user's fields come first, visible and in the user's order, and the remaining originals
		/// are appended hidden. Originals [A, B, C] with user fields [C, A] become [C, A, B] with B
		/// hidden.
		/// </summary>
		protected virtual void ProcessUserColumnSettings()
		{
			if (this.TryUserSettings() && this._userSettings.MakeFieldsPermutation(this.originalFields)) {
				this.Columns.Clear();
				foreach (DataControlField dcf in this._userSettings.UserFields) {
					dcf.Visible = true;
					this.Columns.Add(dcf);
				}
				foreach (DataControlField dcf in this.originalFields)
					if (!this.Columns.Contains(dcf)) {
						dcf.Visible = false;
						this.Columns.Add(dcf);
					}
			}
		}

		#region Prepare Dialog
		protected bool SettingsDialogCreated = false;

		protected void EnsureSettingsDialog()
		{
			if (!this.SettingsDialogCreated)
				this.CreateSettingsDialog();
		}

		/// <summary>
		/// With partial rendering the dialog sits inside an UpdatePanel added to the grid.
		/// Otherwise it is added directly.
		/// </summary>
		protected virtual void CreateSettingsDialog()
		{
			if (!this.DesignMode && !string.IsNullOrEmpty(this.SettingsToolbarId)) {
				if (this.IsAjaxReady && this._ajaxScriptManager.EnablePartialRendering) {
					UpdatePanel up = new UpdatePanel();
					up.ContentTemplateContainer.Controls.Add(this.SettingsDialog);
					this.Controls.Add(up);
					// On later calls, when child controls are rebuilt, the dialog is re-added in a
					// new panel. The conditional update mode and the hidden, non-rendering start
					// are set only on the first call.
					if (this.SettingsDialogCreated)
						return;
					up.UpdateMode = UpdatePanelUpdateMode.Conditional;
					this.SettingsDialog.NoRendering = true;
					this.SettingsDialog.StartHidden = true;
				}
				else {
					this.Controls.Add(this.SettingsDialog);
				}
				this.SettingsDialogCreated = true;
			}
		}
		#endregion

		#region Load settings
		protected GridSettingsEventArgs _userSettings;

		/// <summary>
		/// Applies the stored page size when paging is on and the size is positive. A stored sort
		/// is applied only when no sort is set yet and a declared column has that sort expression;
		/// "desc" means Descending and anything else Ascending.
		/// </summary>
		protected virtual void LoadUserSettings()
		{
			if (this.TryUserSettings()) {
				if (this.AllowPaging && this._userSettings.PageSize > 0)
					this.PageSize = this._userSettings.PageSize;

				if (this.AllowSorting && string.IsNullOrEmpty(this.SortExpression)) {
					SortDirection s = SortDirection.Ascending;
					if (this._userSettings.SortOrder == "desc")
						s = SortDirection.Descending;
					if (this.Columns.Count >= 0) {
						foreach (System.Web.UI.WebControls.DataControlField field in Columns)
							if (field.SortExpression == this._userSettings.SortField)
								this.Sort(this._userSettings.SortField, s);
					}
				}

			}
		}
		#endregion

		#region Settings Events

		/// <summary>
		/// The settings button posts "showsettings$1" to the grid, which arrives here as command
		/// "showsettings" with argument "1" and makes the dialog render visibly.
		/// </summary>
		protected virtual void SettingsDialog_OnRowCommand(GridViewCommandEventArgs e)
		{
			if (e.CommandName == "showsettings" && e.CommandArgument.ToString() == "1" && this.SettingsDialog != null) {
				this.SettingsDialog.NoRendering = false;
				this.SettingsDialog.StartHidden = false;
			}
		}

		/// <summary>
		/// Every dialog command except "reset" hides the dialog again.
		/// </summary>
		protected virtual void SettingsDialog_CommandClick(object sender, CommandEventArgs e)
		{
			if (e.CommandName != "reset")
				this.SettingsDialog.StartHidden = true;
		}
		/// <summary>
		/// Columns are first rearranged with the previously loaded settings. The enclosing
		/// conditional UpdatePanel is refreshed, then the new settings are stored, applied again
		/// and a rebind is queued.
		/// </summary>
		protected virtual void SettingsDialog_SettingsChanged(object sender, GridSettingsEventArgs e)
		{
			this.ProcessUserColumnSettings();
			if (this.IsAjaxReady && this._ajaxUpdatePanel.UpdateMode == UpdatePanelUpdateMode.Conditional)
				this._ajaxUpdatePanel.Update();

			this._userSettings = e;
			this.ProcessUserColumnSettings();
			this.RequiresDataBinding = true;
		}

		/// <summary>
		/// Gives the dialog the declared fields and the visibility permutation captured in OnInit,
		/// so it works from the markup layout and not the user's current order.
		/// </summary>
		protected virtual void SettingsDialog_LoadFields(object sender, EventArgs e)
		{
			BXGridViewSettings s = sender as BXGridViewSettings;
			if (s == null)
				return;
			foreach (DataControlField f in this.originalFields)
				s.Fields.Add(f);
			s.DefaultFieldPermutation.AddRange(this.originalFieldPermutation);
			s.OptionsOfControlID = this.ClientID;
		}
		#endregion

		/// <summary>
		/// Adds a separator and a "Setup" button to the settings toolbar. Both are keyed by the
		/// grid ID, and the button's link posts the showsettings command.
		/// </summary>
		protected virtual void SettingsCommandToolBar_AddCommands(object sender, AddCommandsEventArgs e)
		{
			BXContextMenuToolbar tb = sender as BXContextMenuToolbar;
			if (tb == null)
				return;
			BXCmSeparator sep = new BXCmSeparator();
			BXCmImageButton b = new BXCmImageButton();
			b.CommandName = "setting";
			b.Text = this.GetMessage("ButtonText.Setup");
			b.CssClass = "context-button icon btn_settings";
			b.Title = this.GetMessage("ButtonTitle.Setup");
			b.GenerateUpdatePanel = true;
			b.Href = this.Page.ClientScript.GetPostBackClientHyperlink(this, "showsettings$1");
			e.AddCommands.Add(this.ID + "s1", sep);
			e.AddCommands.Add(this.ID + "settings", b);
		}
		#endregion

		/// <summary>
		/// The index is looked up first among the original fields and then in Columns beyond them.
		/// Negative or out-of-range indexes are ignored, and keys are appended even if already
		/// present.
		/// </summary>
		public void AddColumnKeys(int columnIndex, params string[] keys)
		{
			if (columnIndex < 0)
				return;
			DataControlField field = null;
			if (columnIndex < this.originalFields.Count)
				field = this.originalFields[columnIndex];
			else if (columnIndex < this.Columns.Count)
				field = this.Columns[columnIndex];
			if (field == null)
				return;
			if (!this.columnKeys.ContainsKey(field))
				this.columnKeys.Add(field, new List<string>());
			this.columnKeys[field].AddRange(keys);
		}
		public void AddColumnKeys(DataControlField column, params string[] keys)
		{
			if (column == null)
				return;
			if (!this.columnKeys.ContainsKey(column))
				this.columnKeys.Add(column, new List<string>());
			this.columnKeys[column].AddRange(keys);
		}

		/// <summary>
		/// Collects data keys for visible columns: a BoundField gives its DataField, and other
		/// fields give keys registered by AddColumnKeys. Registered keys are not used for bound
		/// fields.
		/// </summary>
		public string[] GetVisibleColumnsKeys()
		{
			List<string> keys = new List<string>();
			foreach (DataControlField column in this.Columns) {
				if (column.Visible) {
					if (column is BoundField)
						keys.Add(((BoundField)column).DataField);
					else if (this.columnKeys.ContainsKey(column))
						keys.AddRange(this.columnKeys[column]);
				}
			}
			List<string> uniqueKeys = new List<string>();
			List<string> lcUniqueKeys = new List<string>();
			// Removes duplicates case-insensitively after trimming and keeps the first spelling.
			// ["Name", " name ", "ID", ""] gives ["Name", "ID"].
			foreach (string columnKey in keys) {
				if (columnKey == null)
					continue;
				string lcColumnKey = columnKey.Trim().ToLowerInvariant();
				if (!string.IsNullOrEmpty(lcColumnKey) && !lcUniqueKeys.Contains(lcColumnKey)) {
					uniqueKeys.Add(columnKey.Trim());
					lcUniqueKeys.Add(lcColumnKey);
				}
			}
			return uniqueKeys.ToArray();
		}
		#region column controls

		#region BXGridView.DataControlImageButton - certainly waste code

		/// <summary>Тips не вижу смысла в клиентском режиме, но нужен для корректного срабатывания события команд</summary>
		[SupportsEventValidation]
		internal sealed class DataControlImageButton : ImageButton
		{
			/// <summary>
			/// Fields and callback handling here match DataControlLinkButton, without the colour
			/// lookup.
			/// </summary>
			private bool _enableCallback;
			private string _callbackArgument;
			private IPostBackContainer _container;


			internal DataControlImageButton(IPostBackContainer container)
			{
				this._container = container;
			}

			internal void EnableCallback(string argument)
			{
				this._enableCallback = true;
				this._callbackArgument = argument;
			}

			protected sealed override PostBackOptions GetPostBackOptions()
			{
				if (this._container != null)
					return this._container.GetPostBackOptions(this);
				return base.GetPostBackOptions();
			}

			protected override void Render(HtmlTextWriter writer)
			{
				this.SetCallbackProperties();
				base.Render(writer);
			}

			private void SetCallbackProperties()
			{
				if (this._enableCallback) {
					ICallbackContainer container = this._container as ICallbackContainer;
					if (container != null) {
						string str = container.GetCallbackScript(this, this._callbackArgument);
						if (!string.IsNullOrEmpty(str))
							base.OnClientClick = str;
					}
				}
			}

			/// <summary>
			/// This image button never validates, even without a container, and setting the
			/// property always throws.
			/// </summary>
			public override bool CausesValidation {
				get {
					return false;
				}
				set {
					throw new NotSupportedException("CannotSetValidationOnDataControlButtons");
				}
			}
		}
		#endregion

		#region BXGridView.BXCommandField
		/// <summary>
		/// The automatic command column. Each data cell holds one anchor with a down-arrow image.
		/// PreparePopupCmdPanelForRender later finds that anchor and makes it open the row's popup
		/// menu.
		/// </summary>
		internal sealed class BXCommandField : CommandField
		{
			private Page _pageContainer;
			public BXCommandField(Page myPage)
				: base()
			{
				_pageContainer = myPage;
			}

			#region Methods
			/// <summary>Задает кнопку стандартизированной команды</summary>
			private void AddEditButtonToCell(DataControlFieldCell cell)
			{
				// Builds table > row > cell > anchor > image. PreparePopupCmdPanelForRender
				// reaches the anchor through Controls[0], Rows[0].Cells[0].Controls[0], so this
				// layout must stay as it is.
				HtmlTable ct = new HtmlTable();
				HtmlTableRow cr = new HtmlTableRow();
				HtmlTableCell cc = new HtmlTableCell();
				ct.CellPadding = 0;
				ct.CellSpacing = 0;

				ct.Rows.Add(cr);
				cr.Cells.Add(cc);

				HtmlAnchor a = new HtmlAnchor();
				HtmlImage i = new HtmlImage();

				a.Controls.Add(i);
				cc.Controls.Add(a);

				cell.Controls.Add(ct);

				this.PrepareControlHierarchy(cc);
			}
			/// <summary> адает кнопку необычной команды</summary>
			private void PrepareControlHierarchy(HtmlTableCell c)
			{
				// The anchor does nothing by itself; its onclick is added later. Outside design
				// mode the themed image path is made absolute.
				HtmlAnchor a = (HtmlAnchor)(c.Controls[0]);
				HtmlImage i = (HtmlImage)(a.Controls[0]);
				a.Attributes["class"] = "action context-button icon";
				a.HRef = "javascript:void(0);";

				a.Title = HttpUtility.HtmlEncode(Nordenex.Services.BXLoc.GetModuleMessage("main", "GridView.CellControlTitle.Actions"));
				a.Attributes["hidefocus"] = "true";

				i.Attributes["class"] = "arrow";
				i.Alt = "";
				i.Src = BXThemeHelper.SimpleCombineWithCurrentThemePath("images/list/arr_down.gif");
				if (!DesignMode)
					i.Src = System.Web.VirtualPathUtility.ToAbsolute(i.Src);
			}

			/// <summary> добавляет метод заливки клеток </summary>
			public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType, DataControlRowState rowState, int rowIndex)
			{
				// The base content is cleared, so no standard command buttons render. The header
				// gets an icon panel and data cells get the popup anchor.
				if (cell == null) return;
				base.InitializeCell(cell, cellType, rowState, rowIndex);
				cell.Controls.Clear();
				cell.HorizontalAlign = HorizontalAlign.Center;
				cell.VerticalAlign = VerticalAlign.Middle;
				cell.Width = Unit.Parse("50px");

				if (cellType == DataControlCellType.Header) {
					Panel p = new Panel();
					p.CssClass = "act_head context-button icon";
					cell.Controls.Add(p);
					cell.Style[HtmlTextWriterStyle.Margin] = "0px";
					cell.Style[HtmlTextWriterStyle.Padding] = "0px";
				}
				if (cellType == DataControlCellType.DataCell) {
					this.AddEditButtonToCell(cell);

					cell.HorizontalAlign = HorizontalAlign.Center;
					cell.VerticalAlign = VerticalAlign.Middle;
				}
			}
			#endregion
			#region Properties
			/// <summary> ссылка "редактировать"</summary>


			public override bool ShowEditButton {
				// Reports true and forces the base flag on, so the field behaves as an
				// edit-capable command field. Setting it throws.
				get {
					if (!base.ShowEditButton)
						base.ShowEditButton = true;
					return true;
				}
				set {
					throw new NotSupportedException();
				}
			}

			// Заблокированные ссылки : 
			/// <summary>ссылка "вставить" </summary>


			public override bool ShowInsertButton {
				// Insert, select, delete and cancel buttons are always off, and setting any of
				// them throws.
				get {
					return false;
				}
				set {
					throw new NotSupportedException();
				}
			}
			/// <summary>ссылка "выбрать строку" </summary>


			public override bool ShowSelectButton {
				get {
					return false;
				}
				set {
					throw new NotSupportedException();
				}
			}
			/// <summary>ссылка "удалить"</summary>


			public override bool ShowDeleteButton {
				get {
					return false;
				}
				set {
					throw new NotSupportedException();
				}
			}
			/// <summary>ссылка "отменить" </summary>


			public override bool ShowCancelButton {
				get {
					return false;
				}
				set {
					throw new NotSupportedException();
				}
			}

			#endregion
		}
		#endregion

		#region BXGridView.BXSelectorField

		/// <summary>
		/// The checkbox selector column. It keeps one flag per row position, which survives
		/// rebuilds through LoadRowsCheckedList, and it wires client-side selection scripts.
		/// </summary>
		internal sealed class BXSelectorField : DataControlField
		{
			#region Fields
			/// <summary>Checkbox контекст</summary>
			private List<CheckBox> _items;
			/// <summary>Родитель</summary>
			private BXGridView _container;
			/// <summary>Состояние header. Отмечен? Да? Нет?</summary>
			private bool _headerChecked;
			#endregion

			#region Built-in system Methods
			// Сделать копию BXSelectorField
			protected override DataControlField CreateField()
			{
				// Copies made by the framework are bound to the same grid.
				return new BXSelectorField(this._container);
			}
			#endregion
			#region Properties
			/// <summary>Создает или возвращает список чекбоксов</summary>
			public List<CheckBox> Items {
				get {
					if (this._items != null) return this._items;
					this._items = new List<CheckBox>();
					return this._items;
				}
			}
			/// <summary>Да или нет - отмечен header</summary>
			public bool HeaderCheckBoxChecked {
				get {
					return this._headerChecked;
				}
			}

			private bool[] _rowsChecked;

			/// <summary>Создает или возвращает список состояний чекбоксов</summary>
			public bool[] RowsChecked {
				// Allocated lazily with one false flag per row, or PageSize flags when there are
				// no rows but paging is on. If the grid gains rows, the array is replaced and
				// earlier flags are lost. It returns null when there are no rows and paging is
				// off.
				get {
					if (this._container == null)
						throw new InvalidOperationException();
					if (this._container != null) {
						// Если список состояний чекбоксов еще не сформирован
						if (this._rowsChecked == null || this._rowsChecked.Length < this._container.Rows.Count) {
							int len = 0;
							if (this._container.Rows.Count > 0)
								len = this._container.Rows.Count;
							else if (this._container.AllowPaging)
								len = this._container.PageSize;
							if (len > 0) {
								this._rowsChecked = new bool[len];
								for (int i = 0; i < len; i++)
									this._rowsChecked[i] = false;
							}
						}
					}
					return this._rowsChecked;

				}
			}
			#endregion

			#region Methods
			/// <summary>Очищает массив состояний чекбоксов (для следующего запроса к грид)</summary>
			public void ClearRowsCheckedList()
			{
				// Resets the flags in place and keeps the array length.
				if (this._rowsChecked != null)
					for (int i = 0; i < this._rowsChecked.Length; i++)
						this._rowsChecked[i] = false;
			}
			/// <summary>Устанавливает новый состояния массив состояний чекбоксов перед рендерингом</summary>
			public void LoadRowsCheckedList(bool[] list)
			{
				// Adopts the caller's array as is. CreateColumns uses this to move flags to the
				// new field.
				this._rowsChecked = list;
			}
			#endregion

			#region construction
			/// <summary>
			/// A grid is required, because RowsChecked and the scripts read it.
			/// </summary>
			public BXSelectorField(BXGridView Parent)
				: base()
			{
				_container = Parent;
				if (_container == null)
					throw new InvalidOperationException();
			}
			#region Cell Construct and methods

			/// <summary>Создает и встраивает контрол в ячейку таблицы</summary>
			public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType, DataControlRowState rowState, int rowIndex)
			{
				// Header and data cells each get a checkbox, added to Items in creation order, and
				// footer cells get none. The header checkbox is named "headercb" so it can be told
				// apart.
				base.InitializeCell(cell, cellType, rowState, rowIndex);
				if (cellType != DataControlCellType.Footer) {
					CheckBox chk = new CheckBox();
					chk.CheckedChanged += new EventHandler(this.OnCheckboxValueChanged);
					chk.ToolTip = HttpUtility.HtmlEncode(Nordenex.Services.BXLoc.GetModuleMessage("main", "GridView.CellControlToolTip.Cancel"));

					if (cellType == DataControlCellType.Header)
						chk.ID = "headercb";
					cell.Controls.Add(chk);

					cell.Width = Unit.Parse("25px");
					cell.HorizontalAlign = HorizontalAlign.Center;

					this.Items.Add(chk);
				}
			}
			/// <summary>
			/// Records a row checkbox's state in RowsChecked. The header checkbox only sets
			/// _headerChecked.
			/// </summary>
			private void OnCheckboxValueChanged(object sender, EventArgs args)
			{
				if (this.Items.Count == 0 || this.RowsChecked == null)
					return;

				int identRow = 0;
				if (this.ShowHeader)
					identRow = 1;

				CheckBox cb = sender as CheckBox;
				if (cb != null) {
					// header
					if (cb.ID == "headercb") {
						this._headerChecked = true;
						return;
					}
					else {
						// Items[0] is the header checkbox, so the offset maps list positions to
						// rows: Items[1] is row 0 and Items[3] is row 2.
						int min = this.Items.IndexOf(cb) - identRow;
						if (min < this.RowsChecked.Length)
							this.RowsChecked[min] = cb.Checked;
					}
				}
			}
			#endregion
			#endregion

			/// <summary>
			/// Must use the same "&lt;ClientID&gt;_js" name that JSObjectName gives.
			/// </summary>
			public static string GetJSCBCheckOutScript(string gvClientID)
			{
				return string.Format("window.{0}_js.ResetCheckBoxes();", gvClientID);
			}

			/// <summary>Создает специальное колбэк окружение для каждого чекбокса</summary>
			public void PrepareRowsForRender(BXGridView gv, WebControl statusWindow)
			{
				// Wires the header checkbox to ToggleSelectionAll and each data row's checkbox to
				// ToggleSelection(row index), then registers the setup script. It does nothing
				// unless AutoSelectField is on and a header checkbox exists.
				CheckBox headerVirtualCheckbox = null;
				if (!gv.AutoSelectField)
					return;
				int min = gv.FindIndexOfColumn(this);

				if (this.Items.Count > 0 && this.Items[0].ID == "headercb")
					headerVirtualCheckbox = this.Items[0];

				if (headerVirtualCheckbox != null) {
					string jsObj = gv.JSObjectName;
					string asName = "BXGVRows_" + jsObj + "_slfld";
					// The startup-script key guards against wiring the same grid twice in one
					// request.
					if (!gv.Page.ClientScript.IsStartupScriptRegistered(this.GetType(), asName)) {
						headerVirtualCheckbox.Attributes["onclick"] = string.Format("window.{0}.ToggleSelectionAll(this.checked);", jsObj);
						for (int i = 0; i < gv.Rows.Count; i++)
						{
							GridViewRow row = gv.Rows[i];
							// The selector checkbox is the first control in the selector's cell,
							// at the column index found in ColumnsFullList.
							CheckBox checkbox = row.Cells[min].Controls[0] as CheckBox;
							if (row.RowType == DataControlRowType.DataRow || row.RowType == DataControlRowType.EmptyDataRow) {
								if (checkbox != null) {
									checkbox.Attributes.Add("onclick", string.Format("window.{0}.ToggleSelection({1});", jsObj, i));
								}
							}
						}
						ScriptManager.RegisterStartupScript(gv, this.GetType(), asName,
							this.JSSetupSelectors(gv, statusWindow), true);
					}
				}
			}
			/// <summary>
			/// Passes the client IDs of the select-all checkbox and of the checked-count label, so
			/// the client can read the header state and update the count.
			/// </summary>
			internal string JSSetupSelectors(BXGridView gv, WebControl statusWindow)
			{
				CheckBox headerVirtualCheckbox = null;
				string jsObj = gv.JSObjectName;
				if (this.Items.Count > 0 && this.Items[0].ID == "headercb")
					headerVirtualCheckbox = this.Items[0];

				StringBuilder b = new StringBuilder();
				if (headerVirtualCheckbox != null) {
					b.AppendFormat("window.{0}.RowsGlobalSelectorId='{1}';\n", jsObj, headerVirtualCheckbox.ClientID);
				}
				if (statusWindow != null) {
					b.AppendFormat("window.{0}.StatusWindowId='{1}';\n", jsObj, statusWindow.ClientID);
				}
				return b.ToString();
			}
		}
		#endregion
		#endregion

		#region Handled events
		/// <summary>
		/// Lets nested helpers such as the data view request a rebind.
		/// </summary>
		internal void RequireDataBinding()
		{
			this.RequiresDataBinding = true;
		}
		#endregion

		#region data source operation
		/// <summary>
		/// The only view name. GetViewNames returns this shared list.
		/// </summary>
		private static readonly List<string> viewNames = new List<string>(new string[] { "DefaultView" });

		public event EventHandler DataSourceChanged;
		/// <summary>
		/// Accepts "" or "DefaultView" in any case and throws for null or any other name. The view
		/// is created once per grid.
		/// </summary>
		public DataSourceView GetView(string viewName)
		{
			if (viewName == null || (viewName.Length != 0 && !viewName.Equals("DefaultView", StringComparison.InvariantCultureIgnoreCase)))
				throw new ArgumentException("Illegal viewName. Must be \"DefaultView\"", "viewName");
			if(this.view == null)
				this.view = new BXGridViewDataView(this, "DefaultView", this);
			return this.view;
		}

		public ICollection GetViewNames()
		{
			return viewNames;
		}

		/// <summary>
		/// Raises DataSourceChanged for subscribers.
		/// </summary>
		public void MarkAsChanged()
		{
			if (this.DataSourceChanged != null)
				this.DataSourceChanged(this, EventArgs.Empty);
		}

		#endregion

		/// <summary>
		/// Sends only the row list to the existing client object. It is registered on the page
		/// under a separate key so it runs after a partial update.
		/// </summary>
		public void PrepareClientScriptAfterAsync() {
			string jsObj = this.JSObjectName;
			string asName = "BXGVRows_" + jsObj;
			string jsonRows = this.JSSerializeRows2JSON();
			StringBuilder b = new StringBuilder();
			b.AppendFormat("window.{0}.SetRows([\n{1}\n]);\n", jsObj, jsonRows);
			ScriptManager.RegisterStartupScript(this.Page, this.GetType(), asName + "Asnc1", b.ToString(), true);
		}

		/// <summary>
		/// Builds the client BXGridView object and wires row hover, context menu and double-click
		/// scripts, at most once per request per script key. It then links the settings dialog and
		/// sets up the selector.
		/// </summary>
		protected virtual void PrepareControlClientScript()
		{
			StringBuilder b = new StringBuilder();
			string jsObj = this.JSObjectName;
			string asName = "BXGVRows_" + jsObj;
			string jsonRows = this.JSSerializeRows2JSON();
			// The block key doubles as a once-per-request guard, so the row attributes are not
			// added twice.
			if (!this.Page.ClientScript.IsClientScriptBlockRegistered(this.GetType(), asName)) {
				for (int i = 0; i < this.Rows.Count; i++) {
					BXGridViewRow r = (BXGridViewRow)this.Rows[i];
					if (r.RowType == DataControlRowType.DataRow || r.RowType == DataControlRowType.EmptyDataRow) {
						r.Attributes.Add("onmouseover", string.Format("window.{0}.MouseOver({1});", jsObj, r.RowIndex));
						r.Attributes.Add("onmouseout", string.Format("window.{0}.MouseOut({1});", jsObj, r.RowIndex));
						if (r.PopupMenu != null) {
							// Row context menus are left off while the toolbar is in Apply mode,
							// which blocks other commands during a confirm step.
							if (this.ContextCommandToolBar == null
								|| this.ContextCommandToolBar.ToolBarType != BXMultiActionMenuToolbar.BarType.Apply) {
								string jsonCommandsList = r.JSONSerializeCommandsList();
								if (string.IsNullOrEmpty(jsonCommandsList))
									jsonCommandsList = "null";
								r.Attributes.Add("oncontextmenu",
									string.Format("return {0}.MouseRClk({1}, '{2}', {3}, event, {4});",
									jsObj, r.RowIndex, this.ClientID, r.PopupMenu.JSObject, jsonCommandsList));
								// A double-click runs the first enabled default command among the
								// row's allowed user commands.
								CommandItem defaultCmd = null;
								foreach (CommandItem ci in this.GetCommandItemsForRow(r)) {
									if (ci.Default && !ci.Disabled) {
										defaultCmd = ci;
										break;
									}
								}
								if (defaultCmd != null) {
									r.Attributes.Add("ondblclick",
										string.Format("{0}.PrepareClick({1}, '{2}', {3}); {4}",
										jsObj, r.RowIndex, this.ClientID, r.PopupMenu.JSObject,
										r.PopupMenu.BuildOnClickScript(defaultCmd)));
								}
							}
						}
					}
				}

				// The client object is created from the same row list that SetRows receives, so
				// both read ROWNAME and CBNAME.
				b.AppendFormat("\n window.{0} = new BXGridView([", jsObj);
				b.AppendLine(jsonRows);
				b.AppendLine("]);");

				// Если это асинхронный пост бак - начинаем переинициализировать весь скрипт
				if (this.IsAjaxReady && this._ajaxScriptManager.IsInAsyncPostBack) {
					// The rows are re-sent only for async postbacks started by this grid, its
					// popup menu or its toolbar, or when RequiresScriptDataBinding is set.
					if (this.IsAsyncStarter || this.RequiresScriptDataBinding
						|| (this.PopupCommandMenu != null && this.PopupCommandMenu.IsAsyncStarter)
						|| (this.ContextCommandToolBar != null && this.ContextCommandToolBar.IsAsyncStarter))
						this.PrepareClientScriptAfterAsync();
				}

				ScriptManager.RegisterClientScriptBlock(this, this.GetType(), asName, b.ToString(), true);
			}
			// Gives the grid's client object a reference to the settings dialog's client object.
			if (this.SettingsCommandToolBar != null) {
				ScriptManager.RegisterStartupScript(this, this.GetType(), "linkupSettingsDialog" + this.ClientID,
					string.Format("window.{0}.ISettingsDialog = window.{1};",
						this.JSObjectName, this.SettingsDialog.GetJSObjectName()), true);
			}
			if (this._selField != null)
				this._selField.PrepareRowsForRender(this, this._selRowsStatus);
		}

		/// <summary>
		/// With an allowed list, yields user commands in that list's order, matching IDs
		/// case-insensitively and taking the first match for each ID. Without a list, yields every
		/// user command of the menu.
		/// </summary>
		private IEnumerable<CommandItem> GetCommandItemsForRow(BXGridViewRow r) {
			if (r.AllowedCommandsList != null) {
				foreach (string stringCommand in r.AllowedCommandsList) {
					if (string.IsNullOrEmpty(stringCommand))
						continue;
					foreach (CommandItem fullItem in r.PopupMenu.Commands) {
						if (fullItem.ItemCommandType == CommandItem.CommandType.User
							&& stringCommand.Equals(fullItem.UserCommandId, StringComparison.InvariantCultureIgnoreCase)) {
							yield return fullItem;
							break;
						}
					}
				}
			}
			else {
				foreach (CommandItem fullItem in r.PopupMenu.Commands)
					if (fullItem.ItemCommandType == CommandItem.CommandType.User)
						yield return fullItem;
			}
		}

		/// <summary>
		/// Emits one object per row, separated by commas. CBNAME is the client ID of the row's
		/// selector checkbox, or "" when there is no selector column.
		/// </summary>
		protected virtual string JSSerializeRows2JSON()
		{
			StringBuilder b = new StringBuilder();
			int cbx = -1;
			if (this._selField != null) {
				cbx = this.FindIndexOfColumn(this._selField);
			}
			for (int iRow = 0; iRow < this.Rows.Count; iRow++) {
				GridViewRow row = this.Rows[iRow];
				string cbid = "";
				// The selector checkbox is the first control in its cell, as created in
				// BXSelectorField.InitializeCell.
				if (cbx >= 0)
					cbid = row.Cells[cbx].Controls[0].ClientID;
				b.AppendLine("{");
				b.AppendFormat("'ROWNAME':'{0}', 'CBNAME':'{1}'", row.ClientID, cbid);
				b.AppendLine("}");

				if (iRow + 1 < this.Rows.Count)
					b.Append(",");
			}
			return b.ToString();
		}
		/// <summary>
		/// Returns a script linking the toolbar's client object, or "" when the toolbar or the
		/// selector column is missing.
		/// </summary>
		protected virtual string JSSetupMultibarLink()
		{
			if (this.ContextCommandToolBar != null && this._selField != null) {
				return (string.Format("window.{0}.IContextToolbar = window.{1};\n", this.JSObjectName,
					this.ContextCommandToolBar.GetJSObjectName()));
			}
			return "";
		}

		/// <summary>
		/// Runs when the toolbar finishes pre-render. It adds to the "apply to all" checkbox's
		/// onclick and links the toolbar to the grid on the client.
		/// </summary>
		protected virtual void PrepareContextMenuToolbarForRender(PreRenderCompleteEventArgs e)
		{
			if (this.ContextCommandToolBar != null
				&& this._selField != null
				&& !this.Page.ClientScript.IsStartupScriptRegistered(this.GetType(), "BXContextMenuToolbarStartFromGridView")) {
				if (e.ForAllCB != null) {
					string script = string.Format("window.{0}.MultiActionCBValueChanged(this);", this.JSObjectName);
					System.Web.UI.AttributeCollection c = e.ForAllCB.Attributes;
					// Appends to the existing onclick script so the toolbar's own handler still
					// runs.
					c["onclick"] = c["onclick"] + script;
				}
				ScriptManager.RegisterStartupScript(this, this.GetType(), "linkupMultibar" + this.ClientID,
						this.JSSetupMultibarLink(), true);
			}
		}

		/// <summary>
		/// Makes each row's command anchor open the popup panel with that row's allowed commands,
		/// and publishes per-row user data under the client object.
		/// </summary>
		protected virtual void PreparePopupCmdPanelForRender()
		{
			if (this.IsPopupMenuReady && this._commandField != null) {
				int cmdf = this.FindIndexOfColumn(this._commandField);
				if (cmdf == -1)
					return;
				List<Dictionary<string, object>> userDataList = new List<Dictionary<string, object>>();

				for (int i = 0; i < this.Rows.Count; i++) {
					BXGridViewRow r = (BXGridViewRow)this.Rows[i];
					// A null is added for rows without user data, so the client array stays
					// aligned with row indexes.
					userDataList.Add(r.userDataCreated ? r.UserData : null);
					BXPopupPanel p = r.PopupMenu;

					if (p != null) {
						TableCell c = r.Cells[cmdf];
						if (c != null && c.Controls.Count != 0) {
							// These casts follow the table > row > cell > anchor layout built by
							// BXCommandField.AddEditButtonToCell.
							HtmlTable t = (HtmlTable)c.Controls[0];
							HtmlControl hc = (HtmlControl)t.Rows[0].Cells[0].Controls[0];
							string jsonCommandsList = r.JSONSerializeCommandsList();
							if (string.IsNullOrEmpty(jsonCommandsList))
								jsonCommandsList = "null";
							string onclick = string.Format("{0}.CommandButtonClick(this, {1}, '{2}', {3}, {4});",
								this.JSObjectName, i, this.ClientID, p.JSObject,
								jsonCommandsList);
							hc.Attributes["onclick"] = onclick;
						}
					}
				}

				// The user data array is registered as a script block keyed by ClientID, so each
				// grid on a page has its own.
				if (this.PopupCommandMenu != null) {
					ScriptManager.RegisterClientScriptBlock(this, typeof(BXGridView), "UserRowData" + this.ClientID,
						string.Format("window.{0}.userData = {1};",
						this.JSObjectName, BXJSUtility.BuildJSArray(userDataList)), true);
				}
			}
		}
	}
}
