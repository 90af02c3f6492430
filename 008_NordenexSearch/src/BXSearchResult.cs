/*
 * Wraps one search hit read from a data reader row: its stored content, a relevance score, parsed
 * tags, and lazily built highlight segments and a shortened preview. Highlights come from regex
 * matches of each query against the title or body; for word queries, each matched word is stemmed
 * and kept only if its stem equals the query text. The body's highlight list is cached in
 * coreHighlights and shared by BodyHighlights and BuildPreview. The preview is cut into windows
 * around highlights, and the run of windows whose span is closest to maxChars is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using System.Text.RegularExpressions;
using Nordenex.Services.Text;
using Nordenex.Modules;

namespace Nordenex.Search
{
	public class BXSearchResult
	{
		private BXSearchContent content;

		public BXSearchContent Content
		{
			get { return this.content; }
		}


		private string title;

		public string Title
		{
			get
			{
				// A null title is cached as an empty string, so highlight code never sees null and
				// the content is read only once.
				if (title == null)
				{
					string content = this.content.Title;
					content = content ?? string.Empty;
					this.title = content;
				}

				return title;
			}
		}

		private string body;

		public string Body
		{
			get
			{
				if (body == null)
				{
					string content = this.content.Body;
					content = content ?? string.Empty;
					this.body = content;
				}
				return body;
			}
		}

		private string preview;

		public string Preview
		{
			get
			{
				// Preview and PreviewHighlights are both filled by a single BuildPreview call, so
				// whichever is read first computes both.
				if (preview == null)
					this.BuildPreview();

				return preview;
			}
		}

		private double relevance = 0;

		public double Relevance
		{
			get { return this.relevance; }
		}

		private string lang;
		private string escapedAlphabet;
		private IEnumerable<BXPair<string, bool>> queries;
		private int maxChars;
		private int highlightRadius;

		private List<BXSegment> coreHighlights;

		private BXSegment[] titleHighlights;
		public BXSegment[] TitleHighlights
		{
			get
			{
				return titleHighlights ?? (titleHighlights = GetHighlights(Title, lang, escapedAlphabet, queries).ToArray());
			}
		}

		private BXSegment[] bodyHighlights;
		public BXSegment[] BodyHighlights
		{
			get
			{
				// Reuses the cached body highlight list if BuildPreview already built it, and
				// returns new segments built from it.
				return bodyHighlights ??
					(bodyHighlights = ((coreHighlights ?? (coreHighlights = GetHighlights(Body, lang, escapedAlphabet, queries))).ConvertAll(
						input => new BXSegment(input.Start, input.Length))).ToArray());
			}
		}

		private BXSegment[] previewHighlights;
		public BXSegment[] PreviewHighlights
		{
			get
			{
				if (previewHighlights == null)
					this.BuildPreview();

				return previewHighlights;
			}
		}
		private void BuildPreview()
		{
			if (coreHighlights == null)
				coreHighlights = GetHighlights(Body, lang, escapedAlphabet, queries);

			// A body that fits in maxChars is its own preview, so the body offsets of the
			// highlights can be reused unchanged.
			if (Body.Length <= this.maxChars)
			{
				preview = Body;
				previewHighlights = coreHighlights.ToArray();
			}
			else
				previewHighlights = BuildPreview(maxChars, this.highlightRadius, Body, coreHighlights, out preview);
		}

		private string[] urls;

		public string[] Urls
		{
			get
			{
				if (urls == null)
				{
					// Asks handlers for links to this item and keeps each successful result as a
					// string, skipping failures; the array is cached even when it is empty.
					BXCommand command = new BXCommand("Nordenex.Search.ProvideUrl");
					command.Parameters.Add("moduleId", content.ModuleId);
					command.Parameters.Add("itemGroup", content.ItemGroup);
					command.Parameters.Add("itemId", content.ItemId);
					command.Parameters.Add("param1", content.Param1);
					command.Parameters.Add("param2", content.Param2);
					command.Send();

					List<string> links = new List<string>();
					foreach (BXCommandResult command_result in command.CommandResultDictionary.Values)
					{
						if (command_result.CommandResult == BXCommandResultType.Success)
							links.Add((string)command_result.Result);
					}

					urls = links.ToArray();
				}

				return urls;
			}
		}

		private List<string> tags;

		public List<string> Tags
		{
			get { return tags ?? (tags = new List<string>()); }
		}

		/// <summary>
		/// Only the "relevance" and "tags" columns are read here. Relevance stays 0 and tags stays
		/// null if those columns are absent, and the Tags getter then returns an empty list.
		/// </summary>
		internal BXSearchResult(BXSqlDataReader data, string lang, string escapedAlphabet, IEnumerable<BXPair<string, bool>> queries, int maxChars, int highlightRadius)
		{
			this.content = new BXSearchContent(data);

			this.lang = lang;
			this.escapedAlphabet = escapedAlphabet;
			this.queries = queries;
			this.maxChars = maxChars;
			this.highlightRadius = highlightRadius;

			for (int i = 0; i < data.FieldCount; i++)
			{
				string fieldName = data.GetName(i);
				switch (fieldName)
				{
					case "relevance":
						this.relevance = data.GetDouble(i);
						break;
					case "tags":
						if (!data.IsDBNull(i))
						{
							tags = new List<string>();
							XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
							xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
							xmlReaderSettings.IgnoreWhitespace = true;
							xmlReaderSettings.IgnoreComments = true;
							xmlReaderSettings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
							using (StringReader reader = new StringReader(data.GetStringRaw(i)))
							using (XmlReader xmlReader = XmlReader.Create(reader, xmlReaderSettings))
							{
								// Reads each t element after the tags element.
								// ReadElementContentAsString moves past the element, often onto
								// the next t, so the loop checks the current node before calling
								// ReadToFollowing, which would otherwise skip that sibling.
								xmlReader.ReadToFollowing("tags");
								while ((xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "t") || xmlReader.ReadToFollowing("t"))
									tags.Add(xmlReader.ReadElementContentAsString());
							}
						}
						break;
				}
			}
		}

		static readonly Regex replaceWhitespace = new Regex(@"[\s]+", RegexOptions.Compiled);

		/// <summary>
		/// Phrase queries (B true) match the escaped text with any run of whitespace between words.
		/// Word queries need the start of the text or a character outside escapedAlphabet before
		/// them, then match the query plus any following alphabet characters. For example, query
		/// "RUN" finds "running" in group 1, and the leading character stays outside the group.
		/// escapedAlphabet must be valid inside a regex character class.
		/// </summary>
		private static List<BXSegment> GetHighlights(string content, string lang, string escapedAlphabet, BXPair<string, bool> queryData)
		{
			List<BXSegment> highlights = new List<BXSegment>();

			string query = queryData.A.Trim();
			string queryBuild = BXStringUtility.RegexEncode(query);
			if (queryData.B)
			{
				queryBuild = "(" + replaceWhitespace.Replace(queryBuild, @"[\s]+") + ")";
			}
			else
			{
				queryBuild = "(?:^|[^" + escapedAlphabet + "])" + "(" + queryBuild + "[" + escapedAlphabet + "]*" + ")";
			}

			Regex queryRegex =
				new Regex(queryBuild, RegexOptions.IgnoreCase);


			// Caches the stem of each uppercased form, so a repeated word is stemmed only once per
			// query.
			Dictionary<string, string> wordRoots = new Dictionary<string, string>();
			for (Match m = queryRegex.Match(content); m.Success; m = m.NextMatch())
			{
				if (queryData.B)
				{
					highlights.Add(new BXSegment(m.Groups[1].Index, m.Groups[1].Length));
				}
				else
				{
					string form = m.Groups[1].Value.ToUpperInvariant();
					string root;
					if (!wordRoots.TryGetValue(form, out root))
					{
						root = BXSearchLanguages.StemWord(lang, form);
						wordRoots.Add(form, root);
					}
					if (root == query)
						highlights.Add(new BXSegment(m.Groups[1].Index, m.Groups[1].Length));
				}
			}

			return highlights;
		}

		/// <summary>
		/// Merges all queries' matches, sorts them by start, and drops any segment that begins
		/// before the previous kept one ends. For example, [2,5) and [4,7) keep only [2,5). When
		/// starts are equal, List.Sort is unstable, so which segment survives is not fixed.
		/// </summary>
		private static List<BXSegment> GetHighlights(string content, string lang, string escapedAlphabet, IEnumerable<BXPair<string, bool>> queries)
		{
			List<BXSegment> highlights = new List<BXSegment>();

			foreach (BXPair<string, bool> q in queries)
				highlights.AddRange(GetHighlights(content, lang, escapedAlphabet, q));

			highlights.Sort((a, b) => a.Start.CompareTo(b.Start));

			for (int k = 0; k < highlights.Count; )
			{
				if (k > 0 && highlights[k].Start < highlights[k - 1].Start + highlights[k - 1].Length)
				{
					highlights.RemoveAt(k);
					continue;
				}

				k++;
			}

			return highlights;
		}

		private static readonly char[] delimiters = " \t\r\n.,".ToCharArray();
		/// <summary>
		/// Each highlight is widened by radius on both sides and clamped to the text. The window
		/// then grows to word edges using the space, tab, CR, LF, period and comma delimiters.
		/// Example: a highlight at 10 with length 4 and radius 3 gives [7,17). A delimiter at 5
		/// moves the start to 6, and a delimiter at 19 moves the end to 19.
		/// </summary>
		private static List<BXPair<BXSegment, List<BXSegment>>> CutPreviews(string content, List<BXSegment> highlights, int radius, int maxChars)
		{
			List<BXPair<BXSegment, List<BXSegment>>> previewsBasic = new List<BXPair<BXSegment, List<BXSegment>>>();

			foreach (BXSegment h in highlights)
			{
				int start = Math.Max(0, h.Start - radius);
				int end = Math.Min(content.Length, h.Start + h.Length + radius);

				int ds = (start == 0 ? -1 : content.LastIndexOfAny(delimiters, start - 1));
				int de = (end == content.Length ? -1 : content.IndexOfAny(delimiters, end));

				ds = ds == -1 ? start : ds + 1;
				de = de == -1 ? end : de;

				BXPair<BXSegment, List<BXSegment>> pair = new BXPair<BXSegment, List<BXSegment>>(new BXSegment(ds, de - ds), new List<BXSegment>());
				previewsBasic.Add(pair);
			}

			previewsBasic.Sort((x, y) => x.A.Start.CompareTo(y.A.Start));

			for (int j = 0; j < previewsBasic.Count; )
			{
				// Overlapping or touching windows are joined only if the result stays within
				// maxChars; otherwise both stay. Taking the max keeps a contained window from
				// shrinking the previous one. Example: previous [10,50) and current [30,45) give
				// max(20+15, 40) = 40.
				if (j != 0 && previewsBasic[j].A.Start <= previewsBasic[j - 1].A.Start + previewsBasic[j - 1].A.Length)
				{
					int newLen = previewsBasic[j].A.Start - previewsBasic[j - 1].A.Start;
					int actualLen = Math.Max(newLen + previewsBasic[j].A.Length, previewsBasic[j - 1].A.Length);
					if (actualLen <= maxChars)
					{
						previewsBasic[j - 1].A.Length = actualLen;
						previewsBasic.RemoveAt(j);
						continue;
					}
				}
				j++;
			}

			// Each window collects the highlights that lie wholly inside it, with offsets relative
			// to the window start.
			foreach (BXPair<BXSegment, List<BXSegment>> p in previewsBasic)
			{
				foreach (BXSegment h in highlights)
				{
					if (h.Start >= p.A.Start && h.Start + h.Length <= p.A.Start + p.A.Length)
						p.B.Add(new BXSegment(h.Start - p.A.Start, h.Length));
				}
			}

			return previewsBasic;
		}

		private static BXSegment[] BuildPreview(int maxChars, int highlightRadius, string body, List<BXSegment> h, out string preview)
		{
			List<BXSegment> highlights = new List<BXSegment>();
			List<BXPair<BXSegment, List<BXSegment>>> previews = CutPreviews(body, h, highlightRadius, maxChars);
			if (previews.Count > 0)
			{
				int start = 0, seg = 0;
				int optRestrict = Int32.MaxValue;
				// Tries every contiguous run of windows and keeps the one whose span, from the
				// first start to the last end, is closest to maxChars. On a tie, the earlier run
				// wins. Example: with maxChars 100, spans of 60, 95 and 130 choose 95.
				for (int s = 0; s < previews.Count; s++)
				{
					int dist = 0;
					for (int i = 0; s + i < previews.Count; i++)
					{
						dist = previews[s + i].A.Start + previews[s + i].A.Length - previews[s].A.Start;
						if (Math.Abs(maxChars - dist) < optRestrict)
						{
							start = s;
							seg = i;
							optRestrict = Math.Abs(maxChars - dist);
						}
					}
				}

				StringBuilder sb = new StringBuilder();
				for (int s = start; s <= start + seg; s++)
				{
					BXPair<BXSegment, List<BXSegment>> p = previews[s];
					if (sb.Length > 0)
						sb.Append(" ");
					// The ellipses mark text cut from either end of the body. strLen is taken
					// after the leading ellipsis, so highlight offsets point into the copied
					// window text.
					if (p.A.Start != 0)
						sb.Append("...");

					int strLen = sb.Length;
					sb.Append(body.Substring(p.A.Start, p.A.Length));

					if (p.A.Start + p.A.Length != body.Length)
						sb.Append("...");

					foreach (BXSegment phs in p.B)
						highlights.Add(new BXSegment(phs.Start + strLen, phs.Length));
				}

				preview = sb.ToString();
				sb.Length = 0;
			}
			else
			{
				// With no highlights, a window of about maxChars is taken from the middle of the
				// body and widened to delimiters. Example: a body of 300 characters with maxChars
				// 100 starts from [100,200). The returned highlight array stays empty.
				int start = Math.Max(0, (body.Length - maxChars) / 2);
				int end = Math.Min(body.Length, (body.Length + maxChars) / 2);

				int ds = (start == 0 ? -1 : body.LastIndexOfAny(delimiters, start - 1));
				int de = (end == body.Length ? -1 : body.IndexOfAny(delimiters, end));

				ds = ds == -1 ? start : ds + 1;
				de = de == -1 ? end : de;

				preview = body.Substring(ds, de - ds);
			}

			return highlights.ToArray();
		}
	}
}
