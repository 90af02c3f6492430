/*
 * Renders a BB-code code block. Open records the tag option and returns Special, so Close receives
 * the raw block content. Close writes the opening HTML, then writes the content with URL and
 * emoticon processing switched off. Tabs and runs of spaces in the content become HTML spaces that
 * keep their width, and the closing HTML comes last. ResolveLanguageAlias is a separate helper
 * that maps a user-typed language name to one canonical identifier.
 */
using System;
using System.Text.RegularExpressions;

namespace Nordenex.CommunicationUtility {

	/// <summary>
	/// Обработчик блоков кода.
	/// </summary>
	public class BXBBCodeCodeBlockTagProcessor : BXBBCodeTagProcessor {
		
		// private fields ------------------------------------------------------

		private string tagName;
		private string openHtml;
		private string closeHtml;
		private string option;
		/// <summary>
		/// Matches a single tab or a run of two or more spaces, so single spaces between words are
		/// never rewritten.
		/// </summary>
		private static readonly Regex wsRegex = new Regex(@"\t| {2,}",
			RegexOptions.Compiled);


		// ctor ----------------------------------------------------------------

		/// <summary>
		/// Инициализирует новый экземпляр обработчика.
		/// </summary>
		/// <param name="tagName">Имя тегов, обрабатываемых экземпляром.</param>
		/// <param name="openHtml">Содержимое блока тега, выводимое до вложенных тегов.</param>
		/// <param name="closeHtml">Содержимое блока тега, выводимое после вложенных тегов.</param>
		public BXBBCodeCodeBlockTagProcessor(string tagName, string openHtml, string closeHtml) {
			// Lowercased once here so AcceptsTag can compare it with == against the lowercase name
			// passed by the parser.
			this.tagName = tagName.ToLowerInvariant();
			this.openHtml = openHtml;
			this.closeHtml = closeHtml;
		}


		// implementation ------------------------------------------------------

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			return tagNameLowerCase == tagName;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			this.option = (option ?? String.Empty).Trim().ToLowerInvariant();
			// Special mode means this processor writes the content itself in Close instead of the
			// parser passing nested tags through.
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content,
				int start, int length) {
			TagWriter.Writer.Write(openHtml);
			
			// Эмоциконы не нужны
			object attrContext = TagWriter.ProcessorAttributes.Override();
			// Override returns a context that the later Cancel call uses to restore the previous
			// attributes, so these two switches apply only to the Transfer calls made inside this
			// block.
			TagWriter.ProcessorAttributes["Nordenex.ProcessTextUrls"] = false;
			TagWriter.ProcessorAttributes["Nordenex.ProcessEmoticons"] = false;
			
			// Кодируем
			int curStart = start;
			// Ищем пробелы/табы
			for (Match m = wsRegex.Match(content, start, length); m.Success;
					m = m.NextMatch()) {
				// Writes the plain text between the previous whitespace run and this one
				// unchanged; the check skips zero-length pieces, for example when content starts
				// with a tab.
				if (curStart < m.Index)
					TagWriter.Transfer(content, curStart, m.Index - curStart);
				// The next plain segment begins right after the matched whitespace.
				curStart = m.Index + m.Length;
				
				// Кодируем пробелы/табы
				if (m.Value == "\t") {
					// A tab always becomes four non-breaking spaces, whatever its column.
					TagWriter.Writer.Write(@"&nbsp;&nbsp;&nbsp;&nbsp;");
				} else {
					// A run of spaces alternates a normal space and &nbsp;, starting with the
					// normal one, so the output keeps the count: three spaces give " &nbsp; ".
					for (int i = 0; i < m.Length; i++)
						TagWriter.Writer.Write((i % 2 == 0) ? " " : "&nbsp;");
				}
			}

			// Остаток
			if (curStart < start + length)
				TagWriter.Transfer(content, curStart, start + length - curStart);

			// Вернёмся обратно
			TagWriter.ProcessorAttributes.Cancel(attrContext);

			TagWriter.Writer.Write(closeHtml);
		}

		public override BXBBCodeTagProcessor Produce() {
			// Only the constructor arguments are copied; option is set again by the next Open
			// call.
			return new BXBBCodeCodeBlockTagProcessor(tagName, openHtml, closeHtml);
		}


		// statics -------------------------------------------------------------

		public static string ResolveLanguageAlias(string alias) {
			// Null, empty or whitespace-only aliases resolve to null.
			if (Services.Text.BXStringUtility.IsNullOrTrimEmpty(alias))
				return null;
			alias = alias.Trim().ToLowerInvariant();
			// The comparison runs on the trimmed, lowercased alias, so " C# " becomes "c#" and
			// maps to "csharp", and "c" maps to "cpp".
			switch (alias) {
				case "cs":
				case "c#":
				case "csharp": return "csharp";
				case "cpp":
				case "c++":
				case "c": return "cpp";
				case "vb":
				case "basic":
				case "vb.net":
				case "visual basic": return "vb";
				case "pas":
				case "pascal":
				case "delphi": return "delphi";
				case "py":
				case "python": return "python";
				case "js":
				case "javascript":
				case "jscript": return "jscript";
				case "rb":
				case "ruby": return "ruby";
				case "sql":
				case "t-sql": return "sql";
				case "html":
				case "xhtml":
				case "xml":
				case "aspx":
				case "asp": return "xml";
				case "txt":
				case "text":
				case "plain": return "text";
				case "css":
				case "java":
				// These names are already canonical and are returned as they are.
				case "php": return alias;
			}
			// An unknown alias keeps only letters, digits, underscores and hyphens, so "objective
			// c" gives "objectivec"; if nothing is left, null is returned.
			var res = Regex.Replace(alias, @"[^_0-9a-zA-Z\-]+", "");
			if (string.IsNullOrEmpty(res))
				return null;
			return res;
		}
	}
}
