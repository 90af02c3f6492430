/*
 * Converts paths between application-relative ("~/..."), site-absolute ("/...") and physical disk
 * forms, and rejects bad characters. Every input first goes through PreparePath, which collapses
 * separators into '\' and strips trailing ones; GetPathTypeInternal classifies the prepared
 * string, and NormalizePath rewrites it, using the web host's mapping to resolve it and to refuse
 * relative paths that lead outside the application. A BXPath instance keeps only its normalized
 * source path and works out its other forms lazily, caching each on first read. Results depend on
 * the application folder, captured once by the static constructor.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Resources;
using System.Web.Hosting;
using System.Runtime.Serialization;

using Nordenex.Services;

namespace Nordenex.IO
{
	/// <summary>
	/// Path class.
	/// </summary>
	public class BXPath
	{
		/// <summary>
		/// Application-relative folders written with the internal '\' separator; NormalizePath
		/// turns them into the "~/..." form.
		/// </summary>
		public const string RootDirectoryPath = "~";
		public const string SystemDirectoryPath = "~\\nordenex";
		public const string TemplatesDirectoryPath = "~\\nordenex\\templates";
		public const string ModulesDirectoryPath = "~\\nordenex\\modules";
		public const string AdminDirectoryPath = "~\\nordenex\\admin";
		public const string ComponentsDirectoryPath = "~\\nordenex\\components";

		#region Statics

		/// <summary>
		/// Built once by the static constructor and shared by all calls; the separator and
		/// drive-letter patterns run on every prepared path.
		/// </summary>
		private static Regex driveLetterRegex;
		private static Regex directorySeparatorRegex;
		private static Regex pageRegex;

		/// <summary>
		/// The internal separator is always '\' on every platform; prepared paths and
		/// applicationPhysicalPath use it, while virtual results are switched to '/' at the end.
		/// </summary>
		private static char directorySeparatorChar = '\\';
		private static string directorySeparatorString = string.Format("{0}", directorySeparatorChar);
		private static char altDirectorySeparatorChar = '/';
		private static string altDirectorySeparatorString = string.Format("{0}", altDirectorySeparatorChar);

		/// <summary>
		/// The application folder in prepared form, for example "C:\site" with no trailing
		/// separator, or null outside a web host; prefix checks against it decide whether a
		/// physical path belongs to the application.
		/// </summary>
		private static string applicationPhysicalPath = null;

		#endregion

		#region Public

		#region Public fields

		/// <summary>
		/// sourcePath is set once by InitializePath to the normalized form; the other fields are
		/// caches filled on the first read of the matching property, where null means not computed
		/// yet.
		/// </summary>
		private string sourcePath = null;
		private string physicalPath = null;
		private string virtualRelativePath = null;
		private string virtualAbsolutePath = null;
		private string fileExtension = null;

		/// <summary>
		/// Undefined means the type is not computed yet; PathType fills it in from sourcePath.
		/// </summary>
		private BXPathType pathType = BXPathType.Undefined;

		#endregion

		#region Public constants

		/// <summary>
		/// Accepts one or more letters, digits, whitespace characters and ! ( ) [ ] { } - . _ ~,
		/// but no separators, so only a single name matches.
		/// </summary>
		private static readonly string srNameValidationRegexString = @"^[a-zA-Z0-9\s\!\(\)\[\]\{\}\-\._\~]+$";

		#endregion

		#region Public constructors

		static BXPath()
		{
			// Collapses any run of either separator into one, so "a//b\\c" becomes "a\b\c" after
			// PreparePath; both separators are listed whatever the platform, since on Linux the
			// system's two separators are both '/'.
			directorySeparatorRegex = new Regex(@"[\\/]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// Matches a leading drive such as "C:\" in either letter case; PreparePath strips this
			// prefix before its colon check, so the drive colon is allowed.
			driveLetterRegex = new Regex(string.Format(@"^[a-z]:{0}", '\\' == directorySeparatorChar ? @"\\" : directorySeparatorString), RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// Tests for an "aspx" ending, in any case, at the very end of the string.
			pageRegex = new Regex(@".aspx\z", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			// For "C:\site\" this stores "C:\site"; on Linux "/var/app/" becomes "\var\app",
			// because PreparePath turns every separator into '\'.
			if (HostingEnvironment.IsHosted)
			{
				applicationPhysicalPath = PreparePath(TrimEnd(HostingEnvironment.ApplicationPhysicalPath));
			}
		}

		/// <summary>
		/// Constructor 1.
		/// </summary>
		/// <param name="path">Path string.</param>
		public BXPath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			// The single string becomes a one-item part list with no base path.
			InitializePath(null, path);
		}

		/// <summary>
		/// Constructor 2.
		/// </summary>
		/// <param name="path">Path part list.</param>
		public BXPath(params string[] path)
		{
			// Only a null array is refused here; InitializePath skips null or empty parts.
			if (path == null)
				throw new ArgumentNullException("path");

			InitializePath(null, path);
		}

		/// <summary>
		/// Constructor 3.
		/// </summary>
		/// <param name="basePath">Base path.</param>
		/// <param name="relativePath">Relative path.</param>
		public BXPath(BXPath basePath, string relativePath)
		{
			if (basePath == null)
				throw new ArgumentNullException("basePath");
			if (relativePath == null)
				throw new ArgumentNullException("relativePath");

			// The base's SourcePath is already normalized, so base "~/a" with "b" resolves to
			// "~/a/b".
			InitializePath(basePath, relativePath);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Joins the base path and each non-empty part with '\', so ("~/a", "b", "", "c.txt")
		/// becomes "~/a\b\c.txt", and then normalizes the whole string once; mixed separators are
		/// fine because PreparePath collapses them.
		/// </summary>
		private void InitializePath(BXPath basePath, params string[] path)
		{
			StringBuilder combinedPath = new StringBuilder();
			if (basePath != null && !string.IsNullOrEmpty(basePath.SourcePath))
				combinedPath.Append(basePath.SourcePath);
			foreach(string pathItem in path)
				if (!string.IsNullOrEmpty(pathItem))
				{
					if (combinedPath.Length > 0)
						combinedPath.Append(directorySeparatorString);
					combinedPath.Append(pathItem);
				}

			sourcePath = NormalizePath(combinedPath.ToString());
		}

		public BXPathType PathType
		{
			get
			{
				// An application-relative source starts with "~/", which fails the "~\" test in
				// GetPathTypeInternal but still falls through to VirtualRelative.
				if (BXPathType.Undefined == pathType)
					pathType = GetPathTypeInternal(sourcePath);

				return pathType;
			}
		}

		public string SourcePath
		{
			get
			{
				return sourcePath;
			}
		}

		public string PhysicalPath
		{
			get
			{
				// A physical source is returned unchanged; any other form goes through the host
				// mapping, which can give null where the host cannot map it.
				if (physicalPath == null)
				{
					if (PathType == BXPathType.Physical)
						physicalPath = sourcePath;
					else
						physicalPath = MapPath(sourcePath);
				}

				return physicalPath;
			}
		}

		public string VirtualRelativePath
		{
			get
			{
				if (virtualRelativePath == null)
				{
					// A physical path must lie under the application folder, ignoring case; the
					// folder prefix is cut off and "~" put in front, so "C:\site\img\a.png"
					// becomes "~\img\a.png" and then "~/img/a.png".
					if (PathType != BXPathType.Physical)
						virtualRelativePath = sourcePath;
					else if (ToInternalSeparators(sourcePath).StartsWith(applicationPhysicalPath, StringComparison.InvariantCultureIgnoreCase))
						virtualRelativePath = string.Format("~{0}", sourcePath.Substring(applicationPhysicalPath.Length));
					else
						throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Path.Exception.SpecifiedPhysicalPathDoesNotBelongToApplication"));

					virtualRelativePath = virtualRelativePath.Replace(directorySeparatorChar, altDirectorySeparatorChar);
				}

				return virtualRelativePath;
			}
		}

		public string VirtualAbsolutePath
		{
			get
			{
				if (virtualAbsolutePath == null)
				{
					// Built from VirtualRelativePath, so a physical path outside the application
					// throws the same NotSupportedException here.
					virtualAbsolutePath = VirtualPathUtility.ToAbsolute(VirtualRelativePath).Replace(directorySeparatorChar, altDirectorySeparatorChar);
				}

				return virtualAbsolutePath;
			}
		}

		public string FileExtension
		{
			get
			{
				// Keeps the leading dot, as in ".aspx"; a path with no extension caches "" and is
				// not recomputed.
				if (fileExtension == null)
					fileExtension = System.IO.Path.GetExtension(sourcePath);

				return fileExtension;
			}
		}

		public bool IsAspPage
		{
			get
			{
				return pageRegex.IsMatch(sourcePath);
			}
		}

		/// <summary>
		/// Order matters: the Unix check must run before the leading-separator test, because after
		/// preparation a Linux disk path and a site path both start with '\'. "", "~" and "~\x" are
		/// VirtualRelative, "\shop\x" is VirtualAbsolute, "C:\x" is Physical, and a bare
		/// "img\a.png" falls back to VirtualRelative.
		/// </summary>
		private static BXPathType GetPathTypeInternal(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			string sourcePath = path.Trim();
			if (sourcePath.Length == 0)
				return BXPathType.VirtualRelative;

			if (sourcePath.StartsWith(string.Format("~{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
				return BXPathType.VirtualRelative;
			if (sourcePath.Equals("~", StringComparison.InvariantCultureIgnoreCase))
				return BXPathType.VirtualRelative;
			if (IsUnixPhysicalPath(sourcePath))
				return BXPathType.Physical;
			if (sourcePath.StartsWith(string.Format("{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
				return BXPathType.VirtualAbsolute;
			if (driveLetterRegex.IsMatch(sourcePath))
				return BXPathType.Physical;

			return BXPathType.VirtualRelative;
		}

		public static BXPathType GetPathType(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			// Preparing first lets forward or doubled slashes be classified like the internal
			// form; nothing is mapped or normalized here.
			return BXPath.GetPathTypeInternal(PreparePath(path));
		}

		/// <summary>
		/// Trims whitespace, then every trailing '\' and '/', so "  ~/a// " becomes "~/a".
		/// </summary>
		public static string TrimEnd(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			return path.Trim().TrimEnd(directorySeparatorChar, altDirectorySeparatorChar);
		}

		public static string TrimStart(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			return path.Trim().TrimStart(directorySeparatorChar, altDirectorySeparatorChar);
		}

		public static string Trim(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			return path.Trim().Trim(directorySeparatorChar, altDirectorySeparatorChar);
		}

		private static string PreparePath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			string sourcePath = path.Trim();
			
			// Keeps only the text before the first list separator of the platform (';' on Windows,
			// ':' elsewhere), so "a;b" becomes "a".
			if (sourcePath.IndexOf(System.IO.Path.PathSeparator) != -1)
				sourcePath = sourcePath.Substring(0, sourcePath.IndexOf(System.IO.Path.PathSeparator));

			// Each run of '\' or '/' becomes one '\', so "C:/a//b/" becomes "C:\a\b\".
			sourcePath = directorySeparatorRegex.Replace(sourcePath, BXPath.directorySeparatorString);

			// Removes trailing separators one at a time and trims whitespace after each, so "a\ \"
			// ends as "a"; the site root "/" becomes "", which later classifies as "~".
			while(sourcePath.EndsWith(BXPath.directorySeparatorString))
				sourcePath = sourcePath.Substring(0, sourcePath.Length - BXPath.directorySeparatorString.Length).Trim();

			if (sourcePath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                throw new BXInvalidPathException("Path contains invalid characters");

			// The drive prefix is removed only for this check, so the colon in "C:\" passes, while
			// any other ':', '*' or '?' throws BXInvalidPathException.
			string sourcePathPartWithoutDriveLetter = driveLetterRegex.Replace(sourcePath, "");

			if (sourcePathPartWithoutDriveLetter.IndexOfAny(new char[] { ':', '*', '?' }) >= 0)
                throw new BXInvalidPathException("Path contains invalid characters");

			return sourcePath;
		}

		public static string NormalizePath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			string sourcePath = PreparePath(path);

			BXPathType pathType = GetPathTypeInternal(sourcePath);
			switch(pathType)
			{
				case BXPathType.Physical:
					// Expands the path with the platform separators, which resolves "." and ".."
					// segments.
					sourcePath = System.IO.Path.GetFullPath(sourcePath.Replace(directorySeparatorChar, System.IO.Path.DirectorySeparatorChar));
					break;

				case BXPathType.VirtualAbsolute:
					// A site path that maps inside the application becomes "~/...": with folder
					// "C:\site", "\img" maps to "C:\site\img" and ends as "~/img". One that maps
					// elsewhere keeps its prepared '\' form.
					string physicalPath = ToInternalSeparators(MapPath(sourcePath));
					if (physicalPath.StartsWith(applicationPhysicalPath))
					{
						sourcePath = TrimStart(physicalPath.Substring(applicationPhysicalPath.Length));
						sourcePath = string.Format("~{0}{1}", sourcePath.Length > 0 ? directorySeparatorString : "", sourcePath);
						sourcePath = sourcePath.Replace(directorySeparatorChar, altDirectorySeparatorChar);
					}
					break;

				case BXPathType.VirtualRelative:
					// Relative input gets a "~\" prefix, the host maps it, and the folder prefix
					// is cut back off: "a\b" becomes "~\a\b", maps to "C:\site\a\b" and returns
					// "~/a/b", while "~" maps to "C:\site\" and, once trimmed, returns "~". A
					// result outside the application throws NotSupportedException.
					if (string.IsNullOrEmpty(sourcePath) || sourcePath.Equals("~", StringComparison.InvariantCultureIgnoreCase))
						sourcePath = "~";
					else if (!sourcePath.StartsWith(string.Format("~{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
						sourcePath = string.Format("~{0}{1}", directorySeparatorChar, sourcePath);

					string normSourcePath = ToInternalSeparators(TrimEnd(MapPath(sourcePath)));
					if (!normSourcePath.StartsWith(applicationPhysicalPath, StringComparison.InvariantCultureIgnoreCase))
						throw new NotSupportedException();

					sourcePath =  string.Format("~{0}", normSourcePath.Substring(BXPath.applicationPhysicalPath.Length));
					sourcePath = sourcePath.Replace(directorySeparatorChar, altDirectorySeparatorChar);
					break;

				default:
					throw new NotSupportedException();
			}

			return sourcePath;
		}

		public static string NormalizePathPart(string pathPart)
		{
			if (pathPart == null)
				throw new ArgumentNullException("pathPart");

			// Only prepares the text, with no classification and no host mapping, so the fragment
			// need not lie under the application.
			string normalizedPathPart = PreparePath(pathPart);

			return normalizedPathPart;
		}

		public static string MapPath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			// Requires a hosted environment; the result depends on the host's mapping. Mono maps
			// only "/" separators, and only within a request: outside one an application-relative
			// path is taken from the application's folder.
			string virtualPath = path.Replace(directorySeparatorChar, altDirectorySeparatorChar);
			string physicalPath = HostingEnvironment.MapPath(virtualPath);
			if (physicalPath == null && HostingEnvironment.IsHosted)
			{
				string appRelativePath = VirtualPathUtility.ToAppRelative(virtualPath);
				if (appRelativePath == "~" || appRelativePath.StartsWith("~/", StringComparison.Ordinal))
					physicalPath = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath,
						appRelativePath.TrimStart('~', altDirectorySeparatorChar).Replace(altDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar));
			}
			return physicalPath;
		}

		/// <summary>
		/// A physical path with the separators of the prepared form ("\"), to be compared with the
		/// application's folder; unchanged on Windows.
		/// </summary>
		private static string ToInternalSeparators(string physicalPath)
		{
			return physicalPath.Replace(System.IO.Path.DirectorySeparatorChar, directorySeparatorChar);
		}

		/// <summary>
		/// On Linux a physical path has no drive letter and starts with a separator like a site
		/// path; it is told by lying in the application's folder.
		/// </summary>
		private static bool IsUnixPhysicalPath(string path)
		{
			// Always false on Windows or when no application folder is known; requiring either an
			// exact match or the folder followed by '\' keeps a sibling such as "/var/app2" from
			// counting as part of "/var/app".
			if (System.IO.Path.DirectorySeparatorChar != altDirectorySeparatorChar || applicationPhysicalPath == null)
				return false;

			string preparedPath = path.Replace(altDirectorySeparatorChar, directorySeparatorChar);
			return preparedPath.Equals(applicationPhysicalPath, StringComparison.Ordinal)
				|| preparedPath.StartsWith(applicationPhysicalPath + directorySeparatorString, StringComparison.Ordinal);
		}
        #endregion
        #endregion
        #region Equality

        /// <summary>
        /// Two instances are equal when their source paths resolve to the same disk path, ignoring
        /// case; a null or non-BXPath argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            BXPath otherPath = obj as BXPath;
            if ((null == otherPath) && (null != this))
                return false;

            return BXPath.Equals(this.sourcePath, otherPath.sourcePath);
        }

        public override int GetHashCode()
        {
            // Hashes the disk location without case, as Equals compares, so equal paths hash
            // alike.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(BXPath.ToPhysicalPath(this.sourcePath) ?? string.Empty);
        }

        public static bool operator == (BXPath a, BXPath b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if ((((object)a) == null) || ((object)b) == null)
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(BXPath a, BXPath b)
        {
            return !(a == b);
        }
        #endregion
        #region Statics
        /// <summary>
        /// Null and empty count as equal; otherwise both strings are normalized and mapped to disk,
        /// so with folder "C:\site" the strings "~/img" and "C:\site\img" are equal. Mapping errors
        /// surface here, such as NotSupportedException for a relative path leading outside the
        /// application.
        /// </summary>
        public static bool Equals(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) && string.IsNullOrEmpty(path2))
                return true;

            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return false;

            string physicalPath1 = BXPath.ToPhysicalPath(path1);
            string physicalPath2 = BXPath.ToPhysicalPath(path2);

            return string.Equals(physicalPath1, physicalPath2, StringComparison.InvariantCultureIgnoreCase);
        }

        #region Path separator chars

        /// <summary>
        /// Always '\', the internal separator, whatever System.IO.Path.DirectorySeparatorChar is on
        /// this platform.
        /// </summary>
        public static char DirectorySeparatorChar
		{
			get
			{
				return BXPath.directorySeparatorChar;
			}
		}

		public static char AltDirectorySeparatorChar
		{
			get
			{
				return BXPath.altDirectorySeparatorChar;
			}
		}

		#endregion

		#region Uri

		/// <summary>
		/// Needs a current request; the trailing '/' is removed, so an application at the site root
		/// gives "".
		/// </summary>
		public static string VirtualRootPath
		{
			get
			{
				return TrimEnd(HttpContext.Current.Request.ApplicationPath);
			}
		}

		#endregion

		#region Physical application folder

		public static string AppPath
		{
			get
			{
				// Recomputed on every read by normalizing the host's folder as a physical path.
				return NormalizePath(HttpRuntime.AppDomainAppPath);
			}
		}

		#endregion

		#region Common

		public static bool IsPage(string path)
		{
			// Null or empty gives false; only surrounding whitespace is ignored and no
			// normalization is done.
			if (string.IsNullOrEmpty(path))
				return false;

			path = path.Trim();
			return pageRegex.IsMatch(path);
		}

		public static bool IsDirectory(string path)
		{
			// Maps the path to disk first, so virtual forms are tested at their physical location;
			// exceptions from ToPhysicalPath propagate.
			path = BXPath.ToPhysicalPath(path);
			return Directory.Exists(path);
		}

		/// <summary>
		/// Joins parts in the same way as the BXPath constructors but returns the normalized
		/// string: ("~", "img", null, "a.png") gives "~/img/a.png".
		/// </summary>
		public static string Combine(params string[] path)
		{
			StringBuilder combinedPath = new StringBuilder();
			foreach(string pathItem in path)
				if (!string.IsNullOrEmpty(pathItem))
				{
					if (combinedPath.Length > 0)
						combinedPath.Append(BXPath.directorySeparatorString);
					combinedPath.Append(pathItem);
				}

			return BXPath.NormalizePath(combinedPath.ToString());
		}

		/// <summary>
		/// Unlike FileExtension, drops the leading dot: "b.aspx" gives "aspx", and a path without
		/// an extension gives "".
		/// </summary>
		public static string GetExtension(string path)
		{
			string extension = System.IO.Path.GetExtension(path);
			if (!string.IsNullOrEmpty(extension))
				extension = extension.TrimStart('.');
			return extension;
		}

		public static string ToPhysicalPath(string path)
		{
			string normalizedPath = BXPath.NormalizePath(path);

			string physicalPath = null;

			BXPathType pathType = GetPathTypeInternal(normalizedPath);
			// A physical result of NormalizePath is returned as it is; any other form is mapped by
			// the host, which can give null.
			if (pathType == BXPathType.Physical)
			{
				physicalPath = normalizedPath;
			}
			else
			{
				physicalPath = MapPath(normalizedPath);
			}

			return physicalPath;
		}

		public static string ToVirtualRelativePath(string path)
		{
			string normalizedPath = BXPath.NormalizePath(path);

			string virtualPath = null;

			BXPathType pathType = GetPathTypeInternal(normalizedPath);
			if (pathType == BXPathType.VirtualRelative)
			{
				virtualPath = normalizedPath;
			}
			else if (pathType == BXPathType.VirtualAbsolute)
			{
				// Reached for site paths that NormalizePath could not place under the application
				// folder; they are matched against the current request's application path instead,
				// so with "/shop", "\shop\x.aspx" becomes "~/x.aspx".
				string appPath = TrimEnd(NormalizePathPart(HttpContext.Current.Request.ApplicationPath));
				string appPathWithSlash = string.Format(@"{0}{1}", appPath, BXPath.directorySeparatorChar);
				if (normalizedPath.StartsWith(appPathWithSlash, System.StringComparison.InvariantCultureIgnoreCase))
				{
					normalizedPath = string.Format(@"~{0}{1}", altDirectorySeparatorChar, normalizedPath.Substring(appPathWithSlash.Length));
				}
				else
					throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Path.Exception.SpecifiedVirtualPathDoesNotBelongToApplication"));

				virtualPath = normalizedPath;
			}
			else if (pathType == BXPathType.Physical)
			{
				// A physical path under the application folder becomes "~" plus the rest; any
				// other physical path throws NotSupportedException.
				if (ToInternalSeparators(normalizedPath).StartsWith(applicationPhysicalPath, StringComparison.InvariantCultureIgnoreCase))
				{
					virtualPath = string.Format(@"~{0}", normalizedPath.Substring(applicationPhysicalPath.Length));
				}
				else
					throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Path.Exception.SpecifiedPhysicalPathDoesNotBelongToApplication"));
			}
			else
				throw new NotSupportedException();

			// Every result leaves with '/' separators.
			virtualPath = virtualPath.Replace(directorySeparatorChar, altDirectorySeparatorChar);
			return virtualPath;
		}

		public static string ToVirtualAbsolutePath(string path)
		{
			// With the application at "/shop", "~/img/a.png" becomes "/shop/img/a.png".
			return VirtualPathUtility.ToAbsolute(
				ToVirtualRelativePath(path)).Replace(directorySeparatorChar, altDirectorySeparatorChar);
		}

		public static string ToRelativePath(string path)
		{
			string virtualRelativePath = ToVirtualRelativePath(path);

			// Drops the "~/" prefix, so "~/img/a.png" gives "img/a.png", and the root "~" gives
			// "".
			if (virtualRelativePath.StartsWith(string.Format("~{0}", altDirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
				virtualRelativePath = virtualRelativePath.Substring(2);
			else if (virtualRelativePath.Equals("~", StringComparison.InvariantCultureIgnoreCase))
				virtualRelativePath = "";

			return virtualRelativePath;
		}

		public static string ToUri(string path, bool appendHost)
		{
			string uri = ToVirtualAbsolutePath(path);
			if (appendHost)
			{
				// Prefixes the scheme and the authority (host plus any non-default port) of the
				// current request's URL, so a current request is needed.
				uri = string.Format("{0}://{1}{2}", HttpContext.Current.Request.Url.Scheme, HttpContext.Current.Request.Url.Authority, uri);
			}
			return uri;
		}

		/// <summary>
		/// Процедура расщепляет путь на две части, одна из которых гарантированно существует
		/// </summary>
		public static bool BreakExistingPath(string path, ref string dir, ref string entity)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			string normalizedPath = NormalizePath(path);
			string physicalPath = ToPhysicalPath(normalizedPath);

			// The path must exist on disk; if it does not, the method returns false and leaves dir
			// and entity as they were.
			bool isFile = false;
			if (File.Exists(physicalPath))
				isFile = true;
			else if (Directory.Exists(physicalPath))
				isFile = false;
			else
				return false;

			// A file splits at the last separator of the normalized path, so "~/img/a.png" gives
			// "~/img" and "a.png"; a directory is returned whole as dir, with an empty entity.
			if (isFile)
			{
				int directorySeparatorCharIndex = normalizedPath.LastIndexOfAny(new char[] { BXPath.directorySeparatorChar, BXPath.altDirectorySeparatorChar });
				if (directorySeparatorCharIndex < 0)
				{
					// Without any separator, entity is the argument exactly as passed, not its
					// normalized form.
					dir = string.Empty;
					entity = path;
				}
				else
				{
					dir = normalizedPath.Substring(0, directorySeparatorCharIndex).Trim();
					entity = normalizedPath.Substring(directorySeparatorCharIndex + 1).Trim();
				}
			}
			else
			{
				dir = normalizedPath;
				entity = string.Empty;
			}

			return true;
		}

		public static bool BreakPath(string path, ref string dir, ref string entity)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			// Splits without touching the disk, using the application-relative form: "~/img/a.png"
			// gives "~/img" and "a.png", and "~/a.png" gives "~" and "a.png".
			string virtualPath = ToVirtualRelativePath(path);

			// The application root has nothing to split, so false is returned and both outputs
			// stay unchanged.
			if (string.IsNullOrEmpty(virtualPath) || virtualPath == "~")
				return false;

			int directorySeparatorCharIndex = virtualPath.LastIndexOfAny(new char[] { BXPath.directorySeparatorChar, BXPath.altDirectorySeparatorChar });
			if (directorySeparatorCharIndex < 0)
			{
				dir = string.Empty;
				entity = virtualPath;
			}
			else
			{
				dir = virtualPath.Substring(0, directorySeparatorCharIndex).Trim();
				entity = virtualPath.Substring(directorySeparatorCharIndex + 1).Trim();
			}

			return true;
		}

		public static string GetDirectory(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			string entity = null;
			// The path parameter doubles as BreakPath's dir output, so the parent comes back in
			// "~/..." form; the root has no parent and throws InvalidOperationException.
			if (!BreakPath(path, ref path, ref entity))
			{
				throw new InvalidOperationException(BXLoc.GetModuleMessage("main", "Path.Exception.CouldNotGetParentFolder"));
			}
			return path;
		}

		#endregion
		#endregion
		#region Properties

		public static string NameValidationRegexString
		{
			get { return BXPath.srNameValidationRegexString; }
		}

        #endregion
    }

    /// <summary>
    /// Thrown by PreparePath for invalid characters; the protected constructor lets the exception
    /// be deserialized.
    /// </summary>
    [Serializable]
    public class BXInvalidPathException : Exception
    {
        public BXInvalidPathException() { }
        public BXInvalidPathException(string message) : base(message) { }
        public BXInvalidPathException(string message, Exception inner) : base(message, inner) { }
        protected BXInvalidPathException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
