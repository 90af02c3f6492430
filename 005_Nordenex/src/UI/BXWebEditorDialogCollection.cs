using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;

using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// The server-side dialogs of <see cref="BXWebEditor"/>, keyed by the editor command that
	/// opens them (the "file" dialog). Renders the dialogs' markup.
	/// </summary>
	public class BXWebEditorDialogCollection : Control, INamingContainer
	{
		private bool runningUnderModalDialog;
		private bool enableChildDialogsSelfDestructionOnModalDialogClose;
		private Dictionary<string, BXWebEditorDialog> dialogs = new Dictionary<string, BXWebEditorDialog>();

		public BXWebEditorDialogCollection()
			: this(false, false)
		{
		}

		/// <summary>
		/// Under a modal dialog the dialogs are moved to the top of the page body so that they show
		/// above it; with self-destruction they are removed when the modal dialog closes.
		/// </summary>
		public BXWebEditorDialogCollection(bool runningUnderModalDialog, bool enableChildDialogsSelfDestructionOnModalDialogClose)
		{
			this.runningUnderModalDialog = runningUnderModalDialog;
			this.enableChildDialogsSelfDestructionOnModalDialogClose = enableChildDialogsSelfDestructionOnModalDialogClose;

			BXWebEditorDialog file = new BXWebEditorDialog("file");
			file.BringToTop = runningUnderModalDialog;
			dialogs.Add(file.Type, file);
			Controls.Add(file);
		}

		public BXWebEditorDialog this[string type]
		{
			get { return dialogs[type]; }
		}

		public IEnumerable<string> DialogTypes
		{
			get { return dialogs.Keys; }
		}

		/// <summary>
		/// Script that opens the dialog of the given type for the editor object <c>obj</c>.
		/// </summary>
		public string CallDialogScript(string type)
		{
			return this[type].CallDialogScript();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);

			if (!runningUnderModalDialog || !enableChildDialogsSelfDestructionOnModalDialogClose)
				return;

			// The dialogs were moved out of the modal dialog's content, so they are removed with
			// the next jsPopup.CloseDialog.
			List<string> ids = new List<string>();
			foreach (BXWebEditorDialog dialog in dialogs.Values)
				ids.Add("'" + BXJSUtility.Encode(dialog.ClientID) + "'");

			StringBuilder sb = new StringBuilder();
			sb.Append("if(typeof(window['jsPopup'])!='undefined'){ (function(){ var close = jsPopup.CloseDialog; jsPopup.CloseDialog = function(){ jsPopup.CloseDialog = close; ");
			sb.AppendFormat("var ids = [{0}]; ", string.Join(",", ids.ToArray()));
			sb.Append("for(var i = 0; i < ids.length; i++){ var n = document.getElementById(ids[i]); if(n && n.parentNode) n.parentNode.removeChild(n); } ");
			sb.Append("return close.apply(jsPopup, arguments); }; })(); }");

			writer.WriteLine("<script type=\"text/javascript\">");
			writer.WriteLine(sb.ToString());
			writer.WriteLine("</script>");
		}
	}
}
