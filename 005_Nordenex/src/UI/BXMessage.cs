/*
 * Draws a message box as a div holding nested tables: an icon cell and a cell with the title, a
 * 5px spacer and the content. View state is always off.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	[
		DefaultProperty("Title"),
		ToolboxData("<{0}:BXMessage runat=server></{0}:BXMessage>")
	]
	public class BXMessage : WebControl
	{
		private string _title;
		
		private string _content;
		
		private string _icon;

		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public string IconClass
		{
			get { return _icon; }
			set { _icon = value; }
		}

		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public string Content
		{
			get { return _content; }
			set { _content = value; }
		}

		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)
		]
		public string Title
		{
			get { return _title; }
			set { _title = value; }
		}

		/// <summary>
		/// The getter and the setter both force the base value to false, so view state can't be
		/// turned on for this control.
		/// </summary>
		public override bool EnableViewState
		{
			get
			{
				base.EnableViewState = false;
				return false;
			}
			set
			{
				base.EnableViewState = false;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			string html = "<div class=\"message\">";

			// CssClass becomes a suffix, so "error" renders the class "message message-error"
			// rather than being applied to the control as a whole.
			html += "<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" class=\"message message-" + this.CssClass + "\">";
			html += "<tbody><tr>";
			html += "<td>";
			html += "<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" class=\"content\">";
			html += "<tbody><tr>";
			html += "<td valign=\"top\"><div class=\"icon-" + this.IconClass + "\"/></td>";

			html += "<td>";
			html += "<span class=\"message-title\">" + this.Title + "</span><br/>";
			html += "<div style=\"height: 5px;\" class=\"empty\" ></div>";
			// Content is appended as markup exactly as given, so it can include HTML tags.
			html += this.Content;
			html += "</td></tr></tbody></table></td></tr></tbody></table></div>";

			writer.Write(html);
		}
	}
}
