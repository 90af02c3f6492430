using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Drawing.Design;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using Nordenex.Services.Js;
using Nordenex.Services;
using System.Text;

namespace Nordenex.UI
{
	/// <summary>
	/// Implements "standard" pop-up panel toolbar button
	/// </summary>
	[ToolboxData("<{0}:BXPopupPanel runat=server></{0}:BXPopupPanel>")]
	public class BXPopupPanel : CompositeControl, IPostBackEventHandler, IAjaxPostbackState
	{
		BXPopupMenu popupMenu = new BXPopupMenu();

		private Collection<CommandItem> _items;

		/// <summary>
		/// If program requests the button, that will be get from here (as client ID)
		/// </summary>
		[Browsable(false),
		Themeable(false)]
		public string JSObject
		{
			get
			{
				return ClientID;
			}
		}

		/// <summary>
		/// Collection of popup items
		/// </summary>
		[PersistenceMode(PersistenceMode.InnerProperty),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Collection<CommandItem> Commands
		{
			get
			{
				if (_items == null)
					_items = new Collection<CommandItem>();
				return _items;
			}
		}

		/// <summary>
		/// Internal realisation of command event mechanism
		/// </summary>
		[Category("Action"),
		Description("Raises when user clicks in one of the commands in pop up menu")]
		public event EventHandler<CommandItemEventArgs> CommandClick;

		private string GetMessage(string id)
		{
			return GetMessageG("PopupPanel." + id);
		}

		/// <summary>
		/// Returns localized message
		/// </summary>
		private string GetMessageG(string id)
		{
			return HttpUtility.HtmlEncode(GetMessageRawG(id));
		}

		/// <summary>
		/// Returns localized message
		/// </summary>
		private string GetMessageRaw(string id)
		{
			return GetMessageRawG("PopupPanel." + id);
		}

		/// <summary>
		/// Returns localized message
		/// </summary>
		private string GetMessageRawG(string id)
		{
			// In the designer the message key itself is shown, so no localization lookup is done
			// there.
			if (DesignMode) // В дизайнере голову мне забьете :)
				return id;
			else return BXLoc.GetModuleMessage("main", id);
		}

		/// <summary>
		/// Установить всплывающую панель в вариант No operations - показывается окно с запретом на дальнейшие действия
		/// </summary>
		public void SetNoOperations()
		{
			// This replaces all existing commands with a single item whose click script returns
			// false before any postback script runs.
			Commands.Clear();
			CommandItem ci = new CommandItem(CommandItem.CommandType.User);
			ci.UserCommandId = "nop";
			ci.ItemText = GetMessage("NoOperations");
			ci.ItemTitle = GetMessage("NoOperations");
			ci.OnClickScript = "return false;";
			Commands.Add(ci);
		}

		/// <summary>
		/// Check, that handler was yet registered
		/// </summary>
		public bool IsCommandClickHandlerRegistered(string methodname)
		{
			// Handlers are matched only by method name, so two handlers with the same name on
			// different types count as one.
			if (CommandClick != null)
			{
				var ls = CommandClick.GetInvocationList();
				if (ls != null)
				{
					for (int i = 0; i < ls.Length; i++)
						if (ls[i].Method.Name == methodname)
							return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Build on click script
		/// </summary>
		public string BuildOnClickScript(CommandItem e)
		{
			if (e == null)
				return "";
			// The placeholder is swapped for the bare identifier cmd, so the client script passes
			// its own variable as the postback argument and not a fixed string.
			string postScript = Page.ClientScript.GetPostBackEventReference(this, "#COMMAND_ARGUMENT#");
			postScript = postScript.Replace("'#COMMAND_ARGUMENT#'", "cmd");
			StringBuilder sbStr = new StringBuilder(string.Format("var UserData={0}.currentUserData;", JSObject));
			// A custom text gets its own confirm call; when ShowConfirmDialog is set without text,
			// the standard confirmation is used through PreClick(true).
			if (e.ShowConfirmDialog && !string.IsNullOrEmpty(e.ConfirmDialogText))
			{
				sbStr.AppendFormat(" if(!{0}.PreClickWithCustomConfirm('{1}')) return false;",
					JSObject, BXJSUtility.Encode(e.ConfirmDialogText));
			}
			else
			{
				sbStr.AppendFormat(" if(!{0}.PreClick({1})) return false;",
					JSObject, e.ShowConfirmDialog ? "true" : "false");
			}
			// The item's own OnClickScript runs before DoClick; if it returns, as the "nop" item
			// does, DoClick and the postback never run.
			sbStr.AppendFormat(" {0}; {1}.DoClick('{2}', '{3}');",
				   e.OnClickScript, JSObject, BXJSUtility.Encode(e.UserCommandId ?? ""), BXJSUtility.Encode(postScript));
			return sbStr.ToString();
		}

		#region Overriden methods
		protected override void CreateChildControls()
		{
			this.Controls.Clear();
			this.Controls.Add(popupMenu);
			this.ChildControlsCreated = true;
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// The fixed child ID makes the menu's ClientID predictable from this control's ID.
			popupMenu.ID = "m";
			PrepareResourcesForRendering();
		}

		protected override void OnPreRender(EventArgs e)
		{
			if (!DesignMode)
				RegisterJavaScript();
		}

		/// <summary>
		/// Register related JavaScript
		/// </summary>
		protected void RegisterJavaScript()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("window.{0} = new BXPopupPanel('{1}');\n", JSObject, BXJSUtility.Encode(GetMessageRaw("Confirmation")));
			sb.AppendFormat("window.{0}.internalMenu = {1};\n", JSObject, popupMenu.ClientID);
			List<Dictionary<string, object>> items = new List<Dictionary<string,object>>();
			for (int i = 0; i < Commands.Count; i++)
			{
				CommandItem e = Commands[i];
				var d = new Dictionary<string, object>();
				items.Add(d);
				if (e.ItemCommandType == CommandItem.CommandType.Separator)
				{
					d.Add("SEPARATOR", true);
				}
				else {
					d.Add("TEXT", e.ItemText);
					d.Add("TITLE", e.ItemTitle);
					d.Add("ICONCLASS", e.IconClass);
					d.Add("ONCLICK", BuildOnClickScript(e));
					d.Add("DEFAULT", e.Default);
				}
			}
			sb.AppendFormat("window.{0}.commandItems = {1};\n", JSObject, BXJSUtility.BuildJSArray(items));
			var script = sb.ToString();
			// The script is registered when the menu prerenders so the block is emitted for async
			// postbacks through ScriptManager too; the key is the ClientID, so each panel
			// registers once.
			popupMenu.PreRender += (sender, e) => ScriptManager.RegisterClientScriptBlock(this, typeof(BXPopupPanel), this.ClientID, script, true);
		}

		protected void PrepareResourcesForRendering()
		{
			if (!DesignMode)
			{
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/admin_tools.js");
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/utils.js");
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXPopupPanel.js");
			}
		}
		#endregion

		#region Execute post-back

		public void RaisePostBackEvent(string eventArgument)
		{
			if (String.IsNullOrEmpty(eventArgument))
				return;

			// The argument must look like "command$args"; anything without a '$' is ignored, and
			// extra '$' stay inside args.
			int index = eventArgument.IndexOf('$');
			if (index >= 0)
			{
				string commandName = eventArgument.Substring(0, index);
				string argument = eventArgument.Substring(index + 1);
				CommandItemEventArgs ce = new CommandItemEventArgs(commandName, argument);
				HandleEvent(ce);
			}
		}

		private bool HandleEvent(CommandItemEventArgs e)
		{
			foreach (CommandItem ci in Commands)
			{
				// Only command names that appear in Commands raise CommandClick, so posted names
				// not in the list are dropped.
				if (ci.UserCommandId == e.CommandName)
				{
					OnCommandClick(e);
					return true;
				}
			}
			return false;
		}

		protected virtual void OnCommandClick(CommandItemEventArgs e)
		{
			if (CommandClick != null)
				CommandClick(this, e);
		}
		#endregion

		#region IAjaxPostbackState Members

		public bool IsAsyncStarter
		{
			get
			{
				ScriptManager sm = ScriptManager.GetCurrent(Page);
				if (sm == null)
					return false;
				// Для AsyncUpdate - уже знаем из !string.IsNullOrEmpty(sm.AsyncPostBackSourceElementID)
				return sm.IsInAsyncPostBack && (sm.AsyncPostBackSourceElementID == ID ||
					sm.AsyncPostBackSourceElementID.IndexOf(ID) != -1);
			}
		}

		public bool RequiresScriptDataBinding
		{
			get
			{
				return false;
			}
			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public void PrepareClientScriptAfterAsync()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}

	/// <summary>
	/// Implements a command item for +/- popup menu
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class CommandItem
	{
		/// <summary>
		/// What the command must do?
		/// </summary>
		public enum CommandType
		{
			/// <summary>
			/// Just do the commmon operation
			/// </summary>
			User,
			/// <summary>
			/// Just show a separator
			/// </summary>
			Separator
		}
		private string _onClickScript = string.Empty;
		private CommandType _itemCommandType;
		private string _userCommandID;
		private bool _default;
		private bool _disabled;
		private bool showConfirmDialog;
		private string _confirmDialogText = string.Empty;
		private string _iconClass;
		private string _title;
		private string _text;

		/// <summary>
		/// User command ID, that command will receive when clicked
		/// </summary>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		public string UserCommandId
		{
			get { return _userCommandID; }
			set { _userCommandID = value; }
		}

		/// <summary>
		/// Item title - will show by popup controller
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue("")]
		public string ItemTitle
		{
			get { return _title; }
			set { _title = value; }
		}

		/// <summary>
		/// Item text - will show by popup controller
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue("")]
		public string ItemText
		{
			get { return _text; }
			set { _text = value; }
		}

		/// <summary>
		/// jscript code wich will be executed, when popup item will be clicked
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue("")]
		public string OnClickScript
		{
			get { return _onClickScript; }
			set { _onClickScript = value; }
		}

		/// <summary>
		/// Class name of control class wich will be used to display icon
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue("")]
		public string IconClass
		{
			get { return _iconClass; }
			set { _iconClass = value; }
		}

