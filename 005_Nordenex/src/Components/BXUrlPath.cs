using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.IO;

namespace Nordenex.Components
{
	/// <summary>
	/// Предоставляет методы для работы с путями файлов
	/// </summary>
	[Obsolete("use class BXPath, BXUri", false)]
	public static class BXUrlPath
	{
		#region Regular expressions
		/// <summary>
		/// The pattern is anchored at the very end, so "page.aspx?x=1" does not count as a page;
		/// the unescaped dot also matches any character, so "xaspx" counts.
		/// </summary>
		private static Regex pageRegex = new Regex(@".aspx\z", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		#endregion

		#region Public methods

		#region Strings manipulations

		/// <summary>
		/// Appends terminal slash to the given path if the path is not empty, does not have terminal slash and is not a page path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>String with the appended in the end slash.</returns>
		[Obsolete("use class BXPath", false)]
		public static string AppendSlash(string path)
		{
			// Page paths are returned unchanged because a slash after a file name would turn it
			// into a folder path.
			if (!IsPage(path))
				return AppendString(path, "/");
			return path;
		}

		/// <summary>
		/// Appends passed string to the given path if the path does not have it in the end.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="part">The string to append.</param>
		/// <returns>String with the appended portion in the end.</returns>
		[Obsolete("use class BXPath", false)]
		public static string AppendString(string path, string part)
		{
			if (string.IsNullOrEmpty(path))
				path = string.Empty;

			// The comparison ignores case and trailing whitespace, so "/Dir/ " already ends with
			// "/" and only loses its trailing space.
			if (!path.ToLower().TrimEnd().EndsWith(part.ToLower()))
				path = path.TrimEnd() + part;

			// The result is always lower-cased, even when nothing was appended, and callers that
			// compare paths rely on that.
			return path.ToLower();
		}

		/// <summary>
		/// Removes first slash from the given path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>String without the first slash.</returns>
		[Obsolete("use class BXPath", false)]
		public static string RemoveFirstSlash(string path)
		{
			if (path == null)
				return null;

			int lenth = path.Length;

			// A lone "/" becomes an empty string. The inner length test always holds here, so the
			// empty branch is never taken.
			if (lenth != 0 && path[0] == '/')
				path = lenth > 0 ? path.Substring(1) : string.Empty;

			// Null is returned as null, while every other result is lower-cased.
			return path.ToLower();
		}

		/// <summary>
		/// Prepends slash to the given path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>String with the first slash.</returns>
		[Obsolete("use class BXPath", false)]
		public static string PrependSlash(string path)
		{
			// Null or empty input becomes the root "/", not an empty string.
			if (string.IsNullOrEmpty(path))
				path = "/";

			if (path.Length != 0 && path[0] != '/')
				path = '/' + path;

			return path.ToLower();
		}
		#endregion

		#region Path type

		/// <summary>
		/// Determines whether the path is an absolute url is relative the current application path.
		/// It must begins on /.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>
		/// 	<c>true</c> if the specified path is an absolute url; otherwise, <c>false</c>.
		/// </returns>
		[Obsolete("use class BXPath", false)]
		public static bool IsAbsolute(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			path = path.Trim().ToLower();
			// The path must be the application root itself or the root followed by a separator.
			// With root "/shop", "/shop/x" matches but "/shopping" does not. When the root is "/",
			// any path starting with "/" matches.
			return path.StartsWith(Root) &&
				(
				path.Length == Root.Length ||
				Root.EndsWith("/") ||
				path[Root.Length] == Path.DirectorySeparatorChar ||
				path[Root.Length] == Path.AltDirectorySeparatorChar
				);
		}

		/// <summary>
		/// Determines whether the path is a multinamespace uri
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>
		/// 	<c>true</c> if the specified path is a multinamespace uri; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsUri(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			Uri uriResult;
			// Any string that parses as an absolute URI counts, and that includes drive paths such
			// as "c:\site" as file URIs. For this reason ToVirtual also checks IsSystem.
			return Uri.TryCreate(path, UriKind.Absolute, out uriResult);
		}

		/// <summary>
		/// Determines whether the path is a virtual url is relative the application root.
		/// It must begins on ~/.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>
		/// 	<c>true</c> if the specified path is a virtual url; otherwise, <c>false</c>.
		/// </returns>
		[Obsolete("use class BXPath", false)]
		public static bool IsVirtual(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			return path.StartsWith("~/");
		}

