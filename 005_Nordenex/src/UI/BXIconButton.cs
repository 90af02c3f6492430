/*
 * Renders a LinkButton inside a borderless one-cell table and merges a confirmation prompt,
 * OnClientClick and any onclick attribute into a single onclick handler. The CSS class depends on
 * whether the button is enabled, and an href is written only when it is. BXIconButton.css is
 * registered with BXPage during PreRender.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using WebControl = System.Web.UI.WebControls.WebControl;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	public class BXIconButton : LinkButton
	{

		private string confirmation = string.Empty;
		private string disabledCssClass = string.Empty;
		[PersistenceMode(PersistenceMode.Attribute), DefaultValue(""), Category("Behavior"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Confirmation
		{
			get { return confirmation; }
			set { confirmation = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute), DefaultValue(""), Category("Appearance"), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string DisabledCssClass
		{
			get { return disabledCssClass; }
			set { disabledCssClass = value; }
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			BXPage.RegisterThemeStyle("BXIconButton.css");
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			// Конвертируем в onclick
			if (this.Page != null)
			{
				// ASP.NET throws here unless the button sits inside a server form.
				this.Page.VerifyRenderingInServerForm(this);
			}
			string onClick = string.Empty;
			// The confirm runs first, so cancelling returns false before the client click code or
			// the postback runs.
			if (!string.IsNullOrEmpty(Confirmation))
			{
				onClick += string.Format("if (!confirm('{0}')) return false;", BXJSUtility.Encode(Confirmation));
			}
			onClick += BXJSUtility.EnsureEndWithSemiColon(base.OnClientClick);
			string onclick;
			if (this.HasAttributes)
			{
				onclick = this.Attributes["onclick"];
				if (onclick != null)
				{
					onClick += BXJSUtility.EnsureEndWithSemiColon(onclick);
					// The merged handler is written above, so the original attribute is removed to
					// keep it from being written again with the other attributes.
					base.Attributes.Remove("onclick");
				}
			}
			if (onClick.Length > 0)
			{
				writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onclick, onClick);
			}
			bool isenabled = this.IsEnabled;
			
			// Enabled but not IsEnabled means a parent disables the button, so the disabled
			// attribute is added explicitly.
			if (Enabled && !isenabled)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
			}

			string css = string.Empty;
			// Example: a disabled button with DisabledCssClass off gets class context-button
			// icon-button off; otherwise CssClass is appended if it is set.
			if (!IsEnabled && !string.IsNullOrEmpty(DisabledCssClass))
			{
				css = " " + DisabledCssClass;
			}
			else if (!string.IsNullOrEmpty(CssClass))
			{
				css = " " + CssClass;
			}

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "context-button icon-button" + css);

			base.AddAttributesToRender(writer);

			// Only an enabled button gets a link; without a postback reference it points at
			// javascript:void(0), so a click does nothing.
			if (isenabled && this.Page != null)
			{
				PostBackOptions o = this.GetPostBackOptions();
				string url = null;
				if (o != null)
				{
					url = this.Page.ClientScript.GetPostBackEventReference(o, true);
				}
				if (string.IsNullOrEmpty(url))
				{
					url = "javascript:void(0)";
				}
				writer.AddAttribute(HtmlTextWriterAttribute.Href, url);
			}
		}

		/// <summary>
		/// Wraps the link in a borderless one-cell table with class BXIconButton; the three end
		/// tags close Td, Tr and Table in that order.
		/// </summary>
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "BXIconButton");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			base.Render(writer);

			writer.RenderEndTag();// TD
			writer.RenderEndTag();// TR
			writer.RenderEndTag();// TABLE
		}
	}
}
