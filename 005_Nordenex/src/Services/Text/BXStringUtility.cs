/*
 * Collects string helpers: HTML-to-text conversion and tag stripping with precompiled regular
 * expressions, XML and URL escaping, case-insensitive replacing, segment-wise rewriting of text,
 * and simple semicolon- or comma-separated encodings whose encode and decode methods are meant to
 * be used in pairs. All members are static, and the regular expressions are shared read-only
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Nordenex.DataTypes;

namespace Nordenex.Services.Text
{
	public static class BXStringUtility
	{
		#region Static Fields

		/// <summary>
		/// Matches a script block lazily up to its closing tag, or to the end of input when the tag
		/// is never closed, so an unclosed script removes everything after it.
		/// </summary>
		private static readonly Regex stripOffScript = new Regex("<\\s*script[^>]*>(.|[\\n\\r])*?((<\\s*/\\s*script[^>]*>)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private static readonly Regex stripOffStyle = new Regex("<\\s*style[^>]*>(.|[\\n\\r])*?((<\\s*/\\s*style[^>]*>)|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private static readonly Regex stripOffTags = new Regex("<[^>]*>", RegexOptions.Compiled);
		/// <summary>
		/// Lazy, so "&lt;%a%&gt;x&lt;%b%&gt;" yields two matches and keeps the x.
		/// </summary>
		private static readonly Regex stripOffServerTags = new Regex("<%.*?%>", RegexOptions.Compiled);
		private static readonly Regex compactWhitespace = new Regex(@"[\s]+", RegexOptions.Compiled);
		/// <summary>
		/// Characters that RegexEncode prefixes with a backslash.
		/// </summary>
		private static readonly Regex escapeRegex = new Regex(@"[\\\.\(\)\[\]\?\:\*\$\^\{\}\+\|]", RegexOptions.Compiled);
		/// <summary>
		/// The backslash and the SQL LIKE wildcard characters _, %, [ and ], which WildcardEncode
		/// prefixes with a backslash.
		/// </summary>
		private static readonly Regex escapeWildcard = new Regex(@"[\\_\%\[\]]", RegexOptions.Compiled);
		/// <summary>
		/// One CSV item: either an apostrophe-quoted value where '' stands for one apostrophe, or a
		/// run of characters up to the next semicolon or line break; the second branch can match an
		/// empty string.
		/// </summary>
		private static readonly Regex csvRegex = new Regex(@"'(''|[^'\r\n])*'|[^;\r\n]*", RegexOptions.Compiled);

		#endregion

		#region Methods

		/// <summary>
		/// True for null, empty, or whitespace-only text.
		/// </summary>
		public static bool IsNullOrTrimEmpty(string s)
		{
			if (String.IsNullOrEmpty(s))
				return true;

			for (int i = 0, l = s.Length; i < l; i++)
			{
				if (!Char.IsWhiteSpace(s, i))
					return false;
			}

			return true;
		}

		public static bool CharToBool(string ch)
		{
			if (ch == null)
				return false;

			if (Convert.IsDBNull(ch))
				return false;

			// Case-insensitive, so "y" and "t" are true; anything else, including "N", is false.
			return (
				String.Compare(ch, "Y", true) == 0 ||
				String.Compare(ch, "T", true) == 0
			);
		}

		public static string BoolToChar(this bool f)
		{
			return f ? "Y" : "N";
		}

		public delegate BXSegment SegmentProvider<T>(T item);

		public static string ReplaceIgnoreCase(this string original, string pattern, string replacement)
		{
			if (String.IsNullOrEmpty(original))
				return "";
			if (String.IsNullOrEmpty(pattern))
				return original;
			if (String.IsNullOrEmpty(replacement))
				replacement = "";

			int p = 0;

			int count = p;

			int commit = count;

			int backup = count;

			string upperOriginal = original.ToUpperInvariant();

			string upperPattern = pattern.ToUpperInvariant();

			// Upper bound of the growth: at most Length / pattern.Length matches, each adding the
			// length difference. For "aXbX", "x", "yy": 4 * 1 = 4 extra chars, a buffer of 8, and
			// a result "ayybyy" of 6. A shorter replacement gives a negative value, clamped below
			// to 0.
			int capacity = (original.Length / pattern.Length) * (replacement.Length - pattern.Length);

			char[] buffer = new char[original.Length + Math.Max(0, capacity)];

			// Matches are found in the upper-cased copies, but text is copied from the original,
			// so unmatched text keeps its case.
			while ((backup = upperOriginal.IndexOf(upperPattern, commit)) != -1)
			{
				for (int i = commit; i < backup; i++)
				{
					buffer[count++] = original[i];
				}

				for (int i = 0; i < replacement.Length; i++)
				{
					buffer[count++] = replacement[i];
				}

				// Continue past the match, so matches never overlap: "aaa" with pattern "aa" is
				// replaced once.
				commit = backup + pattern.Length;
			}
			// no replacements
			if (commit == 0)
				return original;

			for (int i = commit; i < original.Length; i++)
			{
				buffer[count++] = original[i];
			}

			return new string(buffer, 0, count);
		}

		public delegate string StringProcessor(string segment);
		public delegate string StringProcessor<T>(string segment, T item);

		public static string EncodeStringList(IEnumerable<string> list)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			StringBuilder builder = new StringBuilder();
			IEnumerator<string> enumerator = list.GetEnumerator();
			bool first = true;

			// Each item is URL-encoded, so a comma inside an item becomes %2c and cannot be
			// confused with the separator.
			while (enumerator.MoveNext())
			{
				if (first)
					first = false;
				else
					builder.Append(',');
				builder.Append(HttpUtility.UrlEncode(enumerator.Current));
			}

			return builder.ToString();
		}

		public static void DecodeStringList(string encodedList, ICollection<string> list)
		{
			if (encodedList == null)
				throw new ArgumentNullException("encodedList");

			if (list == null)
				throw new ArgumentNullException("list");

			if (list.IsReadOnly)
				throw new InvalidOperationException("'list' collection is read-only!");

			// An empty input splits into one empty part, so the list gains one empty string rather
			// than nothing.
			string[] parts = encodedList.Split(',');

			foreach (string part in parts)
			{
				list.Add(HttpUtility.UrlDecode(part));
			}
		}

		/// <summary>
		/// Make string from HTML text.
		/// </summary>
		/// <param name="text">Source string with HTML tags.</param>
		/// <returns>String with stripped HTML tags.</returns>
		public static string HtmlToText(string text)
		{
			if (text == null)
				text = string.Empty;

			text = BXStringUtility.stripOffScript.Replace(text, string.Empty);
			text = BXStringUtility.stripOffStyle.Replace(text, string.Empty);
			// Line breaks are converted before the bold rule.
			text = Regex.Replace(text, "<br[^>]*>", Environment.NewLine);
			text = Regex.Replace(text, "<p[^>]*>", Environment.NewLine + Environment.NewLine);
			// For example "<b>Hi</b>" becomes "[Hi]"; the match is case-sensitive, so "<B>" tags
			// are only stripped by the next step.
			text = Regex.Replace(text, @"<b\b[^>]*>(.*?)</\s*b>", "[$1]");
			text = BXStringUtility.stripOffTags.Replace(text, string.Empty);
			// Decoding comes last, so encoded text such as "&lt;b&gt;" survives as literal text
			// instead of being stripped as a tag.
			text = HttpUtility.HtmlDecode(text);

			return text;
		}

		/// <summary>
		/// Encode HTML entities and convert New Line characters to HTML BR tags.
		/// </summary>
		/// <param name="text">Text to encode.</param>
		/// <returns>Encoded text.</returns>
		public static string HtmlEncodeEx(string text)
		{
			if (string.IsNullOrEmpty(text))
				return string.Empty;
			return HttpUtility.HtmlEncode(text).Replace(Environment.NewLine, "<br/>");
		}

		public static string XmlEncode(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;

			// "&" is replaced first so the entities added by the later steps are not encoded
			// again; null or empty input is returned unchanged.
			return s.Replace("&", "&amp;")
					.Replace("<", "&lt;")
					.Replace(">", "&gt;")
					.Replace("\"", "&quot;")
					.Replace("'", "&apos;");
		}

		public static string XmlDecode(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;

			// "&amp;" is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
			return s.Replace("&lt;", "<")
					.Replace("&gt;", ">")
					.Replace("&quot;", "\"")
					.Replace("&apos;", "'")
					.Replace("&amp;", "&");
		}

		/// <summary>
		/// Remove &lt;script&gt; sections, HTML tags and unnecessary whitespaces.
		/// </summary>
		/// <param name="html">String that contains HTML code.</param>
		/// <returns>String with stripped HTML tags and extra whitespaces.</returns>
		public static string PrepareHtmlContent(string html)
		{
			// Unlike HtmlToText, style blocks are not removed here and tags are dropped without a
			// space; whitespace runs collapse to one space before entities are decoded.
			html = stripOffScript.Replace(html, string.Empty);
			html = stripOffTags.Replace(html, string.Empty);
			html = compactWhitespace.Replace(html, " ");
			return HttpUtility.HtmlDecode(html);
		}
		/// <summary>
		/// Remove &lt;script&gt; HTML tags.
		/// </summary>
		/// <param name="html">String that contains HTML code.</param>
		/// <returns>String with stripped tag.</returns>
		public static string StripOffScriptTag(string html)
		{
			if (String.IsNullOrEmpty(html))
				return string.Empty;

			return stripOffScript.Replace(html, string.Empty);
		}
		/// <summary>
		/// Remove &lt;style&gt; HTML tags.
		/// </summary>
		/// <param name="html">String that contains HTML code.</param>
		/// <returns>String with stripped tag.</returns>
		public static string StripOffStyleTag(string html)
		{
			if (String.IsNullOrEmpty(html))
				return string.Empty;

			return stripOffStyle.Replace(html, string.Empty);
		}
		/// <summary>
		/// Remove &lt;%...%&gt; server HTML tags.
		/// </summary>
		/// <param name="html">String that contains HTML code.</param>
		/// <returns>String with stripped tags.</returns>
		public static string StripOffServerTags(string html)
		{
			if (String.IsNullOrEmpty(html))
				return string.Empty;

			// A space rather than nothing keeps the text on both sides apart, so "a<%x%>b" gives
			// "a b".
			return stripOffServerTags.Replace(html, " ");
		}
		/// <summary>
		/// Remove &lt;...&gt; simple HTML tags.
		/// </summary>
		/// <param name="html">String that contains HTML code.</param>
		/// <returns>String with stripped tags.</returns>
		public static string StripOffSimpleTags(string html)
		{
			if (String.IsNullOrEmpty(html))
				return string.Empty;

			return stripOffTags.Replace(html, " ");
		}
		/// <summary>
		/// Remove extra whitespaces (line breaks, tabulations).
		/// </summary>
		/// <param name="text">The text to compact.</param>
		/// <returns>Text with compacted whitespaces.</returns>
		public static string CompactWhitespace(string text)
		{
			if (String.IsNullOrEmpty(text))
				return string.Empty;

			return compactWhitespace.Replace(text, " ");
		}

		public static string ProcessSegments(string input, IEnumerable<BXSegment> segments, StringProcessor innerProcessor, StringProcessor outerProcessor)
		{
			if (innerProcessor == null && outerProcessor == null)
				return input;

			// Copied into a list so that sorting and merging do not reorder the caller's
			// collection.
			List<BXSegment> sgs = new List<BXSegment>(segments);

			sgs.Sort((x, y) => x.Start.CompareTo(y.Start));

			#region Union overlapped areas
			for (int i = 0; i < sgs.Count; )
			{
				// Overlapping segments are merged into the earlier one. For (start 2, length 4)
				// and (4, 5): 4 < 6, the shift is 2, and the new length is max(2 + 5, 4) = 7,
				// giving (2, 7). A segment that only touches the previous end is kept apart.
				// Length is set through the list indexer, so BXSegment is a reference type and the
				// caller's segment objects are changed.
				if (i > 0 && sgs[i].Start < sgs[i - 1].Start + sgs[i - 1].Length)
				{
					int leftShift = sgs[i].Start - sgs[i - 1].Start;
					int newLength = Math.Max(leftShift + sgs[i].Length, sgs[i - 1].Length);
					sgs[i - 1].Length = newLength;
					sgs.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
			#endregion

			StringBuilder builder = new StringBuilder();
			int start = 0;

			foreach (BXSegment se in sgs)
			{
				// Text between segments goes through outerProcessor and text inside them through
				// innerProcessor; either may be null, which leaves its text as is.
				if (start < se.Start)
				{
					string part = input.Substring(start, se.Start - start);
					if (outerProcessor != null)
						part = outerProcessor(part);
					builder.Append(part);
				}
				string inner = input.Substring(se.Start, se.Length);
				if (innerProcessor != null)
					inner = innerProcessor(inner);
				builder.Append(inner);
				start = se.Start + se.Length;
			}
			if (start < input.Length)
			{
				string part = input.Substring(start);
				if (outerProcessor != null)
					part = outerProcessor(part);
				builder.Append(part);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Works like the other overload, but each item supplies its segment and is passed to
		/// innerProcessor along with the text. Segments are sorted but not merged, so text shared
		/// by overlapping segments is emitted once per segment.
		/// </summary>
		public static string ProcessSegments<T>(
			string input,
			IEnumerable<T> items,
			SegmentProvider<T> segmentProvider,
			StringProcessor<T> innerProcessor,
			StringProcessor outerProcessor)
		{
			if (innerProcessor == null && outerProcessor == null)
				return input;

			List<BXPair<BXSegment, T>> pairs = new List<BXPair<BXSegment, T>>();

			foreach (T t in items)
				pairs.Add(new BXPair<BXSegment, T>(segmentProvider(t), t));

			pairs.Sort((x, y) => x.A.Start.CompareTo(y.A.Start));

			StringBuilder builder = new StringBuilder();

			int start = 0;

			foreach (BXPair<BXSegment, T> kvp in pairs)
			{
				BXSegment se = kvp.A;
				if (start < se.Start)
				{
					string part = input.Substring(start, se.Start - start);
					if (outerProcessor != null)
						part = outerProcessor(part);
					builder.Append(part);
				}

				string inner = input.Substring(se.Start, se.Length);
				if (innerProcessor != null)
					inner = innerProcessor(inner, kvp.B);
				builder.Append(inner);

				start = se.Start + se.Length;
			}

			if (start < input.Length)
			{
				string part = input.Substring(start);
				if (outerProcessor != null)
					part = outerProcessor(part);
				builder.Append(part);
			}

			return builder.ToString();
		}

		public static string Reverse(string original)
		{
			// Reverses UTF-16 code units one by one.
			var chars = original.ToCharArray();
			Array.Reverse(chars);
			return new string(chars);
		}

		public static string Join(string separator, IEnumerable<string> values)
		{
			return Join(separator, values, false);
		}

		public static string Join(string separator, IEnumerable<string> values, bool ignoreEmpty)
		{
			StringBuilder builder = new StringBuilder();
			bool first = true;

			foreach (string value in values)
			{
				// Skipped values add no separator: with ignoreEmpty, ["a", "", "b"] joined by ","
				// gives "a,b"; without it, "a,,b".
				if (ignoreEmpty && String.IsNullOrEmpty(value))
				{
					continue;
				}

				if (first)
					first = false;
				else
					builder.Append(separator);

				builder.Append(value);
			}

			return builder.ToString();
		}

		public static string BytesToString(long bytes)
		{
			string abbr = BXLoc.GetModuleMessage("main", "StringUtility.ByteAbbr");
			// Zero or negative sizes print as zero bytes.
			if (bytes <= 0)
			{
				return "0 " + abbr;
			}

			double size = bytes;
			// Each step divides by 1024 only while the size is strictly above 1024, so 1024 bytes
			// prints in bytes and 1536 prints as 1.5 kilobytes; "#.##" keeps at most two decimals.
			if (size > 1024)
			{
				size /= 1024;
				abbr = BXLoc.GetModuleMessage("main", "StringUtility.KiloBytesAbbr");
			}

			if (size > 1024)
			{
				size /= 1024;
				abbr = BXLoc.GetModuleMessage("main", "StringUtility.MegaBytesAbbr");
			}

			if (size > 1024)
			{
				size /= 1024;
				abbr = BXLoc.GetModuleMessage("main", "StringUtility.GigaBytesAbbr");
			}

			if (size > 1024)
			{
				size /= 1024;
				abbr = BXLoc.GetModuleMessage("main", "StringUtility.TeraBytesAbbr");
			}

			return String.Format("{0:#.##} {1}", size, abbr);
		}

		public static string RegexEncode(string alphaString)
		{
			// "$&" reinserts the matched character, so "a.b" becomes "a\.b".
			return escapeRegex.Replace(alphaString, @"\$&");
		}

		public static string TimeIntervalToString(DateTime start, DateTime end)
		{
			// Both ends use the invariant culture so StringToTimeInterval can parse them whatever
			// the server culture.
			return String.Format("{0};{1}",
				start.ToString(CultureInfo.InvariantCulture.DateTimeFormat),
				end.ToString(CultureInfo.InvariantCulture.DateTimeFormat));
		}

		public static DateTime[] StringToTimeInterval(string timeInterval)
		{
			DateTime tmpStart = DateTime.MinValue;
			DateTime tmpEnd = DateTime.MaxValue;
			// Empty parts are dropped. A missing start stays DateTime.MinValue and a missing end
			// stays DateTime.MaxValue; a part that fails to parse becomes DateTime.MinValue. Parts
			// after the second are ignored.
			string[] items = timeInterval.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < items.Length; i++)
			{
				if (i == 0
					&& !DateTime.TryParse(items[i], CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out tmpStart))
				{
					tmpStart = DateTime.MinValue;
				}
				if (i == 1
					&& !DateTime.TryParse(items[i], CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out tmpEnd))
				{
					tmpEnd = DateTime.MinValue;
				}
			}
			return new DateTime[] { tmpStart, tmpEnd };
		}

		public static string ParamToString(string paramName, string paramValue)
		{
			return String.Format("{0};{1}", paramName, paramValue);
		}

		public static string[] StringToParam(string str)
		{
			string name = string.Empty;
			string value = string.Empty;
			// Empty parts are dropped, so ";x" gives name "x" and an empty value; with three or
			// more parts the value stays empty.
			string[] arStr = str.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			if (arStr.Length >= 1)
				name = arStr[0];
			if (arStr.Length == 2)
				value = arStr[1];
			return new string[] { name, value };
		}

		public static string ListToString(string[] list)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string item in list)
			{
				// Every item, the last included, is followed by ";"; StringToList drops empty
				// parts, so empty items do not survive a round trip.
				sb.Append(item);
				sb.Append(";");
			}
			return sb.ToString();
		}

		public static string[] StringToList(string str)
		{
			List<string> lst = new List<string>();
			foreach (string item in str.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
			{
				lst.Add(item);
			}
			return lst.ToArray();
		}

		public static string WildcardEncode(string likeString)
		{
			return escapeWildcard.Replace(likeString, @"\$&");
		}

		public static string ListToCsv(IEnumerable<string> items)
		{
			List<string> safeItems = new List<string>();
			foreach (string item in items)
			{
				// Some items can be NULLs.
				if (item == null)
					continue;
				string safeItem = item;
				// There are two cases when we need to wrap item value into apostrophes
				if (String.IsNullOrEmpty(safeItem) // the value is empty
					|| safeItem.Trim().Length != safeItem.Length // the value contains whitespaces at start/end
					|| safeItem.IndexOfAny(new char[] { '\'', ';' }) != -1) // the value contains any CSV special characters
				{
					// Doubling apostrophes inside the quotes lets CsvToList undo this: "it's"
					// becomes "'it''s'", and "" becomes "''".
					safeItem = String.Format(@"'{0}'", safeItem.Replace("'", "''"));
				}
				safeItems.Add(safeItem);
			}

			// Null items were skipped, so they do not appear as empty items.
			return Join(";", safeItems);
		}

		public static List<string> CsvToList(string value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			List<string> items = new List<string>();
			if (String.IsNullOrEmpty(value))
				return items;

			Match match = csvRegex.Match(value);
			// Each pass takes one item from the front, unquotes it if it is wrapped in
			// apostrophes, then cuts off the consumed text plus one separator character. For
			// "a;'b;c'" the items are "a" and "b;c".
			while (match.Success)
			{
				string item = match.Value;
				if (item.Length >= 2 && item[0] == '\'' && item[item.Length - 1] == '\'')
				{
					item = item.Substring(1, item.Length - 2).Replace("''", "'");
				}
				items.Add(item);
				// Stops once the match reaches the end of the remaining text.
				if (match.Index + match.Length >= value.Length)
					break;
				value = value.Substring(match.Index + match.Length + 1);
				match = csvRegex.Match(value);
			}

			return items;
		}

		public static string GenerateUniqueString(uint length)
		{
			// Two hex characters per random byte, so length 4 gives 8 characters.
			byte[] buffer = new byte[length];
			new RNGCryptoServiceProvider().GetBytes(buffer);
			StringBuilder sb = new StringBuilder();
			foreach (byte b in buffer)
			{
				sb.Append(Convert.ToString(b, 16).PadLeft(2, '0'));
			}

			return sb.ToString();
		}

		public static void TrimIndex(string input, ref int start, ref int length)
		{
			// Narrows the range [start, start + length) past whitespace at both ends: "  ab " with
			// 0 and 5 gives start 2, length 2. An all-whitespace range ends with length 0.
			int e = start + length;

			while (e > start && Char.IsWhiteSpace(input, e - 1))
			{
				e--;
			}

			while (start < e && Char.IsWhiteSpace(input, start))
			{
				start++;
			}

			length = e - start;
		}


		#endregion
	}
}
