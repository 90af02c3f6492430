using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Nordenex.CommunicationUtility;

namespace Nordenex.Blog
{
	/// <summary>
	/// Represents an object responsible for text transformation applied to blog post content when blog post is rendered in a browser.
	/// </summary>
	/// <remarks>This class uses communication utilities from <see cref="Nordenex.CommunicationUtility"/> namespace for BBCode processing.</remarks>
	public class BXBlogPostChain
	{
		/// <summary>
		/// The handler of "cut" tags.
		/// </summary>
		private BXBlogCutTagProcessor cutProcessor;

		/// <summary>
		/// The BBCode processor.
		/// </summary>
		private BXBBCodeProcessor bbCode;

		/// <summary>
		/// The BBCode set, used by the processor.
		/// </summary>
		private BXStandardBBCodeSet bbCodeSet;

		/// <summary>
		/// The link makeup processor.
		/// </summary>
		private BXTextUrlProcessor textUrl;

		/// <summary>
		/// The overly long word breaker.
		/// </summary>
		private BXWordBreakingProcessor wordBreaking;

		/// <summary>
		/// The HTML encoding processor.
		/// </summary>
		private BXHtmlEncodingProcessor htmlEncoding;

		/// <summary>
		/// The line breaking processor.
		/// </summary>
		private BXLineBreakingProcessor lineBreaking;

		/// <summary>
		/// Code strip regular expression.
		/// </summary>
		private Regex codeStripper;

		/// <summary>
		/// The syntax filter that denies "cut" tags.
		/// </summary>
		private IBXBBCodeTagFilter cutFilter;

