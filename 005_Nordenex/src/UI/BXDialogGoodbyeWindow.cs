using System;
using System.Text;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// The message box shown when a dialog goes away. It shows an HTML message, runs
	/// OnShowClientScript, and after the timeout (or, with a timeout of -1, when the user clicks
	/// it) hides and runs OnHideClientScript.
	/// </summary>
	public class BXDialogGoodbyeWindow
	{
		public enum LayoutType
		{
			Success,
			Error
		}

		private string htmlMessage;
		private int timeout;
		private LayoutType layout;
		private string onShowClientScript;
		private string onHideClientScript;

		public BXDialogGoodbyeWindow(string htmlMessage, int timeout, LayoutType layout)
		{
			this.htmlMessage = htmlMessage;
			this.timeout = timeout;
			this.layout = layout;
		}

		public string OnShowClientScript
		{
			get { return onShowClientScript; }
			set { onShowClientScript = value; }
		}

		public string OnHideClientScript
		{
			get { return onHideClientScript; }
			set { onHideClientScript = value; }
		}

		/// <summary>
		/// Without a message no box is shown, and the hide script runs right after the show script.
		/// </summary>
		public string GenerateClientScriptForShow(bool addScriptTags)
		{
			StringBuilder sb = new StringBuilder();
			if (addScriptTags)
				sb.Append("<script type=\"text/javascript\">");

			sb.Append("(function(){ ");
			sb.Append("var onHide = function(){ ");
			sb.Append(onHideClientScript);
			sb.Append(" }; ");
			if (String.IsNullOrEmpty(htmlMessage))
			{
				sb.Append(onShowClientScript);
				sb.Append(" onHide();");
			}
			else
			{
				sb.AppendFormat(
					"var box = document.createElement('DIV'); box.className = 'bx-goodbye-window {0}'; box.innerHTML = '{1}'; document.body.appendChild(box); " +
					"var hidden = false; var hide = function(){{ if(hidden) return; hidden = true; if(box.parentNode) box.parentNode.removeChild(box); onHide(); }}; box.onclick = hide; ",
					layout == LayoutType.Error ? "bx-goodbye-window-error" : "bx-goodbye-window-success",
					BXJSUtility.Encode(htmlMessage));
				sb.Append(onShowClientScript);
				if (timeout >= 0)
					sb.AppendFormat(" window.setTimeout(hide, {0});", timeout);
			}
			sb.Append(" })();");

			if (addScriptTags)
				sb.Append("</script>");
			return sb.ToString();
		}
	}
}
