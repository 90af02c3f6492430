/*
 * Parses ASP.NET page and user-control markup with regular expressions, and keeps a static, lazily
 * built tree describing the component folders on disk. The markup side reads a control's Inherits
 * class, builds a page proxy from Register directives and runat="server" tags, finds a chosen
 * directive, script, tag or text token, and reads or rewrites the Page directive's Title and an
 * embedded keywords script block. The cache side walks "~/nordenex/components" once under a lock
 * into group and component entries, then flattens them into two dictionaries keyed by namespace.
 * The public lookups and the component summary builder trigger that load first. The summary
 * builder instantiates each cached component on a placeholder, in design mode, to read its
 * definition, and returns a sorted list of groups and components.
 */
using System;
using System.Configuration;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.CodeDom.Compiler;

namespace Nordenex.Components
{
	/// <summary>
	/// Every method is static and the component cache lives in static fields, so all callers in the
	/// application domain share one cache.
	/// </summary>
	public class BXParser
	{
		#region nested class


		/// <summary>
		/// This delegate is intended to determine whether a match is appropriate to pass any further parsing
		/// </summary>
		/// <param name="m">The Match object which handles the match</param>
		/// <returns>True if the match is appropriate and further parsing is required</returns>
		public delegate bool PageMarkupEntryCustomMatch(Match m);

		#endregion

		#region nested class

		/// <summary>
		/// This can be thought as a tiny component info cache repository
		/// </summary>
		public class CompFSGroupCacheEntry
		{
			/// <summary>
			/// Null for the root group, whose Namespace is empty; DumpComponentTypes climbs this
			/// chain until it reaches rootComponentsGroup.
			/// </summary>
			public CompFSGroupCacheEntry Parent = null;
			/// <summary>
			/// Compared case-insensitively by the Find methods, as an exact string, so a trailing
			/// separator makes two paths differ.
			/// </summary>
			public string GroupPhysicalPath = String.Empty;
			public string ComponentPath = String.Empty;
			public string Namespace = String.Empty;
			public string GroupFSName = String.Empty;
			public string GroupNameLocalized = String.Empty;
			/// <summary>
			/// Keyed by folder name (GroupFSName); AddGroupCacheEntry assigns through the indexer,
			/// so a second folder with the same name replaces the first.
			/// </summary>
			public Dictionary<string, CompFSGroupCacheEntry> ChildGroups = new Dictionary<string, CompFSGroupCacheEntry>();
			/// <summary>
			/// Keyed by ComponentName, which is the name of the folder holding component.ascx.
			/// </summary>
			public Dictionary<string, CompFS2TypeCacheEntry> ChildComponents = new Dictionary<string, CompFS2TypeCacheEntry>();

			public CompFSGroupCacheEntry()
			{
			}

			/// <summary>
			/// Only the root constructor fills paths; a non-root entry keeps the defaults and
			/// AddGroupCacheEntry sets them. Any exception here is swallowed, so the path can stay
			/// virtual until LoadAllComponents overwrites it.
			/// </summary>
			public CompFSGroupCacheEntry(bool rootGroup)
			{
				if (!rootGroup)
					return;

				try
				{
					this.Namespace = String.Empty;
					// The root path first holds the virtual path, and becomes physical when a
					// Page handler is current; otherwise it is set to the physical path when the
					// components are loaded.
					GroupPhysicalPath = VirtualPathUtility.ToAbsolute("~/nordenex/components");
					Page host = null;
					if (HttpContext.Current != null)
						host = HttpContext.Current.CurrentHandler as Page;
					if (host != null)
						GroupPhysicalPath = host.MapPath(GroupPhysicalPath);
				}
				catch
				{
				}
			}

			/// <summary>
			/// Depth-first search that checks this group, then each child subtree in dictionary
			/// order, and returns the first group whose path matches; null if none does.
			/// </summary>
			public CompFSGroupCacheEntry FindByPhysicalPath(string path)
			{
				if (path.Equals(this.GroupPhysicalPath, StringComparison.OrdinalIgnoreCase))
					return this;
				CompFSGroupCacheEntry entry;
				foreach (KeyValuePair<string, CompFSGroupCacheEntry> kvp in this.ChildGroups)	
					if( (entry = kvp.Value.FindByPhysicalPath(path))!=null )
						return entry;
				return null;
			}

			/// <summary>
			/// Looks only at direct children, not deeper descendants.
			/// </summary>
			public CompFSGroupCacheEntry FindChildByPhysicalPath(string path)
			{
				foreach(KeyValuePair<string, CompFSGroupCacheEntry> kvp in this.ChildGroups)
					if( kvp.Value.GroupPhysicalPath.Equals(path, StringComparison.OrdinalIgnoreCase) )
						return kvp.Value;
				return null;
			}

			/// <summary>
			/// Looks only at this group's own components.
			/// </summary>
			public CompFS2TypeCacheEntry FindCompByPhysicalPath(string path)
			{
				foreach (KeyValuePair<string, CompFS2TypeCacheEntry> kvp in this.ChildComponents)
					if(kvp.Value.ASCXPhysicalPath.Equals(path, StringComparison.OrdinalIgnoreCase))
						return kvp.Value;
				return null;
			}

			/// <summary>
			/// Flattens the tree: dump receives each component that has a resolved type and
			/// IsComponent set, keyed by its own folder group's Namespace, and the first entry wins
			/// for a repeated key. dumpGroups, when given, receives the component's ancestor groups
			/// below the root. A "templates" group does not recurse; it hands its subfolders to its
			/// parent's components.
			/// </summary>
			public void DumpComponentTypes(Dictionary<string, BXParser.CompFS2TypeCacheEntry> dump,
											Dictionary<string, CompFSGroupCacheEntry> dumpGroups)
			{
				foreach(KeyValuePair<string, BXParser.CompFS2TypeCacheEntry> kvp in this.ChildComponents)
				{
					BXParser.CompFS2TypeCacheEntry entry = kvp.Value;
					CompFSGroupCacheEntry group = kvp.Value.ParentGroup;
					// Example: components\main\news\component.ascx lives in group "main.news", so
					// it is stored under "main.news".
					if(entry.ComponentType != null && !dump.ContainsKey(group.Namespace) && entry.IsComponent)
					{
						if (dumpGroups != null)
						{
							CompFSGroupCacheEntry groupToAdd = group;
							// The assignment runs before the test, so the component's own group is
							// skipped. For "main.news", only "main" is added, then the loop stops
							// at the root.
							while ((groupToAdd = groupToAdd.Parent) != rootComponentsGroup)
							{
								if (!dumpGroups.ContainsKey(groupToAdd.Namespace))
									dumpGroups.Add(groupToAdd.Namespace, groupToAdd);
							}
						}

						dump.Add(group.Namespace, entry);
					}
				}

				// A templates folder sits beside component.ascx; its child groups are the template
				// variants of the components in the parent group.
				if (this.GroupFSName.Equals("templates", StringComparison.OrdinalIgnoreCase))
				{
					CompFSGroupCacheEntry componentGroup = null;
					if (this.Parent.ChildComponents.Count > 0)
					{
						componentGroup = this.Parent;
						foreach (KeyValuePair<string, CompFS2TypeCacheEntry> kvp in componentGroup.ChildComponents)
							kvp.Value.Templates = this.ChildGroups;
					}
					return;
				}
				else
				{
					foreach (KeyValuePair<string, CompFSGroupCacheEntry> kvp in this.ChildGroups)
						kvp.Value.DumpComponentTypes(dump, dumpGroups);
				}
			}

		}


		/// <summary>
		/// Infomation we keep track of for each component (2.0)
		/// </summary>
		public class CompFS2TypeCacheEntry
		{
			/// <summary>
			/// The name of the component
			/// </summary>
			public string ComponentName;

			/// <summary>
			/// The physical path to the ascx file itself
			/// </summary>
			public string ASCXPhysicalPath;

