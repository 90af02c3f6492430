using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Text.RegularExpressions;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Services.Js;
using Nordenex.UI;

using VirtualPath = System.Web.VirtualPathUtility;

namespace Nordenex.Components
{
	public class BXComponentTemplateNotFoundException : Exception
	{
		private string componentName;
		private string templateName;
		private string templateVirtualPath;

		public string ComponentName
		{
			get { return componentName; }
		}

		public string TemplateName
		{
			get { return templateName; }
		}

		public string TemplateVirtualPath
		{
			get { return templateVirtualPath; }
		}

		internal BXComponentTemplateNotFoundException(string component, string template, string virtualPath)
		{
			componentName = component;
			templateName = template;
			templateVirtualPath = virtualPath;
		}
	}

	#region BXComponentManager
	/// <summary>
	/// Class manages all visual components.
	/// </summary>
	public static partial class BXComponentManager
	{
		/// <summary>
		/// Matches each #NAME# placeholder; the lazy quantifier stops at the next '#', so "#A#/#B#"
		/// gives two matches rather than one spanning both.
		/// </summary>
		private static readonly Regex paramExpr = new Regex("(?<var>#(?<name>.*?)#)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		#region Static methods

		#region SefUrl
		private enum SefUrlClass
		{
			None,
			Complex,
			DirectInjection,
			Static
		}

		/// <summary>
		/// Compare two template strings by their weight.
		/// </summary>
		/// <param name="x">First template string.</param>
		/// <param name="y">Second template string.</param>
		/// <returns>Comparison value whether the 1st template first or
		/// the 2nd template is first.</returns>
		private static int CompareTemplates(string x, string y)
		{
			// If both strings are null then they are equal.
			if ((x == null) && (y == null))
				return 0;

			// Otherwise string that is null is greater.
			if (x == null)
				return 1;
			if (y == null)
				return -1;

			// Then they are compared symbol by symbol.
			int indX, indY;
			indX = 0;
			indY = 0;
			// Walks both templates together; the first differing kind of character (placeholder,
			// separator, literal) decides the order, so literal text sorts ahead of a placeholder
			// at the same position.
			while (indX < x.Length && indY < y.Length)
			{
				// Check for key variable. It the variable length 
				// is finished then template is more abstract.
				if ((x[indX] == '#') && (y[indY] == '#'))
				{
					// Skips past the opening '#' and jumps to just after the closing one, so two
					// placeholders compare equal whatever their names or lengths.
					indX++;
					int indKeyEndX;
					if (indX < x.Length)
						indKeyEndX = x.IndexOf('#', indX);
					else
						indKeyEndX = -1;

					indY++;
					int indKeyEndY;
					if (indY < y.Length)
						indKeyEndY = y.IndexOf('#', indY);
					else
						indKeyEndY = -1;

					// If both iterators have reached the end of their
					// templates then they are equal. If one of the iterators
					// reaches to the end of its template then this template
					// is less.
					if ((indKeyEndX == -1) && (indKeyEndY == -1))
						break;
					else if (indKeyEndX == -1)
						return -1;
					else if (indKeyEndY == -1)
						return 1;

					// Both placeholders are closed; resume after them so the text that follows is
					// what gets compared.
					indX = indKeyEndX + 1;
					indY = indKeyEndY + 1;
					continue;
				}
				else if ((x[indX] == '#') && (y[indY] != '#'))
					return 1;
				else if ((y[indY] == '#') && (x[indX] != '#'))
					return -1;

				// If one of the symbols is directory separator 
				// then this template is less.
				string dirSep = @"\/";
				// A separator on one side and a literal on the other puts the separator side
				// later, so "news/x" sorts after "newsx" and the longer literal is tried first.
				if ((dirSep.IndexOf(x[indX]) != -1) && (dirSep.IndexOf(y[indY]) == -1))
					return 1;
				else if ((dirSep.IndexOf(y[indY]) != -1) && (dirSep.IndexOf(x[indX]) == -1))
					return -1;

				// Go to next symbol.
				indX += 1;
				indY += 1;
			}

			// If iterator has not been reached the end of the string then 
			// the string is less.
			if (indX < x.Length)
				return -1;
			else if (indY < y.Length)
				return 1;

			// If strings are equal then shortest is less.
			return y.Length.CompareTo(x.Length);
		}

		/// <summary>
		/// Gets a templates from specified directory.
		/// </summary>
		/// <param name="templates">Collection of templates to append found
		/// templates.</param>
		/// <param name="folder">Folder to search templates.</param>
		private static void GetTemplates(
			BXParamsBag<BXComponentTemplate> templates, string folder)
		{
			// Create directory info and check for existing.
			DirectoryInfo directory = new DirectoryInfo(BXPath.MapPath(folder));
			if (!directory.Exists)
				return;

			// Enum all directories.
			foreach (DirectoryInfo subDir in directory.GetDirectories())
			{
				// If template in collection has been already exists 
				// then skip it.
				if (templates.ContainsKey(subDir.Name))
					continue;

				// Create component template instance by template file or a dummy template.
				BXComponentTemplate template = null;
				// A subfolder without template.ascx still counts as a template, through a dummy;
				// one whose control fails to build is left out silently.
				if (File.Exists(Path.Combine(subDir.FullName, "template.ascx")))
				{
					try
					{
						template = BuildManager.CreateInstanceFromVirtualPath(
							folder + subDir.Name + "/template.ascx", typeof(BXComponentTemplate)) as
							BXComponentTemplate;
					}
					catch {}
				}
				else
					template = new BXComponentDummyTemplate(
						folder + subDir.Name + "/template.ascx");

				// Add template to collection.
				if (template != null)
					templates.Add(subDir.Name, template);
			}
		}
		private static string UrlMapping(
			string rootFolder, BXParamsBag<string> urlMapping, string defaultCode, string currentUri)
		{
			if ((urlMapping == null) || (urlMapping.Count <= 0))
				return defaultCode;

			// Gets a root folder of the application.
			rootFolder = ((rootFolder == "/") || (rootFolder == string.Empty)) ?
				string.Empty : BXPath.Trim(rootFolder) + "/";

			// Retrieve the application root folder.
			string appFolder = VirtualPath.ToAbsolute("~/" + rootFolder);

			// Get templates it list.
			List<string> templates = new List<string>(urlMapping.Values);

			// Get the current virtual path.
			int ind;
			string virtualPath =
				(currentUri != null) ? currentUri : BXSefUrlManager.CurrentUrl.ToString();
			// Cuts everything up to and including the application folder, found
			// case-insensitively, so templates match the path relative to the root folder; if the
			// folder is absent the whole URL is kept.
			if ((ind = virtualPath.ToLowerInvariant().IndexOf(
				appFolder.ToLowerInvariant())) >= 0)
				virtualPath = virtualPath.Substring(ind + appFolder.Length);
			// The query string is dropped because templates describe only the path.
			if ((ind = virtualPath.IndexOf('?')) >= 0)
				virtualPath = virtualPath.Substring(0, ind);

			// Go throughout templates and look for matching
			if (templates.Count > 0)
			{
				// Sorted with CompareTemplates so literal, deeper and longer patterns are tried
				// before ones that start with placeholders; the first match wins, so this order
				// decides which page code a URL maps to.
				templates.Sort(CompareTemplates);
				foreach (string template in templates)
				{
					// Anchored at both ends so a template must match the whole relative path; the
					// trailing "[/\\]?" from BuildRegex lets "news/5" and "news/5/" both match.
					Regex templateExpr = new Regex(
						"^" + BuildRegex(BXPath.TrimStart(template)) + "$", RegexOptions.IgnoreCase);
					// The template value is mapped back to its key by value, so if two keys share
					// the same template the first one met in the bag is returned.
					if (templateExpr.IsMatch(virtualPath))
						return GetKeyBy(urlMapping, template, defaultCode);
				}
			}

			return defaultCode;
		}

		private static string GetKeyBy(BXParamsBag<string> urlMapping, string value, string defaultValue)
		{
			foreach (KeyValuePair<string, string> pair in urlMapping)
			{
				// Equals throws if a mapping value is null.
				if (pair.Value.Equals(value))
					return pair.Key;
			}

			return defaultValue;
		}

		/// <summary>
		/// Sef model: If some parameter was defined in request the it chooses corresponded model.
		/// </summary>
		/// <param name="paramMapping">Mapping of models and its parameters for search.</param>
		/// <param name="defaultCode">Default code if model finding has been failed.</param>
		/// <returns>Key of model, which have matched.</returns>
		private static string RequestMapping(
			BXParamsBag<string> paramMapping, string defaultCode)
		{
			// Find a needed page by some request parameter.
			foreach (string code in paramMapping.Keys)
			{
				// The first code whose request parameter is present wins, so the order of the bag
				// decides ties; any value, even an empty one, counts as present.
				if (HttpContext.Current.Request[paramMapping[code]] != null)
					return code;
			}

			return defaultCode;
		}
		#endregion

		#region BuildRegex method.
		/// <summary>
		/// Builds a regular expression that corresponds 
		/// to the specified sef-url template.
		/// </summary>
		/// <returns>Regular expression for sef matching.</returns>
		private static string BuildRegex(string sefuUrl)
		{
			sefuUrl = sefuUrl.Trim().Trim(
				BXPath.DirectorySeparatorChar, 
				BXPath.AltDirectorySeparatorChar);

			StringBuilder expr = new StringBuilder();
			int prevMatch = 0;

			// Scan throughout sefu template looking for parameters.
			foreach (Match sefuVar in paramExpr.Matches(sefuUrl))
			{
				// Add a parsed sefu part to regex.
				int matchIndex = sefuVar.Groups["var"].Index;
				// Skips a match that starts before the end of the previous one; with matches from
				// Regex.Matches this should not occur, but it keeps the literal slices from ever
				// having a negative length.
				if (matchIndex >= prevMatch)
				{
					if (matchIndex > prevMatch)
					{
						// Literal text between placeholders is regex-escaped so characters like
						// '.' or '+' in a template match themselves.
						expr.Append(
							BXStringUtility.RegexEncode(
							sefuUrl.Substring(prevMatch, matchIndex - prevMatch)));
					}

					// Add a parameter as regular expression
					expr.Append(@"([^/\?$]+)");
					prevMatch = matchIndex + sefuVar.Groups["var"].Length;
				}
			}

			// Add a rest of the sefu template.
			if (sefuUrl.Length > prevMatch)
				expr.Append(BXStringUtility.RegexEncode(
					sefuUrl.Substring(prevMatch, sefuUrl.Length - prevMatch)));

			// Append additional expression chars and return matching expression.
			expr.Append(@"[/\\]?");
			string retExpr = expr.ToString();
			expr.Length = 0;

			// Return built regex expression
			return retExpr;
		}

		/// <summary>
		/// Builds a regular expression for named groups that corresponds 
		/// to the specified sef-url template.
		/// </summary>
		/// <returns>Regular expression for sef matching.</returns>
		private static string BuildRegex(string sefuUrl, IDictionary<string, string> 
			namedGroupToSefUrlParamMapping)
		{
			sefuUrl = sefuUrl.Trim().Trim(
				BXPath.DirectorySeparatorChar, 
				BXPath.AltDirectorySeparatorChar);

			StringBuilder expr = new StringBuilder();
			int nGroupId = 0; int prevMatch = 0;

			// Scan throughout sefu template looking for parameters.
			foreach (Match sefuVar in paramExpr.Matches(sefuUrl))
			{
				// Add a parsed sefu part to regex.
				int matchIndex = sefuVar.Groups["var"].Index;
				if (matchIndex >= prevMatch)
				{
					if (matchIndex > prevMatch)
					{
						expr.Append(
							BXStringUtility.RegexEncode(
								sefuUrl.Substring(prevMatch, matchIndex - prevMatch)));
					}

					// Add a parameter as regular expression
					string groupName = "g" + nGroupId++;
					// Uses the indexer, so a dictionary reused across calls has earlier entries
					// overwritten rather than raising on a duplicate key.
					namedGroupToSefUrlParamMapping[groupName] = sefuVar.Groups["name"].Value;
					expr.Append(string.Format(@"(?<{0}>[^/\?$]+)", groupName));
					prevMatch = matchIndex + sefuVar.Groups["var"].Length;
				}
			}

			// Add a rest of the sefu template.
			if (sefuUrl.Length > prevMatch)
				expr.Append(BXStringUtility.RegexEncode(
					sefuUrl.Substring(prevMatch, sefuUrl.Length - prevMatch)));

			// Append additional expression chars and return matching expression.
			expr.Append(@"[/\\]?");
			string retExpr = expr.ToString();
			expr.Length = 0;

			// Return built regex expression
			return retExpr;
		}
		#endregion

		#region GetTemplateDir methods
		private static string FindTemplateDirInSite(
			string componentName, string componentTemplate, 
			string siteTemplate, BXComponent parent)
		{
			// For a nested component the parent's name and template become part of the path, e.g.
			// parent "a:b" with template "t" and child "c:d", template "x" under site "s" gives
			// ~/nordenex/templates/s/components/a/b/t/c/d/x; with no parent the two middle parts
			// are empty and the path holds "//".
			string templateDir = string.Format("{0}{1}/components/{2}/{3}/{4}/{5}",
				"~/nordenex/templates/", siteTemplate,
				(parent != null) ? parent.Name.Replace(':', '/') : string.Empty,
				(parent != null) ? parent.Template : string.Empty,
				componentName.Replace(':', '/'), componentTemplate);
			string templateDirPath = HostingEnvironment.MapPath(templateDir);
			return (Directory.Exists(templateDirPath)) ? templateDir : null;
		}
		private static string FindTemplateDirInLocalFolder(
			string componentName, string componentTemplate, BXComponent parent)
		{
			// Without a parent the lookup is in the component's own templates folder; with one it
			// is inside the parent component's template folder.
			string templateDir = (parent == null) ?
				string.Format("{0}templates/{1}",
					BXComponentManager.GetFolder(componentName),
					componentTemplate) :
				string.Format("{0}templates/{1}/{2}/{3}",
					BXComponentManager.GetFolder(parent.Name),
					parent.Template,
					componentName.Replace(':', '/'),
					componentTemplate);
			string templateDirPath = HostingEnvironment.MapPath(templateDir);
			return (Directory.Exists(templateDirPath)) ? templateDir : null;
		}
		#endregion
		#endregion

		#region Public static methods

		#region Mapping

		#region Map method.
		/// <summary>
		/// Map an expression to the page code. There are two modes are using - SEF and non SEF.
		/// In SEF mode expression is name of published page address, when SEF is OFF - it is
		/// named query parameter.
		/// </summary>
		/// <param name="rootFolder">Root folder of model.</param>
		/// <param name="mappingRule">Mapping rule.</param>
		/// <param name="defaultCode">Default code in case of some mapping error will arise.</param>
		/// <returns></returns>
		public static string Map(
			string rootFolder, BXParamsBag<string> mappingRule, string defaultCode)
		{
			// Start choosing by virtual path or by parameter
			if (!string.IsNullOrEmpty(rootFolder))
				return UrlMapping(rootFolder, mappingRule, defaultCode, null);
			else
				return RequestMapping(mappingRule, defaultCode);
		}

		/// <summary>
		/// Map an expression to the page code. There are two modes are using - SEF and non SEF.
		/// In SEF mode expression is name of published page address, when SEF is OFF - it is
		/// named query parameter.
		/// </summary>
		/// <param name="rootFolder">Root folder of model.</param>
		/// <param name="mappingRule">Mapping rule.</param>
		/// <param name="defaultCode">Default code in case of some mapping error will arise.</param>
		/// <returns></returns>
		public static string Map(
			string rootFolder, BXParamsBag<string> mappingRule, string defaultCode, string currentUri)
		{
			// Start choosing by virtual path or by parameter
			if (!string.IsNullOrEmpty(rootFolder))
				return UrlMapping(rootFolder, mappingRule, defaultCode, currentUri);
			else
				return RequestMapping(mappingRule, defaultCode);
		}

		/// <summary>
		/// Map an expression to the page code. There are two modes are using - SEF and non SEF.
		/// In SEF mode expression is name of published page address, when SEF is OFF - it is
		/// named query parameter. This method is same as Map(root, mappingRule, defaultCode) by the
		/// root has been specified as string.Empty.
		/// </summary>
		/// <param name="mappingRule">Mapping rule.</param>
		/// <param name="defaultCode">Default code in case of some mapping error will arise.</param>
		/// <returns></returns>
		public static string Map(BXParamsBag<string> mappingRule, string defaultCode)
		{
			return Map(string.Empty, mappingRule, defaultCode);
		}
		#endregion

		#region MapVariable methods.
		/// <summary>
		/// Maps the variable from the URL taking in account the rootFolder
		/// to the specified variables bag depending on SEF-url mapping.
		/// </summary>
		/// <param name="rootFolder">Root folder of the application.</param>
		/// <param name="mappingUrlRule">Bag of mapping rules.</param>
		/// <param name="variables">Bag of variables to assign.</param>
		/// <returns>Key of mapped SEF-url model.</returns>
		public static string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule,
			BXParamsBag<object> variables)
		{
			return MapVariable(rootFolder, mappingUrlRule, variables, null);
		}

