/*
 * Renders a BBCode toolbar control. It writes a script block that gives the client-side BBCode
 * utility its localized prompt strings, then a div holding one anchor button per selected tag,
 * each set to insert its tag into the control named by TextControl. The selected tags sit in a
 * sorted, duplicate-free collection that TagList fills from, and reads back as, a comma-separated
 * string. OnPreRender and Render both check that collection for Color, so it must be filled before
 * prerender for the color picker files to be registered.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.Text;
	using System.ComponentModel;
	using System.Collections;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.UI;

	using Nordenex.UI;
	using Nordenex.Services.Js;
	using Nordenex.Services.Text;

	public class BBCodeLine : Control
	{
		private string cssClass = "bbcode-line";
		/// <summary>
		/// Holds a control ID that Render resolves through NamingContainer.FindControl; if it is
		/// unset or not found, every button targets an empty textarea id.
		/// </summary>
		private string textControl;
		private BBCodeLineTagCollection tags;

		#region Public

		public string TextControl
		{
			get { return this.textControl; }
			set { this.textControl = value; }
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BBCodeLineTagCollection Tags
		{
			// Created lazily. TagList, OnPreRender and Render read the field directly so that they
			// do not create an empty collection just to check it.
			get { return this.tags ?? (this.tags = new BBCodeLineTagCollection()); }
		}

		[DefaultValue("bbcode-line")]
		public string CssClass
		{
			// Null is reported as an empty string, so Render always writes a class attribute.
			get { return this.cssClass ?? ""; }
			set { this.cssClass = value; }
		}

		[DefaultValue("")]
		public string TagList
		{
			get
			{
				// Entries come out in ascending enum value order, because Add keeps the list
				// sorted. The order the tags were written in is not kept.
				if (this.tags == null || this.tags.Count == 0)
					return string.Empty;

				StringBuilder sb = new StringBuilder();
				foreach (BBCodeLineTag tag in this.tags)
				{
					if (sb.Length != 0)
						sb.Append(",");
					sb.Append(tag.ToString().ToLowerInvariant());
				}
				return sb.ToString();
			}
			set
			{
				// Clears before parsing, so each assignment replaces the set; a null or blank
				// value leaves it empty.
				if (this.tags != null)
					this.tags.Clear();

				if (BXStringUtility.IsNullOrTrimEmpty(value))
					return;

				// Each piece is trimmed and parsed case-insensitively, and a name Enum.Parse
				// rejects is dropped by the empty catch. For example, " B, quote ,foo" yields B
				// and Quote; duplicates collapse in Add.
				string[] parsedTags = value.Trim().Split(',');
				if (parsedTags != null)
				{
					foreach (string tag in parsedTags)
					{
						try
						{
							if (!BXStringUtility.IsNullOrTrimEmpty(tag))
								this.Tags.Add((BBCodeLineTag)Enum.Parse(typeof(BBCodeLineTag), tag.Trim(), true));
						}
						catch
						{ }
					}
				}
			}
		}

		#endregion

		#region Overrides

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			// The button scripts call Nordenex.BBCodeUtility, so the utils script and BXBBCode.js
			// must be on the page before Render's inline script runs.
			BXPage.Scripts.RequireUtils();

			BXPage.RegisterScriptInclude("~/nordenex/js/CommunicationUtility/BXBBCode.js");
			BXPage.RegisterStyle("~/nordenex/controls/CommunicationUtility/css/BBCode.css");

			// The color picker script and theme style are registered only when the Color button
			// will be shown.
			if (this.tags != null && this.tags.Contains(BBCodeLineTag.Color))
			{
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXColorPicker.js");
				BXPage.RegisterThemeStyle("colorpicker.css");
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			Control textControl = !String.IsNullOrEmpty(this.TextControl)
				? NamingContainer.FindControl(this.TextControl)
				: null;

			string textAreaId = textControl != null ? textControl.ClientID : "";

			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
			writer.RenderBeginTag(HtmlTextWriterTag.Script);

			// Defines a page-level callback named after ClientID. The Color button's onclick
			// passes it to the picker, which then inserts the chosen color into the textarea.
			if (this.tags != null && this.tags.Contains(BBCodeLineTag.Color))
			{
				writer.WriteLine("function {0}_OnPickColor(sender, color)\r\n{{\r\n\tNordenex.BBCodeUtility.insertInTextArea(Nordenex.BBCodeTag.color, '{1}', [color]);\r\n}}",
					this.ClientID, BXJSUtility.Encode(textAreaId)
				);
			}

			Dictionary<string, object> jsParams = new Dictionary<string, object>();

			jsParams.Add("UrlTitle", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.UrlTitle"));
			jsParams.Add("UrlPromptUrl", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.UrlPromptUrl"));
			jsParams.Add("UrlPromptTitle", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.UrlPromptTitle"));
			jsParams.Add("ImgPromptUrl", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.ImgPromptUrl"));
			jsParams.Add("ListFirst", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.ListFirst"));
			jsParams.Add("ListSecond", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.ListSecond"));
			jsParams.Add("CutTitle", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.CutTitle"));
			jsParams.Add("Default", BXCommunicationUtilityModule.GetMessage("BBCode", "Line.ColorDefault"));

			// Sends the localized strings as one JSON object; the keys must match the names the
			// client script reads.
			writer.WriteLine("Nordenex.BBCodeUtility.setStrings({0});", BXJSUtility.BuildJSON(jsParams));

			writer.RenderEndTag();

			writer.WriteLine(@"<div class=""{0}"">", HttpUtility.HtmlAttributeEncode(this.CssClass));

			if (this.tags != null)
			{
				foreach (BBCodeLineTag tag in this.tags)
					RenderButton(tag, textAreaId, writer);
			}

			// Any child controls render inside the toolbar div, after the buttons.
			base.Render(writer);

			writer.WriteLine(@"<div class=""bbcode-clear-float""/></div>");
			writer.WriteLine("</div>");
		}

		/// <summary>
		/// Writes an empty anchor whose look comes only from its CSS class. The javascript:void(0)
		/// href keeps it from navigating.
		/// </summary>
		private void RenderButton(HtmlTextWriter writer, string title, string cssClass, string onclick)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Title, title);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, cssClass);
			writer.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:void(0)");
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, onclick);
			writer.RenderBeginTag(HtmlTextWriterTag.A);
			writer.RenderEndTag();
		}

		private void RenderButton(HtmlTextWriter writer, string title, string cssClass, string tagName, string textAreaId, params string[] extras)
		{
			RenderButton(writer, title, cssClass, GetScript(tagName, textAreaId, extras));
		}

		/// <summary>
		/// Builds the onclick handler. The lowercased tagName picks a property of
		/// Nordenex.BBCodeTag, and any extras become a JS array third argument. For example, ("b",
		/// "tb1") gives "Nordenex.BBCodeUtility.insertInTextArea(Nordenex.BBCodeTag.b, 'tb1');
		/// return false;".
		/// </summary>
		private static string GetScript(string tagName, string textAreaId, params string[] extras)
		{
			return (extras != null && extras.Length != 0)
				? "Nordenex.BBCodeUtility.insertInTextArea(Nordenex.BBCodeTag." + tagName.ToLower() + ", '" + BXJSUtility.Encode(textAreaId) + "', " + BXJSUtility.BuildJSArray(extras) + "); return false;"
				: "Nordenex.BBCodeUtility.insertInTextArea(Nordenex.BBCodeTag." + tagName.ToLower() + ", '" + BXJSUtility.Encode(textAreaId) + "'); return false;";
		}

		private void RenderButton(BBCodeLineTag tag, string textAreaId, HtmlTextWriter writer)
		{
			// Url maps to the client tag "a" and Cut passes the localized cut title as an extra.
			// Color toggles the picker instead of inserting directly, and any value without a case
			// renders no button.
			switch (tag)
			{
				case BBCodeLineTag.B:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Bold"), "bbcode-bold", "b", textAreaId);
					break;
				case BBCodeLineTag.I:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Italic"), "bbcode-italic", "i", textAreaId);
					break;
				case BBCodeLineTag.U:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Underline"), "bbcode-underline", "u", textAreaId);
					break;
				case BBCodeLineTag.S:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Strikeout"), "bbcode-strike", "s", textAreaId);
					break;
				case BBCodeLineTag.Url:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Hyperlink"), "bbcode-url", "a", textAreaId);
					break;
				case BBCodeLineTag.Img:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Image"), "bbcode-img", "img", textAreaId);
					break;
				case BBCodeLineTag.Quote:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Quote"), "bbcode-quote", "quote", textAreaId);
					break;
				case BBCodeLineTag.Code:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Code"), "bbcode-code", "code", textAreaId);
					break;
				case BBCodeLineTag.Cut:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Cut"), "bbcode-cut", "cut", textAreaId, BXCommunicationUtilityModule.GetMessage("BBCode", "Line.CutTitle"));
					break;
				case BBCodeLineTag.List:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.List"), "bbcode-list", "list", textAreaId);
					break;
				case BBCodeLineTag.Color:
					RenderButton(writer, BXCommunicationUtilityModule.GetMessage("BBCode", "BBCodeButton.Color"), "bbcode-color",
						string.Format("Nordenex.BBCodeUtility.getColorPicker().Toggle(this, {0}_OnPickColor, {{ Default : '{1}'}});",
							ClientID, BXJSUtility.Encode(BXCommunicationUtilityModule.GetMessage("BBCode", "Line.ColorDefault"))));
					break;
			}
		}
		#endregion

	}
	#region class BBCodeLine

	#region class BBCodeLineConverter
	/// <summary>
	/// Внутренний тип, используемый для конвертации элемента <see cref="BBCodeLine">BBCodeLine</see> в код. Реализация
	/// мод. дизайна представления.
	/// </summary>
	public class BBCodeLineTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return destinationType == typeof(BBCodeLineTagCollection);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			return base.ConvertFrom(context, culture, value);
		}
	}
	#endregion

	#region class BBCodeLineTagCollection

	/// <summary>
	/// Keeps its list sorted by enum value with no duplicates; Add, Contains and Remove all depend
	/// on that order for BinarySearch.
	/// </summary>
	public class BBCodeLineTagCollection : ICollection<BBCodeLineTag>
	{
		private List<BBCodeLineTag> tags = new List<BBCodeLineTag>();

		#region ICollection

		public void Add(BBCodeLineTag item)
		{
			// When the item is missing, BinarySearch returns the bitwise complement of its
			// insertion point. For example, in a list of values [0, 2], adding 1 returns -2, and
			// ~(-2) = 1 inserts it between them.
			int i = this.tags.BinarySearch(item);
			if (i < 0)
				this.tags.Insert(~i, item);
		}

		public void Clear()
		{
			this.tags.Clear();
		}

		public bool Contains(BBCodeLineTag item)
		{
			return this.tags.BinarySearch(item) >= 0;
		}

		/// <summary>
		/// Copies in sorted order, which is the same order the enumerators yield.
		/// </summary>
		public void CopyTo(BBCodeLineTag[] array, int arrayIndex)
		{
			this.tags.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return this.tags.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(BBCodeLineTag item)
		{
			// A single RemoveAt is enough, since Add never stores the same tag twice.
			int index = this.tags.BinarySearch(item);
			if (index >= 0)
			{
				this.tags.RemoveAt(index);
				return true;
			}
			return false;
		}
		#endregion

		#region IEnumerable<BBCodeLineTag> Members

		public IEnumerator<BBCodeLineTag> GetEnumerator()
		{
			return this.tags.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.tags.GetEnumerator();
		}
		#endregion
	}
	#endregion
	#endregion
}
