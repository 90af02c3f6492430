/*
 * Event argument types for the multi-action toolbar, a control ID converter restricted to
 * toolbars, and the item controls declared inside a toolbar's Items. Items render nothing
 * themselves. The toolbar asks each item that implements IBXMamTableCellItem for a table cell
 * (image buttons and separators), and each IBXMamListItem for a drop-down entry (list items).
 * BXMamCommandItem holds the command name, text, click script and flags shared by both command
 * kinds.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.ObjectModel;

namespace Nordenex.UI {
    #region EventArgs classes

    /// <summary>
    /// Класс аргументов события PreRenderComplete для CheckBoxList.
    /// Содержит ссылки на элементы управления из компоновки контрола на заглавной странице
    /// и для редактирования элемнетов соответственно.
    /// </summary>
    public class PreRenderCompleteEventArgs : EventArgs {
        private ReadOnlyCollection<BXCmtLinkButton> _cmdImage;
        private DropDownList _cmdList;
        private Button _cmdApply;
        private CheckBox _forAllCB;

        public ReadOnlyCollection<BXCmtLinkButton> CmdImage {
            get {
                return _cmdImage;
            }
        }
        public DropDownList CmdList {
            get {
                return _cmdList;
            }
        }
        public Button CmdApply {
            get {
                return _cmdApply;
            }
        }
        public CheckBox ForAllCB {
            get {
                return _forAllCB;
            }
        }

        /// <summary>
        /// The image button list is wrapped, not copied, so later changes to it show through. A
        /// null list throws when wrapped.
        /// </summary>
        public PreRenderCompleteEventArgs(Collection<BXCmtLinkButton> ibList, DropDownList dbList, Button bt, CheckBox cb) {
            _cmdImage = new ReadOnlyCollection<BXCmtLinkButton>(ibList);
            _cmdList = dbList;
            _cmdApply = bt;
            _forAllCB = cb;
        }
    }

    /// <summary>
    /// Событие срабатывает после нажатия кнопки Ок на контроле. Т.е. когда наступает необходимость выполнения команды.
    /// Действие может происходить как сразу, так и после выбора пользователем 
    /// пунтка "Выполнить для всех записей этого типа? " и нажатия кнопки "yes"
    /// null - отсутвие операции
    /// </summary>
    public class CommandClickEventArgs : CommandEventArgs {
        private bool _applyForAll;

        public bool ApplyForAll {
            get {
                return _applyForAll;
            }
        }

        /// <summary>
        /// Takes the command name and argument from the given args and adds the "for all" flag,
        /// which is fixed at construction.
        /// </summary>
        public CommandClickEventArgs(CommandEventArgs e, bool forAll)
            : base(e) {
            _applyForAll = forAll;
        }
    }

    /// <summary>
    /// Событие срабатывает когда пользователь делает выбор подтвердить/отменить для всех выбранных элементов операции, 
    /// а не только для текущихf при LogMode=false
    /// </summary>
    public class UserMadeChoiceEventArgs : EventArgs {
        /// <summary>
        /// ApplyCommand is 1 and CancelCommand is 0; Confirmed is 0 and ShowConfirm is 1.
        /// </summary>
        public enum ApplyChoice {
            ApplyCommand = 1, CancelCommand = 0
        }
        public enum ChoiceState {
            Confirmed = 0, ShowConfirm = 1
        }

        private ApplyChoice _userChoice;
        private bool _cancel;
        private bool _applyForAll;
        private CommandEventArgs _command;
        private ChoiceState _State;

        public bool ApplyForAll {
            get {
                return _applyForAll;
            }
        }

        /// <summary>
        /// Apply/cancel пользователем выбранной команды
        /// </summary>
        public ApplyChoice UserChoice {
            get {
                return _userChoice;
            }
        }

        /// <summary>
        /// Команда, для которой был сделан выбор: apply/cancel
        /// </summary>
        public CommandEventArgs CommandOfChoice {
            get {
                return _command;
            }
        }

        public ChoiceState State {
            get {
                return _State;
            }
        }

        /// <summary>
        /// Cancel the operation if LogMode=false
        /// </summary>
        public bool Cancel {
            get {
                return _cancel;
            }
            set {
                _cancel = value;
            }
        }

        /// <summary>
        /// Only the choice and state are set here. The command and the "for all" flag are filled
        /// afterwards through the internal setters, so handlers outside this assembly receive them
        /// already set.
        /// </summary>
        public UserMadeChoiceEventArgs(ApplyChoice uc, ChoiceState state) {
            _userChoice = uc;
            _State = state;
        }

        /// <summary>
        /// Wraps the command name and argument into a new CommandEventArgs. The toolbar passes its
        /// stored ApplyCommandName with a null argument.
        /// </summary>
        internal void InitializeCommandArgs(string cmd, object args) {
            _command = new CommandEventArgs(cmd, args);
        }

        internal void SetApplyForAll(bool all) {
            _applyForAll = all;
        }
    }
    #endregion

    #region ControlIDconverter
    /// <summary>
    /// Конвертер, используемый для возможности ввода пользавателем вручную идентификатора 
    /// компонента BXMultiActionMenuToolbar при заполнении полей Toolbar-а.
    /// </summary>
    class BXMultiActionMenuToolbarTC : ControlIDConverter {
        /// <summary>
        /// Limits the designer's ID choices to toolbar controls.
        /// </summary>
        protected override bool FilterControl(Control control) {
            return control is BXMultiActionMenuToolbar;
        }
    }
    #endregion

    #region Toolbar items
    /// <summary>
    /// Common base for everything allowed in a toolbar's Items. The toolbar decides what to build
    /// from the interfaces each item implements.
    /// </summary>
    [ToolboxItem(false)]
    public abstract class BXMultiActionMenuToolbarItem : Control {
    }

    [ToolboxItem(false)]
    public abstract class BXMamCommandItem : BXMultiActionMenuToolbarItem {
        /// <summary>
        /// Backs ShowConfirmBar. Nothing shown here reads it beyond the property.
        /// </summary>
        private bool _itemNeedAccept;
        private bool _itemWantSelfUpdatePanel;
        private bool _DisableForAll;
        private string _itemOnClickScript = string.Empty;
        private string _itemText = string.Empty;
        private string _itemCommandId = string.Empty;

        /// <summary>
        /// String properties start as empty strings, matching their DefaultValue attributes.
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute)]
        [Category("Appearance")]
        [NotifyParentProperty(true)]
        [DefaultValue("")]
        public string Text {
            get {
                return _itemText;
            }
            set {
                _itemText = value;
            }
        }

        [Category("Behavior")]
        [NotifyParentProperty(true)]
        [PersistenceMode(PersistenceMode.Attribute)]
        [DefaultValue(false)]
        public bool DisableForAll {
            get {
                return _DisableForAll;
            }
            set {
                _DisableForAll = value;
            }
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [NotifyParentProperty(true)]
        [DefaultValue("")]
        [Category("Behavior")]
        public string OnClickScript {
            get {
                return _itemOnClickScript;
            }
            set {
                _itemOnClickScript = value;
            }
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [NotifyParentProperty(true)]
        [DefaultValue("")]
        [Category("Behavior")]
        public string CommandName {
            get {
                return _itemCommandId;
            }
            set {
                _itemCommandId = value;
            }
        }

        /// <summary>
        /// Backed by _itemNeedAccept and kept separate from the ShowConfirmDialog flags of the
        /// derived items.
        /// </summary>
        [Description("Need to show accept toolbar after click")]
        [DefaultValue(false)]
        [Category("Behavior")]
        [NotifyParentProperty(true)]
        public bool ShowConfirmBar {
            get {
                return _itemNeedAccept;
            }
            set {
                _itemNeedAccept = value;
            }
        }

        /// <summary>
        /// When set, the image button item wraps its link button in a conditional UpdatePanel.
        /// </summary>
        [NotifyParentProperty(true)]
        [DefaultValue(false)]
        [Description("Whether to generate update panel for this button")]
        public bool GenerateUpdatePanel {
            get {
                return _itemWantSelfUpdatePanel;
            }
            set {
                _itemWantSelfUpdatePanel = value;
            }
        }
    }

    /// <summary>
    /// Becomes one drop-down entry. The toolbar's apply button finds it again by matching the
    /// selected value against CommandName.
    /// </summary>
    [ToolboxItem(false)]
    [ToolboxData("<{0}:BXMamListItem runat=\"server\" />")]
    public class BXMamListItem : BXMamCommandItem, IBXMamListItem {
        private bool showConfirmDialog;
        private string confirmDialogText = string.Empty;
        private string confirmDialogTextAll = string.Empty;

        /// <summary>
        /// Hidden from the designer's property grid; the behaviour stays the base Visible.
        /// </summary>
        [Browsable(false)]
        public override bool Visible {
            get {
                return base.Visible;
            }
            set {
                base.Visible = value;
            }
        }

        [NotifyParentProperty(true)]
        [Category("Behavior")]
        [Description("Need to show confirmation dialog after click")]
        [DefaultValue(false)]
        public bool ShowConfirmDialog {
            get {
                return showConfirmDialog;
            }
            set {
                showConfirmDialog = value;
            }
        }

        [Description("Confirmation dialog message.")]
        [NotifyParentProperty(true)]
        [DefaultValue("")]
        [Category("Behavior")]
        public string ConfirmDialogText {
            get {
                return confirmDialogText;
            }
            set {
                confirmDialogText = value;
            }
        }

        [NotifyParentProperty(true)]
        [Description("Confirmation dialog message for all elements.")]
        [DefaultValue("")]
        [Category("Behavior")]
        public string ConfirmDialogTextAll {
            get {
                return confirmDialogTextAll;
            }
            set {
                confirmDialogTextAll = value;
            }
        }

        /// <summary>
        /// The entry text is Text and its value is CommandName. For example, Text "Delete" with
        /// CommandName "delete" gives an option valued "delete".
        /// </summary>
        ListItem IBXMamListItem.InitializeListItem() {
            ListItem item = new ListItem(Text, CommandName);
            // Confirmation attributes are added only when ShowConfirmDialog is set. Each text
            // attribute appears only when that text is non-empty.
            if (ShowConfirmDialog) {
                item.Attributes.Add("showconfirmdialog", "true");
                if (!string.IsNullOrEmpty(ConfirmDialogText))
                    item.Attributes.Add("confirm", ConfirmDialogText);
                if (!string.IsNullOrEmpty(ConfirmDialogTextAll))
                    item.Attributes.Add("confirmall", ConfirmDialogTextAll);
            }
            return item;
        }
    }

    /// <summary>
    /// Becomes one link button in its own table cell. Its name, CSS classes and confirmation texts
    /// are also serialized into the toolbar's client script.
    /// </summary>
    [ToolboxItem(false)]
    [ToolboxData("<{0}:BXMamImageButton runat=\"server\" />")]
    public class BXMamImageButton : BXMamCommandItem, IBXMamTableCellItem {
        private bool _itemNeedConfirmDialog;
        private string _itemActiveCss = string.Empty;
        private string _itemUnactiveCss = string.Empty;
        private string _itemTitle = string.Empty;
        private string confirmDialogText = string.Empty;
        private string confirmDialogTextAll = string.Empty;

        [NotifyParentProperty(true)]
        [PersistenceMode(PersistenceMode.Attribute)]
        [DefaultValue("")]
        [Category("Appearance")]
        public string Title {
            get {
                return _itemTitle;
            }
            set {
                _itemTitle = value;
            }
        }

        [NotifyParentProperty(true)]
        [Category("Appearance")]
        [DefaultValue("")]
        public string EnabledCssClass {
            get {
                return _itemActiveCss;
            }
            set {
                _itemActiveCss = value;
            }
        }

        [Category("Appearance")]
        [NotifyParentProperty(true)]
        [DefaultValue("")]
        public string DisabledCssClass {
            get {
                return _itemUnactiveCss;
            }
            set {
                _itemUnactiveCss = value;
            }
        }

        [DefaultValue(false)]
        [NotifyParentProperty(true)]
        [Category("Behavior")]
        [Description("Need to show confirmation dialog after click")]
        public bool ShowConfirmDialog {
            get {
                return _itemNeedConfirmDialog;
            }
            set {
                _itemNeedConfirmDialog = value;
            }
        }

        [Description("Confirmation dialog message.")]
        [DefaultValue("")]
        [Category("Behavior")]
        [NotifyParentProperty(true)]
        public string ConfirmDialogText {
            get {
                return confirmDialogText;
            }
            set {
                confirmDialogText = value;
            }
        }

        [NotifyParentProperty(true)]
        [Category("Behavior")]
        [DefaultValue("")]
        [Description("Confirmation dialog message for all elements.")]
        public string ConfirmDialogTextAll {
            get {
                return confirmDialogTextAll;
            }
            set {
                confirmDialogTextAll = value;
            }
        }

        [Browsable(false)]
        public override bool Visible {
            get {
                return base.Visible;
            }
            set {
                base.Visible = value;
            }
        }

        /// <summary>
        /// The link button is bound to the toolbar as its postback container and to this item as
        /// its command. ActiveState picks the starting CSS class.
        /// </summary>
        TableCell IBXMamTableCellItem.InitializeCell(IPostBackContainer container, bool ActiveState) {
            TableCell cell = new TableCell();
            BXCmtLinkButton button = new BXCmtLinkButton(container, this);
            button.CommandName = CommandName;
            if (!string.IsNullOrEmpty(Title))
                button.ToolTip = Title;
            if (!string.IsNullOrEmpty(OnClickScript)) {
                button.OnClientClick = OnClickScript;
                // A custom click script marks the button as user-script-only.
                button.UserScriptOnly = true;
            }

            // An empty enabled class is replaced by "context-button icon" and written back into
            // the property. The serialized client data therefore carries that value too.
            if (string.IsNullOrEmpty(EnabledCssClass))
                EnabledCssClass = "context-button icon";
            // DisabledCssClass defaults to empty, so an inactive button has no class unless one is
            // set.
            button.CssClass = ActiveState ? EnabledCssClass : DisabledCssClass;

            if (!string.IsNullOrEmpty(Text))
                button.Text = Text;

            // In the designer, a Text bound to an expression shows as "prefix:expression". For
            // example, a Text bound to the resource key Delete shows as "Resources:Delete".
            if (DesignMode) {
                IExpressionsAccessor accessor = this;
                if (accessor.Expressions.Contains("Text")) {
                    ExpressionBinding binding = accessor.Expressions["Text"];
                    button.Text = binding.ExpressionPrefix + ":" + binding.Expression;
                }
            }

            // With an update panel the cell's first control is the panel, not the link button.
            if (GenerateUpdatePanel) {
                UpdatePanel panel = new UpdatePanel();
                panel.UpdateMode = UpdatePanelUpdateMode.Conditional;
                panel.ContentTemplateContainer.Controls.Add(button);
                panel.ChildrenAsTriggers = true;
                cell.Controls.Add(panel);
            }
            else
                cell.Controls.Add(button);

            return cell;
        }
    }

    /// <summary>
    /// Produces a cell with a "separator" panel. It carries no command and ignores both arguments.
    /// </summary>
    [ToolboxItem(false)]
    [ToolboxData("<{0}:BXMamSeparator runat=\"server\" />")]
    public class BXMamSeparator : BXMultiActionMenuToolbarItem, IBXMamTableCellItem {
        [Browsable(false)]
        public override bool Visible {
            get {
                return base.Visible;
            }
            set {
                base.Visible = value;
            }
        }

        TableCell IBXMamTableCellItem.InitializeCell(IPostBackContainer container, bool ActiveState) {
            TableCell cell = new TableCell();
            Panel separator = new Panel();
            separator.CssClass = "separator";
            cell.Controls.Add(separator);
            return cell;
        }
    }
    #endregion
}