		/// <summary>
		/// Maps the variable from the URL taking in account the rootFolder
		/// to the specified variables bag depending on SEF-url mapping.
		/// </summary>
		/// <param name="rootFolder">Root folder of the application.</param>
		/// <param name="mappingUrlRule">Bag of mapping rules.</param>
		/// <param name="variables">Bag of variables to assign.</param>
		/// <param name="defaultCode">Default code to use when
		/// regular expression mapping algorithm is faild.</param>
		/// <returns>Key of mapped SEF-url model.</returns>
		public static string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule,
			BXParamsBag<object> variables, string defaultCode)
		{
			string code = Map(rootFolder, mappingUrlRule, defaultCode);
			// Variables are extracted only when the code found is a key of the rules; a default
			// code that is not a key returns with the bag untouched.
			if ((code != null) && (mappingUrlRule.ContainsKey(code)))
			{
				// Root folder mapping.
				rootFolder = ((rootFolder == "/") || (rootFolder == string.Empty)) ?
					string.Empty : BXPath.Trim(rootFolder) + "/";

				// The template is made absolute against the root folder so it lines up with the
				// full request path that the two-argument overload matches against.
				MapVariable(VirtualPath.ToAbsolute("~/" + rootFolder) +
					BXPath.TrimStart(mappingUrlRule[code]), variables);
			}

			return code;
		}

