namespace Nordenex.Components
{
	using System;
	using System.Web;
	using Nordenex.IO;
	using System.IO;

	/// <summary>
	/// Collection of methonds implemented template API.
	/// </summary>
	public static class BXSiteTemplateApi
	{
		/// <summary>
		/// Returns the input unchanged when it cannot be resolved, for example outside a request.
		/// </summary>
		static string TryAbsolutePath(string p)
		{
			try
			{
				return VirtualPathUtility.ToAbsolute(p);
			}
			catch { }
			return p;
		}
		static string TryAppPath(string p)
		{
			try
			{
				// Mapping goes through the current page. Outside a page request the input comes
				// back unchanged.
				return ((System.Web.UI.Page)HttpContext.Current.CurrentHandler).MapPath(p);
			}
			catch { }
			return p;
		}

		static string GetPathFromFPath(string fp)
		{
			// "C:\a\b.master" gives "C:\a". With no separator the result is empty.
			int i = fp.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar });
			if (i >= 0)
				return fp.Substring(0, i);
			return string.Empty;
		}

		static string NoEndSlash(string p)
		{
			int i = p.Length - 1;

			// Trailing separators are stripped: "a\b\\" becomes "a\b". A path made only of
			// separators becomes empty.
			for (i = p.Length - 1; i >= 0; i--)
			{
				if (p[i] != Path.VolumeSeparatorChar &&
					p[i] != Path.DirectorySeparatorChar &&
					p[i] != Path.AltDirectorySeparatorChar)
					break;
			}
			return p.Substring(0, i + 1);
		}

		/// <summary>
		/// Unified way to get template path from master page UI instance path.
		/// </summary>
		/// <param name="masterPagePath">Master page virtual UI path or application path</param>
		/// <returns>Template path or <see cref="string.Empty"/> if errors occured.</returns>
		/// <example>
		/// Passing "~/nordenex/templates/UI/.default/Nordenex/pageView/Default/.templates/.pageView.default.index.master"
		/// to this method will return "~/nordenex/templates/UI/.default/Nordenex/pageView/Default/.templates"
		/// </example>
		public static string GetTemplatePath(string masterPagePath)
		{
			if (string.IsNullOrEmpty(masterPagePath))
				return string.Empty;
			string ret = masterPagePath;
			if (ret.IndexOf("~") >= 0)
				ret = TryAppPath(ret); // Get physical path

			// The file name is dropped only when the file exists, so a directory path passes
			// through untouched.
			if (File.Exists(ret))
				ret = GetPathFromFPath(ret);
			if (string.IsNullOrEmpty(ret))
				return string.Empty;
			ret = NoEndSlash(ret);
			return ret;
		}

		/// <summary>
		/// Unified to get stylesheet for template.
		/// </summary>
		/// <param name="templatePath">Template path. Can receive path to Master page or ordinary path.</param>
		/// <returns>Path in application format</returns>
		public static string GetTemplateStyle(string templatePath)
		{
			if (string.IsNullOrEmpty(templatePath))
				return string.Empty;
			string path;
			if (templatePath.EndsWith(".master", StringComparison.InvariantCultureIgnoreCase))
				path = GetTemplatePath(templatePath);
			else
				path = NoEndSlash(templatePath);
			if (string.IsNullOrEmpty(path))
				return string.Empty;
			path += Path.DirectorySeparatorChar + "styles.css";
			if (File.Exists(path) == false)
				return string.Empty;
			// A physical path is turned back into an app path. With AppPath "C:\site",
			// "C:\site\t\styles.css" becomes "~" combined with "\t\styles.css".
			if (path.StartsWith(BXPath.AppPath))
				path = BXPath.Combine("~", path.Substring(BXPath.AppPath.Length));
			return path;
		}

		/// <summary>
		/// Unifyed to get stylesheet for template/components.
		/// </summary>
		/// <param name="templatePath">Template path. Can receive path to Master page or ordinary path.</param>
		/// <returns>Path in application format</returns>

		public static string GetTemplateCompStyle(string templatePath)
		{
			if (string.IsNullOrEmpty(templatePath))
				return string.Empty;
			string path;
			if (templatePath.EndsWith(".master", StringComparison.InvariantCultureIgnoreCase))
				path = GetTemplatePath(templatePath);
			else
				path = NoEndSlash(templatePath);
			if (string.IsNullOrEmpty(path))
				return string.Empty;
			path += Path.DirectorySeparatorChar + "template_styles.css";
			if (File.Exists(path) == false)
				return string.Empty;
			if (path.StartsWith(BXPath.AppPath))
				path = BXPath.Combine("~", path.Substring(BXPath.AppPath.Length));
			return path;
		}

		/// <summary>
		/// Unified wat to get template name from master page UI instance path.
		/// </summary>
		/// <param name="masterPagePath">Master page virtual UI path or application path</param>
		/// <returns>Template name or <see cref="string.Empty"/> if errors occured.</returns>
		public static string GetTemplateNameMasterPage(string masterPagePath)
		{
			if (string.IsNullOrEmpty(masterPagePath) ||
				masterPagePath.IndexOf("templates", StringComparison.InvariantCultureIgnoreCase) < 0)
				return string.Empty;
			if (masterPagePath.IndexOf("~") >= 0)
				masterPagePath = TryAbsolutePath(masterPagePath);
			if (string.IsNullOrEmpty(masterPagePath))
				return string.Empty;
			masterPagePath = masterPagePath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
			// Takes the segment right after "templates" and its separator:
			// "/x/templates/blue/a.master" gives "blue". A separator must follow the name, or
			// Substring throws.
			masterPagePath = masterPagePath.Substring(masterPagePath.IndexOf("templates", StringComparison.InvariantCultureIgnoreCase) + "templates".Length + 1);
			masterPagePath = masterPagePath.Substring(0, masterPagePath.IndexOf(System.IO.Path.DirectorySeparatorChar));
			return masterPagePath;
		}
	}
}
