/*
 * Builds virtual paths to files under a fixed default theme folder. Paths can be made absolute
 * through BXPath, and one method tags them with the file's last write time so a changed file gets
 * a new URL.
 */
using System;
using System.Web;
using Nordenex.IO;
using System.IO;

namespace Nordenex.UI {
	/// <summary>
	/// Utility methods for calculating virtual paths to the files and folders used by current Nordenex theme.
	/// </summary>
	public static class BXThemeHelper {

		public static string CurrentThemePath {
			get { return "~/nordenex/themes/.default"; }
		}

		public static string SimpleCombineWithCurrentThemePath(string path) {
			if (String.IsNullOrEmpty(path)) {
				return CurrentThemePath;
			} else {
				return BXPath.Combine(CurrentThemePath, path);
			}
		}

		public static string AddAbsoluteThemePath(string path) {
			if (String.IsNullOrEmpty(path)) {
				return BXPath.ToVirtualAbsolutePath(CurrentThemePath);
			} else {
				return BXPath.ToVirtualAbsolutePath(BXPath.Combine(CurrentThemePath, path));
			}
		}

		public static string AddAbsoluteThemePathAndVersion(string path) {
			// An empty path returns the theme folder itself, with no version added.
			if (String.IsNullOrEmpty(path)) {
				return BXPath.ToVirtualAbsolutePath(CurrentThemePath);
			} else {
				// Any query string is split off first so the rest maps to a real file, then put
				// back ahead of the version. For example, css/a.css?x=1 becomes the absolute css
				// path plus ?x=1&t= and the file's UTC write ticks.
				int idx = path.IndexOf('?');
				string argsString = string.Empty;
				if (idx >= 0) {
					argsString = path.Substring(idx);
					path = path.Remove(idx);
				}
				string xpath = BXPath.Combine(CurrentThemePath, path);
				// Browsers reported as Opera get no version parameter. HttpContext.Current is read
				// here, so this needs a live request.
				if (!string.Equals(HttpContext.Current.Request.Browser.Browser, "Opera", StringComparison.InvariantCultureIgnoreCase)) {
					argsString = argsString + (string.IsNullOrEmpty(argsString) ? '?' : '&') + "t=" + HttpUtility.UrlEncode(File.GetLastWriteTimeUtc(BXPath.MapPath(xpath)).Ticks.ToString());
				}
				return BXPath.ToVirtualAbsolutePath(xpath) + argsString;
			}
		}
	}

}