		public static string MapVariable(string rootFolder, BXParamsBag<string> mappingUrlRule,
			BXParamsBag<object> variables, string defaultCode, string currentUri)
		{
			string code = Map(rootFolder, mappingUrlRule, defaultCode, currentUri);
			if ((code != null) && (mappingUrlRule.ContainsKey(code)))
			{
				// Root folder mapping.
				rootFolder = ((rootFolder == "/") || (rootFolder == string.Empty)) ?
					string.Empty : BXPath.Trim(rootFolder) + "/";

				MapVariable(VirtualPath.ToAbsolute("~/" + rootFolder) +
					BXPath.TrimStart(mappingUrlRule[code]), variables, currentUri);
			}

			return code;
		}

		/// <summary>
		/// Maps variables from the current location
		/// to the specified variables bag.
		/// </summary>
		/// <param name="sefuTemplate">SEF-url template to use as a filter.</param>
		/// <param name="variables">Bag of variables to assign.</param>
		public static void MapVariable(string sefuTemplate, BXParamsBag<object> variables)
		{
			MapVariable(sefuTemplate, variables, (string)null);
		}

		/// <summary>
		/// Maps variables from the current location
		/// to the specified variables bag.
		/// </summary>
		/// <param name="sefuTemplate">SEF-url template to use as a filter.</param>
		/// <param name="variables">Bag of variables to assign.</param>
		public static void MapVariable(string sefuTemplate, BXParamsBag<object> variables, 
			string currentUri)
		{
			// If sefuTemplate has not been specified then return.
			if (string.IsNullOrEmpty(sefuTemplate))
				return;

			// If variables bag has not been specified then
			// use default one.
			if (variables == null)
				variables = new BXParamsBag<object>();

			// Build regular expression for mapping variables
			Dictionary<string, string> expMap = new Dictionary<string, string>();
			// RightToLeft makes the match search from the end of the URL, so an unanchored
			// template binds to the tail of the path regardless of any prefix before it.
			Regex sefMap = new Regex(BuildRegex(sefuTemplate, expMap), 
				RegexOptions.IgnoreCase | RegexOptions.RightToLeft);

			// Map current location
			int ind;
			string virtualPath =
				(currentUri != null) ? currentUri : BXSefUrlManager.CurrentUrl.ToString();
			if ((ind = virtualPath.IndexOf('?')) >= 0)
				virtualPath = virtualPath.Substring(0, ind);
			if (sefMap.IsMatch(virtualPath))
			{
				Match matchVars = sefMap.Match(virtualPath);

				// Gets a mapped variables to output bag.
				foreach (int index in sefMap.GetGroupNumbers())
				{
					// Numbered groups have names equal to their number; this keeps only the named
					// gN groups and skips groups that took no part in the match.
					if (index.ToString() != sefMap.GroupNameFromNumber(index) &&
						matchVars.Groups[index].Success)
						variables[expMap[sefMap.GroupNameFromNumber(index)]] = matchVars.Groups[index].Value;
				}
			}
		}