		/// <summary>
		/// A flag indicating whether cuts are allowed.
		/// </summary>
		private bool enableCut = true;				//Cuts are allowed by default

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogPostChain"/> class.
		/// </summary>
		public BXBlogPostChain()
		{
			//Setting up BBCode
			bbCodeSet = new BXStandardBBCodeSet();
			// Quote, code and cut are added on top of the standard tag set; the quote and code
			// headers come from localized module messages.
			bbCodeSet.AddProcessor(
				"quote",
				new BXBBCodeSimpleTagProcessor(
					"quote",
					true,
					"<table class=\"blog-quote\"><tr><th>" + BXBlogModule.GetMessage("BBCode", "Header.Quote") + "</th></tr><tr><td>",
					"</td></tr></table>",
					false,
					false));
			bbCodeSet.AddProcessor(
				"code",
				new BXBBCodeCodeBlockTagProcessor(
					"code",
					"<table class=\"blog-code\"><tr><th>" + BXBlogModule.GetMessage("BBCode", "Header.Code") + "</th></tr><tr><td>",
					"</td></tr></table>"));
			// The cut processor is kept in a field so HideCut and the render events can reach it.
			cutProcessor = new BXBlogCutTagProcessor();
			bbCodeSet.AddProcessor("cut", cutProcessor);
			bbCode = new BXBBCodeProcessor(bbCodeSet);

			//Setting up others
			textUrl = new BXTextUrlProcessor();
			// Words longer than 15 characters are broken by default; MaxWordLength can change
			// this.
			wordBreaking = new BXWordBreakingProcessor(15);
			htmlEncoding = new BXHtmlEncodingProcessor();
			lineBreaking = new BXLineBreakingProcessor();

			//Building chain
			bbCode.Next = textUrl;
			textUrl.Next = wordBreaking;
			wordBreaking.Next = htmlEncoding;
			htmlEncoding.Next = lineBreaking;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXBlogPostChain"/> class.
		/// </summary>
		/// <param name="settings">The blog manageability settings, for which chain is being built.</param>
		public BXBlogPostChain(BXBlog settings)
			: this()
		{
		}

		#region RunChain

		/// <summary>
		/// Processes the specified input writing results to specified <see cref="System.IO.TextWriter"/> object.
		/// </summary>
		/// <param name="input">The input string.</param>
		/// <param name="writer">The output writer.</param>
		public void Process(string input, TextWriter writer)
		{
			bbCode.Process(input, writer);
		}

		/// <summary>
		/// Processes the specified input and returns processed output string.
		/// </summary>
		/// <param name="input">The input string.</param>
		/// <returns>The processed output string.</returns>
		public string Process(string input)
		{
			using (StringWriter writer = new StringWriter())
			{
				bbCode.Process(input, writer);
				return writer.ToString();
			}
		}

		#endregion

		#region Utility methods

		/// <summary>
		/// Corrects BBCode structure of the input string with modification of tag contents to allow their nesting.
		/// </summary>
		/// <param name="input">The input string to correct.</param>
		/// <returns>The corrected string.</returns>
		public string CorrectBBCode(string input)
		{
			// With BBCode processing off the input is returned unchanged.
			if (!EnableBBCode)
			{
				return input;
			}
			return bbCode.Correct(input);
		}

		/// <summary>
		/// Strips BBCode from the input string.
		/// </summary>
		/// <param name="input">The input string, containing BBCode markup.</param>
		/// <returns>The BBCode-free string.</returns>
		public string StripBBCode(string input)
		{
			if (String.IsNullOrEmpty(input))
			{
				return input;
			}
			// The stripping expression is built once on first use from the tag names known at that
			// time; tags added later are not stripped.
			if (codeStripper == null)
			{
				StringBuilder regexBuilder = new StringBuilder();
				regexBuilder.Append(@"\[(/)?(?:");
				regexBuilder.Append(Regex.Escape("*"));
				foreach (string knownTag in bbCode.BBCodeSet.GetTagNames())
				{
					regexBuilder.Append('|');
					regexBuilder.Append(Regex.Escape(knownTag));
				}
				// A closing tag matches without an option; an opening tag may carry "=value". For
				// example "[quote=Ann]hi[/quote]" becomes "hi".
				regexBuilder.Append(@")(?(1)|(?:=[^\]]+)?)\]");
				codeStripper = new Regex(regexBuilder.ToString(), RegexOptions.IgnoreCase);
			}
			return codeStripper.Replace(input, String.Empty);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets a flag indicating whether it is required to process BB-Code.
		/// </summary>
		/// <value>A flag indicating whether it is required to process BB-Code.</value>
		public bool EnableBBCode
		{
			get { return bbCode.Enabled; }
			set { bbCode.Enabled = value; }
		}

		/// <summary>
		/// Gets or sets a flag indicating whether it is required to process emoticons.
		/// </summary>
		/// <value>A flag indicating whether it is required to process emoticons.</value>
		public bool EnableEmoticons
		{
			// Emoticons are not supported: the flag always reads false and setting it has no
			// effect.
			get { return false; }
			set { }
		}

		/// <summary>
		/// Gets or sets a flag indicating whether cuts are allowed in the blog post.
		/// </summary>
		/// <value>A flag indicating whether cuts are allowed in the blog post.</value>
		public bool EnableCut
		{
			get { return enableCut; }
			set
			{
				// Returning early on no change keeps the deny filter from being added twice or
				// removed when absent.
				if (enableCut == value)
				{
					return;
				}
				if (value)
				{
					bbCodeSet.Filters.Remove(cutFilter);
				}
				else
				{
					// One deny filter instance is created lazily and reused, so the same object
					// can later be removed.
					bbCodeSet.Filters.Add(cutFilter ?? (cutFilter = new BXBBCodeTagDenyFilter("cut")));
				}
				enableCut = value;
			}
		}

		/// <summary>
		/// Gets or sets a flag indicating whether to render cut markups as a link to transfer control to visitor.
		/// </summary>
		/// <value>A flag indicating whether to render cut markups as a link to transfer control to visitor.</value>
		public bool HideCut
		{
			get { return cutProcessor.HideCut; }
			set { cutProcessor.HideCut = value; }
		}

		/// <summary>
		/// Gets or sets the maximum length of a single word.
		/// </summary>
		/// <value>The maximum length of a single word.</value>
		public int MaxWordLength
		{
			get { return wordBreaking.MaxLength; }
			set { wordBreaking.MaxLength = value; }
		}

		#endregion

		#region Events

		/// <summary>
		/// Represents a method that will handle certain BBCode mark rendering events.
		/// </summary>
		public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut
		{
			add { cutProcessor.RenderBeginCut += value; }
			remove { cutProcessor.RenderBeginCut -= value; }
		}

		/// <summary>
		/// Represents a method that will handle certain BBCode mark rendering events.
		/// </summary>
		public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut
		{
			add { cutProcessor.RenderEndCut += value; }
			remove { cutProcessor.RenderEndCut -= value; }
		}

		/// <summary>
		/// Represents a method that will handle certain BBCode mark rendering events.
		/// </summary>
		public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut
		{
			add { cutProcessor.RenderHideCut += value; }
			remove { cutProcessor.RenderHideCut -= value; }
		}

		#endregion
	}
}
