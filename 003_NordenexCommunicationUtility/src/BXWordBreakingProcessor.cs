/*
 * Inserts a break marker into overlong words: each whitespace-delimited run longer than the limit
 * gets the marker after every full block of limit characters, and all other text is copied
 * unchanged. DoProcess does this through Transfer for a span, and the static Break does it for a
 * whole string with optional HTML encoding and a chosen marker.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	public class BXWordBreakingProcessor : BXMessageProcessor
	{
		private const string WordSeparatorPart = "\\s";
		/// <summary>
		/// Matches each maximal run of non-whitespace characters, bounded by whitespace or the ends
		/// of the input.
		/// </summary>
		private static readonly Regex WordBreaker = new Regex(string.Format("(?<=[{0}]|^)[^{0}]+(?=[{0}]|$)", WordSeparatorPart), RegexOptions.Compiled);

		#region Fields

		private int maxLen;

		#endregion

		#region Properties

		public int MaxLength
		{
			get { return maxLen; }
			// Negatives are clamped to 0 here but not by the int constructor; DoProcess treats any
			// value of 0 or below as no breaking.
			set { maxLen = Math.Max(0, value); }
		}

		#endregion

		public BXWordBreakingProcessor()
			: base()
		{

		}

		public BXWordBreakingProcessor(int maxLength)
			: this()
		{
			this.maxLen = maxLength;
		}

		#region Methods

		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			if (maxLen <= 0)
			{
				Transfer(input, start, length, writer);
				return;
			}
			int realStart = start;
			int realLength = length;
			BXStringUtility.TrimIndex(input, ref start, ref length);
			// If the span left by TrimIndex fits the limit, the original untrimmed span is copied
			// as is.
			if ((length == 0) || (length <= maxLen))
			{
				Transfer(input, realStart, realLength, writer);
			}
			else
			{
				int lastWritePos = realStart;
				int lastPos = realStart + realLength;
				for (Match m = WordBreaker.Match(input, start, length); m.Success; m = m.NextMatch())
				{
					if (m.Length > maxLen)
					{
						// Example: limit 4 and word abcdefghij give pos 4 and 8, so the output is
						// abcd, marker, efgh, marker, then ij from the tail copy; an 8-letter word
						// gets a marker after its last letter too.
						for (int j = 0; j < (m.Length / maxLen); j++)
						{
							int pos = m.Index + ((j + 1) * maxLen);
							Transfer(input, lastWritePos, pos - lastWritePos, writer);
							writer.Write("<wbr/>&shy;");
							lastWritePos = pos;
						}
					}
				}
				if (lastWritePos < lastPos)
					Transfer(input, lastWritePos, lastPos - lastWritePos, writer);
			}
		}

		#region Static Methods

		public static string Break(string input, int maxLength, bool encodeParts)
		{
			return Break(input, maxLength, encodeParts, "<wbr/>&shy;");
		}

		/// <summary>
		/// Pieces are encoded after splitting, so lengths count raw characters and no entity is
		/// cut; the marker itself is never encoded.
		/// </summary>
		public static string Break(string input, int maxLength, bool encodeParts, string separatorHtml)
		{
			if (string.IsNullOrEmpty(input))
				return input;
			if (maxLength <= 0 || input.Length <= maxLength || string.IsNullOrEmpty(separatorHtml))
			{
				if (encodeParts)
					return HttpUtility.HtmlEncode(input);
				return input;
			}
			int start = 0;
			StringBuilder sb = new StringBuilder(input.Length);
			for (Match m = WordBreaker.Match(input); m.Success; m = m.NextMatch())
			{
				if (m.Length > maxLength)
				{
					for (int j = 0; j < (m.Length / maxLength); j++)
					{
						int pos = m.Index + ((j + 1) * maxLength);
						if (encodeParts)
							sb.Append(HttpUtility.HtmlEncode(input.Substring(start, pos - start)));
						else
							sb.Append(input, start, pos - start);
						sb.Append(separatorHtml);
						start = pos;
					}
				}
			}
			if (start < input.Length)
			{
				if (encodeParts)
					sb.Append(HttpUtility.HtmlEncode(input.Substring(start, input.Length - start)));
				else
					sb.Append(input, start, input.Length - start);
			}
			return sb.ToString();
		}

		#endregion

		#endregion
	}
}
