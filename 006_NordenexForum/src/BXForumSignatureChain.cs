/*
 * Renders forum signature text through a fixed chain of processors: BB code without the quote,
 * code, list and img tags, then URL handling, word breaking at 20 characters, then HTML encoding.
 * Both Process overloads enter at the BB code stage, which hands its output along the Next links
 * set in the constructor. StripBBCode removes the set's tags using a regex that is built on first
 * use.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Nordenex;
using Nordenex.CommunicationUtility;

namespace Nordenex.Forum
{
	public class BXForumSignatureChain
	{
		private BXStandardBBCodeSet bbCodeSet;
		private BXBBCodeProcessor bbCode;
		private BXTextUrlProcessor textUrl;
		private BXWordBreakingProcessor wordBreaking;
		private BXHtmlEncodingProcessor htmlEncoding;

		private Regex codeStripper;

		public BXForumSignatureChain()
		{
			this.bbCodeSet = new BXStandardBBCodeSet();
			this.bbCodeSet.Filters.Add(new BXBBCodeTagDenyFilter("quote", "code", "list", "img"));
			this.bbCode = new BXBBCodeProcessor(this.bbCodeSet);
			this.textUrl = new BXTextUrlProcessor();
			this.wordBreaking = new BXWordBreakingProcessor(20);
			this.htmlEncoding = new BXHtmlEncodingProcessor();
			// Process calls only the first stage, so a stage reaches the output only through these
			// links.
			this.bbCode.Next = this.textUrl;
			this.textUrl.Next = this.wordBreaking;
			this.wordBreaking.Next = this.htmlEncoding;
		}

		public void Process(string input, TextWriter writer)
		{
			this.bbCode.Process(input, writer);
		}

		public string Process(string input)
		{
			using (StringWriter sw = new StringWriter())
			{
				this.bbCode.Process(input, sw);
				return sw.ToString();
			}
		}

		public string CorrectBBCode(string input)
		{
			return this.bbCode.Correct(input);
		}

		public string StripBBCode(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}
			// The regex is built once per instance from the set's tag names, so tags added to the
			// set later are not matched.
			if (this.codeStripper == null)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(@"\[(/)?(?:");
				bool anyWritten = false;
				foreach (string tagName in this.bbCode.BBCodeSet.GetTagNames())
				{
					if (anyWritten)
					{
						sb.Append('|');
					}
					else
					{
						anyWritten = true;
					}
					sb.Append(Regex.Escape(tagName));
				}
				// The conditional allows a =value only on opening tags. With tags b and url,
				// "[url=x]hi[/url]" becomes "hi", but "[/url=x]" is left as it is.
				sb.Append(@")(?(1)|(?:=[^\]]+)?)\]");
				this.codeStripper = new Regex(sb.ToString(), RegexOptions.IgnoreCase);
			}
			return this.codeStripper.Replace(input, string.Empty);
		}

		/// <summary>
		/// The word breaking stage is shared, so a new value applies to every later Process call.
		/// </summary>
		public int MaxWordLength
		{
			get
			{
				return this.wordBreaking.MaxLength;
			}
			set
			{
				this.wordBreaking.MaxLength = value;
			}
		}
	}
}