		/// <summary>
		/// A path is treated as a disk path when it starts with the lower-cased disk folder mapped
		/// from the application root. It needs a current request because Root reads HttpContext.
		/// </summary>
		[Obsolete("use class BXPath", false)]
		public static bool IsSystem(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			// MapPath returns lower case, so the input is lowered before the prefix test.
			path = path.ToLower();
			return path.StartsWith(MapPath(Root));
		}

		/// <summary>
		/// Determines whether the path is a relative url.
		/// A relative url is relative current page path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>
		/// 	<c>true</c> if the specified path is a relative url; otherwise, <c>false</c>.
		/// </returns>
		[Obsolete("use class BXPath", false)]
		public static bool IsRelative(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			if (IsVirtual(path) || IsAbsolute(path) || IsSystem(path))
				return false;

			return true;
		}

		/// <summary>
		/// Determines whether the path is a page path.
		/// A page is a file with aspx extension.
		/// A page is not a folder.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>
		/// 	<c>true</c> if the specified path is a page; otherwise, <c>false</c>.
		/// </returns>
		[Obsolete("use class BXPath", false)]
		public static bool IsPage(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			path = path.Trim().ToLower();
			return pageRegex.IsMatch(path);
		}
		#endregion

		#region Conversion

		/// <summary>
		/// Converts the specified path to the virtual url.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>String in the virtual url format.</returns>
		public static string ToVirtual(string path)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentException("Path is null or empty");

			path = path.ToLower();

			// A bare query string is attached to the path of the current request, so "?a=1" on
			// "/news/" becomes "/news/?a=1".
			if (IsQuery(path))
				path = Services.BXSefUrlManager.CurrentUrl.AbsolutePath + path.ToLower();

			// The scheme and host are dropped and only the path and query are kept. Disk paths are
			// excluded so they reach the disk branch below.
			if (IsUri(path) && !IsSystem(path))
			{
				Uri uriResult;
				Uri.TryCreate(path, UriKind.Absolute, out uriResult);
				path = uriResult.PathAndQuery;
			}
			if (IsAbsolute(path))
			{
				// The application root is replaced by "~". With root "/shop", "/shop/a.aspx"
				// becomes "~/a.aspx", and with root "/" the result is "~/a.aspx".
				path = Root == "/" ? "~" + path : "~" + path.Substring(Root.Length);
				return path;
			}
			if (IsRelative(path))
			{
				// The relative path is resolved against the application root, not against the
				// current page: "img/a.gif" becomes "~/img/a.gif".
				path = PrependSlash(path);
				path = "~" + path;
			}
			if (IsSystem(path))
			{
				// The disk root is stripped and backslashes are turned into slashes, so
				// "<root>\img\a.gif" becomes "~/img/a.gif".
				path = "~" + PrependSlash(path.Replace(MapPath(Root), "").Replace("\\", "/"));
				return path;

			}
			return path;
		}

		/// <summary>
		/// Converts the specified path to the absolute url.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>String in the absolute url format.</returns>
		public static string ToAbsolute(string path)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentException("Path is null or empty");

			path = path.ToLower();

			// Virtual paths are resolved by ASP.NET against the application path and then
			// lower-cased.
			if (IsVirtual(path))
				return VirtualPathUtility.ToAbsolute(path).ToLowerInvariant();

			if (IsQuery(path))
				path = Services.BXSefUrlManager.CurrentUrl.AbsolutePath + path.ToLower();

			// This resolves against the root, so "a.aspx" becomes "/shop/a.aspx" when the root is
			// "/shop".
			if (IsRelative(path))
			{
				path = RemoveFirstSlash(path);
				// For root "/" the root already ends with a slash, so AppendSlash leaves it as is
				// and the result is "/a.aspx".
				return AppendSlash(Root) + path;
			}

			if (IsSystem(path))
			{
				return AppendSlash(Root) + RemoveFirstSlash(path.Replace(MapPath(Root), "").Replace("\\", "/"));
			}

