/*
 * Parses and normalizes web addresses of the running application, and converts them between four
 * forms: absolute, server-relative, application-relative and query-only. Text first goes through
 * PrepareUri, which cleans separators. GetUriTypeInternal then picks the form, and NormalizeUri
 * makes it canonical through System.Uri by briefly adding the current request's scheme, authority
 * and application path. The To*Uri converters and the equality, host, path and query helpers all
 * start from NormalizeUri, so they read HttpContext.Current and need a live request. A BXUri
 * instance keeps the normalized source text and fills its other forms lazily on first read.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.Hosting;

using Nordenex.DataTypes;
using Nordenex.Configuration;
using Nordenex.Services;

namespace Nordenex
{
	public class BXUri
	{
		/// <summary>
		/// Treated as the implied page of a folder, so Equals and GetHashCode count "/dir" and
		/// "/dir/Default.aspx" as the same address.
		/// </summary>
		public const string DefaultPage = "Default.aspx";

		/// <summary>
		/// Matches one or more of the platform's directory separators. On Windows that is any run
		/// of '/' and '\\', and PrepareUri collapses each run to a single '/'.
		/// </summary>
		private static Regex directorySeparatorRegex;
		/// <summary>
		/// Matches ".aspx" at the end of the text or just before a '?', ignoring case; IsAspPage
		/// and IsAspxPage both use it.
		/// </summary>
		private static Regex pageRegex;
		private static Regex protoSeparatorRegex;
		private static Regex protoSeparatorRegex1;
		/// <summary>
		/// PrepareUri puts this marker in place of "://" while it collapses separators, so the
		/// double slash after a scheme survives; protoSeparatorRegex1 turns the marker back into
		/// "://".
		/// </summary>
		private static string protoSeparatorString1;
		/// <summary>
		/// paramsSeparatorRegex1 turns HTML-encoded "&amp;amp;" into "&amp;"; paramsSeparatorRegex2
		/// then collapses any run of '&amp;' to one.
		/// </summary>
		private static Regex paramsSeparatorRegex1;
		private static Regex paramsSeparatorRegex2;

		private static char directorySeparatorChar = '/';
		private static string directorySeparatorString = string.Format("{0}", directorySeparatorChar);
		private static string queryParameterSeparatorString = "&";

		/// <summary>
		/// The regexes are built before applicationPath because NormalizeUri needs them. The
		/// virtual path, such as "/app", is classed Relative, and that branch of NormalizeUri reads
		/// only the request's scheme and authority, not ApplicationPath, so the field is never read
		/// before it is set. A root application "/" trims to an empty ApplicationPath. The first
		/// use of the type therefore needs a current request.
		/// </summary>
		static BXUri()
		{
			directorySeparatorRegex = new Regex(
				string.Format("[{0}{1}]+",
					Path.AltDirectorySeparatorChar == '\\' ? "\\\\" : string.Format("{0}", Path.AltDirectorySeparatorChar),
					Path.DirectorySeparatorChar == '\\' ? "\\\\" : string.Format("{0}", Path.DirectorySeparatorChar)
				),
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			pageRegex = new Regex(".aspx(\\?|$)",
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			protoSeparatorRegex = new Regex("://",
				RegexOptions.IgnoreCase | RegexOptions.Compiled);
			protoSeparatorString1 = ":PrOtOReg567:";
			protoSeparatorRegex1 = new Regex(":PrOtOReg567:", RegexOptions.Compiled);
			paramsSeparatorRegex1 = new Regex("&amp;", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			paramsSeparatorRegex2 = new Regex("[&]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			applicationPath = TrimEnd(NormalizeUri(HostingEnvironment.ApplicationVirtualPath));
		}

		/// <summary>
		/// Throws on null. An empty string is accepted and normalizes to empty text, the
		/// application root.
		/// </summary>
		public BXUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			InitializeUri(null, uri);
		}

		/// <summary>
		/// Joins the parts as Combine does; a null element is skipped rather than rejected.
		/// </summary>
		public BXUri(params string[] uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			InitializeUri(null, uri);
		}

		/// <summary>
		/// Appends relativeUri to the base's source text: after a '/' when the base has no query,
		/// or after '&amp;' when it has one. A relative part therefore never replaces the base
		/// path.
		/// </summary>
		public BXUri(BXUri baseUri, string relativeUri)
		{
			if (baseUri == null)
				throw new ArgumentNullException("baseUri");
			if (relativeUri == null)
				throw new ArgumentNullException("relativeUri");
			InitializeUri(baseUri, relativeUri);
		}

		/// <summary>
		/// Joins the parts in order. Until a '?' has been seen, each part is separated from the
		/// text so far by '/', except a part that starts with '?', which is appended directly. Once
		/// a part containing '?' has been added, every later part follows an '&amp;'. Example:
		/// ("dir", "a.aspx", "?x=1", "y=2") gives "dir/a.aspx?x=1&amp;y=2". Null and empty parts
		/// are skipped.
		/// </summary>
		private void InitializeUri(BXUri baseUri, params string[] uri)
		{
			bool isQuerySection = false;
			StringBuilder sb = new StringBuilder();

			if (baseUri != null)
			{
				sb.Append(baseUri.SourceUri);
				// A base that already carries a query turns every appended part into a query
				// parameter.
				if (baseUri.SourceUri.IndexOf("?") >= 0)
					isQuerySection = true;
			}

			foreach (string u in uri)
			{
				if (!string.IsNullOrEmpty(u))
				{
					if (!isQuerySection)
					{
						int p = u.IndexOf("?");
						if (p < 0)
						{
							if (sb.Length > 0)
								sb.Append(directorySeparatorString);
						}
						else if (p == 0)
						{
							isQuerySection = true;
						}
						else // (p > 0)
						{
							isQuerySection = true;
							if (sb.Length > 0)
								sb.Append(directorySeparatorString);
						}
					}
					else
					{
						sb.Append(queryParameterSeparatorString);
					}
					sb.Append(u);
				}
			}

			// The normalized text is the source for all lazily derived forms. The Uri is built
			// from its absolute form, which needs the current request.
			this.sourceUri = NormalizeUri(sb.ToString());
			this.uri = new Uri(ToAbsoluteUri(this.sourceUri), UriKind.Absolute);
		}

		private BXUriType uriType;
		public BXUriType UriType
		{
			get
			{
				// Computed on first read and cached; while the field still holds Undefined it is
				// recomputed on each read.
				if (uriType == BXUriType.Undefined)
					uriType = GetUriTypeInternal(sourceUri);
				return uriType;
			}
		}

		private string sourceUri;
		public string SourceUri
		{
			get
			{
				return sourceUri;
			}
		}

		/// <summary>
		/// The absolute, relative and app-relative forms are derived from sourceUri on first read
		/// and then cached; a null field means the form has not been computed yet.
		/// </summary>
		private string absoluteUri;
		public string AbsoluteUri
		{
			get
			{
				if (absoluteUri == null)
					absoluteUri = ToAbsoluteUri(sourceUri);
				return absoluteUri;
			}
		}

		private string relativeUri;
		public string RelativeUri
		{
			get
			{
				if (relativeUri == null)
					relativeUri = ToRelativeUri(sourceUri);
				return relativeUri;
			}
		}

		private string appRelativeUri;
		public string AppRelativeUri
		{
			get
			{
				if (appRelativeUri == null)
					appRelativeUri = ToAppRelativeUri(sourceUri);
				return appRelativeUri;
			}
		}

		private Uri uri;
		public Uri Uri
		{
			get
			{
				return uri;
			}
		}

		/// <summary>
		/// Tests the normalized source text, so an address with a query after .aspx still counts as
		/// a page.
		/// </summary>
		public bool IsAspPage
		{
			get
			{
				return pageRegex.IsMatch(sourceUri);
			}
		}

		/// <summary>
		/// Classifies text that PrepareUri has already cleaned; the checks run in order and the
		/// first match wins. Empty text, "~" and "~/..." are app-relative, and a leading '?' is a
		/// query. Text System.Uri accepts as absolute is absolute, except a non-UNC file URI whose
		/// text starts with '/', which falls through to the slash test. A leading '/' is
		/// server-relative, and anything else, such as "dir/a.aspx", is app-relative.
		/// </summary>
		private static BXUriType GetUriTypeInternal(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			string u = uri.Trim();

			// if empty will return application root
			if (u.Length == 0)
				return BXUriType.AppRelative;

			// if the url just a query then return query relative type
			if (u.StartsWith("?", StringComparison.InvariantCultureIgnoreCase))
				return BXUriType.Query;

			// if the url just a aprelative url would like ~/dir/aa?qq
			if (u.StartsWith(string.Format("~{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
				return BXUriType.AppRelative;

			// if relative will return application root
			if (u.Equals("~", StringComparison.InvariantCultureIgnoreCase))
				return BXUriType.AppRelative;

			// if the url is completed URI then return absolute type (Mono takes "/x" for a file URI)
			Uri uriTemp;
			if (Uri.TryCreate(u, UriKind.RelativeOrAbsolute, out uriTemp) && uriTemp.IsAbsoluteUri && !(uriTemp.IsFile && !uriTemp.IsUnc && u[0] == directorySeparatorChar))
				return BXUriType.Absolute;

			// if the url starts with a slash, i.e. under the domain root - return relative type
			if (u.StartsWith(string.Format("{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
				return BXUriType.Relative;

			// all the rest - consider aprelative
			return BXUriType.AppRelative;
		}

		/// <summary>
		/// Cleans the text before classifying it, so on Windows "\\dir\\a.aspx" is classed like
		/// "/dir/a.aspx".
		/// </summary>
		public static BXUriType GetUriType(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			return GetUriTypeInternal(PrepareUri(uri));
		}

		/// <summary>
		/// TrimStart, TrimEnd and Trim strip surrounding whitespace and then both separator
		/// characters from the chosen end; each throws on null.
		/// </summary>
		public static string TrimStart(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			return uri.Trim().TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		public static string TrimEnd(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			return uri.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		public static string Trim(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			return uri.Trim().Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		private static string PrepareUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			string u = uri.Trim();

			// smart url's are NOT RFC2396 compliant (something like /dir/file.aspx?asdf=asdf&asdf)
			// so the smart url must be parsed before the "new URI(u)" constructor used to prevent
			// the ASP.NET "Potentially Dangerous Request.Path" error
			string hostAndPath, query;

			// devide into path and query parts
			int q = u.IndexOf("?");
			if (q < 0)
			{
				hostAndPath = u;
				query = "";
			}
			else if (q == 0)
			{
				hostAndPath = "";
				query = u;
			}
			else
			{
				hostAndPath = u.Substring(0, q);
				query = u.Substring(q);
			}

			// Only the path part is checked against Path.GetInvalidPathChars, and a hit throws
			// NotSupportedException with a localized message. The "://" swap around the separator
			// collapse keeps a scheme's two slashes from merging.
			if (!string.IsNullOrEmpty(hostAndPath))
			{
				// replace for protocols
				hostAndPath = protoSeparatorRegex.Replace(hostAndPath, protoSeparatorString1);

				// replace for directory separators
				hostAndPath = directorySeparatorRegex.Replace(hostAndPath, directorySeparatorString);

				// restore for protocols
				hostAndPath = protoSeparatorRegex1.Replace(hostAndPath, "://");

				// check for incorrect chars
				if (hostAndPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
					throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Uri.ExceptionContainsInvalidCharacters"));
			}
			else
			{
				hostAndPath = "";
			}

			// Runs of '&', including those left by decoding "&amp;", become one, which also drops
			// empty parameters between them.
			if (!string.IsNullOrEmpty(query))
			{
				// fix &amp;
				query = paramsSeparatorRegex1.Replace(query, queryParameterSeparatorString);
				// replace for queryParam separators
				query = paramsSeparatorRegex2.Replace(query, queryParameterSeparatorString);

				// delete leading '&' right after '?' - for instance: "?&asdf="
				if (query.StartsWith(string.Format("?{0}", queryParameterSeparatorString), StringComparison.InvariantCultureIgnoreCase))
					query = "?" + query.Substring(2);
			}
			else
			{
				query = "";
			}

			return hostAndPath + query;
		}

		/// <summary>
		/// Returns a canonical form of the same kind as the input. Absolute input stays absolute,
		/// server-relative input stays rooted at '/', and app-relative or query input comes back
		/// without the application path. The non-absolute kinds are canonicalized by prefixing the
		/// scheme, the authority and, where needed, ApplicationPath plus '/'. System.Uri then
		/// resolves and escapes the text, and the same prefix is cut off again.
		/// </summary>
		public static string NormalizeUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			// normaliaze
			string u = PrepareUri(uri);

			// define url type
			BXUriType uriType = GetUriTypeInternal(u);

			switch (uriType)
			{
				case BXUriType.Absolute:
					{
						Uri uriResult = new Uri(u, UriKind.Absolute);
						u = uriResult.AbsoluteUri;
					}
					break;

				case BXUriType.AppRelative:
					{
						// cut apprelative mark
						string appRelativeString = string.Format("~{0}", directorySeparatorChar);
						if (u.StartsWith(appRelativeString, StringComparison.InvariantCultureIgnoreCase))
							u = u.Substring(appRelativeString.Length);

						// convert application virtual path
						if (u.Equals("~", StringComparison.InvariantCultureIgnoreCase))
							u = string.Empty;
						// For a root application ApplicationPath is empty, so the prefix is just
						// "/".
						string urlPrefix = string.Format("{0}{1}", ApplicationPath, directorySeparatorChar);
						u = string.Format("{0}{1}", urlPrefix, u);

						// get absolute uri
						string protocoPrefix = string.Format("{0}://{1}", UriScheme, UriAuthority);
						u = string.Format("{0}{1}", protocoPrefix, u);
						Uri uriResult = new Uri(u, UriKind.Absolute);
						u = uriResult.AbsoluteUri;
						u = u.Substring(protocoPrefix.Length + urlPrefix.Length);
					}
					break;

				case BXUriType.Relative:
					{
						string protocoPrefix = string.Format("{0}://{1}", BXUri.UriScheme, BXUri.UriAuthority);
						u = string.Format("{0}{1}", protocoPrefix, u);
						Uri uriResult = new Uri(u, UriKind.Absolute);
						u = uriResult.AbsoluteUri;
						u = u.Substring(protocoPrefix.Length);
					}
					break;

				// Query-only input keeps its leading '?'; for example "?a=1" is still "?a=1" after
				// the round trip.
				case BXUriType.Query:
					{
						// add app url
						string urlPrefix = string.Format("{0}{1}", ApplicationPath, directorySeparatorChar);
						u = string.Format("{0}{1}", urlPrefix, u);

						// get absolute url
						string protocoPrefix = string.Format("{0}://{1}", BXUri.UriScheme, BXUri.UriAuthority);
						u = string.Format("{0}{1}", protocoPrefix, u);
						Uri uriResult = new Uri(u, UriKind.Absolute);
						u = uriResult.AbsoluteUri;
						u = u.Substring(protocoPrefix.Length + urlPrefix.Length);
					}
					break;

				// Unreachable for the four kinds GetUriTypeInternal returns.
				default:
					throw new NotSupportedException();
			}

			return u;
		}

		/// <summary>
		/// Equality goes through the static Equals, so it treats URIs that differ only in case or
		/// in an omitted Default.aspx as equal. GetHashCode uses the host and path with Default.aspx
		/// appended, ignoring case, so such pairs hash alike.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			BXUri uri = obj as BXUri;
			if (uri == null)
				return false;

			return Nordenex.BXUri.Equals(sourceUri, uri.sourceUri);
		}

		public override int GetHashCode()
		{
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(
				AppendString(TrimEnd(GetHostAndPath(sourceUri)), '/' + DefaultPage));
		}

		/// <summary>
		/// The reference check covers the case of two nulls; exactly one null is unequal; otherwise
		/// value equality goes through Equals.
		/// </summary>
		public static bool operator ==(BXUri uri1, BXUri uri2)
		{
			if (ReferenceEquals(uri1, uri2))
				return true;
			if ((object)uri1 == null || (object)uri2 == null)
				return false;
			return uri1.Equals(uri2);
		}

		public static bool operator !=(BXUri uri1, BXUri uri2)
		{
			return !(uri1 == uri2);
		}

		/// <summary>
		/// Takes the absolute form up to the first '?', so scheme and host are part of every
		/// comparison that uses it.
		/// </summary>
		internal static string GetHostAndPath(string uri)
		{
			string result = null;

			string u = ToAbsoluteUri(uri);

			int p = u.IndexOf('?');
			if (p > 0)
				result = u.Substring(0, p);
			else if (p == 0)
				result = String.Empty;
			else
				result = u;

			return result;
		}

		/// <summary>
		/// Null and empty count as the same. Host and path match ignoring case, either as they are
		/// after trailing separators are trimmed or with "/Default.aspx" appended, so "/app/"
		/// equals "/app/Default.aspx". The queries must have the same number of keys. Each key of
		/// the first must be present in the second with an ordinal, case-sensitive equal value.
		/// Parameter order is ignored.
		/// </summary>
		public static bool Equals(string uri1, string uri2)
		{
			if (string.IsNullOrEmpty(uri1) && string.IsNullOrEmpty(uri2))
				return true;
			if (string.IsNullOrEmpty(uri1) || string.IsNullOrEmpty(uri2))
				return false;

			string hostAndPath1 = TrimEnd(GetHostAndPath(uri1));
			string hostAndPath2 = TrimEnd(GetHostAndPath(uri2));

			if (!string.Equals(hostAndPath1, hostAndPath2, StringComparison.InvariantCultureIgnoreCase)
				&& !string.Equals(AppendString(hostAndPath1, '/' + DefaultPage),
				AppendString(hostAndPath2, '/' + DefaultPage),
				StringComparison.InvariantCultureIgnoreCase))
				return false;

			BXQueryString qs1 = GetQueryString(uri1);
			BXQueryString qs2 = GetQueryString(uri2);

			if (qs1.Count != qs2.Count)
				return false;

			foreach (string key in qs1.Keys)
			{
				if (!qs2.ContainsKey(key))
					return false;
				if (!string.Equals(qs1[key], qs2[key]))
					return false;
			}
			return true;
		}

		internal static string OrderUri(string uri)
		{
			if (string.IsNullOrEmpty(uri))
				return string.Empty;

			string u = NormalizeUri(uri);
			string hostAndPath = TrimEnd(GetHostAndPath(u)).ToLowerInvariant();
			string query = GetQuery(u);

			List<string> parameters = new List<string>(query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
			parameters.Sort();

			return string.Format("{0}?{1}", hostAndPath, string.Join("&", parameters.ToArray()));
		}

		private static BXUriComparer uriComparer = new BXUriComparer();
		public static StringComparer UriComparer
		{
			get { return uriComparer; }
		}

		/// <summary>
		/// Returns false instead of throwing for any failure during construction, including null
		/// input, invalid characters or no current request.
		/// </summary>
		public static bool TryCreate(string val, out BXUri uri)
		{
			try
			{
				uri = new BXUri(val);
				return true;
			}
			catch
			{
				uri = null;
			}
			return false;
		}

		/// <summary>
		/// Set once in the static constructor to the application's virtual path without a trailing
		/// separator; it is empty for a root application.
		/// </summary>
		private static string applicationPath;
		public static string ApplicationPath
		{
			get { return applicationPath; }
		}

		/// <summary>
		/// Scheme and authority come from the current request's URL, so every conversion that adds
		/// them needs HttpContext.Current.
		/// </summary>
		public static string UriScheme
		{
			get
			{
				return HttpContext.Current.Request.Url.Scheme;
			}
		}

		public static string UriAuthority
		{
			get
			{
				return HttpContext.Current.Request.Url.Authority;
			}
		}

		public static string GetHost(string uri)
		{
			string result = null;

			string u = ToAbsoluteUri(uri);

			Uri u1 = new Uri(u, UriKind.Absolute);

			result = string.Format("{0}://{1}", u1.Scheme, u1.Authority);

			return result;
		}

		/// <summary>
		/// Returns the server-relative path without its query, for example "/app/dir/a.aspx".
		/// </summary>
		public static string GetPath(string uri)
		{
			string result = null;

			string u = ToRelativeUri(uri);

			int p = u.IndexOf('?');
			if (p > 0)
				result = u.Substring(0, p);
			else if (p == 0)
				result = String.Empty;
			else
				result = u;

			return result;
		}

		/// <summary>
		/// Returns the text after the first '?' of the normalized form, or empty when there is
		/// none. Query-only input normalizes to text that begins with '?', and that text is
		/// returned whole, '?' included.
		/// </summary>
		public static string GetQuery(string uri)
		{
			string result = null;

			string u = NormalizeUri(uri);

			int p = u.IndexOf('?');
			if (p > 0)
				result = u.Substring(p + 1);
			else if (p == 0)
				result = u;
			else
				result = string.Empty;

			return result;
		}

		public static BXQueryString GetQueryString(string uri)
		{
			return new BXQueryString(GetQuery(uri));
		}

		public static string ToAbsoluteUri(string uri)
		{
			string u = NormalizeUri(uri);

			string result = null;

			BXUriType urlType = GetUriTypeInternal(u);
			
			switch (urlType)
			{
				case BXUriType.Absolute:
					result = u;
					break;
					
				case BXUriType.AppRelative:
					result = string.Format("{0}://{1}{2}{3}{4}",
						UriScheme, UriAuthority, ApplicationPath, directorySeparatorChar, u);
					break;

				case BXUriType.Relative:
					result = string.Format("{0}://{1}{2}",
						UriScheme, UriAuthority, u);
					break;

				case BXUriType.Query:
					result = string.Format("{0}://{1}{2}{3}",
						UriScheme, UriAuthority, BXSefUrlManager.CurrentUrl.AbsolutePath, u);
					break;

				default:
					throw new NotSupportedException();
			}

			return result;
		}

		/// <summary>
		/// Same mapping as ToAbsoluteUri but without scheme and authority. Absolute input loses its
		/// own host and keeps only its path and query.
		/// </summary>
		public static string ToRelativeUri(string uri)
		{
			string u = NormalizeUri(uri);

			string result = null;

			BXUriType urlType = GetUriTypeInternal(u);

			switch (urlType)
			{
				case BXUriType.Absolute:
					result = new Uri(u, UriKind.Absolute).PathAndQuery;
					break;

				case BXUriType.AppRelative :
					result = string.Format("{0}{1}{2}",
						ApplicationPath, directorySeparatorChar, u);
					break;

				case BXUriType.Relative:
					result = u;
					break;

				case BXUriType.Query:
					result = string.Format("{0}{1}",
						BXSefUrlManager.CurrentUrl.AbsolutePath, u);
					break;

				default:
					throw new NotSupportedException();
			}

			return result;
		}

		/// <summary>
		/// The result has no "~/" prefix; ToVirtual adds it.
		/// </summary>
		public static string ToAppRelativeUri(string uri)
		{
			string u = NormalizeUri(uri);

			string result = null;

			BXUriType urlType = GetUriTypeInternal(u);
			
			switch (urlType)
			{
				case BXUriType.Absolute:
					{
						string pathAndQuery = new Uri(u, UriKind.Absolute).PathAndQuery;
						string appPathAndSlash = string.Format("{0}{1}", ApplicationPath, directorySeparatorChar);
						if (pathAndQuery.StartsWith(appPathAndSlash, StringComparison.InvariantCultureIgnoreCase))
							pathAndQuery = pathAndQuery.Substring(appPathAndSlash.Length);
						// path outside the application: drop the leading separator
						else if (pathAndQuery.StartsWith(directorySeparatorString, StringComparison.InvariantCultureIgnoreCase))
							pathAndQuery = pathAndQuery.Substring(1);
						result = pathAndQuery;
					}
					break;

				case BXUriType.AppRelative :
					result = u;
					break;

				case BXUriType.Relative:
				{
					string u1 = u;
					string appPathAndSlash = string.Format("{0}{1}", ApplicationPath, directorySeparatorChar);
					if (u1.StartsWith(appPathAndSlash, StringComparison.InvariantCultureIgnoreCase))
						u1 = u1.Substring(appPathAndSlash.Length);
					// erroneous root definition as relative path
					else if (u1.Equals(ApplicationPath, StringComparison.InvariantCultureIgnoreCase))
						u1 = String.Empty;

					result = u1;
				}
					break;

				// The current friendly-URL path is converted the same way first, and the query
				// text, which still starts with '?', is appended to it.
				case BXUriType.Query:
					result = string.Format("{0}{1}",
						ToAppRelativeUri(BXSefUrlManager.CurrentUrl.AbsolutePath), u);
					break;

				default:
					throw new NotSupportedException();
			}

			return result;
		}

		public static string ToVirtual(string uri)
		{
			string u = ToAppRelativeUri(uri);
			return string.Format("~{0}{1}", directorySeparatorChar, u);
		}

		/// <summary>
		/// Trims trailing whitespace and appends part unless the text already ends with it,
		/// ignoring case; null or empty input yields part alone.
		/// </summary>
		internal static string AppendString(string path, string part)
		{
			if (string.IsNullOrEmpty(path))
				path = string.Empty;
			
			path = path.TrimEnd();

			if (!path.EndsWith(part, StringComparison.InvariantCultureIgnoreCase))
				path += part;
			return path;
		}

		public static bool IsAspxPage(string uri)
		{
			return pageRegex.IsMatch(uri);
		}

		/// <summary>
		/// Follows the same joining rules as InitializeUri without a base, and returns normalized
		/// text instead of an instance.
		/// </summary>
		public static string Combine(params string[] uri)
		{
			bool isQuerySection = false;
			StringBuilder sb = new StringBuilder();

			foreach (string u in uri)
			{
				if (!string.IsNullOrEmpty(u))
				{
					if (!isQuerySection)
					{
						int p = u.IndexOf("?");
						if (p < 0)
						{
							if (sb.Length > 0)
								sb.Append(directorySeparatorString);
						}
						else if (p == 0)
						{
							isQuerySection = true;
						}
						else // (p > 0)
						{
							isQuerySection = true;
							if (sb.Length > 0)
								sb.Append(directorySeparatorString);
						}
					}
					else
					{
						sb.Append(queryParameterSeparatorString);
					}
					sb.Append(u);
				}
			}

			return NormalizeUri(sb.ToString());
		}
	} // class BXUri
} // namespace Nordenex
