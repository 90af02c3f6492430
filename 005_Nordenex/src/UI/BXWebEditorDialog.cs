using System;
using System.ComponentModel;
using System.Web.UI.WebControls;

using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// A server-side dialog of <see cref="BXWebEditor"/>: a popup with one text field (for the
	/// "file" dialog, the file path). The editor opens it through CallDialogScript; Save hands the
	/// text and the editor object the dialog was opened for to the client function ExtraJSName.
	/// </summary>
	[ToolboxItem(false)]
	public class BXWebEditorDialog : BXPopupDialog
	{
		private string type;
		private TextBox valueBox;

		public BXWebEditorDialog(string type)
		{
			this.type = type;
			ID = type;
			ShowResetButton = false;
			WindowTitle = BXLoc.GetModuleMessage("main", "WebEditor.DialogTitle." + type);

			valueBox = new TextBox();
			valueBox.ID = "value";
			valueBox.Width = Unit.Percentage(100);
			Content.Add(valueBox);
		}

		/// <summary>
		/// The editor command that opens the dialog.
		/// </summary>
		public string Type
		{
			get { return type; }
		}

		/// <summary>
		/// Name of the dialog's client object.
		/// </summary>
		public string JSName
		{
			get { return GetJSObjectName(); }
		}

		/// <summary>
		/// Name of the client function that Save calls with the text entered and the editor
		/// object; the editor defines it.
		/// </summary>
		public string ExtraJSName
		{
			get { return GetJSObjectName() + "_OnSave"; }
		}

		/// <summary>
		/// Script that opens the dialog for the editor object <c>obj</c> of ProcessDialogCommand.
		/// </summary>
		public string CallDialogScript()
		{
			return string.Format("window.{0}.editorObject = obj; window.{0}.ShowPopupDialog();", JSName);
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Both buttons only close the dialog on the client; neither posts back.
			OnSaveClientClick = string.Format("if(typeof(window.{0})=='function') window.{0}(document.getElementById('{1}').value, window.{2}.editorObject); return false;", ExtraJSName, valueBox.ClientID, JSName);
			OnCancelClientClick = "return false;";
			base.OnPreRender(e);
		}
	}
}
