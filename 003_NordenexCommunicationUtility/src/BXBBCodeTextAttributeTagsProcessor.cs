/*
 * Handles the b, i, u, s, size, font, color and background tags by writing nested HTML elements. A
 * stack holds one Attributes record per nesting level, and all copies from Produce share it, so
 * every copy updates the same state. Each record lists the HTML elements open at its level in
 * opening order, plus the values of the span-based ones. When one of them closes, every element
 * opened after it is closed first and then reopened. This keeps the HTML properly nested even when
 * the BB tags overlap. Repeated b, i, u or s tags at one level are counted, so only the outermost
 * one writes HTML.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Обработчик текстовых тегов (простая обработка для тегов <c>[i]</c>,
	/// <c>[s]</c> и т.д.).
	/// </summary>
	public class BXBBCodeTextAttributeTagsProcessor : BXBBCodeTagProcessor {

		// class ---------------------------------------------------------------

		// Распознавание атрибутов, готовых к закрытию
		private class Attributes {
			/// <summary>
			/// Nesting counters: the element is written only on the change from 0 to 1, and closed
			/// only when the count returns to 0.
			/// </summary>
			public int bold = 0;
			public int italic = 0;
			public int underline = 0;
			public int strikeout = 0;
			/// <summary>
			/// Tag names of the HTML elements open at this level, in opening order; the last one is
			/// the innermost.
			/// </summary>
			public List<string> leading = new List<string>();
			/// <summary>
			/// The value lists keep the same relative order as their kind in leading, so the k-th
			/// "color" in leading uses leadingColors[k].
			/// </summary>
			public List<System.Drawing.Color> leadingColors = new List<System.Drawing.Color>();
			public List<System.Drawing.Color> leadingBackgrounds = new List<System.Drawing.Color>();
			public List<string> leadingFonts = new List<string>();
			public List<int> leadingSizes = new List<int>();
		}
		
		
		// static --------------------------------------------------------------
		
		// Список допустимых тегов
		public static readonly ReadOnlyCollection<string> AllowedTags = new ReadOnlyCollection<string>(
			new string[] { "b", "i", "u", "s", "size", "font", "color", "background" }
		);

		// Размеры текста
		private static readonly int[] sizes = { 8, 10, 12, 14, 18, 24, 36 };

		// Удалялка для шрифтов
		private static readonly Regex fontStripper = new Regex(@"[^a-zA-Z0-9 ]+",
			RegexOptions.Compiled);


		// private fields ------------------------------------------------------
		
		// Имя тега
		private string tagName;

		// Стек атрибутов по уровням вложенности
		private Stack<Attributes> attributes = new Stack<Attributes>();


		// ctor ----------------------------------------------------------------
		
		public BXBBCodeTextAttributeTagsProcessor()
			: this(new Stack<Attributes>()) {
		}
			
		/// <summary>
		/// Produce uses this to make copies that share one stack.
		/// </summary>
		private BXBBCodeTextAttributeTagsProcessor(Stack<Attributes> attributes) {
			this.attributes = attributes;
		}

		// methods -------------------------------------------------------------

		private void CloseTag(Attributes attr, string tag) {
			// The value indices start at the list ends and are decreased as the backward walk
			// passes their kind, so each one points at the value of the element being passed.
			int index = attr.leading.Count;
			int colorIndex = attr.leadingColors.Count;
			int sizeIndex = attr.leadingSizes.Count;
			int fontIndex = attr.leadingFonts.Count;
			int backgroundIndex = attr.leadingBackgrounds.Count;
			// Closes elements from the innermost outward until the nearest entry named tag has
			// been closed and removed with its value. If there is none, everything at this level
			// is closed and then reopened by the next loop.
			while (index > 0) {
				--index;
				string leadTag = attr.leading[index];
				TagWriter.Writer.Write(@"</");
				switch (leadTag) {
					case "color":
						TagWriter.Writer.Write(@"span");
						--colorIndex;
						break;
					case "size":
						TagWriter.Writer.Write(@"span");
						--sizeIndex;
						break;
					case "font":
						TagWriter.Writer.Write(@"span");
						--fontIndex;
						break;
					case "background":
						TagWriter.Writer.Write(@"span");
						--backgroundIndex;
						break;
					default:
						TagWriter.Writer.Write(leadTag);
						break;
				}
				TagWriter.Writer.Write(@">");
				if (leadTag == tag){
					if (leadTag == "color") attr.leadingColors.RemoveAt(colorIndex);
					else if (leadTag == "size") attr.leadingSizes.RemoveAt(sizeIndex);
					else if (leadTag == "font") attr.leadingFonts.RemoveAt(fontIndex);
					else if (leadTag == "background") attr.leadingBackgrounds.RemoveAt(backgroundIndex);
					
					// After the removal, index points at the first element that was opened after
					// the closed one.
					attr.leading.RemoveAt(index);
					break;
				}
			}
			
			// Reopens the elements that were closed above the removed one, in their original order
			// and with their stored values. For leading [b, color, i], closing b writes
			// </i></span></b> and then reopens the color span and <i>.
			while (index < attr.leading.Count) {
				string leadTag = attr.leading[index];
				TagWriter.Writer.Write(@"<");
				switch (leadTag) {
					case "color":
						TagWriter.Writer.Write(@"span style=""color: ");

						System.Web.HttpUtility.HtmlAttributeEncode(
							System.Drawing.ColorTranslator.ToHtml(attr.leadingColors[colorIndex]),
							TagWriter.Writer);
						TagWriter.Writer.Write(@"""");
						++colorIndex;
						break;
					case "size":
						TagWriter.Writer.Write(@"span style=""line-height: 100%; font-size: ");

						// The stored size is a zero-based index into sizes, not a point value.
						TagWriter.Writer.Write(sizes[attr.leadingSizes[sizeIndex]]);

						TagWriter.Writer.Write(@"pt""");
						++sizeIndex;
						break;
					case "font":
						TagWriter.Writer.Write(@"span style=""font-family: ");
						System.Web.HttpUtility.HtmlAttributeEncode(attr.leadingFonts[fontIndex],
							TagWriter.Writer);
						TagWriter.Writer.Write(@"""");
						++fontIndex;
						break;
					case "background":
						TagWriter.Writer.Write(@"span style=""background-color: ");
						System.Web.HttpUtility.HtmlAttributeEncode(
							System.Drawing.ColorTranslator.ToHtml(attr.leadingBackgrounds[backgroundIndex]),
							TagWriter.Writer);
						TagWriter.Writer.Write(@"""");
						++backgroundIndex;
						break;
					default:
						TagWriter.Writer.Write(leadTag);
						break;
				}
				TagWriter.Writer.Write(@">");
				++index;
			}
		}

		/// <summary>
		/// Each Open helper writes the element and appends to leading and its value list together,
		/// keeping them aligned for CloseTag.
		/// </summary>
		private void OpenColor(Attributes attr, System.Drawing.Color color) {
			TagWriter.Writer.Write(@"<span style=""color: ");
			System.Web.HttpUtility.HtmlAttributeEncode(
				System.Drawing.ColorTranslator.ToHtml(color),
				TagWriter.Writer);
			TagWriter.Writer.Write(@""">");
			attr.leading.Add(@"color");
			attr.leadingColors.Add(color);
		}

		private void OpenSize(Attributes attr, int size) {
			TagWriter.Writer.Write(@"<span style=""line-height: 100%; font-size: ");

			// size must be 0 to sizes.Length-1; Open clamps it to that range.
			TagWriter.Writer.Write(sizes[size]);
			TagWriter.Writer.Write(@"pt"">");

			attr.leading.Add(@"size");
			attr.leadingSizes.Add(size);
		}

		private void OpenBackground(Attributes attr, System.Drawing.Color background) {
			TagWriter.Writer.Write(@"<span style=""background-color: ");
			System.Web.HttpUtility.HtmlAttributeEncode(
				System.Drawing.ColorTranslator.ToHtml(background),
				TagWriter.Writer);
			TagWriter.Writer.Write(@""">");

			attr.leading.Add(@"background");
			attr.leadingBackgrounds.Add(background);
		}

		/// <summary>
		/// The font name arrives already stripped by fontStripper and is still attribute-encoded.
		/// </summary>
		private void OpenFont(Attributes attr, string font) {
			TagWriter.Writer.Write(@"<span style=""font-family: ");
			System.Web.HttpUtility.HtmlAttributeEncode(font, TagWriter.Writer);
			TagWriter.Writer.Write(@""">");
			attr.leading.Add(@"font");
			attr.leadingFonts.Add(font);
		}

		private void OpenSimple(Attributes attr, string tag) {
			TagWriter.Writer.Write(@"<");
			TagWriter.Writer.Write(tag);
			TagWriter.Writer.Write(@">");
			attr.leading.Add(tag);
		}

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			// A closing tag is accepted only if it matches the last opening tag name recorded in
			// tagName.
			if (!opening) return (tagNameLowerCase == tagName);
			// color and background need an option that ColorTranslator.FromHtml parses without
			// throwing; size needs an integer, font any non-null option, and b, i, u and s no
			// option. This lets Open parse these options without checks.
			if (!AllowedTags.Contains(tagNameLowerCase)) return false;
			switch (tagNameLowerCase) {
				case "background":
				case "color":
					if (option == null) return false;
					try {
						System.Drawing.ColorTranslator.FromHtml(option);
					} catch { return false; }
					return true;
				case "size":
					if (option == null) return false;
					int res;
					if (!int.TryParse(option, out res)) return false;
					return true;
				case "font": return option != null;
				default: return (option == null);
			}
		}
		
		/// <summary>
		/// Records the tag name for Close, whose switch reads tagName rather than its argument. It
		/// then trims or extends the shared stack to exactly level+1 records and works on the top
		/// one: at level 2 with one record, two empty ones are pushed.
		/// </summary>
		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			
			// Запоминаем имя самого первого потомка
			// Потомки этого класса всегда вызываются для одного и того же тега
			// Исключение - метод Produce(), тогда потомок вызывается для другого тега!
			// Метод Produce() никогда не вызывается для последнего закрывающего тега 
			tagName = tagNameLowerCase;
			
			// Сбросим пустые с верхеего уровня
			while (attributes.Count > level + 1) attributes.Pop();

			// Создадим новый, если включились на новом уровне вложенности
			while (attributes.Count <= level) attributes.Push(new Attributes());

			// Обработчик с текущим верхним уровнем вложенности
			Attributes attr = attributes.Peek();

			switch (tagName) {
				case "b":
					// A repeated b inside b only raises the counter and writes no new element.
					if (attr.bold == 0) OpenSimple(attr, tagName);
					++attr.bold;
					break;
				case "i":
					if (attr.italic == 0) OpenSimple(attr, tagName);
					++attr.italic;
					break;
				case "u":
					if (attr.underline == 0) OpenSimple(attr, tagName);
					++attr.underline;
					break;
				case "s":
					if (attr.strikeout == 0) OpenSimple(attr, tagName);
					++attr.strikeout;
					break;
				case "color": OpenColor(attr, System.Drawing.ColorTranslator.FromHtml(option)); break;
				// The size option is clamped to 1..sizes.Length and turned into a zero-based
				// index: "5" gives 18pt, "0" or "-3" gives 8pt, and "100" gives 36pt. AcceptsTag
				// has already made sure the integer parses.
				case "size": OpenSize(attr, Math.Max(Math.Min(int.Parse(option), sizes.Length), 1) - 1); break;
				// Everything except ASCII letters, digits and spaces is removed, so "Arial;x"
				// becomes "Arialx"; an empty result is still written.
				case "font": OpenFont(attr, fontStripper.Replace(option, "")); break;
				case "background": OpenBackground(attr, System.Drawing.ColorTranslator.FromHtml(option));
					break;
			}
			// Inline passthrough lets the parser process the nested content between the tags.
			return BXBBCodeContentMode.PassthroughInline;
		}

		/// <summary>
		/// Resizes the stack the same way as Open so that the record for this level is on top.
		/// </summary>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length) {

			// Сбросим пустые с верхеего уровня
			while (attributes.Count > level + 1) attributes.Pop();

			// Создадим новый, если включились на новом уровне вложенности
			while (attributes.Count <= level) attributes.Push(new Attributes());

			// Обработчик с текущим верхним уровнем вложенности
			Attributes attr = attributes.Peek();

			// Switches on the tag name recorded by Open, not on tagNameLowerCase.
			switch (tagName) {
				case "b":
					--attr.bold;
					// Only the last of several nested b tags writes the closing element.
					if (attr.bold == 0) CloseTag(attr, tagName);
					break;
				case "i":
					--attr.italic;
					if (attr.italic == 0) CloseTag(attr, tagName);
					break;
				case "u":
					--attr.underline;
					if (attr.underline == 0) CloseTag(attr, tagName);
					break;
				case "s":
					--attr.strikeout;
					if (attr.strikeout == 0) CloseTag(attr, tagName);
					break;
				// Span-based tags have no counter, so each close removes one element through
				// CloseTag.
				case "color": CloseTag(attr, tagName); break;
				case "size": CloseTag(attr, tagName); break;
				case "font": CloseTag(attr, tagName); break;
				case "background": CloseTag(attr, tagName); break;
			}
		}

		public override BXBBCodeTagProcessor Produce() {
			BXBBCodeTextAttributeTagsProcessor res =
				new BXBBCodeTextAttributeTagsProcessor(attributes);
			// The copy shares the stack and keeps the tag name, so a tag opened through one
			// instance can be closed through another.
			res.tagName = tagName;
			return res;
		}
	}
}
