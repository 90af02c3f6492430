/*
 * Renders a lightweight HTML editor as a web control whose editing happens in client JavaScript.
 * OnPreRender registers the stylesheet, the script includes and a submit hook. Render writes the
 * container markup and a deferred startup script that builds the client editor from JSON options
 * made from the control's properties. On postback the HTML posted under the control's UniqueID
 * becomes Text. Three events let the page add style and script files and append its own script
 * after the editor is created, using the two event args classes.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex;

namespace Nordenex.UI
{
	/// <summary>
	/// "Light" version of JCEditor
	/// </summary>
	[ParseChildren(true, "Text"), DefaultProperty("Text")]
	public class BXWebEditorLite : WebControl, ITextControl, IPostBackDataHandler
	{
		/// <summary>
		/// Never null, because the Text setter turns null into an empty string, so the init script
		/// always gets a string for its content option.
		/// </summary>
		private string text = "";
		private bool floatingToolbar = false;
		private bool loadStandardToolbarButtons = true;
		private bool loadStandardDialogs = true;
		private bool loadStandardStyles = true;
		private string toolbarButtons = "";

		#region Events
		/// <summary>
		/// Raised in OnPreRender. Each path a handler adds to Files is registered as a script
		/// include after the standard scripts and before le_core.js.
		/// </summary>
		public event EventHandler<BXWebEditorLiteRequireFilesEventArgs> RequireAdditionalScripts;
		public event EventHandler<BXWebEditorLiteRequireFilesEventArgs> RequireAdditionalStyles;
		/// <summary>
		/// Raised during Render after the constructor statement is built. A handler's Script is
		/// appended inside the same deferred function, right after the editor is assigned to the
		/// variable named in the args.
		/// </summary>
		public event EventHandler<BXWebEditorLiteInitScriptEventArgs> ProvideInitScript;
		#endregion

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (LoadStandardStyles)
				BXPage.RegisterStyle("~/nordenex/controls/Main/editor.light/light_editor.css");

			#region Additional styles
			if (RequireAdditionalStyles != null)
			{
				BXWebEditorLiteRequireFilesEventArgs fileArgs = new BXWebEditorLiteRequireFilesEventArgs();
				RequireAdditionalStyles(this, fileArgs);
				// The internal field is checked rather than Files, so when no handler touched
				// Files no list is created and nothing is registered.
				if (fileArgs.files != null && fileArgs.files.Count > 0)
				{
					foreach (string file in fileArgs.files)
						BXPage.RegisterStyle(file);
				}
			}
			#endregion

			BXPage.Scripts.RequireUtils();

			BXPage.RegisterScriptInclude("~/nordenex/js/Main/popup_menu_net.js");
			BXPage.RegisterScriptInclude("~/nordenex/controls/Main/editor.light/messages.js.aspx?lang=" + HttpUtility.UrlEncode(BXLoc.CurrentLocale));
			BXPage.RegisterScriptInclude("~/nordenex/controls/Main/editor.light/le_controls.js");

			// le_dialogs.js is needed when either the standard buttons or the standard dialogs are
			// wanted. le_toolbarbuttons.js is needed only for the buttons and is registered after
			// the dialogs script.
			if (LoadStandardToolbarButtons || LoadStandardDialogs)
				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/editor.light/le_dialogs.js");

			if (LoadStandardToolbarButtons)
				BXPage.RegisterScriptInclude("~/nordenex/controls/Main/editor.light/le_toolbarbuttons.js");

			#region Additional scripts
			if (RequireAdditionalScripts != null)
			{
				BXWebEditorLiteRequireFilesEventArgs fileArgs = new BXWebEditorLiteRequireFilesEventArgs();
				RequireAdditionalScripts(this, fileArgs);
				if (fileArgs.files != null && fileArgs.files.Count > 0)
				{
					foreach (string file in fileArgs.files)
						BXPage.RegisterScriptInclude(file);
				}
			}
			#endregion

			// le_core.js is registered last, after the standard scripts and any additional ones.
			BXPage.RegisterScriptInclude("~/nordenex/controls/Main/editor.light/le_core.js");

			// Adds the client editor's SaveContent call to the form's submit handling so the
			// editor can save its content before the form posts. The key is made unique per
			// control with ClientID.
			ScriptManager.RegisterOnSubmitStatement(this, this.GetType(), this.ClientID + "_Submit", ClientEditorVariable + ".SaveContent();");

		}

		/// <summary>
		/// Builds the JavaScript statement that creates the client editor. Options are gathered in
		/// a dictionary, turned into JSON by BXJSUtility.BuildJSON, and passed to
		/// JCLightHTMLEditor, whose result is stored on window under ClientEditorVariable.
		/// </summary>
		private string BuildInitScript(string id)
		{
			// Maps the HTML font size numbers 1 to 7 to CSS keyword sizes for the client's size
			// list.
			Dictionary<string, string> arFontSizes = new Dictionary<string, string>();
			arFontSizes.Add("1", "xx-small");
			arFontSizes.Add("2", "x-small");
			arFontSizes.Add("3", "small");
			arFontSizes.Add("4", "medium");
			arFontSizes.Add("5", "large");
			arFontSizes.Add("6", "x-large");
			arFontSizes.Add("7", "xx-large");

			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("id", ID);

			// Width and height are sent only when set; otherwise their keys are absent from the
			// options.
			if (Width != Unit.Empty)
				args.Add("width", Width);
			if (Height != Unit.Empty)
				args.Add("height", Height);

			args.Add("content", Text);

			args.Add("bBBCode", false);
			args.Add("bUseFileDialogs", false);
			args.Add("arSmiles", new string[] { });
			args.Add("arFonts", new string[] { "Times New Roman", "Courier", "Arial", "Tahoma", "Verdana", "Georgia" });
			args.Add("arFontSizes", arFontSizes);
			args.Add("bFloatingToolbar", FloatingToolbar);
			args.Add("bArisingToolbar", false);

			// The client input is named with UniqueID, the key under which ASP.NET hands the
			// posted value to LoadPostData. Its id is ClientID plus the separator plus html.
			args.Add("inputName", UniqueID);
			args.Add("inputId", ClientID + ClientIDSeparator + "html");

			args.Add("bSaveOnBlur", true);

			// Example: the value "Bold, |, Italic," is split on commas with empty entries dropped,
			// trimmed, and sent as Bold, =|=, Italic. A lone | entry is always sent as =|=.
			if (!String.IsNullOrEmpty(ToolbarButtons))
			{
				string[] arButtons = ToolbarButtons.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < arButtons.Length; i++)
				{
					arButtons[i] = arButtons[i].Trim();
					if (arButtons[i] == "|")
						arButtons[i] = "=|=";
				}
				args.Add("toolbarConfig", arButtons);
			}

			return "window." + ClientEditorVariable + " = new window.JCLightHTMLEditor(" + BXJSUtility.BuildJSON(args) + ");";
		}

		/// <summary>
		/// Enables the use of a floating (absolute positioned) toolbar. 
		/// </summary>
		public bool FloatingToolbar
		{
			set
			{
				floatingToolbar = value;
			}
			get
			{
				return floatingToolbar;
			}
		}

		/// <summary>
		/// Specifies whether to load standard toolbar buttons
		/// </summary>
		[DefaultValue(true)]
		public bool LoadStandardToolbarButtons
		{
			set
			{
				loadStandardToolbarButtons = value;
			}
			get
			{
				return loadStandardToolbarButtons;
			}
		}

		/// <summary>
		/// Specifies whether to load standrard dialogs(color picker, page properties, etc)
		/// </summary>
		[DefaultValue(true)]
		public bool LoadStandardDialogs
		{
			set
			{
				loadStandardDialogs = value;
			}
			get
			{
				return loadStandardDialogs;
			}
		}

		/// <summary>
		/// Specifies whether to load styles
		/// </summary>
		[DefaultValue(true)]
		public bool LoadStandardStyles
		{
			set
			{
				loadStandardStyles = value;
			}
			get
			{
				return loadStandardStyles;
			}
		}

		/// <summary>
		/// Sets or gets the Text(HTML)
		/// </summary>
		[PersistenceMode(PersistenceMode.EncodedInnerDefaultProperty), DefaultValue("")]
		public string Text
		{
			set
			{
				text = value == null ? "" : value;
			}
			get
			{
				return text;
			}
		}

		/// <summary>
		/// Client (JS) editor variable.
		/// </summary>
		public string ClientEditorVariable
		{
			get
			{
				return ClientID + "_obj";
			}
		}

		/// <summary>
		/// Sets or gets toolbar buttons
		/// </summary>
		[DefaultValue("")]
		public string ToolbarButtons
		{
			set
			{
				toolbarButtons = value == null ? "" : value;
			}
			get
			{
				return toolbarButtons;
			}
		}

		#region Render
		/// <summary>
		/// Wraps the init script in window.setTimeout with zero delay, so the editor is built after
		/// the current script block finishes. The script is registered under ClientID plus _Init so
		/// each control adds it once.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			StringBuilder sInitScript = new StringBuilder();

			sInitScript.Append(@"
window.setTimeout(function()
{
");

			sInitScript.AppendLine(BuildInitScript(ID));

			if (ProvideInitScript != null)
			{
				BXWebEditorLiteInitScriptEventArgs args = new BXWebEditorLiteInitScriptEventArgs(ClientEditorVariable);
				ProvideInitScript(this, args);
				if (!String.IsNullOrEmpty(args.Script))
					sInitScript.AppendLine(args.Script);
			}

			sInitScript.Append(@"
}, 0);
");

			ScriptManager.RegisterStartupScript(this, this.GetType(), this.ClientID + "_Init", sInitScript.ToString(), true);

			// With a floating toolbar, the frame and a separate float toolbar div are written.
			// Otherwise a frame table is written with a static toolbar container row and a content
			// row. In both, {0} is ID and {1} is ClientID. {2} is the attribute-encoded class
			// attribute, left out when CssClass is empty.
			if (FloatingToolbar)
			{
				// Only editor frame
				writer.Write(@"
<div id=""{1}""{2}>
<div class=""bxlhe-frame"" id=""bxlhe_frame_{0}""></div>
<div class=""bxlhe-float-toolbar"" id=""bxlhe_float_toolbar_{0}""><table class=""bxlhe-float-tlb-table"">
	<tr><td class=""bxlhe-toggle"">&nbsp;</td><td></td></tr>
</table></div>
</div>
"
				, ID, ClientID, (!String.IsNullOrEmpty(CssClass) ? " class=\"" + HttpUtility.HtmlAttributeEncode(CssClass) +"\"" : ""));
			}
			else
			{
				writer.Write(@"
<div id=""{1}""{2}>
<div class=""bxlhe-frame"" id=""bxlhe_frame_{0}""><table class=""bxlhe-frame-table"">
	<tr><td><div class=""lhe-stat-toolbar-cont""></div></td></tr>
	<tr><td style=""overflow: hidden;""></td></tr>
</table></div>
</div>
"
				, ID, ClientID, (!String.IsNullOrEmpty(CssClass) ? " class=\"" + HttpUtility.HtmlAttributeEncode(CssClass) + "\"" : ""));
			}
		}
		#endregion

		#region IPostBackDataHandler Members

		/// <summary>
		/// Takes the posted HTML as Text; a missing key gives null, which the setter stores as an
		/// empty string. It always returns true, and RaisePostDataChangedEvent does nothing, so no
		/// change event follows.
		/// </summary>
		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			Text = postCollection[postDataKey];
			return true;
		}
		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion
	}

	public class BXWebEditorLiteRequireFilesEventArgs : EventArgs
	{
		/// <summary>
		/// Left null until Files is first read, which lets OnPreRender tell whether any handler
		/// added files.
		/// </summary>
		internal List<string> files = null;
		public List<string> Files
		{
			get
			{
				return files ?? (files = new List<string>());
			}
		}
	}

	public class BXWebEditorLiteInitScriptEventArgs : EventArgs
	{
		private string editorVariable = null;
		public BXWebEditorLiteInitScriptEventArgs(string editorVariable)
		{
			this.editorVariable = editorVariable;
		}

		public string EditorVariable
		{
			get
			{
				return editorVariable;
			}
		}

		/// <summary>
		/// Null unless a ProvideInitScript handler sets it. Render appends it only when it is not
		/// empty.
		/// </summary>
		private string script = null;
		public string Script
		{
			set
			{
				script = value;
			}
			get
			{
				return script;
			}
		}
	}
}