		public static void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object> variables)
		{
			// Check for mapping rule bag.
			if (mappingRule == null)
				return;

			// Check for existing of variables bag.
			if (variables == null)
				variables = new BXParamsBag<object>();

			// Gets a request object.
			HttpRequest request = HttpContext.Current.Request;
			if (request == null)
				return;

			// Update variables by request data.
			foreach (string key in mappingRule.Keys)
			{
				// Try to map indentifiers.
				if (request.QueryString[mappingRule[key]] != null)
					variables[key] = request.QueryString[mappingRule[key]];
			}
		}

		public static void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object>
			variables, bool handleNoValueParams)
		{
			// Check for mapping rule bag.
			if (mappingRule == null)
				return;

			// Check for existing of variables bag.
			if (variables == null)
				variables = new BXParamsBag<object>();

			// Gets a request object.
			HttpRequest request = HttpContext.Current.Request;
			if (request == null)
				return;

			// Gets a 'no-value' parameters to handle
			string[] noValueParams = null;
			int noValueParamsCount = 0;
			if (handleNoValueParams)
			{
				// QueryString[null] holds keys that have no '=', such as "?edit", joined by
				// commas; each such flag is matched case-insensitively and mapped as an empty
				// string.
				string noValueParamStr = request.QueryString[null];
				if (!string.IsNullOrEmpty(noValueParamStr))
					noValueParams = noValueParamStr.Split(',');
				noValueParamsCount = noValueParams != null ? noValueParams.Length : 0;
			}

			// Update variables by request data.
			foreach (string key in mappingRule.Keys)
			{
				// Try to map indentifiers.
				string val = mappingRule[key];
				string queryStringVal = request.QueryString[val];
				// A parameter given with a value takes precedence over the same name given as a
				// bare flag.
				if (queryStringVal != null)
					variables[key] = queryStringVal;
				else if ((noValueParamsCount != 0) &&
					(Array.FindIndex(noValueParams, delegate(string obj)
					{
						return string.Equals(obj, val, StringComparison.InvariantCultureIgnoreCase);
					}) >= 0))
					variables[key] = string.Empty;
			}
		}

		public static void MapVariable(BXParamsBag<string> mappingRule, BXParamsBag<object>
			variables, string currentUri)
		{
			// With no URI the live request is used; otherwise variables come only from the query
			// part of the given URI.
			if (currentUri == null)
				MapVariable(mappingRule, variables);
			else
			{
				// Check for existing of variables bag.
				if (variables == null)
					variables = new BXParamsBag<object>();

				// Gets a query string form from the specified URI.
				BXQueryString query = BXUri.GetQueryString(currentUri);

				// Update variables by request data.
				foreach (string key in mappingRule.Keys)
				{
					// Try to map indentifiers.
					if (query.ContainsKey(mappingRule[key]))
						variables[key] = query[mappingRule[key]];
				}
			}
		}
		#endregion

		#region Create link methods.

		/// <summary>
		/// Make a link which corresponds to the specified template and parameters.
		/// </summary>
		/// <remarks>
		/// Pattern contains fragments named by prefix and suffix '#':
		/// for example '#THIS_FILE#/advanced_option.asp?test=#NUMBER#'.
		/// In the example there are 2 named patterns: THIS_FILE and NUMBER
		/// which will be replaced by corresponded parameters.
		/// </remarks>
		/// <param name="root">Virtual path to component's folder.</param>
		/// <param name="template">Pattern of the link.</param>
		/// <param name="parameters">Parameters of fragments.</param>
		/// <returns>Relative URL to specified resource which contains
		/// relative path of the specified parameter.</returns>
		public static string MakeLink(
			string root, string template, BXParamsBag<object> parameters)
		{
			return MakeLink(MakeLink(root, template), parameters);
		}

		/// <summary>
		/// Make a link which corresponds to the specified template and parameters.
		/// </summary>
		/// <remarks>
		/// Pattern contains fragments named by prefix and suffix '#':
		/// for example '#THIS_FILE#/advanced_option.asp?test=#NUMBER#'.
		/// In the example there are 2 named patterns: THIS_FILE and NUMBER
		/// which will be replaced by corresponded parameters.
		/// </remarks>
		/// <param name="root">Virtual path to component's folder.</param>
		/// <param name="template">Pattern of the link.</param>
		/// <param name="parameter">Parameters of fragments.</param>
		/// <returns>Relative URL to specified resource which contains
		/// relative path of the specified parameter.</returns>
		public static string MakeLink(
			string root, string template, object parameter)
		{
			return MakeLink(MakeLink(root, template), parameter);
		}

		/// <summary>
		/// Make a link which corresponds to the specified template and parameters.
		/// </summary>
		/// <remarks>
		/// Pattern contains fragments named by prefix and suffix '#':
		/// for example '#THIS_FILE#/advanced_option.asp?test=#NUMBER#'.
		/// In the example there are 2 named patterns: THIS_FILE and NUMBER
		/// which will be replaced by corresponded parameters.
		/// </remarks>
		/// <param name="template">Pattern of the link.</param>
		/// <param name="parameter">Parameters of fragments.</param>
		/// <returns>Relative URL to specified resource which contains
		/// relative path of the specified parameter.</returns>
		public static string MakeLink(
			string template, object parameter)
		{
			// If parameter has not been specified then return template.
			if (parameter == null)
				return template;

			if (string.IsNullOrEmpty(template))
				return string.Empty;

			if (paramExpr.IsMatch(template))
			{
				// Changes parameters
				foreach (Match key in paramExpr.Matches(template))
				{
					// Change parameter
					template = template.Replace(key.Value, Convert.ToString(parameter));
				}
			}

			return template;
		}
		/// <summary>
		/// Make a link which corresponds to the specified template and parameters.
		/// </summary>
		/// <remarks>
		/// Pattern contains fragments named by prefix and suffix '#':
		/// for example '#THIS_FILE#/advanced_option.asp?test=#NUMBER#'.
		/// In the example there are 2 named patterns: THIS_FILE and NUMBER
		/// which will be replaced by corresponded parameters.
		/// </remarks>
		/// <param name="template">Pattern of the link.</param>
		/// <param name="parameters">Parameters of fragments.</param>
		/// <returns>Relative URL to specified resource which contains
		/// relative path of the specified parameter.</returns>
		public static string MakeLink(
			string template, BXParamsBag<object> parameters)
		{
			// If parameters has not been specified then return template.
			if (parameters == null)
				return template;

			if (string.IsNullOrEmpty(template))
				return string.Empty;

			// Changes parameters
			foreach (string key in parameters.Keys)
			{
				// Change parameter
				if (parameters[key] != null)
					template = BXStringUtility.ReplaceIgnoreCase(
						template, "#" + key + "#", parameters[key].ToString());
			}

			return template;
		}

		/// <summary>
		/// Make a link which corresponds to the specified template.
		/// </summary>
		/// <remarks>
		/// Pattern contains fragments named by prefix and suffix '#':
		/// for example <c>'#THIS_FILE#/advanced_option.asp?test=#NUMBER#'</c>.
		/// In the example there are 2 named patterns: THIS_FILE and NUMBER
		/// which will be replaced by corresponded parameters.
		/// </remarks>
		/// <param name="root">Virtual path to folder root.</param>
		/// <param name="template">Pattern of the link.</param>
		/// <returns>Relative URL to specified resource which contains
		/// relative path of the specified parameter.</returns>
		public static string MakeLink(string root, string template)
		{
			// Check up for exceptions
			if (root == null)
				root = string.Empty;
			if (template == null)
				template = string.Empty;

			//
			// Create a root
			//
			if ((root.Length <= 0) || (string.Equals(root, "~", StringComparison.Ordinal)))
			{
				root = "~/";
			}
			else if (!string.Equals(root, "~/", StringComparison.Ordinal))
			{
				// Check up if root has begin from '~'
				if (root.StartsWith("~", StringComparison.Ordinal))
					root = root.Substring(1);

				// Prepare root
				root = "~/" + BXPath.Trim(root) + "/";
			}

			// Ignore some error checks (null is equals to "")
			if (template.Length <= 0)
				return VirtualPath.ToAbsolute(root);

			// Leading separators are trimmed from the template so it joins the root without a
			// doubled slash.
			return VirtualPath.ToAbsolute(root) + BXPath.TrimStart(template);
		}
		#endregion

		/// <summary>
		/// Creates an instance of component control corresponded to the specified name.
		/// </summary>
		/// <param name="componentName">Name of the component.</param>
		/// <returns>Component control instance.</returns>
		public static BXComponent CreateInstance(string componentName)
		{
			// Any failure to compile or create the control yields null rather than an exception,
			// so callers must check for null.
			try
			{
				// Create component instance.
				BXComponent component = BuildManager.CreateInstanceFromVirtualPath(
					GetPath(componentName), typeof(BXComponent)) as BXComponent;

				// Check for existing.
				if (component == null)
					return null;

				// Setup component specific properties.
				component.Name = componentName;
				return component;
			}
			catch { return null; }
		}

		/// <summary>
		/// Gets a path of the specified component.
		/// </summary>
		/// <param name="componentName">Name of the component. E.g. 'nordenex:news'.</param>
		/// <returns>Fully qualified name of the component virtual path.</returns>
		public static string GetPath(string componentName)
		{
			return string.Format("{0}component.ascx", GetFolder(componentName));
		}

		/// <summary>
		/// Gets a full name of the component by virtual path.
		/// </summary>
		/// <param name="virtualPath">Virtual path.</param>
		/// <returns>Name of the component.</returns>
		public static string GetName(string virtualPath)
		{
			// Drops the file name and lowercases, e.g.
			// "~/nordenex/components/nordenex/news/component.ascx" gives "nordenex:news"; a path
			// without '/' throws.
			virtualPath = virtualPath.Substring(0, virtualPath.LastIndexOf("/")).ToLower();
			return virtualPath.Replace(
				"~/nordenex/components/", string.Empty).Replace("/", ":");
		}

		/// <summary>
		/// Gets a virtual path to the specified component.
		/// </summary>
		/// <param name="componentName">Name of the component. E.g. 'nordenex:news'.</param>
		/// <returns>A path to folder of the specified component.</returns>
		public static string GetFolder(string componentName)
		{
			// Lowercased, so component names resolve case-insensitively to one folder, e.g.
			// "Nordenex:News" gives "~/nordenex/components/nordenex/news/".
			return string.Format("{0}{1}/", "~/nordenex/components/", componentName.Replace(":", "/")).ToLower();
		}

		/// <summary>
		/// Determines whether the specified component exists.
		/// </summary>
		/// <param name="componentName">Name of a component.</param>
		/// <returns></returns>
		public static bool Exists(string componentName)
		{
			return File.Exists(BXPath.MapPath(GetPath(componentName)));
		}

		/// <summary>
		/// Gets the specified component's templates.
		/// </summary>
		/// <param name="componentName">Name of the specified component whose
		/// templates should be looked for.</param>
		/// <param name="siteTemplate">Name of the site template.</param>
		/// <returns>Collection of templates.</returns>
		public static BXParamsBag<BXComponentTemplate> GetTemplates(
			string componentName, string siteTemplate)
		{
			// Create a collection of template.
			BXParamsBag<BXComponentTemplate> templates =
				new BXParamsBag<BXComponentTemplate>();

			// Find all templates from the component site template folder.
			string templatesDir = string.Format("{0}{1}/components/{2}/",
				"~/nordenex/templates/",
				siteTemplate,
				componentName.Replace(":", "/"));
			// Order sets precedence: templates are added only when the name is not yet present, so
			// the site theme overrides ".default", which overrides the component's own folder.
			GetTemplates(templates, templatesDir);

			// Find all templates from the site default template folder.
			templatesDir = string.Format("{0}{1}/components/{2}/",
				"~/nordenex/templates/", ".default",
				componentName.Replace(":", "/"));
			GetTemplates(templates, templatesDir);

			// Find all templates from the component template folder.
			templatesDir = string.Format("{0}{1}/templates/",
				"~/nordenex/components/", componentName.Replace(":", "/"));
			GetTemplates(templates, templatesDir);

			return templates;
		}

		/// <summary>
		/// Gets a component template page path by the specified parameters.
		/// </summary>
		/// <param name="componentName">Name component. E.g. 'nordenex:news'.</param>
		/// <param name="componentTemplate">Name of specified component template.</param>
		/// <param name="componentPage">Name of the component template page.</param>
		/// <param name="siteTemplate">Name of the site template.</param>
		/// <returns>Virtual path to the specified component template page.</returns>
		public static string GetTemplatePath(string componentName, string componentTemplate,
			string componentPage, string siteTemplate, BXComponent parent)
		{
			// First of all, try to find template folder.
			string templateRelPath = GetTemplateVirtualDir(componentName,
				componentTemplate,
				siteTemplate, parent);
			if (string.IsNullOrEmpty(templateRelPath))
				return null;

			// Build path to component template file.
			if (string.IsNullOrEmpty(componentPage))
				componentPage = "template";
			// A missing template folder gives null, but a folder without the requested page
			// throws, so callers can tell the two cases apart.
			string templatePath = templateRelPath + "/" + componentPage + ".ascx";

			// Check template file for existing.
			if (!File.Exists(HostingEnvironment.MapPath(templatePath)))
				throw new BXComponentTemplateNotFoundException(componentName,
					componentTemplate, templatePath);
			
			return templatePath;
		}

		/// <summary>
		/// Gets a component template directory by the specified parameters.
		/// </summary>
		/// <param name="componentName">Name component. E.g. 'nordenex:news'.</param>
		/// <param name="componentTemplate">Name of specified component template.</param>
		/// <param name="siteTemplate">Name of the site template.</param>
		/// <returns>Virtual path to the specified component template directory.</returns>
		public static string GetTemplateVirtualDir(string componentName, string componentTemplate,
			string siteTemplate, BXComponent parent)
		{
			if (!Exists(componentName))
				return null;

			// First of all, try to find template folder.
			string templateRelDirPath = null;
			List<BXComponent> parents = new List<BXComponent>();
			if (parent != null)
				parents.Add(parent);
			// The trailing null entry runs a second pass with no parent, so a nested component
			// falls back to its standalone templates when the parent's tree has none.
			parents.Add(null);
			foreach (BXComponent parentComp in parents)
			{
				// Check for exist template directory in theme folder of the components.
				templateRelDirPath = FindTemplateDirInSite(componentName, componentTemplate,
					siteTemplate, parentComp);
				if (!string.IsNullOrEmpty(templateRelDirPath))
					return templateRelDirPath;

				// Check for exist template directory in site .default folder of the components.
				if (!string.Equals(siteTemplate, ".default", StringComparison.OrdinalIgnoreCase))
				{
					templateRelDirPath = FindTemplateDirInSite(componentName, componentTemplate,
						".default", parentComp);
					if (!string.IsNullOrEmpty(templateRelDirPath))
						return templateRelDirPath;
				}

				// Check for exist template directory in local components directory.
				templateRelDirPath = FindTemplateDirInLocalFolder(componentName,
					componentTemplate, parentComp);
				if (!string.IsNullOrEmpty(templateRelDirPath))
					return templateRelDirPath;
			}

			return null;
		}
		#endregion
		#endregion
	}
	#endregion
}
