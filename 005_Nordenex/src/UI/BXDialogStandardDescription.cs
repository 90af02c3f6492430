/*
 * Renders a fixed block of nested divs: an outer bx-dialog-description div holding an empty icon
 * div and a text div with one p element per paragraph. The icon takes its look from a CSS class,
 * and also from a background image URL when one is given.
 */
using System;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// The description block of a popup dialog: an icon beside paragraphs of HTML.
	/// </summary>
	public class BXDialogStandardDescription : Control
	{
		private string iconCssClass;
		private string iconImageUrl;
		private string[] paragraphs;

		public BXDialogStandardDescription(string iconCssClass, string[] paragraphs)
			: this(iconCssClass, null, paragraphs)
		{
		}

		public BXDialogStandardDescription(string iconCssClass, string iconImageUrl, string[] paragraphs)
		{
			this.iconCssClass = iconCssClass;
			this.iconImageUrl = iconImageUrl;
			this.paragraphs = paragraphs;
		}

		/// <summary>
		/// The paragraphs are written as they are, since they already hold HTML.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			// Attributes are added before RenderBeginTag because HtmlTextWriter attaches pending
			// attributes to the next tag it opens.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, String.IsNullOrEmpty(iconCssClass) ? "bx-dialog-description-icon" : "bx-dialog-description-icon " + iconCssClass);
			if (!String.IsNullOrEmpty(iconImageUrl))
				writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundImage, string.Format("url({0})", ResolveUrl(iconImageUrl)));
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-dialog-description-text");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			// With null paragraphs the text div is written empty.
			if (paragraphs != null)
				foreach (string paragraph in paragraphs)
				{
					writer.RenderBeginTag(HtmlTextWriterTag.P);
					writer.Write(paragraph);
					writer.RenderEndTag();
				}
			writer.RenderEndTag();

			writer.RenderEndTag();
		}
	}
}