		/// <summary>
		/// Item is default
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(false)]
		public bool Default
		{
			get { return _default; }
			set { _default = value; }
		}

		/// <summary>
		/// Item is disbaled, can't be selected
		/// </summary>
		[NotifyParentProperty(true),
		DefaultValue(false)]
		public bool Disabled
		{
			get { return _disabled; }
			set { _disabled = value; }
		}

		/// <summary>
		/// Do we need the custom confirmation dialog?
		/// </summary>
		[DefaultValue(false), NotifyParentProperty(true)]
		public bool ShowConfirmDialog
		{
			get { return showConfirmDialog; }
			set { showConfirmDialog = value; }
		}

		/// <summary>
		/// Confirmation dialog text
		/// </summary>
		[DefaultValue(""), NotifyParentProperty(true)]
		public string ConfirmDialogText
		{
			get { return _confirmDialogText; }
			set { _confirmDialogText = value; }
		}

		/// <summary>
		/// Item command type
		/// </summary>
		[DefaultValue(CommandType.User),
		NotifyParentProperty(true)]
		public CommandType ItemCommandType
		{
			get { return _itemCommandType; }
			set { _itemCommandType = value; }
		}

		/// <summary>
		/// Create instance of CommandItem
		/// </summary>
		public CommandItem()
		{
		}

