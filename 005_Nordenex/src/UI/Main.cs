/*
 * Implements a server-side popup dialog control that builds a fixed panel tree once in its
 * constructor (title bar with close link, description area, content panel and save/cancel/reset
 * buttons) and attaches it under a root panel when child controls are created. During OnInit it
 * restores the hidden or visible state from a posted hidden field, and in PreRender it registers
 * client scripts that create a JavaScript dialog object and show it when it should start visible.
 * Render applies styles, localized captions and visibility rules before output, and button
 * commands are forwarded to the CommandClick event. A small master page class exposes a title
 * label and localized messages.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Nordenex;
using Nordenex.UI;
using System.Text;
using Nordenex.Services.Text;
using Nordenex.Services.Js;

using Nordenex.Services;
    using System.ComponentModel;
    using System.Web.UI.Design;
namespace Nordenex.UI
{
	[ToolboxData("<{0}:BXPopupDialog runat=\"server\"></{0}:BXPopupDialog>")]
	[DefaultEvent("CommandClick")]
    [DefaultProperty("Controls")]
	public class BXPopupDialog : WebControl, ICompositeControlDesignerAccessor
	{
        /// <summary>
        /// Root container of the dialog; as a naming container it prefixes the client ids of the
        /// header, content and button controls placed under it.
        /// </summary>
        internal class BXContainerPanel : Panel, INamingContainer
        {
            protected override void OnPreRender(EventArgs e)
            {
                // In the designer this marks the root as editable region 0 so the design surface
                // can host content inside it; at runtime no attribute is added.
                if (this.DesignMode) this.Attributes[DesignerRegion.DesignerRegionAttributeName] = "0";
            }
        }

        [ParseChildren(false), PersistChildren(true)]
        internal class BXContentPanel : Panel, INamingContainer
        {
            /// <summary>
            /// The fixed ID 'cp' gives the content panel a stable id inside the root container, so
            /// client ids of controls in the content stay the same across requests.
            /// </summary>
            public BXContentPanel()
            {
                this.ID = "cp";
            }

            /// <summary>
            /// Exposed as the inner default property so markup placed inside the content element is
            /// parsed into this collection and persisted by the designer.
            /// </summary>
            [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
            [PersistenceMode(PersistenceMode.InnerDefaultProperty)]
            public override ControlCollection Controls
            {
                get { return base.Controls; }
            }
        }

		/// <summary>
		/// All panels are created once per instance, in the constructor via CreateControlHierarchy;
		/// CreateChildControls only attaches these same instances, so content added before that
		/// survives a rebuild.
		/// </summary>
		Panel _content = new BXContentPanel();
        Panel _header, _info, _buttons;
		internal BXContainerPanel _root;
        internal Button _saveButton, _cancelButton;
        Button _resetButton;
        HyperLink _closeButton;
		/// <summary>
		/// highlightContent defaults to true and, like bringToTop, is a plain field rather than
		/// view state, so it holds only what markup or code sets during the current request.
		/// </summary>
		bool highlightContent = true, bringToTop;
        /// <summary>
        /// startHidden encodes StartHidden: null or empty means hidden, 'false' means shown, and
        /// this string is also the value carried through the hidden form field; startHiddenOriginal
        /// holds StartHidden as it stood at the end of OnInit.
        /// </summary>
        string startHidden;
        bool startHiddenOriginal;

        /// <summary>
        /// Показать описательную информацию
        /// </summary>
		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        public bool ShowDescription
        {
            get { return _showDescription; }
            set { _showDescription = value; }
        }

        /// <summary>
        /// Жирный заголовок описательной информации
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string DescriptionTitle
        {
            get { return _descTitle; }
            set { _descTitle = value; }
        }
        /// <summary>
        /// Текст описательной информации
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string DescriptionText
        {
            get { return _descText; }
            set { _descText = value; }
        }
        /// <summary>
        /// Примечание под описательной информацией
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string DescriptionNoteHtml
        {
            get { return _descNote; }
            set { _descNote = value; }
        }
        /// <summary>
        /// Иконка, отображаемая слева от текста примечания
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string DescriptionIcon
        {
            get { return _descIcon; }
            set { _descIcon = value; }
        }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(false)]
        public string ErrorMessage
        {
            // Never returns null: an unset message reads as empty, which the description and error
            // visibility checks rely on.
            get { return errorMessage ?? string.Empty; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// The dialog's ID is stored on the root panel, so naming the dialog names the root
        /// element.
        /// </summary>
        public override string ID
        {
            get { return _root.ID; }
            set { _root.ID = value; }
        }

        [Browsable(false)]
        public override string ClientID
        {
            // Built by hand from the naming container's client id, the separator and ID; with a
            // naming container 'ctl00', ID 'dlg' and the default '_' separator this gives
            // 'ctl00_dlg', and GetJSObjectName then yields 'ctl00_dlg_js'.
            get { return NamingContainer.ClientID + ClientIDSeparator + ID; }
        }

        /// <summary>
        /// Для перегрузки в наследниках, которые хотят автоматом использовать левую зону под описательную информацию
        /// Данный метод вызывается в <see cref="CreateControlHierarchy"/> после того, как _root был создан.
        /// По умолчанию - создается панель _info с описательной информацией.
        /// </summary>
        protected virtual void CreateDescriptionPanel()
        {
            // Builds nothing when no root exists; the constructor creates _root before
            // CreateControlHierarchy runs, so the constructor path does build the panel.
            if (_root == null)
                return;

            _info = new Panel();
            _info.CssClass = "description";

            // Fixed layout: an icon div with a 32x16 image, a paragraph holding a bold title, a
            // text paragraph, a note paragraph and an error paragraph; PrepareControlForRendering
            // fills them and toggles their visibility.
            descIconDiv = new HtmlGenericControl("div");
            descIconDiv.Attributes["class"] = "icon";

            descIconImage = new HtmlImage();
            descIconImage.Width = 32;
            descIconImage.Height = 16;
            descIconImage.Border = 0;
            descIconImage.Alt = "";

            _info.Controls.Add(descIconDiv);
            descIconDiv.Controls.Add(descIconImage);

            descTitle = new HtmlGenericControl("p");
            descTitleBold = new HtmlGenericControl("b");
            _info.Controls.Add(descTitle);
            descTitle.Controls.Add(descTitleBold);

            descText = new HtmlGenericControl("p");
            _info.Controls.Add(descText);

            descNote = new HtmlGenericControl("p");
            descNote.Attributes["class"] = "note";
            _info.Controls.Add(descNote);

            descError = new HtmlGenericControl("p");
            descError.Attributes["class"] = "error";
            _info.Controls.Add(descError);
        }

        /// <summary>
        /// Возвращает коллекцию контролов панели контента диалога. Может возвращать <b>null</b>, если диалог создавался без панели контента
        /// </summary>
        public ControlCollection Content
        {
            get
            {
                ControlCollection result = null;
                if (_content != null)
                    result = _content.Controls;
                return result;
            }
        }

        /// <summary>
        /// Панель контента нахоится между панелями заголовка и кнопок
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Panel ContentPanel
        {
            get { return _content; }
        }
        /// <summary>
        /// Заголовок окна диалога
        /// </summary>
		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Title of window")]
		public string WindowTitle
		{
			get
			{
				// Kept in view state, so a title set in code survives postbacks; an unset value
				// reads as empty.
				if (ViewState["WindowTitle"] == null)
					return String.Empty;
				return (ViewState["WindowTitle"] as string);
			}
			set
			{
				ViewState["WindowTitle"] = value;
			}
		}

        /// <summary>
        /// Определяет, будет ли отображено окно диалога при открытии страницы
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Start in hidden state")]
        public bool StartHidden
        {
            // An unset or empty backing string reads as hidden, so the default is true; setting
            // false stores 'false', setting true stores an empty string.
            get { return string.IsNullOrEmpty(startHidden) ? true : false; }
            set { startHidden = value ? string.Empty : "false"; }
            
        }

		/// <summary>
		/// Если включено, после вывода диалога вызывается встроенный скрипт, осуществляющий
		/// перемещение диалога в начало страницы.
		/// По умолчанию выключено
		/// </summary>
		[PersistenceMode(PersistenceMode.Attribute), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Bring to top of the form by javascript")]
        [DefaultValue(false)]
		public bool BringToTop
		{
			get {return bringToTop;}
			set {bringToTop = value;}
		}

        /// <summary>
        /// Возвращает или устанавливает признак показа кнопки сохранения. По умолчанию - true.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowSaveButton
        {
            get
            {
                // An unset view state entry means the default of true; once set, the stored
                // boolean is returned and persists across postbacks. The cancel and reset flags
                // below work the same way.
                if (ViewState["ShowSaveButton"] == null)
                {
                    return true;
                }
                else
                {
                    return (bool)ViewState["ShowSaveButton"];
                }
            }
            set
            {
                ViewState["ShowSaveButton"] = value;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает признак показа кнопки отмены. По умолчанию - true.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowCancelButton
        {
            get
            {
                if (ViewState["ShowCancelButton"] == null)
                {
                    return true;
                }
                else
                {
                    return (bool)ViewState["ShowCancelButton"];
                }
            }
            set
            {
                ViewState["ShowCancelButton"] = value;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает признак показа кнопки сброса параметров. По умолчанию - true.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowResetButton
        {
            get
            {
                if (ViewState["ShowResetButton"] == null)
                {
                    return true;
                }
                else
                {
                    return (bool)ViewState["ShowResetButton"];
                }
            }
            set
            {
                ViewState["ShowResetButton"] = value;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает признак обрамления контента цветной рамкой.
        /// </summary>
        [DefaultValue(true)]
        public bool HighlightContent
        {
            get 
            {
                return highlightContent; 
            }
            set 
            {
                highlightContent = value;
            }
        }

		public BXPopupDialog()
		{
            // The content panel fills the available height; _root has to exist before
            // CreateControlHierarchy, because CreateDescriptionPanel skips building the
            // description panel without it.
            _content.Height = Unit.Percentage(100);
            _root = new BXContainerPanel();
			CreateControlHierarchy();
		}

		/// <summary>
		/// These forward straight to the buttons, which exist from construction, so client click
		/// code can be set before child controls are created.
		/// </summary>
		public string OnSaveClientClick
		{
			get { return _saveButton.OnClientClick; }
			set { _saveButton.OnClientClick = value; }
		}
		public string OnCancelClientClick
		{
			get { return _cancelButton.OnClientClick; }
			set { _cancelButton.OnClientClick = value; }
		}
		public string OnResetClientClick
		{
			get { return _resetButton.OnClientClick; }
			set { _resetButton.OnClientClick = value; }
		}

		// Methods
		private string GetMessage(string id)
		{
            // Prefixes the key with 'PopupDialog.' and HTML-encodes the localized text; the Raw
            // variants return the text unencoded for use in attributes.
            return GetMessageG("PopupDialog." + id);
		}
        private string GetMessageG(string id)
        {
            return HttpUtility.HtmlEncode(GetMessageRawG(id));
        }
		private string GetMessageRaw(string id)
		{
            return GetMessageRawG("PopupDialog." + id);
		}
        private string GetMessageRawG(string id)
        {
            // In the designer no lookup happens and the key itself is shown, for example
            // 'PopupDialog.ToolTip.CloseWindow'.
            if (DesignMode) return id;
            return Services.BXLoc.GetModuleMessage("main", id);
        }

        /// <summary>
        /// Перегружается классами-наследниками для реализации своей панели управления (кнопок OK, Cancel)
        /// По умолчанию возвращает панель кнопок
        /// </summary>
        protected virtual Panel GetButtonsPanel()
        {
            return _buttons;
        }

        /// <summary>
        /// Добавляет _root и его панели (заголовок, описание, контент, кнопки) в коллекцию дочерних контролов.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Both collections are cleared before adding, so a repeated call, such as from
            // RecreateChildControls, re-attaches the same panel instances without duplicates; the
            // order header, description, content, buttons is the output order.
            this.Controls.Clear();
            this.Controls.Add(_root);
            _root.Controls.Clear();
            _root.Controls.Add(_header);
            _root.Controls.Add(_info);
            _root.Controls.Add(_content);
            _root.Controls.Add(_buttons);
            ChildControlsCreated = true;
        }

		protected void CreateControlHierarchy()
		{
            _header = new Panel();
            _buttons = new Panel();

            // The description panel is built after _header and _buttons exist but before the
            // buttons are filled in.
            CreateDescriptionPanel();

			// The header is a one-row, two-cell table: cell 0 gets the id 'title' and later the
			// title text, cell 1 holds the close link; PrepareControlForRendering reads these by
			// index, so this layout has to stay as it is.
			Table _topTable = CreateSingleTable(2);
			_header.Controls.Add(_topTable);

			_closeButton = new HyperLink();
			_closeButton.ID = "close";

			_topTable.Rows[0].Cells[0].ID = "title";
			_topTable.Rows[0].Cells[1].Controls.Add(_closeButton);

			// Has to come after _buttons is assigned, since CreateStandartButtons throws when it
			// is null.
			CreateStandartButtons();
		}

        protected void SetControlLocalization()
        {
            // Runs on every render so captions follow the current request's localization; button
            // captions use shared 'Kernel.' keys while tooltips use dialog-specific keys.
            _saveButton.Text = GetMessageG("Kernel.Save");
            _saveButton.ToolTip = GetMessage("ButtonTitle.Save");
            _cancelButton.Text = GetMessageG("Kernel.Cancel");
            _cancelButton.ToolTip = GetMessage("ButtonTitle.Cancel");
            _resetButton.Text = GetMessageG("Kernel.Default");
            _resetButton.ToolTip = GetMessage("ButtonTitle.Reset");

            descTitle.Attributes["title"] = GetMessageRaw("ToolTip.DescriptionTitle");
            descText.Attributes["title"] = GetMessageRaw("ToolTip.DescriptionText");
        }

        #region Кнопки создаваемого диалога, отдельно от контрола    
        
        /// <summary>
        /// Создает панель кнопок диалога из стандартного набора (Ок, Отмена, сброс)
        /// <note>Создание панели используется в <see cref="CreateControlHierarchy"/></note>
        /// </summary>
        protected void CreateStandartButtons()
        {
            if (_buttons == null)
                throw new InvalidOperationException("This method must be called when CreateChildControls == true");

			// Each of the three buttons gets a fixed ID, a matching command name, no view state
			// and the shared command handler, with a non-breaking-space span between neighbours;
			// the fields keep references so visibility and client click code can be set later.
			BXSettingsDialogButton bt = new BXSettingsDialogButton();
			bt.ID="save";
			bt.UseSubmitBehavior = false;
			bt.CommandName = "save";
			bt.Command += PopupDialog_OnButtonClick;
            bt.EnableViewState = false;

			_buttons.Controls.Add(bt);
			_saveButton = bt;

			HtmlGenericControl hgc = new HtmlGenericControl();
			hgc.InnerHtml = "&nbsp;";
			_buttons.Controls.Add(hgc);

			bt = new BXSettingsDialogButton();
			bt.ID="cancel";
			bt.UseSubmitBehavior = false;
			bt.CommandName ="cancel";
			bt.Command += PopupDialog_OnButtonClick;
            bt.EnableViewState = false;

			_buttons.Controls.Add(bt);
			_cancelButton = bt;

			hgc = new HtmlGenericControl();
			hgc.InnerHtml = "&nbsp;";
			_buttons.Controls.Add(hgc);

			bt = new BXSettingsDialogButton();
			bt.ID="reset";
			bt.UseSubmitBehavior=false;
			bt.CommandName = "reset";
			bt.Command += PopupDialog_OnButtonClick;
            bt.EnableViewState = false;

			_buttons.Controls.Add(bt);
			_resetButton = bt;
		}
        #endregion

		
		internal class BXSettingsDialogButton : Button
		{
			/// <summary>
			/// Raises Click and then Command with the button's CommandName, with no page validation
			/// step; the overrides below pin UseSubmitBehavior, ValidationGroup and
			/// CausesValidation to fixed values so markup cannot change them.
			/// </summary>
			protected override void RaisePostBackEvent(string eventArgument)
			{
				OnClick(EventArgs.Empty);
				OnCommand(new CommandEventArgs(CommandName, eventArgument));
			}

			[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
			public override bool UseSubmitBehavior{
				get { return false; }
				set { base.UseSubmitBehavior = false; }
			}
			[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
			public override string ValidationGroup{
				get { return string.Empty; }
				set { base.ValidationGroup = string.Empty; }
			}
			[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
			public override bool CausesValidation{
				get { return false; }
				set { base.CausesValidation = false; }
			}
		}

        /// <summary>
        /// Подключает необходимые для корректной работы диалога скрипты.
        /// Не выполняется в режиме дизайна.
        /// </summary>
        protected virtual void PrepareResourcesForRendering()
		{
			// Skipped in the designer; called from OnInit, so the scripts are registered on every
			// request that initializes the control.
			if (!DesignMode)
			{
                BXPage.RegisterScriptInclude("~/nordenex/js/Main/admin_tools.js");
                BXPage.RegisterScriptInclude("~/nordenex/js/Main/utils.js");
                BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXPopupDialog.js");
            }
        }

        /// <summary>
        /// Обработчик стандартных кнопок на создаваемом контроле PopupDialog
        /// </summary>
		protected void PopupDialog_OnButtonClick(object sender, CommandEventArgs e)
		{
			// All three standard buttons route here, so subscribers tell them apart by
			// CommandName: 'save', 'cancel' or 'reset'.
			OnCommandClick(sender, e);
		}

        /// <summary>
        /// Выбрасывает событие <see cref="CommandClick"/>
        /// </summary>
        protected void OnCommandClick(object sender, CommandEventArgs e)
        {
            // Invokes the CommandClick subscribers kept in bn; with none attached the click has no
            // effect.
            if (bn != null)    bn(sender, e);
        }

        /// <summary>
        /// Создает контролы только тогда, когда устанавливается _root контрола
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Children are attached first so the root and its panels exist for the rest of the
            // page cycle.
            EnsureChildControls();

            if (!DesignMode)
            {
                // Restores the state posted back in the hidden field named UniqueID plus '$hide':
                // when it posts 'false', StartHidden becomes false and the dialog is shown again
                // after the postback; with no posted value the markup setting stays.
                string postedHidden = Page.Request.Form[UniqueID + "$hide"];
                if (postedHidden != null)
                    startHidden = postedHidden;
            }
            // Snapshot taken after the posted value is applied; PrepareControlClientScript
            // compares it with the current StartHidden to detect a change made later in the
            // request.
            startHiddenOriginal = StartHidden;
            
            PrepareResourcesForRendering();
        }

        protected override void OnLoad(EventArgs e)
        {
            ScriptManager sm = ScriptManager.GetCurrent(Page);
            if (sm != null)
            {
                // With a ScriptManager on the page, the root is registered for asynchronous
                // postbacks, so postbacks it raises run as partial updates.
                sm.RegisterAsyncPostBackControl(_root);
            }
        }

		protected override void OnPreRender(EventArgs e)
		{
			PrepareControlClientScript();
			BXPage.RegisterThemeStyle("BXPopupDialog.css");
		}

		protected virtual void PrepareControlClientScript()
		{
			// The instantiation script is registered once per root client id, so a second call in
			// the same request adds nothing.
			if (!Page.ClientScript.IsClientScriptBlockRegistered(GetType(), "start_" + _root.ClientID))
			{
				StringBuilder instantiateCode = new StringBuilder();
				string jsObjName = GetJSObjectName();
				// Creates a global JavaScript object named by GetJSObjectName from the root's
				// client id; closeButtons lists the quoted, JavaScript-encoded client ids of save,
				// cancel, reset and the close link, and hideId names the hidden field read in
				// OnInit.
				instantiateCode.AppendFormat("window.{0} = new BXPopupDialog('{1}');\n", jsObjName, _root.ClientID);

				instantiateCode.AppendFormat("window.{0}.closeButtons = [{1}];\n", jsObjName, string.Join(",", new List<string>(new String[] { _saveButton.ClientID, _cancelButton.ClientID, _resetButton.ClientID, _closeButton.ClientID }).ConvertAll(input => "'" + Nordenex.Services.Js.BXJSUtility.Encode(input) + "'").ToArray()));
				instantiateCode.AppendFormat("window.{0}.dxShadowImg = {1};\r\n", jsObjName, 5);
				instantiateCode.AppendFormat("window.{0}.hideId = '{1}';\n", jsObjName, UniqueID + "$hide");

				Page.ClientScript.RegisterClientScriptBlock(GetType(), "start_" + _root.ClientID, instantiateCode.ToString(), true);
			}

			// Both branches use the key 'startup_' plus the root client id, so at most one startup
			// script is registered: show the dialog when it should start visible, or, when it was
			// visible at OnInit and has since been set hidden, call KillShadow for the dialog.
			if (!StartHidden)
			{
                string showOnStartCode = string.Format("window.{0}.ShowPopupDialog();\n", GetJSObjectName());
                ScriptManager.RegisterStartupScript(this, GetType(), "startup_" + _root.ClientID, showOnStartCode, true);
			}
            else if(!startHiddenOriginal)
            {
                // this means that after page load, dialog state was changed to 'visible' using js and all shadows should be killed
                string killAllShadows = string.Format("BXPopupDialogUtility.KillShadow('{0}');", ClientID);
                ScriptManager.RegisterStartupScript(this, GetType(), "startup_" + _root.ClientID, killAllShadows, true);
            }
            // Registered on every request with the current startHidden value, so the state reaches
            // OnInit on the next postback.
            ScriptManager.RegisterHiddenField(this, UniqueID + "$hide", startHidden);
        }

        /// <summary>
        /// Outside the designer the dialog writes no wrapper tag of its own, so the root panel is
        /// the outermost element and its client id is the one the scripts target.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        {
            if (DesignMode) base.RenderBeginTag(writer);
        }
        public override void RenderEndTag(HtmlTextWriter writer)
        {
            if (DesignMode) base.RenderEndTag(writer);
        }

		protected override void Render(HtmlTextWriter writer)
		{
			PrepareControlForRendering();

            // The root is left out of the output only when NoRendering is on and the dialog starts
            // hidden; NoRendering true with StartHidden false still renders it.
            _root.Visible = !NoRendering || !StartHidden;
			base.Render(writer);

			// The bring-to-top script is written inline right after the dialog markup, and only
			// when the root was actually rendered.
			if (!DesignMode && _root.Visible && BringToTop)
			{
				writer.WriteLine("<script type=\"text/javascript\">");
				writer.WriteLine(BuildBringToTopScript());
				writer.WriteLine("</script>");
			}
		}

		/// <summary>
		/// Builds a full-width table with zero cell spacing and one row of the given number of
		/// empty cells.
		/// </summary>
		Table CreateSingleTable(int cells)
		{
			Table table = new Table();
			table.Width = Unit.Parse("100%");
			table.CellSpacing = 0;

			TableRow row = new TableRow();
			table.Rows.Add(row);

			for (int i = 0; i < cells; i++)
				row.Cells.Add(new TableCell());

			return table;
		}

        /// <summary>
        /// Вызывается перед рендерингом диалога.
        /// </summary>
		protected virtual void PrepareControlForRendering()
		{
			if (_root == null)
				throw new InvalidOperationException("No root control in the collection");

            // A CSS class set by the page is kept; only an empty class gets the default.
            if (string.IsNullOrEmpty(_root.CssClass))
            {
                _root.CssClass = "settings-float-form";
            }

            SetControlLocalization();

			if (!DesignMode)
            {
				// At runtime the root is positioned absolutely 50px from the top left with a high
				// z-index, and starts invisible and out of layout until the client-side dialog
				// object shows it.
				_root.Style[HtmlTextWriterStyle.Position] = "absolute";
				_root.Style[HtmlTextWriterStyle.ZIndex] = "15000";
                _root.Style[HtmlTextWriterStyle.Top] = "50px";
                _root.Style[HtmlTextWriterStyle.Left] = "50px";

                _root.Style[HtmlTextWriterStyle.Visibility] = "hidden";
                _root.Style[HtmlTextWriterStyle.Display] = "none";
            }

			// An empty width defaults to 510px and is written back to the dialog's own Width
			// before being copied to the root.
			if (Width.IsEmpty)
				Width = Unit.Parse("510px");
			_root.Width = Width;

			if (DesignMode)
            {
				_root.Height = Height;
            }

            if (_header != null)
            {
                _header.CssClass = "title";
				
                // Relies on the layout from CreateControlHierarchy: the first header control is
                // the table, and the first control in cell 1 is the close link.
                Table table = (Table)_header.Controls[0];
				table.Rows[0].Cells[0].CssClass = "title-text";
				table.Rows[0].Cells[0].Width = Unit.Parse("100%");
				table.Rows[0].Cells[0].Text = WindowTitle;

				table.Rows[0].Cells[1].Width = Unit.Parse("0%");

				HyperLink _closeButton = (HyperLink)table.Rows[0].Cells[1].Controls[0];
				_closeButton.CssClass = "close";
				_closeButton.ToolTip = GetMessageRaw("ToolTip.CloseWindow");
				_closeButton.NavigateUrl = String.Format("javascript:void(0)");
                // The close link calls ClosePopupDialog on the global object and returns false, so
                // its 'javascript:void(0)' URL is not followed; pressing the mouse on the title
                // cell starts dragging the root element.
                _closeButton.Attributes["onclick"] = String.Format("window.{0}.ClosePopupDialog(); return false;" , GetJSObjectName());
				table.Rows[0].Cells[0].Attributes["onmousedown"] = String.Format("jsFloatDiv.StartDrag(arguments[0], document.getElementById('{0}'));", _root.ClientID);
			}

			if (_saveButton != null)
			{
			    // Each standard button's visibility follows its Show flag.
			    _saveButton.Visible = ShowSaveButton;
			    if (ShowSaveButton)
			    {
			        AddCloseDialogOnClientClick(_saveButton);
			    }
			}
			if (_cancelButton != null)
			{
			    _cancelButton.Visible = ShowCancelButton;
			    if (ShowCancelButton)
			    {
			        AddCloseDialogOnClientClick(_cancelButton);
			    }
			}

			if (_resetButton != null)
			{
			    _resetButton.Visible = ShowResetButton;
			    if(ShowResetButton)
			    {
			        AddCloseDialogOnClientClick(_resetButton);
			    }
			}

			if (_content != null)
				_content.CssClass = highlightContent ? "content" : "content nohighlight";

			if (_buttons != null)
            {
				_buttons.CssClass = "buttons";
                // The buttons row disappears when all three buttons are hidden.
                _buttons.Visible = ShowSaveButton || ShowCancelButton || ShowResetButton;
            }

            // "Description" area handling
            _info.Visible = ShowDescription || !string.IsNullOrEmpty(ErrorMessage);
            

            // The description area shows when ShowDescription is on or an error message exists;
            // each part inside appears only with a non-empty value and ShowDescription, except the
            // error paragraph, which needs just a message. The note is inserted as markup as
            // given, while icon, text, title and error are HTML-encoded.
            descIconImage.Src = HttpUtility.HtmlEncode(DescriptionIcon ?? string.Empty);
            descIconDiv.Visible = !string.IsNullOrEmpty(DescriptionIcon) && ShowDescription;

            descText.InnerHtml = HttpUtility.HtmlEncode(DescriptionText ?? string.Empty);
            descText.Visible = !string.IsNullOrEmpty(DescriptionText) && ShowDescription;

            descNote.InnerHtml = DescriptionNoteHtml ?? string.Empty;
            descNote.Visible = !string.IsNullOrEmpty(DescriptionNoteHtml) && ShowDescription;

            descTitleBold.InnerHtml = HttpUtility.HtmlEncode(DescriptionTitle ?? string.Empty);
            descTitle.Visible = !string.IsNullOrEmpty(DescriptionTitle) && ShowDescription;

            descError.InnerHtml = HttpUtility.HtmlEncode(ErrorMessage);
            descError.Visible = !string.IsNullOrEmpty(ErrorMessage);
        }

		private void AddCloseDialogOnClientClick(Button btn)
		{
		}

        /// <summary>
        /// Возвращает имя объекта на клиенте, собственно, как должна вызываться функция, например window.ui_popup_settings. 
        /// При использовании запроса к клиенту для открытия диалога, используется именно эта строка.
        /// </summary>
        public string GetJSObjectName()
        {
            // Appends '_js' to ClientID; the same name is used when creating the object in
            // PrepareControlClientScript and in the show and close calls.
            return this.ClientID + "_js";
        }

        /// <summary>
        /// Вовзращает скрипт, перемещающий родительский элемент _root в начало страницы
        /// </summary>
        private string BuildBringToTopScript()
        {
            // After a 1 ms timeout the root element is detached and re-inserted as the first child
            // of the body, or appended when the body is empty; the doubled braces are literal
            // braces in the format string.
            return string.Format("window.setTimeout(function(){{ var oNode = document.getElementById('{0}'); oNode.parentNode.removeChild(oNode); var body = document.body; if (body.firstChild == null) body.appendChild(oNode); else body.insertBefore(oNode, body.firstChild);}}, 1);", _root.ClientID);
        }

        /// <summary>
        /// Выбрасывает переинициализацию контролов
        /// </summary>
        void ICompositeControlDesignerAccessor.RecreateChildControls()
        {
            // Resetting the flag makes EnsureChildControls run CreateChildControls again, which
            // re-attaches the existing panels.
            ChildControlsCreated = false;
            EnsureChildControls();
        }
        #region Индикация отображения области описательной информации

        bool _showDescription;
        string _descTitle;
        string _descText;
        string _descNote;
        string _descIcon;

        /// <summary>
        /// Предназначено для серверной логики, для того, чтобы пометить на клиенте ошибочный диалог<br/>
        /// Недоступно для использования в тегах
        /// </summary>
        private string errorMessage;

        HtmlGenericControl descIconDiv;
        HtmlImage descIconImage;
        HtmlGenericControl descText;
        HtmlGenericControl descNote;
        HtmlGenericControl descError;
        HtmlGenericControl descTitle, descTitleBold;

        #endregion

        /// <summary>
        /// Выбрасывается при CommandClick с кнопок UI диалога
        /// </summary>
        public event CommandEventHandler CommandClick
        {
            // Handlers are kept in the bn field, which OnCommandClick invokes.
            add { bn += value; }
            remove { bn -= value; }
        }
        CommandEventHandler bn;

        bool _noRendering;
        /// <summary>
        /// Если включено, диалог, скрытый при старте, не рендерится
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool NoRendering
        {
            // Plain field, not view state; it only takes effect in Render together with
            // StartHidden.
            get { return _noRendering; }
            set { _noRendering = value; }
        }
	}

	#region ИНТЕРФЕЙСЫ И КЛАССЫ, РАСШИРЯЮЩИЕ СТАНДАРТНЫЕ WEB-КОНТРОЛЫ

	public class BXAdminMasterPage : MasterPage
	{
        /// <summary>
        /// Reads and writes the Text of a label with ID 'LabelPageTitle'; when no such label
        /// exists, reading gives an empty string and writing does nothing.
        /// </summary>
        public string Title
        {
            get
            {
                Label lblPageTitle = FindControl("LabelPageTitle") as Label;
                if (lblPageTitle != null)
                    return lblPageTitle.Text;
                else
                    return String.Empty;
            }
            set
            {
                Label lblPageTitle = FindControl("LabelPageTitle") as Label;
                if (lblPageTitle != null)
                    lblPageTitle.Text = value;
            }
        }

        public string GetMessage(string key)
        {
            // Looks up a localized message by key, passing this master page as context.
            return Services.BXLoc.GetMessage(this, key);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }
	}

	#endregion
}