			return path;
		}

		public static string ToAbsoluteWithQuery(string path)
		{
			if (String.IsNullOrEmpty(path)) return "";

			string queryPart = "";
			
			// The query is split off first because ToAbsolute lower-cases its input, and query
			// values must keep their case.
			if (path.Contains("?"))
			{
				int pos = path.IndexOf("?");
				queryPart = path.Substring(pos + 1);
				path = path.Substring(0, pos);
			}

			if (!IsAbsolute(path)) path = ToAbsolute(path);

			// Only the text after the first "?" is kept, so a trailing "?" with nothing after it
			// is dropped.
			if (!String.IsNullOrEmpty(queryPart)) path = String.Format("{0}?{1}", path, queryPart);

			return path;
		}

		private static bool IsQuery(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;
			return path.Trim().StartsWith("?");
		}

		/// <summary>
		/// Converts the specified path to the absolute url.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="appendHost">if set to <c>true</c> appends host to the path.</param>
		/// <returns>String in the absolute url format.</returns>
		[Obsolete("use class BXPath", false)]
		public static string ToAbsolute(string path, bool appendHost)
		{
			path = ToAbsolute(path);

			if (appendHost)
				return string.Format("{0}://{1}{2}", HttpContext.Current.Request.Url.Scheme, HttpContext.Current.Request.Url.Authority, path);

			return path;
		}

		[Obsolete("use class BXPath", false)]
		public static string ToSystem(string path)
		{
			path = ToVirtual(path);
			return MapPath(path);
		}

		[Obsolete("use class BXPath", false)]
		public static string MapPath(string path)
		{
			// The input goes through ToVirtual first, so the virtual, absolute, relative and disk
			// forms are all accepted here.
			path = ToVirtual(path);
			return HostingEnvironment.MapPath(path).ToLower();
		}

		/// <summary>
		/// Converts the specified path to the BXQueryString object.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		[Obsolete("use class BXUri", false)]
		public static DataTypes.BXQueryString ToQuery(string path)
		{
			if (string.IsNullOrEmpty(path))
				return new DataTypes.BXQueryString(string.Empty);

			// Everything after the first "?" is passed on. The string "?" alone has length 1 and
			// yields an empty query.
			if (path.IndexOf("?") > -1 && path.Length > 1)
				return new DataTypes.BXQueryString(path.Substring(path.IndexOf("?") + 1));

			return new DataTypes.BXQueryString(string.Empty);
		}

		/// <summary>
		/// Removes the query part from the url.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>String without the query part.</returns>
		[Obsolete("use class BXUri", false)]
		public static string RemoveQuery(string path)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentException("Path is null or empty");

			if (path.IndexOf("?") > -1)
				return path.Substring(0, path.IndexOf("?"));

			return path;
		}
		#endregion

		#region Comparison

		/// <summary>
		/// Determines whether the specified url1 string instance is equal to the urls specified url2.
		/// </summary>
		/// <param name="url1">The url.</param>
		/// <param name="url2">The url.</param>
		/// <returns>
		/// 	<c>true</c> if the specified urls is equal; otherwise, <c>false</c>.
		/// </returns>
		[Obsolete("use class BXUri", false)]
		public static bool Equals(string url1, string url2)
		{
			// Two empty or null URLs compare as equal, while one empty and one non-empty compare
			// as unequal.
			if (string.IsNullOrEmpty(url1) && string.IsNullOrEmpty(url2))
				return true;
			if (string.IsNullOrEmpty(url1) || string.IsNullOrEmpty(url2))
				return false;

			DataTypes.BXQueryString qs1 = ToQuery(url1);
			DataTypes.BXQueryString qs2 = ToQuery(url2);

			// Both URLs are brought to one absolute, lower-cased form with a trailing slash, so
			// "~/news" and "/news/" compare as equal.
			string path1 = AppendSlash(ToAbsolute(RemoveQuery(url1)));
			string path2 = AppendSlash(ToAbsolute(RemoveQuery(url2)));

			// A folder and its default.aspx are treated as the same page: "/news/" equals
			// "/news/default.aspx".
			if (string.Equals(path1, path2, StringComparison.InvariantCultureIgnoreCase) ||
				string.Equals(
				AppendString(path1, "default.aspx"),
				AppendString(path2, "default.aspx"),
				StringComparison.InvariantCultureIgnoreCase
				)
				)
			{
				// The query parts must hold the same keys with values equal by ordinal comparison.
				// Key order does not matter.
				if (qs1.Count != qs2.Count)
					return false;

				foreach (string qsKey in qs1.Keys)
				{
					if (!qs2.ContainsKey(qsKey))
						return false;

					if (!string.Equals(qs1[qsKey], qs2[qsKey]))
						return false;
				}

				return true;
			}

			return false;
		}
		#endregion

		/// <summary>
		/// Gets the root.
		/// </summary>
		/// <value>The root.</value>
		[Obsolete("use class BXPath", false)]
		public static string Root
		{
			get
			{
				// This requires a current HTTP request. Outside a request, HttpContext.Current is
				// null and every caller that uses Root fails.
				return HttpContext.Current.Request.ApplicationPath.ToLower();
			}
		}
		#endregion
	}
}
