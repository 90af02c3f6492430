/*
 * Renders a list tag whose items are separated by [*] markers as a <ul>, or as an <ol> when a list
 * type is given. Open chooses the type from the option. Close splits the raw content at each
 * marker and sends every item through Process, so BB-code inside items is still parsed.
 */
using System;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Обработчик списков.
	/// </summary>
	public class BXBBCodeListTagProcessor : BXBBCodeTagProcessor {
		// static fields -------------------------------------------------------

		private static readonly string[] allowedTypes = new string[] { "a", "A", "i", "I", "1" };


		// fields --------------------------------------------------------------

		private readonly BXBBCodeTagDenyFilter filter;
		private readonly string tagName;
		/// <summary>
		/// Null means an unordered list; otherwise it holds one of the allowedTypes values.
		/// </summary>
		private string type;


		// constructor ---------------------------------------------------------

		public BXBBCodeListTagProcessor(string tagName) {
			this.tagName = tagName.ToLowerInvariant();
			this.filter = new BXBBCodeTagDenyFilter(new string[] { this.tagName });
		}

		private BXBBCodeListTagProcessor(string tagName, string type, BXBBCodeTagDenyFilter filter) {
			this.tagName = tagName;
			this.type = type;
			this.filter = filter;
		}


		// implementation ------------------------------------------------------

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			return tagNameLowerCase == tagName;
		}

		/// <summary>
		/// The match against allowedTypes is case-sensitive, so "a" and "A" are different types;
		/// any other non-null option leaves type unchanged.
		/// </summary>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			// Реагируем только на правильные типы
			if (option == null || Array.IndexOf(allowedTypes, option) != -1)
				type = option;
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content,
				int start, int length) {
			// Only null or an allowedTypes value can reach type, so it is written into the
			// attribute without encoding.
			TagWriter.Writer.Write((type == null) ? @"<ul>" : @"<ol type=""" + type + @""">");

			// Содержимое списка
			int curStart = start;
			int end = start + length;
			bool first = true;
			// Each [*] ends the item before it, and text before the first marker is dropped. For
			// "x[*]a[*]b", the first marker skips "x", the second emits "a", and the block after
			// the loop emits "b".
			while (curStart < end) {
				// Находим начало строки
				int nextStart = content.IndexOf("[*]", curStart, end - curStart);
				if (nextStart == -1)
					break;

				// Обрабатываем отдельный пункт списка
				if (!first) {
					// BXStringUtility.TrimIndex adjusts the item bounds before Process handles the
					// item's nested tags.
					TagWriter.Writer.Write(@"<li>");
					int trimStart = curStart;
					int trimLength = nextStart - curStart;
					BXStringUtility.TrimIndex(content, ref trimStart, ref trimLength);
					Process(content, trimStart, trimLength);
					TagWriter.Writer.Write(@"</li>");
				} else {
					first = false;
				}

				// Начинаем с [*]
				curStart = nextStart + 3;
			}

			// Раз дошли до сюда, нашли последний [*], а в отдельном блоке его не отработали
			if (!first && curStart < end) {
				TagWriter.Writer.Write(@"<li>");
				int trimStart = curStart;
				int trimLength = end - curStart;
				BXStringUtility.TrimIndex(content, ref trimStart, ref trimLength);
				Process(content, trimStart, trimLength);
				TagWriter.Writer.Write(@"</li>");
			}

			TagWriter.Writer.Write((type == null) ? @"</ul>" : @"</ol>");
		}

		public override BXBBCodeTagProcessor Produce() {
			// The copy shares the same filter instance and carries the current type.
			return new BXBBCodeListTagProcessor(tagName, type, filter);
		}
	}
}
