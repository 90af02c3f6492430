/*
 * Turns an image tag's content into an <img> element, but only when the URL passes the format and
 * extension checks. Otherwise it writes the tag back out as text. Open may pick an alignment from
 * the option, and Close validates the URL and writes the markup.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Nordenex.IO;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Обработчик тегов изображений.
	/// </summary>
	public class BXBBCodeImageTagProcessor : BXBBCodeTagProcessor {
		// static fields -------------------------------------------------------

		private static readonly string[] allowedAlign = new string[] { "left", "right", "middle", "top", "bottom" };


		// fields --------------------------------------------------------------

		private string tagName;
		/// <summary>
		/// Starts as the constructor value. Open replaces it only with a value from allowedAlign,
		/// and Produce passes the current value on to the copy.
		/// </summary>
		private string align;


		// constructor ---------------------------------------------------------

		public BXBBCodeImageTagProcessor(string tagName)
			: this(tagName, null) { }

		public BXBBCodeImageTagProcessor(string tagName, string align) {
			this.tagName = tagName.ToLowerInvariant();
			this.align = align;
		}


		// implementation ------------------------------------------------------

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			return tagNameLowerCase == tagName;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			if (!string.IsNullOrEmpty(option)) {
				option = option.ToLowerInvariant();
				// An option that is not in the list is ignored, and the current alignment is kept.
				if (Array.IndexOf(allowedAlign, option) != -1)
					align = option;
			}
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content,
				int start, int length) {
			// Empty content writes nothing at all, not even the tag as text.
			if (length <= 0) return;

			// Выбираем, что будет писаться в атрибут src
			string url = content.Substring(start, length).Trim();

			// Не показываем нестандартные картинки
			// Показываем только картинки с http, https и тд
			string ext = Regex.Replace(url, @"^.*\.(\S+)$", @"$1");
			// The greedy pattern keeps the text after the last dot, for example "/img/pic.PNG"
			// gives "png". A URL without a dot keeps its whole text, which then fails the
			// extension check.
			ext = ext.ToLowerInvariant();
			// An image is rejected if the URL contains ?, & or ;, has an extension that is not an
			// image extension, or does not match the pattern: an optional http, https or ftp host,
			// then a path starting with a slash.
			bool unsafeImg = Regex.IsMatch(url, @"[?&;]")
				|| !BXFileInfo.GetImageExtensions().Contains(ext)
				|| !Regex.IsMatch(url, @"^((http|https|ftp)\:\/\/[-_:.a-z0-9@]+)*(\/[-_+\/=:.a-z0-9@%]+)$",
					RegexOptions.IgnoreCase);
			if (unsafeImg) {
				// A rejected image is written back through Transfer as the original tag around the
				// trimmed URL.
				Transfer(string.Format(@"[{0}]{1}[/{0}]", tagName, url));
				return;
			}

			TextWriter w = TagWriter.Writer;
			w.Write(@"<img src=""");
			// The URL is attribute-encoded; align needs no encoding because only allowedAlign
			// values can reach it.
			HttpUtility.HtmlAttributeEncode(url, w);
			w.Write(@""" alt=""""");
			w.Write(@" style=""border: none;""");
			if (!string.IsNullOrEmpty(this.align)) {
				w.Write(@" align=""");
				w.Write(align);
				w.Write(@"""");
			}
			w.Write(@"/>");
		}

		public override BXBBCodeTagProcessor Produce() {
			return new BXBBCodeImageTagProcessor(tagName, align);
		}
	}
}