			/// <summary>
			/// Read from ClassName="" attribute of &lt;%@Control %&gt;
			/// </summary>
			public string ASCXClassName;

			/// <summary>
			/// Says whether this is a component
			/// </summary>
			public bool IsComponent;

			/// <summary>
			/// Says whether this is a view for a component
			/// </summary>
			public bool IsView;

			/// <summary>
			/// Compiled component type
			/// </summary>
			public Type ComponentType;

			/// <summary>
			/// Reference to current component parent group
			/// </summary>
			public CompFSGroupCacheEntry ParentGroup;

			/// <summary>
			/// Set by DumpComponentTypes to the child groups of the sibling "templates" folder,
			/// keyed by subfolder name; stays null when there is no such folder or it is never
			/// dumped.
			/// </summary>
			public Dictionary<string, CompFSGroupCacheEntry> Templates;

			/// <summary>
			/// Builds the colon-separated name from the namespace one level above the component's
			/// folder group. Example: ParentGroup "main.news" has parent "main", giving
			/// "main:news". Both ParentGroup and its Parent must be non-null.
			/// </summary>
			public string GetNordenexComponentName()
			{
				string fsFullName = this.ParentGroup.Parent.Namespace;
				string bxFullName = fsFullName.Replace(".", ":");
				return bxFullName + ":" + this.ComponentName;
			}
		}

		#endregion

		#region Regular expressions

		/// <summary>
		/// ASP.NET's own parser expressions; they are anchored with \G, so Match(text, pos)
		/// succeeds only at pos. Attribute names and values arrive in the parallel "attrname" and
		/// "attrval" capture groups.
		/// </summary>
		internal static readonly Regex DirectiveRegex = new System.Web.RegularExpressions.DirectiveRegex();

		internal static readonly Regex RunatServerRegex = new System.Web.RegularExpressions.RunatServerRegex();

		internal static readonly Regex ServerCommentRegex = new System.Web.RegularExpressions.CommentRegex();

		internal static readonly Regex TagRegex = new System.Web.RegularExpressions.TagRegex();

		/// <summary>
		/// Captures the first prefixed tag name. Example: "&lt;asp:Label ..." gives prefix "asp"
		/// and name "Label"; a tag with no colon does not match.
		/// </summary>
		internal static readonly Regex TagNameRegex = new Regex(@"\<(?<prefix>[\w\d]*):(?<name>[\w\d]*)",
				RegexOptions.Compiled | RegexOptions.IgnoreCase);

