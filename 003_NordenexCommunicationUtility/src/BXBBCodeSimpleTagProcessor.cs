/*
 * A configurable processor that wraps content in fixed opening and closing HTML. All settings live
 * in one Data object, which every copy made by Produce shares, so ProcessOption handlers added on
 * one instance reach all copies. When options are allowed, the templates are composite format
 * strings. Their arguments come from a ProcessOption handler or, without one, from the
 * HTML-encoded option. Content is either passed on to the parser as inline or block, or, when
 * preformatted, HTML-encoded raw in Close.
 */
using System;
using System.IO;

namespace Nordenex.CommunicationUtility {
	/// <summary>
	/// Простой обработчик тега, результатом работы которого является строка,
	/// однозначно определяемая по опции и имени открывающего тега.
	/// 
	/// Строка определяется в конструкторе, и если нужно, в ней заменяются:
	/// * {0} - опция тега, кодированная для HTML
	/// * {0}, переданная подключённому обработчику события <see cref="ProcessOption"/>.
	/// </summary>
	public class BXBBCodeSimpleTagProcessor : BXBBCodeTagProcessor {
		
		// embeded types -------------------------------------------------------

		private class Data {
			public string TagName;
			public string OpenHtml;
			public string CloseHtml;
			public bool Block;
			public bool PreformatedContent;
			public bool AllowOption;
			
			/// <summary>
			/// The event is declared on the shared Data, so every processor built from the same
			/// Data raises the same handlers.
			/// </summary>
			public event EventHandler<BXBBCodeTagProcessOptionEventArgs>
				ProcessOption;
				
			/// <summary>
			/// Returns null when no handler is attached; WriteFormat then falls back to the encoded
			/// option.
			/// </summary>
			public object[] DoProcessOption(BXBBCodeSimpleTagProcessor sender,
					string option) {
				if (ProcessOption == null)
					return null;
				var args = new BXBBCodeTagProcessOptionEventArgs(option);
				ProcessOption(sender, args);
				return args.FormatParameters;
			}
		}


		// fields --------------------------------------------------------------

		private Data data;
		/// <summary>
		/// A separate flag is needed because null is a valid cached result; with it the handler
		/// runs at most once per instance.
		/// </summary>
		private bool formatParametersLoaded;
		private object[] formatParameters;
		private string option;


		// events --------------------------------------------------------------

		public event EventHandler<BXBBCodeTagProcessOptionEventArgs>
				ProcessOption {
			add { data.ProcessOption += value; }
			remove { data.ProcessOption -= value; }
		}


		// constructors --------------------------------------------------------

		public BXBBCodeSimpleTagProcessor(string tagName, bool block, string openHtml, string closeHtml,
				bool preformatedContent, bool allowOption) {
			data = new Data();
			data.TagName = tagName.ToLowerInvariant();
			data.OpenHtml = openHtml;
			data.CloseHtml = closeHtml;
			data.Block = block;
			data.PreformatedContent = preformatedContent;
			data.AllowOption = allowOption;
		}

		/// <summary>
		/// Copies share Data, but option and the cached format parameters start fresh in each copy.
		/// </summary>
		private BXBBCodeSimpleTagProcessor(Data data) {
			this.data = data;
		}


		// properties ----------------------------------------------------------

		private object[] FormatParameters {
			get {
				if (!formatParametersLoaded) {
					formatParameters = data.DoProcessOption(this, option);
					formatParametersLoaded = true;
				}
				return formatParameters;
			}
		}


		// methods -------------------------------------------------------------

		private void WriteFormat(string input, TextWriter writer) {
			// Empty templates, or tags that take no option, are written literally, so braces in
			// them are not treated as format items.
			if (string.IsNullOrEmpty(input) || !data.AllowOption) {
				writer.Write(input);
				return;
			}
			// Handler-supplied parameters win. Otherwise the HTML-encoded option is the only
			// argument, and a null option formats {0} as empty text.
			if (FormatParameters != null)
				writer.Write(input, FormatParameters);
			else
				writer.Write(input, (object) (option != null
					? System.Web.HttpUtility.HtmlEncode(option) : null));
		}


		// implementation ------------------------------------------------------

		public override bool AcceptsTag(string tagNameLowerCase, string option, bool opening) {
			// Closing tags are accepted by name alone; an opening tag with an option is accepted
			// only when AllowOption is set.
			return tagNameLowerCase == data.TagName
				&& (!opening || data.AllowOption || option == null);
		}

		public override BXBBCodeContentMode Open(string tagNameLowerCase, int level, string option) {
			// Stored before WriteFormat because the opening template is formatted with it.
			this.option = option;
			WriteFormat(data.OpenHtml, TagWriter.Writer);
			
			// Passthrough modes let the parser process nested tags; Special leaves the raw content
			// for Close.
			if (!data.PreformatedContent)
				return data.Block
					? BXBBCodeContentMode.PassthroughBlock
					: BXBBCodeContentMode.PassthroughInline;
			else
				return BXBBCodeContentMode.Special;
		}

		public override void Close(string tagNameLowerCase, int level, string content,
				int start, int length) {
			if (data.PreformatedContent) {
				// Preformatted content is HTML-encoded as a whole, so tags inside it appear as
				// text.
				System.Web.HttpUtility.HtmlEncode(content.Substring(start, length), TagWriter.Writer);
			}
			
			WriteFormat(data.CloseHtml, TagWriter.Writer);
		}

		public override BXBBCodeTagProcessor Produce() {
			return new BXBBCodeSimpleTagProcessor(data);
		}
	}
}