		/// <summary>
		/// Create instance of CommandItem
		/// </summary>
		public CommandItem(CommandType ctype)
		{
			SetStandardCommand(ctype);
		}

		/// <summary>
		/// Set item as standard command type
		/// </summary>
		/// <param name="ctype">Type of command</param>
		public void SetStandardCommand(CommandType ctype)
		{
			ItemCommandType = ctype;
			OnClickScript = "";
			// Only the User type resets the item's fields; a Separator keeps whatever values it
			// had.
			switch (ctype)
			{
				case CommandType.User:
					Default = false;
					Disabled = false;
					IconClass = "";
					ItemTitle = "";
					ItemText = "";
					UserCommandId = "";
					break;
			}
		}
	}

	/// <summary>
	/// Contains platform-spesific logic for pop-up panel command specification
	/// </summary>
	public class CommandItemEventArgs : CommandEventArgs
	{
		internal string[] ArgsArray = null;

		public string[] GetEventArgsArray()
		{
			return ArgsArray;
		}

		public CommandItemEventArgs(string command, string args) : base(command, args)
		{
			// The argument part is split again on '$' into an array for handlers; a null argument
			// leaves the array null.
			if (args != null)
				ArgsArray = args.Split('$');
		}
	}

	internal class BXPopupPanelIdConverter : System.Web.UI.WebControls.ControlIDConverter
	{
		protected override bool FilterControl(Control control)
		{
			return control is BXPopupPanel;
		}
	}
}