		internal static readonly Regex ControlRegex = new Regex(@"\<%@[\x20]*control",
				RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Matches a Page directive immediately followed by a script element with a double-quoted
		/// src. Group 1 is the src and group 2 the script body; Singleline lets the body span
		/// lines.
		/// </summary>
		internal static readonly Regex PageParamsScript = new Regex(@"<%@\s*Page\s*[^<^>^%]*%><\s?script\s*src\s*=\s*""([^""]+)"">(.*?)</\s?script\s?>",
				RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Matches a whole Page directive whose attributes are all quoted key=value pairs.
		/// PersistPageKeywords inserts its script right after this match.
		/// </summary>
		internal static readonly Regex PageRegex = new Regex(@"<%@[\s]*Page(?:\s(?:[\s]*(?<key>[\w]+)[\s]*=(?:(?<q>')(?<value>[^']*)'|(?<q>"")(?<value>[^""]*)""))+)?[\s]*%>",
				RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Not anchored. It swallows whitespace before and after the block and ends at the first
		/// closing script tag. runat must use double quotes.
		/// </summary>
		internal static readonly Regex ScriptRunatRegex = new Regex(@"[\s]*<[\s]*script[\s]+[^\>]*?runat[\s]*=[\s]*""server""[^\>]*>(?:.|[\s])*?<[\s]*/[\s]*script[\s]*>[\s]*",
				RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

		/// <summary>
		/// Identifies the keywords block that PersistPageKeywords writes, exposing its body as
		/// "code".
		/// </summary>
		internal static readonly Regex ScriptKeywordsRegex = new Regex(@"[\s]*<[\s]*script[\s]+[^\>]*id[\s]*=[\s]*""@__bx_pagekeywords""[^\>]*>(?<code>(?:.|[\s])*?)<[\s]*/[\s]*script[\s]*>[\s]*",
				RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

		/// <summary>
		/// The method part is optional, so this pattern also matches an empty string and Success is
		/// true for any input. Only the "innercode" group tells whether a body was found, and that
		/// body cannot contain braces.
		/// </summary>
		internal static readonly Regex SetPageKeywordsFuncCSRegex = new Regex(@"[\s]*(?:public[\s]+override[\s]void[\s]+SetPageKeywords\([^\)]*\)[\s]*\{(?<innercode>[^\{\}]*)\})?[\s]*",
				RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

		/// <summary>
		/// Reads the exact line format PersistPageKeywords emits: keywords[@"key"]=@"value".
		/// </summary>
		internal static readonly Regex KeywordsCSRegex = new Regex(@"keywords[\s]*\[[\s]*@""(?<key>[^""]*)""[\s]*\][\s]*=[\s]*@""(?<value>[^""]*)""[\s]*",
				RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

		#endregion

		#region Constants

		/// <summary>
		/// Matched against lowercased directive text in ProcessDirective.
		/// </summary>
		private const string RegisterTag = "register";
		private const string ControlDirective = "control";
		private const string AttrName = "attrname";
		private const string AttrVal = "attrval";

		#endregion

		#region Methods

		#region API
		/// <summary>
		/// Returns the Inherits value of the first Control directive in the file at virtualPath, or
		/// null. The file is read with the configured default encoding.
		/// </summary>
		internal static string GetClass(string virtualPath)
		{
			string content = File.ReadAllText(HttpContext.Current.Server.MapPath(virtualPath), Nordenex.Configuration.BXConfigurationUtility.DefaultEncoding);
			int pos = 0;
			Match m;
			while (pos != content.Length)
			{
				if ((m = DirectiveRegex.Match(content, pos)).Success)
				{
					// Only Control directives count; the name and value captures are parallel, so
					// index i pairs the two.
					if (ControlRegex.IsMatch(m.Value))
						for (int i = 0; i < m.Groups[BXParser.AttrName].Captures.Count; i++)
						{
							if (m.Groups[BXParser.AttrName].Captures[i].Value.Equals("Inherits", StringComparison.InvariantCultureIgnoreCase))
								return m.Groups[BXParser.AttrVal].Captures[i].Value;
						}
					// Jump past the directive; when no directive starts at pos, the branch below
					// moves one character at a time until the end.
					pos = m.Index + m.Length;
				}
				else if (m == null || !m.Success)
				{
					pos++;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks the text one token at a time, in a fixed priority: server comment, directive, then
		/// tag. Directives and runat="server" tags are recorded on pd, and the same proxy is
		/// returned.
		/// </summary>
		private static BXPageProxy _InternalParsePageProxy(BXPageProxy pd, string text)
		{
			Match m;
			int pos = 0;
			while (pos != text.Length)
			{
				// Comments are tried first, so directives and tags inside <%-- --%> are stepped
				// over and never recorded.
				if ((m = ServerCommentRegex.Match(text, pos)).Success)
				{
					pos = m.Index + m.Length;
				}
				else if ((m = BXParser.DirectiveRegex.Match(text, pos)).Success)
				{
					BXParser.ProcessDirective(m, pd);
					pos = m.Index + m.Length; 
				}
				else if ((m = BXParser.TagRegex.Match(text, pos)).Success)
				{
					// Only server tags become component proxies; other tags are skipped whole.
					if (BXParser.RunatServerRegex.IsMatch(m.Value))
						BXParser.ProcessTag(m, pd);
					pos = m.Index + m.Length;
				}
				else if (m == null || !m.Success)
				{
					pos++;
				}
			}
			return pd;
		}

		/// <summary>
		/// Takes the path as given, without mapping it; ParsePage maps a virtual path itself.
		/// </summary>
		internal static BXPageProxy ParseContent(string path, string content, ComponentUnserializationMode cmode)
		{
			return _InternalParsePageProxy(new BXPageProxy(path) { CompUnserMode = cmode, InnerHtml = content }, content);
		}

		/// <summary>
		/// Maps the virtual path to a physical file, stores it and the raw content on the proxy,
		/// then parses the same content.
		/// </summary>
		public static BXPageProxy ParsePage(string virtualPath, ComponentUnserializationMode cmode)
		{
			BXPageProxy proxy = new BXPageProxy(HttpContext.Current.Server.MapPath(virtualPath));
			proxy.CompUnserMode = cmode;
			string content = File.ReadAllText(HttpContext.Current.Server.MapPath(virtualPath), Nordenex.Configuration.BXConfigurationUtility.DefaultEncoding);
			proxy.InnerHtml = content;
			return BXParser._InternalParsePageProxy(proxy, content);

		}
		
		/// <summary>
		/// Produces a proxy only for prefixed tags. A server tag without a colon, such as &lt;form
		/// runat="server"&gt;, is ignored.
		/// </summary>
		private static void ProcessTag(Match tagMatch, BXPageProxy page)
		{
			Match m = BXParser.TagNameRegex.Match(tagMatch.Value);
			if (m.Success)
			{
				BXComponentProxy proxy = new BXComponentProxy();
				proxy.TagName = m.Groups["name"].Value;
				proxy.TagPrefix = m.Groups["prefix"].Value;
				proxy.InnerHtml = tagMatch.Value;
				// Attribute values are HTML-decoded before storage; names are kept as written.
				for (int i = 0; i < tagMatch.Groups[BXParser.AttrName].Captures.Count; i++)
				{
					proxy.Attributes.Add(tagMatch.Groups[BXParser.AttrName].Captures[i].Value, HttpUtility.HtmlDecode(tagMatch.Groups[BXParser.AttrVal].Captures[i].Value));
				}
				page.AddComponentProxy(proxy);
			}
		}

		/// <summary>
		/// Turns a Register directive into a dependency. The register test is a substring check on
		/// the whole lowercased directive, and attribute names are matched case-insensitively.
		/// Unknown attributes are ignored.
		/// </summary>
		private static void ProcessDirective(Match m, BXPageProxy page)
		{
			BXPageDependency pageDependency = new BXPageDependency();
			// Check if we found a register match
			if (m.Value.ToLower().Contains(BXParser.RegisterTag))
			{
				for (int i = 0; i < m.Groups[BXParser.AttrName].Captures.Count; i++)
				{
					switch (m.Groups[BXParser.AttrName].Captures[i].Value.ToLower())
					{
						case ("src"):
							pageDependency.Src = m.Groups[BXParser.AttrVal].Captures[i].Value;
							break;
						case ("assembly"):
							pageDependency.Assembly = m.Groups[BXParser.AttrVal].Captures[i].Value;
							break;
						case ("tagname"):
							pageDependency.TagName = m.Groups[BXParser.AttrVal].Captures[i].Value;
							break;
						case ("tagprefix"):
							pageDependency.TagPrefix = m.Groups[BXParser.AttrVal].Captures[i].Value;
							break;
						case ("namespace"):
							pageDependency.Namespace = m.Groups[BXParser.AttrVal].Captures[i].Value;
							break;
					}
				}
			}
			// The dependency is added only when IsValid accepts the collected fields, so
			// non-Register directives normally add nothing.
			if (pageDependency.IsValid())
				page.Dependencies.Add(pageDependency);
		}
		#endregion

		#region LocateEntry

		/// <summary>
		/// Method is designed to locate specified markup entries in specified page content.
		/// Main goal of this method is to find directive sections.
		/// Another purpose of this method is to find \<script runat="server"\> ... \</script\> sections
		/// containing special code provided by the Nordenex Site Updater to pass some extra information
		/// (such as page title or keywords) from the "living" component site to the Site Updater
		/// </summary>
		/// <param name="sourceText">A page content to parse</param>
		/// <param name="entryType">A type of page's markup to search for</param>
		/// <param name="customMatch">A delegate to call once a match is detected</param>
		/// <param name="destinationText">The result string that is supposed to contain exactly what includes what was expected to find</param>
		/// <returns>-1 in case a match was not found, an index if there was a match</returns>
		public static int LocateEntry(string sourceText, PageMakupEntryType entryType, PageMarkupEntryCustomMatch customMatch, out string destinationText)
		{
			// Splits the text into tokens in a fixed priority: tab or line breaks, HTML comments,
			// server comments, directives, runat script blocks, inline code, tags, end tags, then
			// text. Only tokens of entryType are offered to customMatch, and the first it accepts
			// returns its index and markup. The regexes are built on every call.
			if (String.IsNullOrEmpty(sourceText))
				throw new ArgumentException("Is not specified!", "sourceText");

			if (customMatch == null)
				throw new ArgumentNullException("customMatch");

			Regex rxServerComment = new System.Web.RegularExpressions.CommentRegex();
			System.Web.RegularExpressions.DirectiveRegex rxDirective = new System.Web.RegularExpressions.DirectiveRegex();
			System.Web.RegularExpressions.AspCodeRegex rxAspCode = new System.Web.RegularExpressions.AspCodeRegex();
			Regex rxTag = new Regex(@"\G<(?<name>[\w:\.\d]+)[^>]*>", RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.Compiled
					| RegexOptions.CultureInvariant);
			Regex rxEndTag = new Regex(@"\G</(?<name>[\w:\.\d]+)[^>]*>", RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.Compiled
					| RegexOptions.CultureInvariant);
			System.Web.RegularExpressions.TextRegex rxText = new System.Web.RegularExpressions.TextRegex();
			// Plain HTML comments without angle brackets inside are consumed here and never
			// reported, whatever entryType is.
			Regex rxAsIs = new Regex(@"\G<!--[^<>]*-->", RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.Compiled
					| RegexOptions.CultureInvariant);

			int startgen = 0;
			int endgen = sourceText.Length;
			MatchCollection mc = null;
			Match m = null;

			while (startgen < endgen)
			{
				// Only \r, \n and \t are skipped; a space is not, and it starts a text token.
				if (sourceText[startgen] == '\r' || sourceText[startgen] == '\n' || sourceText[startgen] == '\t')
					startgen++;
				else if ((m = rxAsIs.Match(sourceText, startgen)).Success)
				{
					// Should not come here, but in case it does
					if (m.Length == 0)
						throw new InvalidOperationException("Match is successful, but has zero length!");
					startgen += m.Length;
				}
				else if ((mc = rxServerComment.Matches(sourceText, startgen)).Count > 0)
				{
					// With a \G-anchored regex, Matches yields a run of adjacent matches starting
					// at startgen, so adding each length moves startgen past the whole run.
					for (int i = mc.Count, j = 0; j < i; j++)
					{
						m = mc[j];
						if (entryType == PageMakupEntryType.Comment && customMatch.Invoke(m))
						{
							destinationText = m.Value;
							return m.Index;
						}
						if (m.Length == 0)
							throw new InvalidOperationException("Match is successful, but has zero length!");
						startgen += m.Length;
					}
				}
				else if ((mc = rxDirective.Matches(sourceText, startgen)).Count > 0)
				{
					for (int i = mc.Count, j = 0; j < i; j++)
					{
						m = mc[j];
						if (entryType == PageMakupEntryType.Directive && customMatch != null && customMatch.Invoke(m))
						{
							destinationText = m.Value;
							return m.Index;
						}
						if (m.Length == 0)
							throw new InvalidOperationException("Match is successful, but has zero length!");
						startgen += m.Length;
					}
				}
				else if ((mc = ScriptRunatRegex.Matches(sourceText, startgen)).Count > 0 && mc[0].Index == startgen)
				{
					// ScriptRunatRegex is not anchored, so only matches that begin exactly at
					// startgen are taken; the loop stops at the first gap. Because this branch
					// comes before tags and text, a whole server script block is reported as one
					// token.
					for (int i = mc.Count, j = 0; j < i; j++)
					{
						// The match includes any leading whitespace. Example: at startgen 10, "
						// <script runat=\"server\">…" yields a match at index 10, spaces included.
						m = mc[j];
						if (m.Index != startgen)
							break;
						if (entryType == PageMakupEntryType.ScriptRunat && customMatch != null && customMatch.Invoke(m))
						{
							destinationText = m.Value;
							return m.Index;
						}
						if (m.Length == 0)
							throw new InvalidOperationException("Match is successful, but has zero length!");
						startgen += m.Length;
					}
				}
				else if ((mc = rxAspCode.Matches(sourceText, startgen)).Count > 0)
				{
					for (int i = mc.Count, j = 0; j < i; j++)
					{
						m = mc[j];
						if (entryType == PageMakupEntryType.AspCode && customMatch != null && customMatch.Invoke(m))
						{
							destinationText = m.Value;
							return m.Index;
						}
						if (m.Length == 0)
							throw new InvalidOperationException("Match is successful, but has zero length!");
						startgen += m.Length;
					}
				}
				else if ((m = rxTag.Match(sourceText, startgen)).Success)
				{
					// Tags and end tags are matched separately, so "<b>x</b>" gives a Tag token, a
					// Text token and an EndTag token.
					if (entryType == PageMakupEntryType.Tag && customMatch != null && customMatch.Invoke(m))
					{
						destinationText = m.Value;
						return m.Index;
					}
					if (m.Length == 0)
						throw new InvalidOperationException("Match is successful, but has zero length!");
					startgen += m.Length;
				}
				else if ((m = rxEndTag.Match(sourceText, startgen)).Success)
				{
					if (entryType == PageMakupEntryType.EndTag && customMatch != null && customMatch.Invoke(m))
					{
						destinationText = m.Value;
						return m.Index;
					}
					if (m.Length == 0)
						throw new InvalidOperationException("Match is successful, but has zero length!");
					startgen += m.Length;
				}
				else if ((m = rxText.Match(sourceText, startgen)).Success)
				{
					if (entryType == PageMakupEntryType.Text && customMatch != null && customMatch.Invoke(m))
					{
						destinationText = m.Value;
						return m.Index;
					}
					if (m.Length == 0)
						throw new InvalidOperationException("Match is successful, but has zero length!");
					startgen += m.Length;
				}
				else
				{
					startgen++;
				}
			}
			// Reaching the end means nothing was accepted: markup is null and the index is -1.
			destinationText = null;
			return -1;
		}

		#endregion

		#region LocateDirectiveEntry

		/// <summary>
		/// A simple wrapper method, designed to find the directive entry (such as "Page", "Register", etc.)
		/// </summary>
		/// <param name="directive">The directive ID from the PageDirective enumeration</param>
		/// <param name="sourceText">The source text to look in</param>
		/// <param name="destinationText">The result string that is expected to store supposed to contain exactly what includes what was expected to find</param>
		/// <returns>-1 in case a match was not found, an index if there was a match</returns>
		public static int LocateDirectiveEntry(PageDirective directive, string sourceText, out string destinationText)
		{
			if (String.IsNullOrEmpty(sourceText))
				throw new ArgumentException("Is not specified!", "sourceText");

			// Only the Page directive is supported; any other value throws NotSupportedException.
			string directiveName = null;
			if (directive == PageDirective.Page)
				directiveName = "Page";
			// more on demand

			if (directiveName == null)
				throw new NotSupportedException(string.Format("'{0}' value of PageDirective is not supported in current context!", Enum.GetName(typeof(PageDirective), directive)));

			if (String.IsNullOrEmpty(sourceText))
				throw new ArgumentException("Is not specified!", "sourceText");

			// The directive name is the first attribute-name capture of the directive match. The
			// delegate compares it case-insensitively, so the first Page directive in document
			// order is returned.
			return LocateEntry(sourceText, PageMakupEntryType.Directive, delegate(Match m)
			{
				CaptureCollection ccs = m.Groups[BXParser.AttrName].Captures;
				return ccs.Count > 0 && String.Compare(ccs[0].Value, directiveName, 
                    StringComparison.OrdinalIgnoreCase) == 0;
			}, out destinationText);
		}

		#endregion

		#region Page title manipulation

		/// <summary>
		/// Case-sensitive "Title" with a double-quoted, single-quoted or unquoted value. The last
		/// alternative lets a bare "Title" match with an empty value. Example: Title="A &amp;amp;
		/// B" captures "A &amp;amp; B".
		/// </summary>
		private static readonly Regex srxPageTitle = new Regex(@"Title\s*((?:=)\s*""(?<attrval>[^""]*)""|\s*(?:=)\s*'(?<attrval>[^']*)'|\s*(?:=)\s*(?<attrval>[^\s%>]*)|(?:)(?<attrval>\s*?))",
			RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

		/// <summary>
		/// Parses the content to find the title using the regular expression
		/// </summary>
		/// <param name="content">Page content</param>
		/// <returns>The found title or string.Empty</returns>
		public static string ParsePageTitle(string content)
		{
			// Throws on empty content or when no Page directive exists; returns the empty string
			// when the directive has no Title.
			if (String.IsNullOrEmpty(content))
				throw new ArgumentException("Is not defined!", "content");

			string directiveMarkup;
			int pageDirectiveIndex = BXParser.LocateDirectiveEntry(PageDirective.Page, content, out directiveMarkup);
			if (pageDirectiveIndex < 0)
				throw new InvalidOperationException("Could not find 'Page' directive in content!");

			Match m = srxPageTitle.Match(directiveMarkup);
			if (!m.Success)
				return string.Empty;

			// Decodes the encoding PersistPageTitle applies, so "A &amp; B" comes back as "A & B".
			return HttpUtility.HtmlDecode(m.Groups[BXParser.AttrVal].Value);
		}

		/// <summary>
		/// Parses the source content for an existing title and replaces it or adds if any
		/// </summary>
		/// <param name="content">Source page content</param>
		/// <param name="title">The title to set</param>
		/// <returns>Updated source page content with a new title</returns>
		public static string PersistPageTitle(string content, string title)
		{
			// Throws like ParsePageTitle. Only the directive markup is rewritten, then the page is
			// rebuilt around it.
			if (String.IsNullOrEmpty(content))
				throw new ArgumentException("Is not defined!", "content");

			string directiveMarkup;
			int pageDirectiveIndex = BXParser.LocateDirectiveEntry(PageDirective.Page, content, out directiveMarkup);
			if (pageDirectiveIndex < 0)
				throw new InvalidOperationException("Could not find 'Page' directive in content!");

			// The original length is kept because the tail of the page is cut at the old
			// directive's end, after the markup may have grown or shrunk.
			int dml = directiveMarkup.Length;
			// Replace rewrites every Title match. With an empty title the replacement is empty,
			// which removes the attribute.
			if (srxPageTitle.IsMatch(directiveMarkup)) // Found, need to replace
				directiveMarkup = srxPageTitle.Replace(directiveMarkup, delegate(Match match)
					{
						// HtmlEncode escapes double quotes, so the value cannot end the Title="…"
						// attribute early.
						return !String.IsNullOrEmpty(title) ?
							String.Format(@"Title=""{0}""", HttpUtility.HtmlEncode(title)) : string.Empty;
					});
			else // Not found, need to add
				if (!string.IsNullOrEmpty(title))
					directiveMarkup = directiveMarkup.Replace(@"%>", String.Format(@"Title=""{0}"" %>", HttpUtility.HtmlEncode(title)));

			// AppendLine adds a line break after any text before the directive and after the
			// directive itself, on top of the breaks the content already has. Example: "<%@ Page
			// %>\r\nbody" becomes "<%@ Page Title=\"X\" %>", a line break, then "\r\nbody".
			StringBuilder sb = new StringBuilder();
			if (pageDirectiveIndex > 0)
				sb.AppendLine(content.Substring(0, pageDirectiveIndex));
			sb.AppendLine(directiveMarkup);
			sb.Append(content.Substring(pageDirectiveIndex + dml));
			return sb.ToString();
		}

		#endregion

		#region Meta keywords manipulation

		/// <summary>
		/// Extracts the page keyword settings from properly crafted embeded by the BxSiteUpdater script section
		/// </summary>
		/// <param name="content">The page content to parse</param>
		/// <returns>The keywords bag object or null</returns>
		public static Nordenex.DataTypes.BXParamsBag<string> ParsePageKeywords(string content)
		{
			// Returns an empty bag, not null, when no keywords script is found. Results are
			// gathered inside the delegate, so LocateEntry's return value is not needed.
			if (String.IsNullOrEmpty(content))
				throw new ArgumentException("Is not defined!", "content");

			// Parse for embeded code
			Nordenex.DataTypes.BXParamsBag<string> kwstorage = new Nordenex.DataTypes.BXParamsBag<string>();

			string matchedMarkup;
			BXParser.LocateEntry(content, PageMakupEntryType.ScriptRunat, delegate(Match m)
			{
				// Check the identifier
				Match idmatch = ScriptKeywordsRegex.Match(m.Value);
				// Other server script blocks are rejected, so the search goes on to the next one.
				if (!idmatch.Success)
					return false;

				// Check the override method
				Match smatch = SetPageKeywordsFuncCSRegex.Match(idmatch.Groups["code"].Value);
				// Always passes (see SetPageKeywordsFuncCSRegex), so the first keywords block
				// found ends the search even with an empty body.
				if (!smatch.Success)
					return false;

				// Check if the code is not empty and return the result of the check
				if (smatch.Groups["innercode"].Length > 0)
				{
					// Keys and values are HTML-decoded; a repeated key keeps the last value.
					MatchCollection kvs = KeywordsCSRegex.Matches(smatch.Groups["innercode"].Value);
					foreach (Match kvspair in kvs)
						kwstorage[HttpUtility.HtmlDecode(kvspair.Groups["key"].Value)] = HttpUtility.HtmlDecode(kvspair.Groups["value"].Value);
				}

				return true;
			}, out matchedMarkup);

			return kwstorage;
		}

		/// <summary>
		/// Replaces the page keywords in page content with the specified keywords
		/// </summary>
		/// <param name="content">Source content to parse and replace keywords in</param>
		/// <param name="keywords">Dictionary of keywords pairs (name=value)</param>
		/// <returns>Updated source content with the specified keywords embedded</returns>
		public static string PersistPageKeywords(string content, Nordenex.DataTypes.BXParamsBag<string> keywords)
		{
			// Removes the first existing keywords block, then inserts a new one unless keywords is
			// null or empty. Passing no keywords therefore only removes the old block.
			if (String.IsNullOrEmpty(content))
				throw new ArgumentException("Is not defined!", "content");

			StringBuilder sb = new StringBuilder();
			try
			{
				// Find old entry
				string matchedMarkup;
				// The delegate accepts any script block carrying the keywords id, since the method
				// check always succeeds.
				int pkscrIndex = BXParser.LocateEntry(content, PageMakupEntryType.ScriptRunat, delegate(Match m)
				{
					Match idmatch = ScriptKeywordsRegex.Match(m.Value);
					if (!idmatch.Success)
						return false;
					Match smatch = SetPageKeywordsFuncCSRegex.Match(idmatch.Groups["code"].Value);
					return smatch.Success;
				}, out matchedMarkup);

				// The removed span includes the whitespace ScriptRunatRegex consumed around the
				// block.
				if (pkscrIndex >= 0)
				{
					StringBuilder sb1 = new StringBuilder();
					sb1.Append(content.Substring(0, pkscrIndex));
					sb1.Append(content.Substring(pkscrIndex + matchedMarkup.Length));
					content = sb1.ToString();
				}

				if (keywords != null && keywords.Count > 0)
				{
					// Writes the same shape that ScriptKeywordsRegex and KeywordsCSRegex read
					// back.
					sb.AppendLine(@"<script runat=""server"" id=""@__bx_pagekeywords"">");
					sb.AppendLine("\tpublic override void SetPageKeywords(System.Collections.Generic.IDictionary<string, string> keywords)");
					sb.AppendLine("\t{");

					foreach (KeyValuePair<string, string> kvp in keywords)
					{
						sb.Append("\t\t");
						// Encoding turns quotes into entities, so the verbatim strings stay
						// closed. Example: key "description", value "a&b" gives
						// keywords[@"description"]=@"a&amp;b";.
						sb.AppendFormat("keywords[@\"{0}\"]=@\"{1}\";", HttpUtility.HtmlEncode(kvp.Key), HttpUtility.HtmlEncode(kvp.Value));
						sb.AppendLine();
					}

					sb.AppendLine("\t}");
					sb.Append(@"</script>");

					// Placed right after the Page directive when PageRegex finds it; otherwise it
					// is appended at the end of the page.
					Match hlt = BXParser.PageRegex.Match(content);
					return hlt.Success ? content.Substring(0, hlt.Index + hlt.Length) + Environment.NewLine + sb.ToString() + Environment.NewLine + content.Substring(hlt.Index + hlt.Length)
						: content + Environment.NewLine + sb;
				}

				return content;
			}
			finally
			{
				// Runs after the return value has been built, so clearing the builder does not
				// affect the result.
				sb.Length = 0;
			}
		}

		#endregion

		#region localization messages acquire

		private static string GetMessage(string id)
		{
			// Prefixes "Parser." and reads from the "main" module; the non-Raw versions
			// HTML-encode the text.
			return GetMessageG("Parser." + id);
		}

		private static string GetMessageG(string id)
		{
			return HttpUtility.HtmlEncode(GetMessageRawG(id));
		}

		private static string GetMessageRaw(string id)
		{
			return GetMessageRawG("Parser." + id);
		}

		private static string GetMessageRawG(string id)
		{
			return Services.BXLoc.GetModuleMessage("main", id);
		}

		#endregion

		#region SiteUpdater Stuff

		/// <summary>
		/// Returns true if the specified file is master page
		/// </summary>
		/// <param name="path">Path to check</param>
		/// <returns>True if the file under a given path is a master page</returns>
		public static bool IsMasterPage(String path)
		{
			// Null or empty gives false; the extension check ignores case.
			if ((path == null) || (path.Length == 0))
				return false;

			return path.ToLowerInvariant().EndsWith(".master");
		}

		/// <summary>
		/// Reads the quoted attributes of the first directive named by header. The header text is
		/// used as regex pattern text, and exactly one space must sit on each side of it.
		/// </summary>
		public static Dictionary<string, string> ParseSpecifiedHeader(string header, string content)
		{
			Dictionary<string, string> kv = new Dictionary<string, string>();

			if (String.IsNullOrEmpty(content) || String.IsNullOrEmpty(header))
				return kv;

			// Group 1 runs up to "%>", so it keeps the space before "%>". Example: <%@ Page
			// Language="C#" Title="X" %> gives "Language=\"C#\" Title=\"X\" ".
			Match dmatch = Regex.Match(content, string.Format(@"<%@[\x20]{0}[\x20]([^>]*)%>", header),
				RegexOptions.IgnoreCase | RegexOptions.Multiline);

			string directiveString = null;
			if (dmatch.Success && dmatch.Groups[1].Success)
				directiveString = dmatch.Groups[1].Value;

			if (String.IsNullOrEmpty(directiveString))
				return kv;

			// Each pair must be double-quoted, non-empty and followed by a space, so Title="X"%>
			// is missed. A repeated name makes Add throw.
			MatchCollection mc = Regex.Matches(directiveString, @"([\w\d_]+)=""([^""]+)"" ", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (mc.Count > 0)
			{
				foreach (Match m in mc)
					if (m.Groups[1].Success && m.Groups[2].Success)
						kv.Add(m.Groups[1].Value, m.Groups[2].Value);
			}

			return kv;
		}

		/// <summary>
		/// Maps each Content control's ContentPlaceHolderID to the text between its opening and
		/// matching closing tag. Example: &lt;asp:Content ContentPlaceHolderID="main"
		/// runat="server"&gt;Hi&lt;/asp:Content&gt; gives "main" → "Hi".
		/// </summary>
		public static Dictionary<string, string> ParseContentPlaceHoldersID(string content)
		{
			Dictionary<string, string> cpID = new Dictionary<string, string>();

			if (String.IsNullOrEmpty(content))
				return cpID;

			int entrySS, entrySE;
			MatchCollection mc = Regex.Matches(content, @"<([\w\d_]+):Content[^>]+(ContentPlaceHolderID)=""([^""]+)""[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (mc.Count > 0)
			{
				foreach (Match m in mc)
				{
					if (m.Success)
					{
						entrySS = m.Groups[0].Index;
						// Finds the first closing tag after the opening tag. The search is
						// case-sensitive, so the closing tag must match the opening prefix and
						// "Content" exactly.
						entrySE = content.IndexOf(@"</" + m.Groups[1].Value + ":Content>", m.Groups[0].Index + m.Groups[0].Length);
						if (entrySE >= 0)
						{
							// If another Content opening tag lies between the pair, the entry is
							// dropped instead of cutting nested content wrongly.
							foreach (Match m2 in mc)
								if (m2.Success)
									if ((m2.Groups[0].Index > entrySS) && (m2.Groups[0].Index < entrySE))
									{
										entrySE = -1;
										break;
									}
							// A repeated placeholder ID makes Add throw.
							if ((entrySE >= 0) && m.Groups[3].Success)
								cpID.Add(m.Groups[3].Value, content.Substring(entrySS + m.Groups[0].Length, entrySE - entrySS - m.Groups[0].Length));
						}
					}
				}
			}

			return cpID;
		}

		/// <summary>
		/// Parses the specified content for "ContentPlaceHolder" tags IDs and returns the list of those IDs
		/// </summary>
		/// <param name="content">Content to parse.</param>
		/// <returns>List of strings containing IDs</returns>
		public static List<string> ParseContentPlaceHolders(string content)
		{
			List<string> list = new List<string>();

			if (String.IsNullOrEmpty(content))
				return list;

			// Returns IDs in document order; duplicates are kept.
			MatchCollection mc = Regex.Matches(content, @"<([\w\d_]+):ContentPlaceHolder[^>]+ID=""([^""]+)""[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			if (mc.Count > 0)
			{
				foreach (Match m in mc)
					if (m.Success && m.Groups[2].Success)
						list.Add(m.Groups[2].Value);
			}

			return list;
		}

		#endregion

		#region Caching Stuff

		/// <summary>
		/// Components keyed by their own folder group's namespace, for example "main.news"; filled
		/// once by DumpComponentTypes.
		/// </summary>
		private static Dictionary<string, CompFS2TypeCacheEntry> comp2fsce = new Dictionary<string, CompFS2TypeCacheEntry>();
		/// <summary>
		/// Ancestor groups of components keyed by namespace, for example "main".
		/// </summary>
		private static Dictionary<string, CompFSGroupCacheEntry> groups = new Dictionary<string, CompFSGroupCacheEntry>();
		/// <summary>
		/// Tree root; its constructor sets the path first, and it doubles as the lock object for
		/// loading.
		/// </summary>
		private static CompFSGroupCacheEntry rootComponentsGroup = new CompFSGroupCacheEntry(true);
		/// <summary>
		/// Set only after a load finishes without an exception, so a failed load is retried on the
		/// next call.
		/// </summary>
		private static bool rootCompGroupLoaded = false;

		/// <summary>
		/// Loads the cache if needed; returns null when the namespace is unknown.
		/// </summary>
		public static CompFS2TypeCacheEntry GetCompFS2TypeCacheEntry(string name)
		{
			BXParser.LoadAllComponents();
			if (BXParser.comp2fsce.ContainsKey(name))
				return BXParser.comp2fsce[name];
			return null;
		}

		public static CompFSGroupCacheEntry GetCompFSGroupCacheEntry(string name)
		{
			BXParser.LoadAllComponents();
			if (BXParser.groups.ContainsKey(name))
				return BXParser.groups[name];
			return null;
		}

		#endregion

		#region Component System Stuff

		/// <summary>
		/// Builds a group summary. Title falls back to Key, and GroupPath lists ancestor keys,
		/// nearest first, joined by commas. Example: group B under A gets GroupPath "A"; a
		/// top-level group gets "".
		/// </summary>
		public static ComponentSummary CreateGroupSummary(BXComponentGroup group)
		{
			ComponentSummary summary = new ComponentSummary();
			if (String.IsNullOrEmpty(group.Title))
				summary.Title = group.Key;
			else
				summary.Title = group.Title;
			summary.Name = group.Key;
			summary.IsGroup = true;
			summary.Namespace = group.Key;
			summary.SortIndex = group.Sort;
			BXComponentGroup parent = group.Parent;
			StringBuilder sb = new StringBuilder();
			while (parent != null)
			{
				if (sb.Length > 0)
					sb.Append(",");
				sb.Append(parent.Key);
				parent = parent.Parent;
			}
			summary.GroupPath = sb.ToString();
			summary.FullName = group.Key;
			return summary;
		}

		/// <summary>
		/// The five fixed top-level groups always start the summary list.
		/// </summary>
		public static List<ComponentSummary> GetDefaultComponentGroups()
		{
			return new List<ComponentSummary>(
					new ComponentSummary[] {
						CreateGroupSummary(BXComponentGroup.Content),
						CreateGroupSummary(BXComponentGroup.Service),
						CreateGroupSummary(BXComponentGroup.Communication),
						CreateGroupSummary(BXComponentGroup.Store),
						CreateGroupSummary(BXComponentGroup.Utility)
					}
				);
		}

		/// <summary>
		/// Loads the cache, then instantiates every cached component on pageEmulator to read its
		/// definition, group and Template values. It adds any new groups it meets. A failure in one
		/// component is logged and skipped. Afterwards it drops top-level groups with nothing under
		/// them and sorts the list.
		/// </summary>
		public static List<ComponentSummary> GetAllComponentsSummary(System.Web.UI.WebControls.PlaceHolder pageEmulator)
		{
			BXParser.LoadAllComponents();

			List<ComponentSummary> summaryList = GetDefaultComponentGroups();
			List<string> summaryGroupsNames = new List<string>();
			foreach (ComponentSummary summary in summaryList)
				summaryGroupsNames.Add(summary.Name);

			try
			{
				Nordenex.UI.BXComponent instance = null;
				Type type = null;
				if (pageEmulator == null)
					throw new InvalidOperationException("pageEmulator can't be null");
				foreach (KeyValuePair<string, CompFS2TypeCacheEntry> kvp in comp2fsce)
				{
					type = null;
					instance = null;
					CompFS2TypeCacheEntry entry = kvp.Value;

					// The resolved type is written back into the shared cache entry, so later
					// calls skip LoadControl.
					if (entry.ComponentType == null)
					{
						instance = pageEmulator.Page.LoadControl(BXComponentManager.GetPath(entry.GetNordenexComponentName())) as Nordenex.UI.BXComponent;
						if (instance != null)
							entry.ComponentType = instance.GetType();
					}

					type = entry.ComponentType;

					try
					{
						// Used when no control was loaded above, including when the type was
						// already cached.
						if (instance == null)
							instance = BXComponentManager.CreateInstance(entry.GetNordenexComponentName());

						if (instance != null)
						{
							instance.Name = entry.GetNordenexComponentName();
							instance.SetDesignMode(true);
							// The "site" and "lang" request parameters, when present, set the
							// design context before the definition is loaded.
							if (!String.IsNullOrEmpty(pageEmulator.Page.Request.Params["site"]))
								instance.SetDesignSite(pageEmulator.Page.Request.Params["site"]);
							if (!String.IsNullOrEmpty(pageEmulator.Page.Request.Params["lang"]))
								instance.SetDesignLang(pageEmulator.Page.Request.Params["lang"]);
							// The instance is placed in the control tree before its definition
							// loads; the finally block clears all of them.
							pageEmulator.Controls.Add(instance);
							instance.ForcePreLoadComponentDefinition();
							instance.ForceLoadComponentDefinition();

							// Components without a group are left out of the list.
							if (instance.Group == null)
								continue;

							ComponentSummary compGroup = CreateGroupSummary(instance.Group);
							BXComponentGroup group = instance.Group;

							// Adds the component's group and each ancestor once, tracked by Name.
							while (group != null)
							{
								ComponentSummary grp = CreateGroupSummary(group);
								if (!summaryGroupsNames.Contains(grp.Name))
								{
									summaryList.Add(grp);
									summaryGroupsNames.Add(grp.Name);
								}
								group = group.Parent;
							}

							ComponentSummary summary = new ComponentSummary();
							summary.IsGroup = false;
							summary.ComponentType = type;
							summary.Instance = instance;
							summary.Description = instance.Description;
							summary.IconPath = instance.Icon;
							summary.Title = instance.Title;
							summary.Name = entry.ComponentName;
							// Example: a component in folder group "main.news" gets Namespace
							// "main" and FullName "main.news".
							summary.Namespace = entry.ParentGroup.Parent.Namespace;
							if (compGroup != null)
								summary.GroupPath = String.IsNullOrEmpty(compGroup.GroupPath) ? compGroup.Name : compGroup.GroupPath + "," + compGroup.Name;
							summary.FullName = entry.ParentGroup.Namespace;

							summary.ViewsSummary = new List<ComponentViewSummary>();
							// Each allowed value of the "Template" parameter becomes one view
							// entry.
							if (instance.ParamsDefinition.ContainsKey("Template"))
							{
								BXParam templateParam = instance.ParamsDefinition["Template"];
								if (templateParam.Values != null)
								{
									foreach (BXParamValue value in templateParam.Values)
									{
										ComponentViewSummary viewSummary = new ComponentViewSummary();
										viewSummary.ViewName = value.Value;
										summary.ViewsSummary.Add(viewSummary);
									}
								}
							}
							
							summaryList.Add(summary);
						}
					}
					catch (Exception ex2)
					{
						// Logged per component, so the loop goes on with the next entry.
						Services.BXLogService.Error(string.Format("ComponentName = {0} failed to LoadComponentDefinition", entry.ComponentName));
						Services.BXLogService.Error(Services.BXLogService.ExceptionResponseText(ex2));
					}
				}
			}
			catch (Exception ex1)
			{
				Services.BXLogService.Error(Services.BXLogService.ExceptionResponseText(ex1));
			}
			finally
			{
				pageEmulator.Controls.Clear();
			}

			// Iterates backwards so RemoveAt does not shift entries that are still to be visited.
			for (int i = summaryList.Count - 1; i >= 0; i--)
			{
				ComponentSummary summ = summaryList[i];
				if (summ.IsGroup && String.IsNullOrEmpty(summ.GroupPath))
				{
					int childGroupCount = 0;
					// A top-level group stays only if some entry's GroupPath starts with its name.
					// This is a prefix test on the string.
					for (int j = 0; j < summaryList.Count; j++)
						if (summaryList[j].GroupPath.StartsWith(summ.Name))
							childGroupCount++;
					if (childGroupCount == 0)
						summaryList.RemoveAt(i);
				}
			}

			// Groups come before components and top-level groups before nested ones. Ties are
			// broken by SortIndex, then by culture-sensitive Name comparison.
			summaryList.Sort(delegate(ComponentSummary s1, ComponentSummary s2)
			{
				if (!s1.IsGroup && s2.IsGroup)
					return 1;
				if (s1.IsGroup && !s2.IsGroup)
					return -1;
				int res;
				if (!s1.IsGroup && !s2.IsGroup)
				{
					res = s1.SortIndex.CompareTo(s2.SortIndex);
					if (res != 0)
						return res;
					return s1.Name.CompareTo(s2.Name);
				}
				// both are groups
				if (String.IsNullOrEmpty(s1.GroupPath) && !String.IsNullOrEmpty(s2.GroupPath))
					return -1;
				if (!String.IsNullOrEmpty(s1.GroupPath) && String.IsNullOrEmpty(s2.GroupPath))
					return 1;
				res = s1.SortIndex.CompareTo(s2.SortIndex);
				if (res != 0)
					return res;
				return s1.Name.CompareTo(s2.Name);
			});

			return summaryList;
		}
		#endregion

		#region CS wizard methods

		/// <summary>
		/// Swaps the application's physical root for "~\". Example:
		/// "&lt;root&gt;nordenex\components\main\news\component.ascx" becomes
		/// "~\nordenex\components\main\news\component.ascx". The replacement is case-sensitive.
		/// </summary>
		private static string ToCompVirtualPath(string path)
		{
			return path.Replace(HttpRuntime.AppDomainAppPath, @"~\");
		}

		/// <summary>
		/// Builds the whole cache under a lock on the root group. The current handler must be a
		/// Page. Any exception is swallowed and leaves the loaded flag false.
		/// </summary>
		private static void LoadAllComponents()
		{
			if (rootCompGroupLoaded)
				return;

			lock (rootComponentsGroup)
			{
				try
				{
					Page host = (Page)HttpContext.Current.CurrentHandler;
					string absolutePath = host.MapPath(VirtualPathUtility.ToAbsolute("~/nordenex/components"));
					// Set before the walk because every FindByPhysicalPath lookup compares against
					// this exact string.
					rootComponentsGroup.GroupPhysicalPath = absolutePath;
					BXParser.LoadAllComponents(absolutePath);
					// Flattening runs only after the whole tree is built, so templates and
					// ancestor groups are complete.
					rootComponentsGroup.DumpComponentTypes(comp2fsce, groups);
					rootCompGroupLoaded = true;
				}
				catch { }
			}
		}

		/// <summary>
		/// A folder holding component.ascx becomes a component, and its "templates" subfolders
		/// become groups; the walk does not descend further. Any other folder has each subfolder
		/// registered as a child group, then walks into it.
		/// </summary>
		private static void LoadAllComponents(string start)
		{
			string[] files = null;
			string[] subdirs = null;
			CompFSGroupCacheEntry parentGroup = null;
			CompFS2TypeCacheEntry entry = null;
			
			try
			{
				// Errors listing the folder are swallowed and leave files or subdirs null.
				files = Directory.GetFiles(start, "component.ascx");
				subdirs = Directory.GetDirectories(start);
			}
			catch { }

			if (files != null && files.Length > 0)
				try
				{
					Page host = (Page)HttpContext.Current.CurrentHandler;
					Control loaded = null;
					try
					{
						// A control that fails to load is ignored; the type is then found by class
						// name.
						loaded = host.LoadControl(ToCompVirtualPath(files[0]));
					}
					catch { }

					entry = null;
					// The folder's group must already be registered by the parent call; existing
					// components are not added twice.
					parentGroup = rootComponentsGroup.FindByPhysicalPath(start);
					if (parentGroup != null && parentGroup.FindCompByPhysicalPath(files[0]) == null)
						entry = BXParser.AddComponentTypeCacheEntry(parentGroup, files[0]);
					
					if (parentGroup!=null && entry != null)
						BXParser.TryLoadComponentType(entry, loaded);

					if (Directory.Exists(Path.Combine(start, "templates")))
					{
						// parentGroup becomes the templates group here, so template subfolders are
						// registered as its children.
						if(parentGroup!=null && parentGroup.FindByPhysicalPath(Path.Combine(start, "templates")) == null)
							parentGroup = AddGroupCacheEntry(parentGroup, Path.Combine(start, "templates"));
						subdirs = Directory.GetDirectories(Path.Combine(start, "templates"));
						foreach (string subdir in subdirs)
						{
							try
							{
								if (parentGroup != null && parentGroup.FindByPhysicalPath(subdir) == null)
									AddGroupCacheEntry(parentGroup, subdir);
							}
							catch { }
						}
					}
				}
				catch { }
			else
			{
				// The parent group is looked up again for each subfolder, because the recursive
				// call reuses the same local names.
				foreach (string dir in subdirs)
				{
					parentGroup = rootComponentsGroup.FindByPhysicalPath(start);
					if (parentGroup != null && parentGroup.FindChildByPhysicalPath(dir) == null)
						BXParser.AddGroupCacheEntry(parentGroup, dir);
					
					BXParser.LoadAllComponents(dir);
				}
			}
		}
		/// <summary>
		/// Determines the component type from the loaded control or by scanning loaded assemblies
		/// </summary>
		/// <param name="entry"></param>
		private static void TryLoadComponentType(CompFS2TypeCacheEntry entry, Control loaded)
		{
			// Without a ClassName, the loaded control's type is used; otherwise the loaded
			// assemblies are searched by that name. Output-cached controls come wrapped in
			// PartialCachingControl and are unwrapped first. The type stays null when neither
			// route finds one.
			entry.ComponentType = null;
			
			if (String.IsNullOrEmpty(entry.ASCXClassName) && loaded!=null)
			{
				PartialCachingControl pc = loaded as PartialCachingControl;
				if (pc != null)
					loaded = pc.CachedControl;
				if (loaded != null)
				{
					entry.ComponentType = loaded.GetType();
					entry.ASCXClassName = entry.ComponentType.Name;
					return;
				}
			}
			else
				entry.ComponentType = ScanDomainForComponent(entry.ASCXClassName);
		}

		/// <summary>
		/// Returns the first exported type whose simple name equals className, ignoring case, or
		/// null. Assemblies are searched from last loaded to first.
		/// </summary>
		private static Type ScanDomainForComponent(string className)
		{
			try
			{
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				Type[] types = null;
				for (int i = assemblies.Length - 1; i >= 0; i--)
				{
					// Skips any assembly whose full name contains these words, not only framework
					// assemblies.
					if (assemblies[i].FullName.Contains("System") || assemblies[i].FullName.Contains("mscorlib") || assemblies[i].FullName.Contains("Microsoft"))
						continue;
					try
					{
						types = assemblies[i].GetExportedTypes();
					}
					catch (ReflectionTypeLoadException ex)
					{
						// A partial load still yields the types that did load; null slots are
						// skipped below.
						types = ex.Types;
					}
					catch(TypeLoadException)
					{
						types = null;
					}
					catch
					{
						types = null;
					}
					if (types != null)
					{
						foreach (Type type in types)
						{
							if (type == null)
								continue;
							if (type.Name.Equals(className, StringComparison.OrdinalIgnoreCase))
								return type;
						}
					}
				}
			}
			catch { }

			return null;
		}

		/// <summary>
		/// Registers a folder as a child group. Example: parent Namespace "main" and ComponentPath
		/// "main" with dir "…\main\news" give GroupFSName "news", ComponentPath "main,news" and
		/// Namespace "main.news".
		/// </summary>
		private static CompFSGroupCacheEntry AddGroupCacheEntry(CompFSGroupCacheEntry parent, string dir)
		{
			CompFSGroupCacheEntry entry = new CompFSGroupCacheEntry();
			entry.GroupPhysicalPath = dir;
			entry.Parent = parent;

			// Takes the last path segment, allowing a trailing separator. Example:
			// "C:\site\nordenex\components\main\" gives "main".
			Match m = Regex.Match(dir, @"[\\/]([^\\/]+)[\\/]?$");
			if (m.Success && m.Groups[1].Success)
				entry.GroupFSName = m.Groups[1].Captures[0].Value;
			// If no name could be taken, the paths stay empty and the group is stored under the
			// empty key.
			if (!String.IsNullOrEmpty(entry.GroupFSName))
			{
				entry.GroupNameLocalized = entry.GroupFSName;
				string path = String.Empty;
				if (!String.IsNullOrEmpty(entry.Parent.ComponentPath))
					path = entry.Parent.ComponentPath + ",";
				entry.ComponentPath = path + entry.GroupFSName;
				path = String.Empty;
				if (!String.IsNullOrEmpty(entry.Parent.Namespace))
					path = entry.Parent.Namespace + ".";
				entry.Namespace = path + entry.GroupFSName;
			}
			parent.ChildGroups[entry.GroupFSName] = entry;
			return entry;
		}

		/// <summary>
		/// Registers component.ascx as a component of parent and returns null when the file is not
		/// directly in parent's folder.
		/// </summary>
		private static CompFS2TypeCacheEntry AddComponentTypeCacheEntry(CompFSGroupCacheEntry parent, string ascxFileFullPath)
		{
			string directoryName = null;
			string content = null;
			CompFS2TypeCacheEntry entry = new CompFS2TypeCacheEntry();
			
			// Group 1 is the directory, group 2 the folder name and group 3 the file name.
			// Example: "C:\c\main\news\component.ascx" gives "C:\c\main\news", "news" and
			// "component.ascx".
			Match m = Regex.Match(ascxFileFullPath, @"(.+[\\/]([^\\/]+))[\\/]([^\\/]+)$");
			if (m.Success && m.Groups[1].Success && m.Groups[2].Success && m.Groups[3].Success)
			{
				directoryName = m.Groups[1].Value;
				entry.ASCXPhysicalPath = ascxFileFullPath;
				entry.ComponentName = m.Groups[2].Value;
				entry.IsComponent = true;
				entry.IsView = false;
				entry.ParentGroup = parent;
			}
			// If the path regex failed, directoryName is null, the comparison is false, and null
			// is returned.
			if (!parent.GroupPhysicalPath.Equals(directoryName, StringComparison.OrdinalIgnoreCase))
				return null;
			try
			{
				content = File.ReadAllText(ascxFileFullPath, Nordenex.Configuration.BXConfigurationUtility.DefaultEncoding);
				if (!String.IsNullOrEmpty(content))
					BXParser.ParseASCXFile2CacheEntry(entry, content);
			}
			catch { }
			// Read or parse errors only leave ASCXClassName unset; the entry is still added when
			// it has a name.
			if (String.IsNullOrEmpty(entry.ComponentName))
				return null;
			parent.ChildComponents[entry.ComponentName] = entry;
			return entry;
		}
		private static void ParseASCXFile2CacheEntry(CompFS2TypeCacheEntry ascx, string ascxFileContent)
		{
			// Takes ClassName from the Control directive, in double quotes only; without it
			// ASCXClassName stays null.
			Match m = Regex.Match(ascxFileContent, @"<%@[\x20]*Control[^>]+ClassName=""([^""]+)""[^>]*%>", RegexOptions.IgnoreCase);
			if (m.Success && m.Groups[1].Success)
				ascx.ASCXClassName = m.Groups[1].Value;
		}
		#endregion
		#endregion
	}
}
