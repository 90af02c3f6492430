using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Services
{
	/// <summary>
	/// Messages from the language files (<see cref="BXResourceFile"/>) for the request's locale.
	/// The files lie under ~/nordenex/lang/{locale}/:
	/// a module's messages in "modules/{module id in lower case}.lang";
	/// the messages of a page, a control or a named file under ~/nordenex in the same path below
	/// the locale folder plus ".lang", e.g. ~/nordenex/admin/Settings.aspx reads
	/// ~/nordenex/lang/en/admin/Settings.aspx.lang (a path outside ~/nordenex is taken from the
	/// application root). A key missing for the locale is looked up for the default locale.
	/// </summary>
	public static class BXLoc
	{
		private const string LangRoot = "~/nordenex/lang/";
		private const string SystemRoot = "~/nordenex/";
		private const string FileExtension = ".lang";
		private const string LocaleParameter = "lang";
		private const string SessionLocaleKey = "BXLoc.Locale";
		/// <summary>
		/// The language id that is used when the database names no default language.
		/// </summary>
		private const string FallbackLocale = "en";

		private static readonly object CurrentLocaleKey = new object();
		private static readonly Regex localeValidation = new Regex("^[a-z]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private static readonly object sync = new object();
		private static Dictionary<string, BXResourceFile> files = new Dictionary<string, BXResourceFile>(StringComparer.OrdinalIgnoreCase);
		private static string defaultLocale;
		private static List<string> activeLocales;

		#region Locales

		/// <summary>
		/// Id of the default language (the b_Language row marked Default).
		/// </summary>
		public static string DefaultLocale
		{
			get
			{
				lock (sync)
				{
					EnsureLanguages();
					return defaultLocale;
				}
			}
		}

		/// <summary>
		/// Language id of the current request, as <see cref="HandlePostAcquireRequestState"/> chose it;
		/// the default language outside a request or before that.
		/// </summary>
		public static string CurrentLocale
		{
			get
			{
				HttpContext context = HttpContext.Current;
				string locale = context != null ? context.Items[CurrentLocaleKey] as string : null;
				return locale ?? DefaultLocale;
			}
		}

		/// <summary>
		/// Forgets the languages and the loaded files, so that they are read again.
		/// </summary>
		public static void RefreshLoc()
		{
			lock (sync)
			{
				defaultLocale = null;
				activeLocales = null;
				foreach (BXResourceFile file in files.Values)
					file.Dispose();
				files.Clear();
			}
		}

		/// <summary>
		/// Chooses the request's locale once the session is available: the "lang" parameter when it
		/// names an active language (remembered in the session), else the one remembered in the
		/// session, else the language of the current site.
		/// </summary>
		public static void HandlePostAcquireRequestState(object sender, EventArgs e)
		{
			HttpApplication application = sender as HttpApplication;
			HttpContext context = application != null ? application.Context : HttpContext.Current;
			if (context == null || BXConfigurationUtility.IsInstallMode)
				return;

			string locale = context.Request.QueryString[LocaleParameter];
			if (IsActiveLocale(locale))
			{
				if (context.Session != null)
					context.Session[SessionLocaleKey] = locale;
			}
			else
			{
				locale = context.Session != null ? context.Session[SessionLocaleKey] as string : null;
				if (!IsActiveLocale(locale))
				{
					BXSite site = BXSite.Current;
					locale = site != null ? site.LanguageId : null;
				}
			}

			if (!string.IsNullOrEmpty(locale))
				context.Items[CurrentLocaleKey] = locale;
		}

		private static bool IsActiveLocale(string locale)
		{
			if (string.IsNullOrEmpty(locale))
				return false;
			lock (sync)
			{
				EnsureLanguages();
				return activeLocales.Exists(delegate(string id) { return string.Equals(id, locale, StringComparison.OrdinalIgnoreCase); });
			}
		}

		/// <summary>
		/// Reads the languages once; while the site is being installed there is no database yet.
		/// </summary>
		private static void EnsureLanguages()
		{
			if (defaultLocale != null)
				return;

			// While the list is read, the fallback stands in, so that a message wanted on the way
			// (e.g. for an error of the query) does not read the list again.
			List<string> locales = new List<string>();
			activeLocales = locales;
			defaultLocale = FallbackLocale;
			if (BXConfigurationUtility.IsInstallMode)
				return;

			string locale = null;
			try
			{
				foreach (BXLanguage language in BXLanguage.GetList(null, null))
				{
					if (language.Active)
						locales.Add(language.Id);
					if (language.Default && locale == null)
						locale = language.Id;
				}
			}
			catch
			{
				defaultLocale = null;
				activeLocales = null;
				throw;
			}
			defaultLocale = locale ?? FallbackLocale;
		}

		#endregion

		#region Messages

		/// <summary>
		/// A message of the module for the current locale; the key itself when it is missing.
		/// </summary>
		public static string GetModuleMessage(string moduleId, string key)
		{
			return GetModuleMessage(moduleId, key, false);
		}

		/// <summary>
		/// A message of the module for the current locale; when it is missing, null if nullIfMissing
		/// is set, otherwise the key.
		/// </summary>
		public static string GetModuleMessage(string moduleId, string key, bool nullIfMissing)
		{
			return GetMessageFromFile(CurrentLocale, GetModuleFilePath(moduleId), key, nullIfMissing);
		}

		/// <summary>
		/// A message of the module for the given locale; the key itself when it is missing.
		/// </summary>
		public static string GetModuleMessage(string locale, string moduleId, string key)
		{
			return GetMessageFromFile(locale, GetModuleFilePath(moduleId), key, false);
		}

		/// <summary>
		/// A message of the language file of a virtual path (without ".lang"), e.g.
		/// "~/nordenex/modules/Main/Modules"; the key itself when it is missing.
		/// </summary>
		public static string GetMessage(string virtualPath, string key)
		{
			return GetMessageFromFile(CurrentLocale, virtualPath, key, false);
		}

		/// <summary>
		/// A message of the control's (page's, master page's) language file; the key itself when it
		/// is missing.
		/// </summary>
		public static string GetMessage(TemplateControl control, string key)
		{
			return GetMessage(CurrentLocale, control, key, false);
		}

		/// <summary>
		/// A message of the control's language file for the given locale; when it is missing, null if
		/// nullIfMissing is set, otherwise the key.
		/// </summary>
		public static string GetMessage(string locale, TemplateControl control, string key, bool nullIfMissing)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			return GetMessageFromFile(locale, control.AppRelativeVirtualPath, key, nullIfMissing);
		}

		private static string GetModuleFilePath(string moduleId)
		{
			if (string.IsNullOrEmpty(moduleId))
				throw new ArgumentNullException("moduleId");

			return SystemRoot + "modules/" + moduleId.ToLowerInvariant();
		}

		private static string GetMessageFromFile(string locale, string virtualPath, string key, bool nullIfMissing)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			string message = null;
			if (!string.IsNullOrEmpty(virtualPath))
			{
				message = FindMessage(locale, virtualPath, key);
				string fallback = DefaultLocale;
				if (message == null && !string.Equals(locale, fallback, StringComparison.OrdinalIgnoreCase))
					message = FindMessage(fallback, virtualPath, key);
			}

			return message ?? (nullIfMissing ? null : key);
		}

		private static string FindMessage(string locale, string virtualPath, string key)
		{
			// Only letters make a locale, so a locale cannot lead out of the language folder.
			if (string.IsNullOrEmpty(locale) || !localeValidation.IsMatch(locale))
				return null;

			string path = virtualPath;
			if (path.StartsWith(SystemRoot, StringComparison.OrdinalIgnoreCase))
				path = path.Substring(SystemRoot.Length - 1);
			else if (path.StartsWith("~/", StringComparison.Ordinal))
				path = path.Substring(1);
			if (!path.StartsWith("/", StringComparison.Ordinal))
				path = "/" + path;
			// Outside a hosted application there are no language files.
			string physicalPath = BXPath.MapPath(LangRoot + locale.ToLowerInvariant() + path + FileExtension);
			if (physicalPath == null)
				return null;

			lock (sync)
			{
				BXResourceFile file;
				if (files.TryGetValue(physicalPath, out file))
					file.Reload();
				else
					files.Add(physicalPath, file = new BXResourceFile(physicalPath));

				string message;
				return file.TryGetValue(key, out message) ? message : null;
			}
		}

		#endregion
	}
}
