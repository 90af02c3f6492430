/*
 * Renders no markup of its own. In OnPreRender it registers a startup script that creates a
 * client-side BXHint bound to the Charge control's element, with Content escaped into a JavaScript
 * string literal.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	public class BXHint : System.Web.UI.Control
	{
		#region Public Properties
		public Control Charge
		{
			get { return mCharge; }
			set { mCharge = value; }
		}

		public string Content
		{
			get { return mContent; }
			set { mContent = value; }
		}
		#endregion

		#region Events
		protected override void OnPreRender(EventArgs e)
		{
			// Without a target control or text, nothing is registered and no hint appears.
			if (mCharge == null || string.IsNullOrEmpty(mContent))
				return;

			ClientScriptManager rcs = (Page != null) ? Page.ClientScript : null;
			if (rcs == null)
				throw new InvalidOperationException("Could not find ClientScriptManager!");

			// The script key is ClientID, so each instance registers once per page. The created
			// object is assigned to a variable named by ClientID.
			rcs.RegisterStartupScript(
				this.GetType(),
				ClientID,
				string.Format(
					"{0} = new BXHint(\"{1}\", document.getElementById(\"{2}\"), {{width:false}});\r\n",
					ClientID, EncodeJsString(mContent), mCharge.ClientID
				),
				true
			);
		}

		protected override void Render(HtmlTextWriter writer)
		{
		}

		private static string EncodeJsString(string value)
		{
			StringBuilder sb = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (c == '\\' || c == '"' || c == '\'' || c == '<' || c == '>' || c == '&' || c < ' ' || c == '\u2028' || c == '\u2029')
					sb.AppendFormat("\\u{0:x4}", (int)c);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
		#endregion

		#region Private fields
		private Control mCharge;
		private string mContent;
		#endregion
	}
}
