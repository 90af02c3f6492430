using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.Compilation;
using System.Web.Configuration;
using System.IO;

using Nordenex;
using Nordenex.IO;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Js;
using System.Configuration;
using Nordenex.Modules;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Use this class to obtain and save general settings.
	/// </summary>
	[BXMessageReceiver]
	public static class BXConfigurationUtility
	{
		/// <summary>
		/// This encoding is used by default for reading and saving files.
		/// </summary>
		public static readonly Encoding DefaultEncoding = Encoding.UTF8;

		/// <summary>
		/// Класс содержит константы конфигурации и методы для работы с ними.
		/// </summary>
		public static class Constants
		{
			/// <summary>
			/// Максимальное кол-во редактируемых полей формы
			/// </summary>
			public const int MaxFieldQuantity = 50;

			/// <summary>
			/// Папка пользовательских типов
			/// </summary>
			public const string CustomTypesFolder = "~/nordenex/customtypes/";
			/// <summary>
			/// Префикс имени таблицы определенного пользовательского типа
			/// </summary>
			public const string CtsTablePrefix = "b_cts_";
			/// <summary>
			/// Префикс имени таблицы всех пользовательских типов
			/// </summary>
			public const string CtmTablePrefix = "b_ctm_";
			/// <summary>
			/// Псевдоним таблицы дополнительных полей
			/// </summary>
			public const string CustomTableAlias = "Properties";
			/// <summary>
			/// Псевдоним таблицы определенного пользовательского типа
			/// </summary>
			public const string CtsTableAlias = "S";
			/// <summary>
			/// Псевдоним таблицы всех пользовательских типов
			/// </summary>
			public const string CtmTableAlias = "M";
			/// <summary>
			/// Значение по умолчанию
			/// </summary>
			public const string DefaultValue = "default";

			/// <summary>
			/// Стиль админки по умолчанию.
			/// </summary>
			public const string AdminTheme = ".default";
			/// <summary>
			/// Корневая папка темы админки.
			/// </summary>
			public static string AdminThemeRoot
			{
				get
				{
					// The theme folder is ".default", so the result is the application root plus
					// "nordenex/themes/.default/"; ToAbsolute needs a running web application to
					// resolve "~".
					return VirtualPathUtility.ToAbsolute(RootPath + "themes/" + AdminTheme + "/");
				}
			}

			// Localization
			/// <summary>
			/// Настройка, указывающая на то, осуществляется ли локализация сайта.
			/// </summary>
			public static bool LocalizationMode
			{
				get
				{
					// Outside a request, such as a background thread or startup code, there is no
					// request to read, so localization is reported as off.
					if (HttpContext.Current == null || HttpContext.Current.Request == null)
						return false;

					// Any value of the "localizationmode" request parameter, even an empty one,
					// turns the mode on; only its absence turns it off.
					return HttpContext.Current.Request["localizationmode"] != null;
				}
			}

			/// <summary>
			/// имя файла с картами сайта
			/// </summary>
			public const string SitemapMenuName = "top";

			/// <summary>
			/// параметр режима вывода
			/// </summary>
			public const string IsDesignMode = "isdesignmode";
			/// <summary>
			/// параметр режима вывода
			/// </summary>
			public const string BackUrlAdmin = "back_url_admin";
			/// <summary>
			/// параметр режима вывода
			/// </summary>
			public const string BackUrlPub = "back_url_pub";
			/// <summary>
			/// параметр режима вывода
			/// </summary>
			public const string BackUrl = "back_url";

			/// <summary>
			/// расширения файлов, используемых как образы
			/// </summary>
			public readonly static string[] ImageFilesExt = new string[4] { "gif", "jpg", "png", "bmp" };

			/// <summary>
			/// расширения файлов, используемых как страницы
			/// </summary>
			public readonly static string[] PageFilesExt = new string[3] { "html", "master", "aspx" };
			/// <summary>
			/// расширения файлов сайта
			/// </summary>
			public readonly static string[] HtmlFilesExt = new string[5] { "aspx", "html", "htm", "master", "ascx" };

			/// <summary>
			/// текстовые расширения файлов
			/// </summary>
			public readonly static string[] TxtFilesExt = new string[6] { "txt", "config", "xml", "cs", "css", "menu" };
			/// <summary>
			/// расширение файлов меню
			/// </summary>
			public const string MenuFileExt = "menu";
			/// <summary>
			/// страница по умолчанию при заходе в папку
			/// </summary>
			public const string DefaultPage = "default.aspx";

			/// <summary>
			/// папка кеша файлов
			/// </summary>
			public const string FileCachePath = "upload/.filecache";

			#region Pathes

			/// <summary>
			/// системная папка nordenex
			/// </summary>
			public const string RootPath = "~/nordenex/";
			/// <summary>
			/// папка шаблонов
			/// </summary>
			public const string TemplatesFolderPath = "~/nordenex/templates/";
			/// <summary>
			/// имя файла таблицы стилей
			/// </summary>
			public const string SiteStyleFileName = "styles.css";
			/// <summary>
			/// имя файла таблицы стилей шаблона
			/// </summary>
			public const string TemplateStyleFileName = "template_styles.css";
			/// <summary>
			/// имя файла шаблона
			/// </summary>
			public const string TemplateFileName = "template.master";

			/// <summary>
			/// папка шаблона по умолчанию
			/// </summary>
			public const string DefaultTemplate = ".default";
			/// <summary>
			/// имя требуемого бинарного файла шаблона
			/// </summary>
			public const string TemplateRequisiteID = "Requisite";

			/// <summary>
			/// Относительный путь к каталогу модуля.
			/// </summary>
			/// <remarks>Формат строки: "~/nordenex/modules/{0}/"</remarks>
			public const string ModulePath = "~/nordenex/modules/{0}/";

			/// <summary>
			/// Путь к папке компонентов.
			/// </summary>
			public const string ComponentsFolder = "~/nordenex/components/";

			/// <summary>
			/// Место расположения обработчиков для публичной части.
			/// </summary>
			public static string PublicHandlersVirtualPath { get { return sPublicHandlersVirtualPath; } }
			/// <summary>
			/// Built once from RootPath, giving "~/nordenex/handlers/".
			/// </summary>
			private readonly static string sPublicHandlersVirtualPath = RootPath + "handlers/";

			/// <summary>
			/// Место расположения обработчиков для административной части.
			/// </summary>
			public static string AdminHandlersVirtualPath { get { return sAdminHandlersVirtualPath; } }
			/// <summary>
			/// Built once from RootPath, giving "~/nordenex/admin/handlers/".
			/// </summary>
			private readonly static string sAdminHandlersVirtualPath = RootPath + "admin/handlers/";
			#endregion

			#region Component Constants
			public const string ComponentContainerId = "BX_COMPONENT_CONTAINER";
			public const string ComponentCachePrefix = "BX_COMPONENT_CACHE_";

			public const string ComponentDefaultImage = RootPath + "images/component.gif";

			public const string DirectoryBrowserControl = RootPath + "controls/Main/DirectoryBrowser.ascx";
			public const string DirectoryBrowserHandler = RootPath + "handlers/Main/DirectoryBrowser.ashx";
			public const string ImageResizerHandler     = RootPath + "handlers/Main/ImageResizer.ashx";

			private static string _errorHref = null;
			public static string ErrorHref
			{
				get
				{
					// The alert text is localized and encoded on first use and then shared by
					// every later request, so the language of the first caller is the one kept.
					if (_errorHref == null)
					{
						_errorHref = String.Format("javascript:alert('{0}');", BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Constant.Alert.ComponentHasBeenAdjustedIncorrectly")));
					}
					return _errorHref;
				}
			}

			private static readonly string srShowModeParamName = "nordenex_show_mode";
			public static string ShowModeParamName { get { return srShowModeParamName; } }
			#endregion
		}

		private static HttpServerUtility _Server = null;
		/// <summary>
		/// Текущий сервер.
		/// </summary>
		public static string ServerName
		{
			get
			{
				// The server object is taken from the first request that reads this and reused
				// afterwards; with no request and none stored yet, an empty string is returned.
				if (_Server == null && HttpContext.Current != null)
					_Server = HttpContext.Current.Server;

				if (_Server != null)
					return _Server.MachineName;

				return String.Empty;
			}
		}

		private static bool? isInstallMode = null;
		/// <summary>
		/// Returns true, if Nordenex is installing.
		/// </summary>
		public static bool IsInstallMode
		{
			get
			{
				// The install check reads web.config only once per application domain; later
				// changes to the file are not seen until it restarts.
				if (!isInstallMode.HasValue)
				{
					try
					{
						BXWebConfig config = new BXWebConfig();
						config.Load(BXPath.MapPath("~/web.config"));
						// Install mode means the "BXConnectionString" entry holds the literal
						// "STUB", compared without regard to case.
						isInstallMode = "STUB".Equals(config.ConnectionStrings["BXConnectionString"], StringComparison.InvariantCultureIgnoreCase);
					}
					catch
					{
						// A web.config that is missing or cannot be read is treated as an install
						// in progress.
						isInstallMode = true;
					}
				}

				return isInstallMode.Value;
			}
		}

		/// <summary>
		/// Gets current mode.
		/// </summary>
		/// <param name="mode"></param>
		/// <returns></returns>
		public static string GetShowModeParamValue(BXShowMode mode)
		{
			string param = null;
			switch (mode)
			{
				case BXShowMode.View:
					param = srShowModeParamValueView;
					break;
				case BXShowMode.Editor:
					param = srShowModeParamValueEdit;
					break;
				case BXShowMode.Configurator:
					param = srShowModeParamValueConfigure;
					break;
				default:
					// Only the three single modes map to a parameter value; combined flags such as
					// NonView, or any other value, throw.
					throw new InvalidOperationException(String.Format("'{0}' is unknown mode!", mode));
			}

			return param;
		}

		private static readonly string srShowModeParamValueView = "view";
		private static readonly string srShowModeParamValueEdit = "edit";
		private static readonly string srShowModeParamValueConfigure = "configure";

		private static readonly object showModeKey = new object();
		/// <summary>
		/// Gets or sets a value indicating current mode.
		/// </summary>
		public static BXShowMode ShowMode
		{
			get { return GetShowMode(null); }
			internal set { SetShowMode(value); }
		}

		/// <summary>
		/// Gets current page mode. If no path is specified the HttpContext.Current.Request.Path is used to determine path.
		/// </summary>
		/// <param name="appRelativePath"></param>
		/// <returns></returns>
		public static BXShowMode GetShowMode(string appRelativePath)
		{
			HttpContext context = HttpContext.Current;
			if (context == null)
				return BXShowMode.View;

			BXPrincipal user = context.User as BXPrincipal;
			// Anonymous users and requests outside the platform's own principal always get View,
			// and nothing is cached or stored in session for them.
			if (user == null || !user.Identity.IsAuthenticated)
				return BXShowMode.View;

			// The current page's mode is worked out once per request; SetShowMode and ResetShowMode
			// overwrite this cached value.
			if (String.IsNullOrEmpty(appRelativePath) && context.Items.Contains(showModeKey))
				return (BXShowMode)context.Items[showModeKey];

			BXShowMode? showMode = null;
			// A path passed in by the caller is a one-off query, so its result is never written
			// back to session.
			bool customized = !String.IsNullOrEmpty(appRelativePath);

			if (!customized)
				appRelativePath = context.Request.AppRelativeCurrentExecutionFilePath ?? String.Empty;

			// System pages under "~/nordenex/" always render in View, whatever the request or
			// session asks for.
			bool viewSystemFiles = appRelativePath.StartsWith("~/nordenex/", StringComparison.OrdinalIgnoreCase);
			if (viewSystemFiles)
				showMode = BXShowMode.View;

			if (!showMode.HasValue)
			{
				string param;
				// The query string is checked before the form; an unrecognized value in the query
				// string still lets a valid form value win.
				for (int i = 0; i < 2; i++)
				{
					if (i == 0)
						param = context.Request.QueryString[BXConfigurationUtility.Constants.ShowModeParamName];
					else
						param = context.Request.Form[BXConfigurationUtility.Constants.ShowModeParamName];

					if (!String.IsNullOrEmpty(param))
					{
						// Values must match "configure", "edit" or "view" exactly, with case
						// counted.
						if (String.Equals(GetShowModeParamValue(BXShowMode.Configurator), param, StringComparison.Ordinal))
							showMode = BXShowMode.Configurator;
						else if (String.Equals(GetShowModeParamValue(BXShowMode.Editor), param, StringComparison.Ordinal))
							showMode = BXShowMode.Editor;
						else if (String.Equals(GetShowModeParamValue(BXShowMode.View), param, StringComparison.Ordinal))
							showMode = BXShowMode.View;

						if (showMode.HasValue)
							break;
					}
				}
			}

			bool found = false;
			if (!showMode.HasValue)
			{
				// With no valid request parameter, the mode last stored in this user's session is
				// used.
				if (context.Session != null)
				{
					object savedValue = context.Session[BXConfigurationUtility.Constants.ShowModeParamName];
					if (savedValue != null && savedValue is BXShowMode)
					{
						showMode = (BXShowMode)savedValue;
						found = true;
					}
				}
			}

			// If nothing else decides it, the mode falls back to View.
			if (!showMode.HasValue)
				showMode = BXShowMode.View;

			if (!customized)
				context.Items[showModeKey] = showMode.Value;
			// Only a freshly chosen mode for the current, non-system page is saved to session, so
			// an explicit parameter persists across later requests.
			if ((found == false) && (customized == false) && (viewSystemFiles == false) &&
				(context.Session != null))
				context.Session[BXConfigurationUtility.Constants.ShowModeParamName] = showMode.Value;

			return showMode.Value;
		}

		internal static void SetShowMode(BXShowMode showMode)
		{
			HttpContext context = HttpContext.Current;
			// Setting the mode already cached for this request does nothing, which also skips the
			// session write.
			if (context == null || (context.Items.Contains(showModeKey) && showMode == (BXShowMode)context.Items[showModeKey]))
				return ;

			context.Items[showModeKey] = showMode;
			if (context.Session != null)
				context.Session[BXConfigurationUtility.Constants.ShowModeParamName] = showMode;
		}

		[BXEventListener("Nordenex.Security.BXAuthentication.SignIn")]
		public static void ProcessUserSignInEvent(BXCommand command)
		{
			// The attribute binds the method to the sign-in event, and the action name is checked
			// again so that other commands are ignored.
			if (command != null && String.Equals(command.Action, "Nordenex.Security.BXAuthentication.SignIn", StringComparison.Ordinal))
			{
				ResetShowMode();
			}
		}

		[BXEventListener("Nordenex.Security.BXAuthentication.SignOut")]
		public static void ProcessUserSignOutEvent(BXCommand command)
		{
			if (command != null && String.Equals(command.Action, "Nordenex.Security.BXAuthentication.SignOut", StringComparison.Ordinal))
			{
				ResetShowMode();
			}
		}

		/// <summary>
		/// A sign-in or sign-out forces View for the rest of the request and removes the stored
		/// mode, so the next request begins from View.
		/// </summary>
		private static void ResetShowMode()
		{
			if (HttpContext.Current == null)
				return;

			HttpContext.Current.Items[showModeKey] = BXShowMode.View;
			if (HttpContext.Current.Session != null)
				HttpContext.Current.Session.Remove(BXConfigurationUtility.Constants.ShowModeParamName);
		}

		/// <summary>
		/// Gets a value indicating whether the current mode is not the view mode.
		/// </summary>
		public static bool IsDesignMode { get { return (ShowMode & BXShowMode.NonView) != 0; } }


		private static object SqlDebugModeKey = new object();

		/// <summary>
		/// Returns true, if sql statistics gathering flag is on and user is administrator.
		/// </summary>
		public static bool IsSqlStatisticsMode
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null) return false;
				if (context.Handler == null) return false;
				// The result is computed once per request and stored in the request items.
				if (!context.Items.Contains(SqlDebugModeKey))
				{
					bool? debugMode = null;
					// Statistics can only be on when session holds "AllowSqlStatistics" set to
					// true; the "sql_stats" query parameter then overrides the stored
					// "GatherSqlStatistics" flag, with "Y" on and any other value off.
					if (context.Session != null && object.Equals(context.Session["AllowSqlStatistics"], true))
					{
						try
						{
							string query = context.Request.QueryString["sql_stats"];
							if (query != null)
								debugMode = query == "Y";
						}
						catch
						{
						}
						if (!debugMode.HasValue)
							debugMode = object.Equals(context.Session["GatherSqlStatistics"], true);
					}
					// Add throws if the key already exists; the Contains check above keeps this
					// the first write for the request.
					HttpContext.Current.Items.Add(SqlDebugModeKey, debugMode == true);
					return debugMode == true;
				}
				else
				{
					return (bool)HttpContext.Current.Items[SqlDebugModeKey];
				}
			}

			set
			{
				// Setting needs a current request with a session; both session flags and the
				// per-request cache are overwritten together.
				HttpContext.Current.Session["GatherSqlStatistics"] = value;
				HttpContext.Current.Session["AllowSqlStatistics"] = value;
				HttpContext.Current.Items[SqlDebugModeKey] = value;
			}
		}

		/// <summary>
		/// Gets current module path.
		/// </summary>
		/// <param name="moduleId"></param>
		/// <returns>module path</returns>
		public static string GetModulePath(string moduleId)
		{
			if (String.IsNullOrEmpty(moduleId))
				throw new ArgumentException("Is not defined!", "moduleId");

			// An id of "main" gives "~/nordenex/modules/main/".
			return String.Format(Constants.ModulePath, moduleId);
		}

		/// <summary>
		/// Настройки окружения - глобальные параметры, влияющие на работу системы.
		/// </summary>
		public static class Options
		{

			/// <summary>
			/// Язык программирования: C# или VBNet.
			/// </summary>
			public static string ProgrammingLanguage
			{
				// The trailing "C#" also covers a stored null.
				get { return BXOptionManager.GetOptionString("main", "ProgrammingLanguage", "C#") ?? "C#"; }
				set { BXOptionManager.SetOptionString("main", "ProgrammingLanguage", value); }
			}

			/// <summary>
			/// Определяет id контрола, отвечающего за заполнение основных областей контента в редакторе (по умолчанию: "BXContent")
			/// </summary>
			public static string MainContentPlaceholderID
			{
				get { return BXOptionManager.GetOptionString("main", "EditorMainContentPlaceHolder", "BXContent") ?? "BXContent"; }
				set { BXOptionManager.SetOptionString("main", "EditorMainContentPlaceHolder", value); }
			}

			private static bool? handle404;
			/// <summary>
			/// Gets or sets a value indicating whether handling of 404 error page will be done.
			/// </summary>
			public static bool Handle404
			{
				get
				{
					if (!handle404.HasValue)
						handle404 = BXOptionManager.GetOptionString("main", "Handle404", "Y") != "F";

					return handle404.Value;
				}
				set
				{
					handle404 = value;
					BXOptionManager.SetOptionString("main", "Handle404", value ? "Y" : "F");
					// Turning handling on at run time attaches the 404 hooks to the current
					// application instance; turning it off leaves them attached, and they check
					// this flag on every call.
					if (value && HttpContext.Current != null)
						Nordenex.Services.BXError404Manager.EnsureEventHandlers(HttpContext.Current.ApplicationInstance);
				}
			}

			/// <summary>
			/// Gets or sets full assembly-qualified name of type inherited from Nordenex.UI.BXPublicPage.
			/// </summary>
			public static string PageBaseClass
			{
				get
				{
					string pageBase = BXOptionManager.GetOptionString("main", "PageBaseClass", "");
					if (BXStringUtility.IsNullOrTrimEmpty(pageBase))
						return (ProcessAssemblyQualifiedName(typeof(BXPublicPage).AssemblyQualifiedName));

					pageBase = ProcessAssemblyQualifiedName(pageBase);
					return pageBase;
				}
				set
				{
					BXOptionManager.SetOptionString("main", "PageBaseClass", value);
				}
			}

			private static string ProcessAssemblyQualifiedName(string name)
			{
				int index = name.IndexOf(',');
				// With no comma, or a comma as the last character, the name is returned unchanged.
				if (index < 0 || index + 1 == name.Length)
					return name;
				index = name.IndexOf(',', index + 1);
				if (index < 0)
					return name;

				return name.Remove(index);
			}

			private static bool? renderComponents;
			/// <summary>
			/// Gets or sets a value either the components will be rendered or not.
			/// </summary>
			public static bool RenderComponents
			{
				get
				{
					if (!renderComponents.HasValue)
					{
						renderComponents = BXOptionManager.GetOptionString("main", "RenderComponents", "Y") != "F";
					}

					return renderComponents.Value;
				}
				set
				{
					renderComponents = value;
					BXOptionManager.SetOptionString("main", "RenderComponents", value ? "Y" : "F");
				}
			}

			private static bool? handleStandardSefExceptions;
			/// <summary>
			/// Gets or sets a value indicating whether standard SEF exceptions are handled.
			/// </summary>
			public static bool HandleStandardSefExceptions
			{
				get
				{
					if (!handleStandardSefExceptions.HasValue)
						handleStandardSefExceptions = BXOptionManager.GetOptionString("main", "HandleStandardSefExceptions", "Y") != "F";

					return handleStandardSefExceptions.Value;
				}
				set
				{
					handleStandardSefExceptions = value;
					BXOptionManager.SetOptionString("main", "HandleStandardSefExceptions", value ? "Y" : "F");
				}
			}

			/// <summary>
			/// Настройки окружения пользовательского профиля
			/// </summary>
			public static class User
			{
				public static int AvatarMaxSizeKB
				{
					// Negative stored values are read as 0, and negative values are stored as 0;
					// the default is 100.
					get { return Math.Max(0, BXOptionManager.GetOptionInt("main", "AvatarMaxSizeKB", 100)); }
					set { BXOptionManager.SetOptionInt("main", "AvatarMaxSizeKB", Math.Max(0, value)); }
				}

				public static int AvatarMaxWidth
				{
					get { return Math.Max(0, BXOptionManager.GetOptionInt("main", "AvatarMaxWidth", 100)); }
					set { BXOptionManager.SetOptionInt("main", "AvatarMaxWidth", Math.Max(0, value)); }
				}

				public static int AvatarMaxHeight
				{
					get { return Math.Max(0, BXOptionManager.GetOptionInt("main", "AvatarMaxHeight", 100)); }
					set { BXOptionManager.SetOptionInt("main", "AvatarMaxHeight", Math.Max(0, value)); }
				}
			}
		}
		/// <summary>
		/// Calculates the days left.
		/// </summary>
		/// <param name="left">Gets days left.</param>
		/// <returns></returns>
		public static bool Reminder(out int left)
		{
			return BXHashAdminManager.CalcLeft(out left);
		}
	}
}
