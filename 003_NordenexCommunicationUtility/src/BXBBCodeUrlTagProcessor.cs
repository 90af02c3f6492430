using System;
using System.Text.RegularExpressions;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Обработчик URL-тегов.
	/// </summary>
	public class BXBBCodeUrlTagProcessor : BXBBCodeTagProcessor {
		// static fields -------------------------------------------------------
		private static readonly char[] quotes = { '\"', '\'' };


		// fields --------------------------------------------------------------

		private string tagName;
		/// <summary>
		/// Only copied by Produce; nothing in this class reads it.
		/// </summary>
		private string text;
		private string url;
		private IBXBBCodeTagFilter filter;

		// constructor ---------------------------------------------------------

		public BXBBCodeUrlTagProcessor(string tagName, IBXBBCodeTagFilter filter) {
			this.tagName = tagName.ToLowerInvariant();
			this.filter = filter;
		}


		// implementation ------------------------------------------------------

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			return tagNameLowerCase == tagName;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			// A null option means the link target is taken from the tag content in Close.
			url = option;
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content,
				int start, int length) {
			// Нестандартный тег - пишем [...] и его содержимое
			if (tagNameLowerCase == null && url == null) {
				// With no closing tag name and no option, the opening tag and the raw content are
				// written back as text.
				Transfer("[" + tagName + "]");
				Transfer(content, start, length);
				return;
			}

			// The content bounds are narrowed by BXStringUtility.TrimIndex, and the narrowed
			// length is also used by the shortening check.
			BXStringUtility.TrimIndex(content, ref start, ref length);
			// The option takes precedence; the content becomes the URL only when there was no
			// option.
			url = url ?? content.Substring(start, length);

			// Убираем огонь, вода и медные трубы (javascript: в URL-е)
			url = Regex.Replace(url, "javascript:", "", RegexOptions.IgnoreCase);

			// Если в ссылке нет протокола - добавляем его (http://)
			if (!url.StartsWith("/") && !Regex.IsMatch(url, "^((http|news|https|ftp|aim)\\:\\/\\/|mailto\\:)", RegexOptions.IgnoreCase))
				url = "http://" + url;

			TagWriter.Writer.Write(@"<a href=""");
			// The URL is attribute-encoded after the scheme check.
			System.Web.HttpUtility.HtmlAttributeEncode(url, TagWriter.Writer);
			TagWriter.Writer.Write(@"""  rel=""nofollow"">");

			// Если длинная ссылка, сокращаем её текст

			Match m;
			if (length > 55 && (m = new Regex("^(http|ftp|https|news)://", RegexOptions.IgnoreCase).Match(content, start, length)).Success) {
				string res = content.Substring(start, length);
				string protocol = m.Groups[1].Value + "://";
				res = protocol + res.Substring(protocol.Length, 30) + "..."
					 + res.Substring(res.Length - 10, 10);
				System.Web.HttpUtility.HtmlEncode(res, TagWriter.Writer);
			} else {
				// Это не ссылка, а её описание
				// Запихиваем URL-ы без обработки
				object attrContext = TagWriter.ProcessorAttributes.Override();
				// URL detection is switched off so the link text does not produce nested links;
				// the constructor's filter is passed to Process, and Cancel restores the previous
				// attributes.
				TagWriter.ProcessorAttributes["Nordenex.ProcessTextUrls"] = false;
			    TagWriter.Process(content, start, length, filter);
				TagWriter.ProcessorAttributes.Cancel(attrContext);
			}
			TagWriter.Writer.Write(@"</a>");
		}

		public override BXBBCodeTagProcessor Produce() {
			// The copy carries the current url and text along with the constructor arguments.
			var res = new BXBBCodeUrlTagProcessor(tagName, filter);
			res.text = text;
			res.url = url;
			return res;
		}
	}
}
