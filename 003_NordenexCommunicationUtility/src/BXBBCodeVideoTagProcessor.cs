/*
 * Renders a video tag as an iframe inside a div. The iframe points to a media handler and gets the
 * tag content as a URL-encoded query parameter. Open reads an optional "WIDTHxHEIGHT" option, and
 * Close adds the parsed sizes to both the handler URL and the iframe style.
 */
using System;
using System.Collections.Generic;
using Nordenex.Services.Text;
using System.Web;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Обработчик видео тегов.
	/// </summary>
	public class BXBBCodeVideoTagProcessor : BXBBCodeTagProcessor {

		// fields --------------------------------------------------------------

		string tagName;
		string cssClass;
		/// <summary>
		/// 0 means the size was not given and is left out of the URL and style.
		/// </summary>
		int width;
		int height;


		// constructor ---------------------------------------------------------

		public BXBBCodeVideoTagProcessor(string tagName, string cssClass) {
			this.tagName = tagName.ToLowerInvariant();
			this.cssClass = cssClass;
		}


		// implementation ------------------------------------------------------

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			return (tagNameLowerCase == tagName);
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			if (!string.IsNullOrEmpty(option)) {
				// "640x480" gives width 640 and height 480, "640" width only, and "x480" height
				// only. Non-numeric or non-positive parts become 0, and without an option the
				// fields keep their current values.
				option = option.Trim().ToLowerInvariant();
				// Получим ширину и высоту, если есть
				int pos = option.IndexOf('x');
				string sWidth = (pos == -1) ? option : option.Remove(pos).Trim();
				string sHeight = ((pos != -1) && (pos + 1 < option.Length))
					? option.Substring(pos + 1).Trim() : null;
				if (string.IsNullOrEmpty(sWidth)
					|| !int.TryParse(sWidth, out width)
					|| (width <= 0))
					width = 0;
				if (string.IsNullOrEmpty(sHeight)
					|| !int.TryParse(sHeight, out height)
					|| (height <= 0))
					height = 0;
			}
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content, int start, int length) {

			// Темплейт
			string url = VirtualPathUtility.ToAbsolute(
				"~/nordenex/handlers/CommunicationUtility/InsertMedia.ashx"
			) + "?url=" + HttpUtility.UrlEncode(content.Substring(start, length));
			
			// Starts as null; C# string concatenation treats null as empty, so the first += works,
			// and a null result formats {1} as nothing.
			string extraStyle = null;
			if (width > 0) {
				// Width and height are passed to the handler as query parameters and also set as
				// pixel styles.
				url += "&width=" + width;
				extraStyle += "width: " + width + "px;";
			}
			if (height > 0) {
				url += "&height=" + height;
				extraStyle += "height: " + height + "px;";
			}
			
			// {0} is the encoded handler URL, {1} the extra style and {2} the class attribute, or
			// nothing when cssClass is empty.
			TagWriter.Writer.Write(
				"<div{2}><iframe src=\"{0}\" frameborder=\"0\" "
				+ "scrolling=\"no\" style=\"border: 0px none;{1}\" ></iframe></div>",
				HttpUtility.HtmlAttributeEncode(url),
				extraStyle,
				!string.IsNullOrEmpty(cssClass)
					? " class=\"" + HttpUtility.HtmlAttributeEncode(cssClass) + "\""
					: null
			);
		}

		public override BXBBCodeTagProcessor Produce() {
			// Only the constructor arguments are copied, so a copy starts with width and height at
			// 0.
			return new BXBBCodeVideoTagProcessor(tagName, cssClass);
		}
	}

}
