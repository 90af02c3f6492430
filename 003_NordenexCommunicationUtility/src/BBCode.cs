namespace Nordenex.CommunicationUtility
{
	using System;
	using System.Security.Permissions;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Text;
	using System.Text.RegularExpressions;

	using Nordenex.UI;
	using Nordenex.Modules;
	using Nordenex.Services.Js;
	using Nordenex.Services.Text;
	
	public class BXBBCodeAudioTagProcessor : BXBBCodeTagProcessor
	{
		private string tagName;

		// Value: css-класс блока с mp3-элементом
		private string cssClass;

		// Value: описание
		private string description;

		/// <summary>
		/// The name is stored lower-cased because AcceptsTag compares it with a name the parser has
		/// already lower-cased.
		/// </summary>
		public BXBBCodeAudioTagProcessor(string tagName, string cssClass)
		{
			this.tagName = tagName.ToLowerInvariant();
			this.cssClass = cssClass;
		}

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening)
		{
			return tagNameLowerCase == tagName;
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option)
		{
			// The description is kept on the instance between Open and Close. It depends on
			// Produce giving each use a fresh processor, so one audio tag's caption doesn't leak
			// into another.
			this.description = (option != null) ? option.Trim() : null;
			// Special mode makes the parser skip everything up to the matching closing tag, so the
			// inner text reaches Close raw as the media URL.
			return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			// The raw inner text is URL-encoded into the handler query. The whole player URL is
			// then attribute-encoded below.
			string playerUrl = System.Web.VirtualPathUtility.ToAbsolute("~/nordenex/handlers/CommunicationUtility/InsertMedia.ashx") + "?url=" + HttpUtility.UrlEncode(content.Substring(start, length)) + "&width=300&height=24&nofullscreen=";
			// Format slots: {0} is the player URL, {1} the optional caption span, and {2} the
			// optional class attribute. A null argument formats as nothing.
			this.TagWriter.Writer.Write(
				"<div{2}>\r\n" +
				"{1}\r\n" +
				"<iframe src=\"{0}\" frameborder=\"0\" scrolling=\"no\" style=\"border: 0px none;width:300px;height: 24px;\" ></iframe>\r\n" +
				"</div>"
				, HttpUtility.HtmlAttributeEncode(playerUrl),
				!String.IsNullOrEmpty(this.description) ? "<span>" + BXWordBreakingProcessor.Break(this.description, 15, true) + "</span><br/>" : null,
				!String.IsNullOrEmpty(this.cssClass) ? " class=\"" + HttpUtility.HtmlAttributeEncode(this.cssClass) + "\"" : null
			);
		}

		/// <summary>
		/// Returns a new instance with the same settings but no description, so per-tag state
		/// doesn't carry over.
		/// </summary>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeAudioTagProcessor(this.tagName, this.cssClass);
		}
	}
	public class BXBBCodeTagProcessOptionEventArgs : EventArgs
	{
		private object[] formatParameters;
		private string option;

		public object[] FormatParameters
		{
			get { return this.formatParameters; }
			set { this.formatParameters = value; }
		}
		public string Option
		{
			get { return this.option; }
		}

		public BXBBCodeTagProcessOptionEventArgs(string option)
		{
			this.option = option;
		}
	}

	/// <summary>
	/// Процессор сообщений - цепочко-ориентированный обработчик, который получает
	/// на вход текст сообщения и указатель на область, которую нужно обработать.
	/// </summary>
	public abstract class BXMessageProcessor
	{
		#region Fields
		private bool enabled = true;
		private BXMessageProcessor next;
		#endregion

		#region Members
		protected abstract void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes);
		#endregion

		#region Properties
		/// <summary>
		/// Use this property to get/set processor chain.
		/// </summary>
		public BXMessageProcessor Next
		{
			get { return this.next; }
			set { this.next = value; }
		}

		/// <summary>
		/// Включен ли процессор. Если процессор выключен, то запрос на обработку
		/// передается следующему процессору в цепочке.
		/// </summary>
		public bool Enabled
		{
			get { return this.enabled; }
			set { this.enabled = value; }
		}
		#endregion

		#region Support
		protected void Transfer(string input, TextWriter writer)
		{
			this.Transfer(input, 0, input.Length, writer, null);
		}
		protected void Transfer(string input, int start, int length, TextWriter writer)
		{
			this.Transfer(input, start, length, writer, null);
		}
		protected void Transfer(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			// At the end of the chain the text is written as it stands, so whatever a processor
			// passes on is final output.
			if (this.next != null)
				this.next.Process(input, start, length, writer, attributes);
			else
				writer.Write(input.Substring(start, length));
		}
		#endregion

		#region Processing
		/// <summary>
		/// Запрашивает обработку текста вводимого текста.
		/// </summary>
		/// <param name="input">текст для обработки</param>
		/// <param name="writer">поток вывода для результата выполнения обработки</param>
		public void Process(string input, TextWriter writer)
		{
			this.Process(input, 0, input.Length, writer);
		}
		/// <summary>
		/// Запрашивает обработку текста вводимого текста.
		/// </summary>
		/// <param name="input">текст для обработки</param>
		/// <param name="start">индекс начала для обработки, отсчитывается от нуля</param>
		/// <param name="length">количество обрабатываемых элементов</param>
		/// <param name="writer">поток вывода для результата выполнения обработки</param>
		public void Process(string input, int start, int length, TextWriter writer)
		{
			this.Process(input, start, length, writer, null);
		}
		/// <summary>
		/// Запрашивает обработку текста вводимого текста.
		/// </summary>
		/// <param name="input">текст для обработки</param>
		/// <param name="start">индекс начала для обработки, отсчитывается от нуля</param>
		/// <param name="length">количество обрабатываемых элементов</param>
		/// <param name="writer">поток вывода для результата выполнения обработки</param>
		/// <param name="attributes">зарезервировано</param>
		public void Process(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			// A disabled processor passes its input on unchanged instead of dropping it.
			if (this.enabled)
				this.DoProcess(input, start, length, writer, attributes);
			else
				this.Transfer(input, start, length, writer, attributes);
		}
		#endregion		
	}

	#region class BXTextUrlProcessor
	/// <summary>
	/// Обработчик обнаруживает в тексте url-ы и переводит в БиБиКоды.
	/// Он должен быть первым в цепочке.
	/// </summary>
	public class BXTextUrlProcessor : BXMessageProcessor
	{
		/// <summary>
		/// Matches only after a scheme and "://" and stops before a quote, brace, apostrophe, '[',
		/// ']' or whitespace. The lookbehind drops a trailing '.', ',', '!' or '?', so sentence
		/// punctuation stays outside the link.
		/// </summary>
		static readonly Regex UrlRegex = new Regex(
			@"(http|https|news|ftp|aim|mailto)://[a-z0-9\-._:@][^""{'\[\]\s]*(?<![.,!?])",
			RegexOptions.Compiled | RegexOptions.IgnoreCase);
		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			object processTextUrlsAttribute;
			// The attribute must be exactly the boxed boolean false to switch link detection off;
			// a missing attribute or any other value leaves it on.
			if (attributes != null && attributes.TryGetValue("Nordenex.ProcessTextUrls", out processTextUrlsAttribute) && Equals(processTextUrlsAttribute, false))
			{
				this.Transfer(input, start, length, writer, attributes);
				return;
			}

			int oldStart = start;
			int oldEnd = start + length;

			// The search is bounded to [start, start+length), so text outside the window is never
			// turned into a link.
			for (Match m = UrlRegex.Match(input, start, length); m.Success; m = m.NextMatch())
			{
				// Text between the previous match and this one goes down the chain unchanged, so
				// later processors still see it.
				if (oldStart < m.Index)
					this.Transfer(input, oldStart, m.Index - oldStart, writer);

				string s = m.Value;

				// shorten the url
				if (s.Length > 55)
				{
					// The scheme prefix comes from group 1, so its length varies with the scheme.
					// The middle part always starts right after "://".
					string t = m.Groups[1].Value + "://";
					s = t + s.Substring(t.Length, 30) + "..." +
						s.Substring(s.Length - 10, 10);
				}

				writer.Write(@"<a href=""");
				// The href is attribute-encoded and the link text HTML-encoded separately, because
				// the two contexts need different escaping.
				HttpUtility.HtmlAttributeEncode(m.Value, writer);
				writer.Write(@""" rel=""nofollow"">");
				HttpUtility.HtmlEncode(s, writer);
				writer.Write("</a>");

				// Advancing past the match means that text is written here and never handed to the
				// next processor.
				oldStart = m.Index + m.Length;
			}

			// Flushes the tail after the last link. If nothing matched, this sends the whole
			// window down the chain.
			if (oldStart < oldEnd)
				this.Transfer(input, oldStart, oldEnd - oldStart, writer);
		}
	}
	#endregion

	#region class BXHtmlEncodingProcessor
	public class BXHtmlEncodingProcessor : BXMessageProcessor
	{
		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			// Encodes only the requested slice and then hands the encoded string to the chain from
			// index 0. Later processors see escaped text, so any tag brackets they look for must
			// survive HTML encoding.
			this.Transfer(HttpUtility.HtmlEncode(input.Substring(start, length)), writer);
		}
	}
	#endregion

	#region class BXBBCodeProcessor
	public sealed class BXBBCodeProcessor : BXMessageProcessor
	{
		BXBBCodeSet bbCodeSet;
		
		#region Процессор

		#region Класс для описания тегов БиБиКодов

		internal class Tag
		{
			/// <summary>
			/// Позиция начала тега в строке.
			/// </summary>
			public int Start;

			/// <summary>
			/// Позиция конца тега в строке.
			/// </summary>
			public int Stop;

			/// <summary>
			/// Имя тега.
			/// </summary>
			public string Name;

			/// <summary>
			/// Признак является ли тег открывающим.
			/// </summary>
			public bool Open;

			/// <summary>
			/// Строка с параметром обработки.
			/// </summary>
			public string Option;

			/// <summary>
			/// Как нужно обрабатываться содержимое блоков, ограниченных тегом.
			/// </summary>
			public BXBBCodeContentMode Mode;

			/// <summary>
			/// Процессор тега.
			/// </summary>
			public BXBBCodeTagProcessor Processor;
		}

		#endregion

		#region Writers

		abstract class TagWriter : IBXBBCodeTagWriter
		{
			BXMessageProcessorAttributes attributes;
			protected TagWriter(BXMessageProcessorAttributes attributes)
			{
				this.attributes = attributes;
			}

			#region IBXBBCodeTagWriter Members

			public abstract TextWriter Writer { get; }
			public BXMessageProcessorAttributes ProcessorAttributes
			{
				get
				{
					// The attributes bag is created on first access, so tag processors always get
					// a non-null bag.
					if (this.attributes == null)
						this.attributes = new BXMessageProcessorAttributes();
					return this.attributes;
				}
			}

			public abstract void Transfer(string input, int start, int length);
			public abstract void Process(string input, int start, int length, IBXBBCodeTagFilter filter);
			public abstract BXBBCodeContentMode Open(Tag t);
			public abstract void Close(Tag t, Tag closing, string content, int start, int length);
			public abstract void TransferContent(string input, int start, int length);
			#endregion
		}
		class TagProcessor : TagWriter
		{
			BXBBCodeProcessor processor;
			TextWriter writer;
			int level;

			public TagProcessor(BXBBCodeProcessor processor, TextWriter writer, BXMessageProcessorAttributes attributes, int startLevel)
				: base(attributes)
			{
				this.processor = processor;
				this.writer = writer;
				this.level = startLevel;
			}

			public override TextWriter Writer
			{
				get { return this.writer; }
			}
			public override void Transfer(string input, int start, int length)
			{
				this.processor.Transfer(input, start, length, this.writer, this.ProcessorAttributes);
			}
			public override void Process(string input, int start, int length, IBXBBCodeTagFilter filter)
			{
				// The filter is added only while this nested parse runs, then removed. An
				// exception inside DoProcess would leave it registered.
				if (filter != null)
					this.processor.bbCodeSet.Filters.Add(filter);

				// The nested parse starts at the current level, so block depth carries into the
				// inner content.
				this.processor.DoProcess(input, start, length, this.level, this.writer, this.ProcessorAttributes);

				if (filter != null)
					this.processor.bbCodeSet.Filters.Remove(filter);
			}
			public override BXBBCodeContentMode Open(Tag t)
			{
				BXBBCodeContentMode mode = t.Processor.Open(t.Name, this.level, t.Option);

				// Only block and Special tags raise the level. Inline tags don't count as nesting
				// depth.
				if (mode == BXBBCodeContentMode.PassthroughBlock
					|| mode == BXBBCodeContentMode.Special)
					++this.level;

				return mode;
			}
			public override void Close(Tag t, Tag closing, string content, int start, int length)
			{
				// The level is lowered before Close, so the processor sees the same level it got
				// in Open.
				if (t.Mode == BXBBCodeContentMode.PassthroughBlock
					|| t.Mode == BXBBCodeContentMode.Special)
					--this.level;

				t.Processor.Close(closing != null ? closing.Name : null, this.level, content, start, length);
			}
			public override void TransferContent(string input, int start, int length)
			{
				this.processor.Transfer(input, start, length, this.writer, this.ProcessorAttributes);
			}
		}
		/// <summary>
		/// Rebuilds balanced tag text instead of HTML. It writes every open tag and emits a closing
		/// tag for each one, including tags closed implicitly.
		/// </summary>
		class TagCorrector : TagWriter
		{
			/// <summary>
			/// Корректор блочных тегов.
			/// </summary>
			StringBuilder sb = new StringBuilder();
			int level;

			public TagCorrector()
				: base(null)
			{ }

			public override TextWriter Writer
			{
				// Writes to TextWriter.Null, so any HTML a tag processor emits while correcting is
				// discarded.
				get { return TextWriter.Null; }
			}
			public override void Transfer(string input, int start, int length)
			{
				// ничего не делаем
			}
			public override void Process(string input, int start, int length, IBXBBCodeTagFilter filter)
			{
				// ничего не делаем
			}
			public override BXBBCodeContentMode Open(Tag t)
			{
				this.sb.Append('[');
				this.sb.Append(t.Name);
				if (t.Option != null)
				{
					this.sb.Append('=');
					this.sb.Append(t.Option);
				}
				this.sb.Append(']');

				BXBBCodeContentMode mode = t.Processor.Open(t.Name, this.level, t.Option);
				if (mode == BXBBCodeContentMode.PassthroughBlock
					|| mode == BXBBCodeContentMode.Special)
					++this.level;

				return mode;
			}
			public override void Close(Tag t, Tag closing, string content, int start, int length)
			{
				if (t.Mode == BXBBCodeContentMode.PassthroughBlock
					|| t.Mode == BXBBCodeContentMode.Special)
					--this.level;

				t.Processor.Close(closing != null ? closing.Name : null, this.level, content, start, length);

				// Content is passed only for Special tags, so their raw inner text is copied
				// verbatim before the closing tag.
				if (content != null && length > 0)
					this.sb.Append(content, start, length);

				this.sb.Append("[/");
				// An implicitly closed tag gets a closing tag under its own name.
				this.sb.Append((closing ?? t).Name);
				this.sb.Append(']');
			}
			public override void TransferContent(string input, int start, int length)
			{
				this.sb.Append(input, start, length);
			}

			public override string ToString()
			{
				return this.sb.ToString();
			}
		}

		#endregion

		class Parser
		{
			const BXBBCodeContentMode DefaultMode = BXBBCodeContentMode.PassthroughBlock;
			TagWriter writer;
			Stack<Tag> tags = new Stack<Tag>();
			BXBBCodeSet bbCodeSet;
			BXBBCodeContentMode mode = DefaultMode;
			Tag openedTag;
			BXBBCodeTagProcessor processor;

			public Parser(BXBBCodeSet bbCodeSet, TagWriter writer)
			{
				this.bbCodeSet = bbCodeSet;
				this.writer = writer;
			}

			/// <summary>
			/// Ищет начало и конец следующего тега.
			/// </summary>
			/// <param name="input">Входная строка.</param>
			/// <param name="start">Позиция начала поиска.</param>
			/// <param name="length">Длина, в которой ведется поиск.</param>
			/// <returns>Тег или null.</returns>
			Tag Next(string input, int start, int length)
			{
				// Inside a Special tag only its own closing tag is looked for, case-insensitively.
				// Any other brackets are content.
				if (this.mode == BXBBCodeContentMode.Special)
				{
					string closeTag = "[/" + this.openedTag.Name + "]";
					int index = input.IndexOf(closeTag, start, length, StringComparison.InvariantCultureIgnoreCase);
					if (index == -1)
						return null;
					
					Tag t = new Tag();
					t.Open = false;
					t.Start = index;
					t.Stop = index + closeTag.Length;
					t.Name = this.openedTag.Name;
					return t;
				}
				
				int endOfInput = start + length;

				for (int pos = start; pos < endOfInput; )
				{
					int i = input.IndexOf('[', pos, endOfInput - pos);
					if (i == -1)
						return null;
					// i now points just past '['; the tag body spans [i, j). Empty "[]" is
					// skipped.
					++i;

					int j = input.IndexOf(']', i, endOfInput - i);
					if (j == -1)
						return null;
					// Scanning resumes right after '[', so "[[b]" still finds "[b]" on the next
					// pass.
					pos = i;

					if (j == i)
						continue;
					
					if (input[i] != '/')
					{
						Match m = bbOpenTag.Match(input, i, j - i);
						if (m.Success)
						{
							string tag = m.Groups["name"].Value.ToLowerInvariant();
							// Bracketed words that no processor accepts are treated as text and
							// left in the output.
							if (this.bbCodeSet.AcceptsTag(tag))
							{
								Tag t = new Tag();
								t.Open = true;
								t.Start = i - 1;
								t.Stop = j + 1;
								t.Name = tag;
								if (m.Groups["option"].Success)
									t.Option = m.Groups["option"].Value;
								return t;
							}
						}
					}
					else
					{
						Match m = bbCloseTag.Match(input, i, j - i);
						if (m.Success)
						{
							string tag = m.Groups["name"].Value.ToLowerInvariant();
							if (this.bbCodeSet.AcceptsTag(tag))
							{
								Tag t = new Tag();
								t.Open = false;
								t.Start = i - 1;
								t.Stop = j + 1;
								t.Name = tag;
								return t;
							}
						}
					}
				}

				return null;
			}

			/// <summary>
			/// Сохраняет открытый тег в стеке тегов.
			/// </summary>
			/// <param name="tag">Открытый тег.</param>
			void Store(Tag tag)
			{
				this.tags.Push(tag);
				this.openedTag = tag;
				this.processor = tag.Processor;
				this.mode = tag.Mode;
			}

			/// <summary>
			/// Возвращает состояние парсера в состояние до открытия последнего тега.
			/// </summary>
			void Revert()
			{
				if (this.tags.Count == 0)
					return;

				this.tags.Pop();
				this.openedTag = this.tags.Count != 0 ? this.tags.Peek() : null;
				this.processor = this.openedTag != null ? this.openedTag.Processor : null;
				this.mode = this.openedTag != null ? this.openedTag.Mode : DefaultMode;
			}

			/// <summary>
			/// Возвращает предыдущий тег, которому скомпоновался указанный закрывающий тег.
			/// </summary>
			/// <param name="tagLowerName">Имя закрывающего тега в нижнем регистре.</param>
			/// <returns>Сохранный тег или <strong>null</strong>, если нет парного тега.</returns>
			Tag MatchClosing(string tagLowerName)
			{
				// Stack enumeration runs from the most recent tag. The search stops at the first
				// block or Special tag, so a closing tag can't match an inline tag opened outside
				// an enclosing block.
				foreach (Tag t in this.tags)
				{
					if (t.Processor.AcceptsTag(tagLowerName, null, false))
						return t;

					if (t.Mode == BXBBCodeContentMode.PassthroughBlock
						|| t.Mode == BXBBCodeContentMode.Special)
						break;
				}
				return null;
			}

			Stack<Tag> tempStack = new Stack<Tag>(); 
			/// <summary>
			/// Извлекает из стека указанный тег.
			/// </summary>
			/// <param name="tag">Тег.</param>
			void Extract(Tag tag)
			{
				// Removes the target and every tag above it, then puts back the ones above it.
				// Only the target leaves the stack, and the tags nested in it stay open.
				while (this.tags.Count != 0)
				{
					Tag t = this.tags.Pop();
					if (t == tag)
						break;
					this.tempStack.Push(t);
				}

				while (this.tempStack.Count != 0)
					this.tags.Push(this.tempStack.Pop());

				this.openedTag = this.tags.Count != 0 ? this.tags.Peek() : null;
				this.processor = this.openedTag != null ? this.openedTag.Processor : null;
				this.mode = this.openedTag != null ? this.openedTag.Mode : DefaultMode;
			}

			public void Process(string input, int start, int length)
			{
				int endOfInput = start + length;
				int nonPrinted = start;
				
				// Each search resumes at the end of the last tag found, within the original
				// window.
				for (Tag t = this.Next(input, start, length); t != null; t = this.Next(input, t.Stop, endOfInput - t.Stop))
				{
					switch (this.mode)
					{
					case BXBBCodeContentMode.PassthroughBlock:
					case BXBBCodeContentMode.PassthroughInline:
							
						#region PassthroughBlock || PassthroughInline
						if (t.Open)
						{
							t.Processor = this.bbCodeSet.GetProcessor(t.Name);
								
							// тег должен быть подходящего типа (inline/block)
							if (!t.Processor.AcceptsTag(t.Name, t.Option, true))
								continue;
								
							t.Processor.Init(this.writer);
							if (t.Start > nonPrinted)
								this.writer.TransferContent(input, nonPrinted, t.Start - nonPrinted);
							nonPrinted = t.Stop;
								
							t.Mode = this.writer.Open(t);
							// A DontProcess tag is written but never pushed, so it needs no
							// closing tag.
							if (t.Mode == BXBBCodeContentMode.DontProcess)
								continue;	// тег не подлежит обработке
								
							// обработка содержимого продолжится согласно параметрам тега
							this.Store(t);
								
							continue;	// преходим к обработке следующего тега
						}
						else
						{
							// ищем тег, с которым мог скомпоноваться закрывающий тег
							Tag openingTag = this.MatchClosing(t.Name);
							if (openingTag == null)
								continue;
								
							if (t.Start > nonPrinted)
								this.writer.TransferContent(input, nonPrinted, t.Start - nonPrinted);
							nonPrinted = t.Stop;
								
							if (openingTag.Mode == BXBBCodeContentMode.PassthroughBlock)
							{
								// блочные теги можно компоновать, как и в HTML -- закрывая
								// все открытые перед ним теги
								while (this.openedTag != openingTag)
								{
									this.writer.Close(this.openedTag, null, null, 0, 0);
									this.Revert();
								}
								this.writer.Close(openingTag, t, null, 0, 0);
								this.Revert();
							}
							else
							{
								// для остальных нельзя, и мы должны извлечь клаузулу (и все вложенные теги)
								this.Extract(openingTag);
								this.writer.Close(openingTag, t, null, 0, 0);
							}
								
							continue;	// преходим к обработке следующего тега
						}
							#endregion

					case BXBBCodeContentMode.Special:
						// закрывающий тег закрывает последний блок
						if (!t.Open)
						{
							if (this.processor.AcceptsTag(t.Name, null, false))
							{
								// The raw text between the opening and closing tags goes to Close
								// unprocessed.
								this.writer.Close(this.openedTag, t, input, nonPrinted, t.Start - nonPrinted);
								nonPrinted = t.Stop;
								Revert();
							}
						}
						continue;
					}
				}

				// At the end of input, an unclosed Special tag still gets its remaining text as
				// content.
				if (this.mode == BXBBCodeContentMode.Special)
				{
					this.writer.Close(this.openedTag, null, input, nonPrinted, endOfInput - nonPrinted);
					this.tags.Pop();
				}
				else
				{
					if (endOfInput > nonPrinted)
						this.writer.TransferContent(input, nonPrinted, endOfInput - nonPrinted);

					if (this.processor != null)
					{
						// закрываем теги
						this.writer.Close(this.openedTag, null, null, 0, 0);
						this.tags.Pop();
					}
				}
					
				// Every tag still open is closed, innermost first, so the output is always
				// balanced.
				while (this.tags.Count != 0)
					this.writer.Close(this.tags.Pop(), null, null, 0, 0);
			}

			#region RegEx
			static Regex bbOpenTag = new Regex(
				@"^(?<name>[a-z]+)(?:=(?<option>[^\]]*))?$",
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			static Regex bbCloseTag = new Regex(
				@"^/(?<name>[a-z]+)$",
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			#endregion
		}

		#endregion
		
		#region Открытые конструкторы и методы

		/// <summary>
		/// Конструктор по умолчанию. Используется тег
		/// <see cref="BXStandardBBCodeSet">BXStandardBBCodeSet</see>
		/// </summary>
		public BXBBCodeProcessor()
			: this(null)
		{ }

		/// <summary>
		/// Конструктор. Используется передаваемый тег.
		/// Если <strong>null</strong>, используется
		/// <see cref="BXStandardBBCodeSet">BXStandardBBCodeSet</see>.
		/// </summary>
		/// <param name="bbCodeSet">Тег для использования.</param>
		public BXBBCodeProcessor(BXBBCodeSet bbCodeSet)
		{
			// A null set falls back to the standard set, so bbCodeSet is never null.
			this.bbCodeSet = bbCodeSet != null ? bbCodeSet : new BXStandardBBCodeSet();
		}

		/// <summary>
		/// Сет бб-кодов процессора.
		/// </summary>
		public BXBBCodeSet BBCodeSet
		{
			get { return this.bbCodeSet; }
		}

		/// <summary>
		/// Исправляет водимую строку на соответствующую форме бб-кодов.
		/// </summary>
		/// <param name="bbCode">Строка для корректировки.</param>
		/// <returns>Исправленная строка.</returns>
		public string Correct(string bbCode)
		{
			TagCorrector corrector = new TagCorrector();
			
			Parser p = new Parser(this.bbCodeSet, corrector);
			// A null string throws here, and an empty string gives an empty result.
			p.Process(bbCode, 0, bbCode.Length);

			return corrector.ToString();
		}
		#endregion

		#region Обработка			

		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			this.DoProcess(input, start, length, 0, writer, attributes);
		}

		/// <summary>
		/// A fresh Parser is built for every call, so parse state is never shared between calls or
		/// nested parses.
		/// </summary>
		private void DoProcess(string input, int start, int length, int startLevel, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			Parser p = new Parser(this.bbCodeSet, new TagProcessor(this, writer, attributes, startLevel));
			p.Process(input, start, length);
		}
		#endregion

	}
	#endregion
}
