/*
 * Serves as the main module's handler for framework commands, which it answers by the name each
 * command carries. ReceiveMessage is the single entry point: it matches command.Action against the
 * names subscribed by the class attributes and writes results back into the command. It builds the
 * admin menu tree, registers the password-recovery mail event type, supplies search-filter
 * metadata and lists modules that have global settings. The public panel is filled in two phases
 * that share one section list: CreateMenu ensures the panel menus exist, and PopulateMenu later
 * finds them and fills their popups, throwing when an expected menu is missing. File-manager admin
 * items use ids of the form "main_fileman_" plus a URL-encoded path, built one directory level at
 * a time from BXSecureIO listings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI;
using Nordenex.UI.Popup;

namespace Nordenex.Main
{
	/// <summary>
	/// Each attribute subscribes the module to one named event. ReceiveMessage compares
	/// command.Action against these same strings, so renaming one on either side stops its handler
	/// from running.
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXPublicPanel.PopulateMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "main")]
	[BXModuleAsEventListener("Nordenex.Search.ProvideFilter", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXPublicPanel.CreateMenu", "main")]
	public class BXMain : BXModule
	{
		/// <summary>
		/// Used for message lookup, for modulePath and as ModuleId. The sub-menu branch compares it
		/// ordinally, so case matters there: "main" would not match.
		/// </summary>
		private const string moduleId = "Main";

		/// <summary>
		/// Prefix of every file-manager admin item id. A folder's id is this prefix, an underscore
		/// and the URL-encoded lowercase path. The root item uses the encoded "~".
		/// </summary>
		public static string FileManagerMenuItemId { get { return "main_fileman"; } }
		/// <summary>
		/// Prefix of the global-settings parent item. Each child id appends an underscore and the
		/// URL-encoded result key of one subscribed module.
		/// </summary>
		public static string ModuleGlobalSettingsMenuItemId { get { return "main_glo_settings"; } }
		/// <summary>
		/// Delegates to the static GetModuleId so instance and static callers see the same value.
		/// </summary>
		public override string ModuleId { get { return GetModuleId(); } }
		//-----------------------------------------------------------------------
		#region Message Lid support
		private static readonly string modulePath = string.Format("~/nordenex/modules/{0}/", GetModuleId());
		#endregion Message Lid support

		#region public static class GetModuleId
		/// <summary>
		/// Получить определение модуля.
		/// </summary>
		/// <returns>Определение модуля.</returns>
		public static string GetModuleId() { return moduleId; }
		#endregion public static class GetModuleId

		#region public static class GetModuleMessage
		/// <summary>
		/// Получить сообщение из языкового файла модуля.
		/// </summary>
		/// <param name="key">Ключ сообщения.</param>
		/// <returns>Строка сообщения.</returns>
		public static string GetModuleMessage(string key)
		{
			// Shorthand for the default language file with no HTML encoding.
			return GetModuleMessage(null, key, false);
		}
		/// <summary>
		/// Получить сообщение из языкового файла модуля.
		/// </summary>
		/// <param name="key">Ключ сообщения.</param>
		/// <param name="encode">Необходимо ли кодировать HTML.</param>
		/// <returns>Строка сообщения.</returns>
		public static string GetModuleMessage(string key, bool encode)
		{
			// Like the key-only overload, but it can HTML-encode the text.
			return GetModuleMessage(null, key, encode);
		}
		/// <summary>
		/// Получить сообщение из языкового файла модуля.
		/// </summary>
		/// <param name="file">Имя языкового файла.</param>
		/// <param name="key">Ключ сообщения.</param>
		/// <returns>Строка сообщения.</returns>
		public static string GetModuleMessage(string file, string key)
		{
			// Reads from a named language file without encoding.
			return GetModuleMessage(file, key, false);
		}
		/// <summary>
		/// Получить сообщение из языкового файла модуля.
		/// </summary>
		/// <param name="file">Имя языкового файла.</param>
		/// <param name="key">Ключ сообщения.</param>
		/// <param name="encode">Необходимо ли кодировать HTML.</param>
		/// <returns>Строка сообщения.</returns>
		public static string GetModuleMessage(string file, string key, bool encode)
		{
			// An empty key is rejected the same way as a null one, both with
			// ArgumentNullException.
			if (System.String.IsNullOrEmpty(key))
				throw new System.ArgumentNullException("key");
			
			// Without a file name the message comes from the module's default language file; with
			// one, from that file under modulePath, e.g. "~/nordenex/modules/Main/" + file.
			string message = String.IsNullOrEmpty(file)
				? BXLoc.GetModuleMessage(moduleId, key)
				: BXLoc.GetMessage(modulePath + file, key);
			// With encode set, markup characters are escaped. For example, "<b>" becomes
			// "&lt;b&gt;".
			if (encode)
				message = HttpUtility.HtmlEncode(message);
			return message;
		}
		#endregion public static class GetModuleMessage

		#region public static class Name
		/// <summary>
		/// Имя модуля.
		/// </summary>
		public override string Name { get { return GetMessage("Module.Name"); } }
		#endregion public static class Name

		#region public static class Description
		/// <summary>
		/// Описание модуля.
		/// </summary>
		public override string Description { get { return GetMessage("Module.Description"); } }
		#endregion public static class Description

		#region public static void ReceiveMessage(BXCommand command)
		/// <summary>
		/// Принимает команды.
		/// </summary>
		/// <param name="command">Команда.</param>
		public override void ReceiveMessage(BXCommand command)
		{
			// The "OpenSections" parameter is optional; without it an empty array is passed. The
			// whole menu is still built, but the global-settings children and the file-manager
			// subtree depend on the open sections. The result is stored under this type's full
			// name.
			if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
			{
				string[] arOpenSections;
				if (command.Parameters.ContainsKey("OpenSections"))
					arOpenSections = (string[]) command.Parameters["OpenSections"];
				else
					arOpenSections = new string[0];
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, GetAdminMenu(arOpenSections)));
			}
			
			//Обработчики почтовых событий
			if (string.Equals(command.Action, "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", StringComparison.OrdinalIgnoreCase))
			{
				// Declares the "PasswordRecovery" mail event type owned by this module and binds
				// it to the event "Nordenex.Main.PasswordRecovery". NameLid and DescriptionLid
				// hold message keys, not text.
				BXMailEventType eventType1 = new BXMailEventType("PasswordRecovery");
				BXMailEventTypeManager.Register(eventType1);
				eventType1.ModuleId = ModuleId;
				eventType1.NameLid = "EventType.PasswordRecovery.Name";
				eventType1.DescriptionLid = "EventType.PasswordRecovery.Description";
				eventType1.Events.Add("Nordenex.Main.PasswordRecovery");
					
				// Registration has no payload; Ok only signals that this module took part.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok));
			}
			
			// Answers the global-options broadcast with the localized module name.
			// GetModuleGlobalSettings uses that text as the menu caption.
			if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsSubscribe", StringComparison.InvariantCultureIgnoreCase))
			{
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, Name));
			}
			// Returns the path of the user control that edits this module's global options.
			if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsEdit", StringComparison.InvariantCultureIgnoreCase))
			{
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, "~/nordenex/modules/main/Options.ascx"));
			}
			// The four checks above are independent ifs. This chain makes the panel, filter and
			// sub-menu handlers exclusive with each other, but since every action string differs,
			// at most one branch of the whole method runs per command.
			if (string.Equals(command.Action, "Nordenex.Modules.BXPublicPanel.CreateMenu", StringComparison.InvariantCultureIgnoreCase))
				CreateMenu(command);
			else if (string.Equals(command.Action, "Nordenex.Modules.BXPublicPanel.PopulateMenu", StringComparison.InvariantCultureIgnoreCase))
				PopulateMenu(command);
			else
			{
				//Обработчики фильтров
				if (string.Equals(command.Action, "Nordenex.Search.ProvideFilter", StringComparison.InvariantCultureIgnoreCase))
				{
					// Describes a static-page search filter. The id and module id are lowercase
					// "main", unlike ModuleId.
					BXParamsBag<string> ht = new BXParamsBag<string>();
					BXCommandResult result = new BXCommandResult(BXCommandResultType.Ok, ht);
					ht.Add("id", "main");
					ht.Add("name", GetMessage("Filter.Static"));
					ht.Add("systemName", GetMessage("Filter.Static"));
					ht.Add("moduleId", "main");
					// The key is the current result count, so it differs from every key already
					// present only when those keys are also counts. For example, with two results
					// already present it is "2".
					command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
				}
				else if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", StringComparison.OrdinalIgnoreCase))
				{
					//Какому модулю адресовано сообщение
					string moduleId = command.Parameters.ContainsKey("moduleId") ? (string) command.Parameters["moduleId"] : null;
					// Case-sensitive ordinal comparison. A missing "moduleId" parameter gives
					// null, which never equals ModuleId, so no result is added.
					if (string.CompareOrdinal(moduleId, ModuleId) == 0)
					{
						// The item id selects which submenu to build. It is the id of the admin
						// item being expanded.
						string itemId = command.Parameters.ContainsKey("itemId") ? (string) command.Parameters["itemId"] : null;
						
						//Какое подменю необходимо построить
						BXAdminMenuItemCollection collection = new BXAdminMenuItemCollection();
						// File-manager ids carry an encoded path after the prefix and underscore.
						// For example, "main_fileman_docs" gives Substring(13) = "docs", which is
						// then URL-decoded.
						if (itemId.StartsWith(FileManagerMenuItemId, StringComparison.InvariantCulture))
						{
							// Reads the user with 'as' and fails with InvalidOperationException
							// when the current user is not a BXPrincipal.
							BXPrincipal principal = HttpContext.Current.User as BXPrincipal;
							if (principal == null)
								throw new InvalidOperationException("Could not find current user!");
							// Without FileManage the collection stays empty, but an Ok result with
							// that empty collection is still returned.
							if (principal.IsCanOperate("FileManage"))
							{
								string decodedSrcPath = HttpUtility.UrlDecode(itemId.Substring(FileManagerMenuItemId.Length + 1));
								DirectoryList2Menu(decodedSrcPath, collection);
							}
						}
						else if (itemId.StartsWith(ModuleGlobalSettingsMenuItemId, StringComparison.InvariantCulture))
						{
							// A null or empty answer from GetModuleGlobalSettings leaves the
							// collection unchanged.
							BXAdminMenuItem[] arItems = GetModuleGlobalSettings();
							if (arItems != null && arItems.Length > 0)
							{
								collection.AddRange(arItems);
							}
						}
						
						// A result is added for every request addressed to this module, even when
						// no submenu matched the item id.
						command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, collection));
					}
				}
			}
		}
		#endregion public static void ReceiveMessage(BXCommand command)

		#region private static class CreateMenu
		/// <summary>
		/// Создание элементов панели.
		/// </summary>
		private static void CreateMenu(BXCommand command)
		{
			//Текущий каталог
			string dir = BXPath.ToVirtualRelativePath(Path.GetDirectoryName(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath));
			// App-relative path of the executing page; dir above is its directory. Both are
			// converted to virtual relative form before the permission checks.
			string fileName = BXPath.ToVirtualRelativePath(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath);
			
			// A direct cast, so a user that is not a BXPrincipal throws InvalidCastException here.
			BXPrincipal principal = (BXPrincipal)HttpContext.Current.User;

			//Текущий список секций
			BXCommandResult cr;
			// The sender must place the section list in CommandResultDictionary under
			// "SectionList". The three checks separate a missing key, a null result and a null
			// list; a result of another type fails the cast instead.
			if (!command.CommandResultDictionary.TryGetValue("SectionList", out cr))
				throw new InvalidOperationException("Could not find section list!");
			if (cr == null)
				throw new InvalidOperationException("Result for section list is not defined!");
			BXPublicPanelMenuSectionList sectionList = (BXPublicPanelMenuSectionList)cr.Result;
			if (sectionList == null)
				throw new InvalidOperationException("Section list is not defined!");

			//Подготовка групп меню
			if (principal.IsCanOperateFile(dir, "WriteExecutable") || principal.IsCanOperateFile(dir, "WriteDirectory"))
			{
				// Each Edit block looks up the Edit section with the flag set before ensuring its
				// menu. PopulateMenu later finds these menus by entry and throws for some of them
				// when they are absent.
				BXPublicPanelPopulator.FindMenuSection(BXPublicPanelMenuSectionEntry.Edit, sectionList, true);
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.EditCreate, BXShowMode.All, sectionList);
			}

			// Modify appears when the page itself is writable or when new folders may be created
			// in its directory.
			if (principal.IsCanOperateFile(fileName, "WriteExecutable") || principal.IsCanOperateFile(dir, "WriteDirectory"))
			{
				BXPublicPanelPopulator.FindMenuSection(BXPublicPanelMenuSectionEntry.Edit, sectionList, true);
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.EditModify, BXShowMode.All, sectionList);
			}

			// Access rights may come from either the directory or the page; PopulateMenu adds an
			// item for each that holds.
			if (principal.IsCanOperateFile(dir, "Security") || principal.IsCanOperateFile(fileName, "Security"))
			{
				BXPublicPanelPopulator.FindMenuSection(BXPublicPanelMenuSectionEntry.Edit, sectionList, true);
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.EditAccess, BXShowMode.NonView, sectionList);
			}

			// Delete needs write access to the page file itself, and is shown in every mode except
			// View.
			if (principal.IsCanOperateFile(fileName, "WriteExecutable"))
			{
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.EditDelete, BXShowMode.NonView, sectionList);
			}

			// The Template menu, in Configurator mode only, is for users who may manage product
			// settings. PopulateMenu fills it under the same permission.
			if (principal.IsCanOperate("ProductSettingsManage"))
			{
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.ComponentGeneralTemplate, BXShowMode.Configurator, sectionList);
			}

			// The Cache menu is ensured under the same CacheControl check that PopulateMenu uses
			// before it requires the menu.
			if (principal.IsCanOperate("CacheControl"))
			{
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.CacheGeneralCache, BXShowMode.All, sectionList);
			}

			// The Debug menu needs an authenticated user with SystemMaintenance, mirroring the
			// condition PopulateMenu uses.
			if (principal.Identity.IsAuthenticated && principal.IsCanOperate("SystemMaintenance"))
			{
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.Debug, BXShowMode.Configurator, sectionList);
			}

			// For any authenticated user the User section gets account and logout menus.
			// PopulateMenu requires the logout menu for every authenticated user.
			if (BXPrincipal.Current.Identity.IsAuthenticated)
			{
				BXPublicPanelPopulator.FindMenuSection(BXPublicPanelMenuSectionEntry.User, sectionList, true);
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.UserAccount, BXShowMode.All, sectionList);
				BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.UserLogout, BXShowMode.All, sectionList);
			}

			//Элементы Редактирование
			Page page = HttpContext.Current.CurrentHandler as Page;
			// When the handler is a Page whose file the user may write, the Component menu is
			// ensured and its existing popup items are removed, so it starts empty for this
			// request.
			if (page != null && BXPrincipal.Current.IsCanOperateFile(page.AppRelativeVirtualPath, "WriteExecutable"))
			{
				BXPublicPanelMenu menu = BXPublicPanelPopulator.EnsureMenu(BXPublicPanelMenuEntry.ComponentGeneralComponent, BXShowMode.Configurator, sectionList);
				if (menu.PopupMenu != null)
					menu.PopupMenu.Controls.Clear();
			}
		}
		#endregion private static class CreateMenu

		#region private static class PopulateMenu
		/// <summary>
		/// Заполняет элементы меню
		/// </summary>
		private static void PopulateMenu(BXCommand command)
		{
			// Both checks throw HttpException, so this method cannot run outside a web request.
			HttpContext context = HttpContext.Current;
			if (context == null)
				throw new HttpException("Could not find context!");
			HttpRequest request = HttpContext.Current.Request;
			if (request == null)
				throw new HttpException("Could not find request!");
			
			//Текущий Url
			string currentUrl = BXSefUrlManager.CurrentUrl.PathAndQuery;
			
			//Текущий режим отображения
			BXShowMode showMode;
			{
				// The show mode must be passed as a parameter. It is unboxed from object, so a
				// value of another type throws.
				string KEY = "ShowMode";
				object o;
				if (!command.Parameters.TryGetValue(KEY, out o))
					throw new InvalidOperationException(String.Format("Could not find '{0}' in command parameters!", KEY));
				showMode = (BXShowMode)o;
			}
			
			//Список секций
			BXCommandResult cr;
			// The same "SectionList" contract as in CreateMenu, with the same three distinct
			// failures.
			if (!command.CommandResultDictionary.TryGetValue("SectionList", out cr))
				throw new InvalidOperationException("Could not find section list!");
			if (cr == null)
				throw new InvalidOperationException("Result for section list is not defined!");
			BXPublicPanelMenuSectionList sectionList = (BXPublicPanelMenuSectionList)cr.Result;
			if (sectionList == null)
				throw new InvalidOperationException("Section list is not defined!");

			// The app-relative path of the executing file; BreakPath splits it into the directory
			// and the bare file name.
			string filePath = BXPath.ToVirtualRelativePath(request.AppRelativeCurrentExecutionFilePath);

			string parentPath = null;
			string shortFileName = null;
			string query = HttpContext.Current.Request.QueryString.ToString();
			
			BXPath.BreakPath(filePath, ref parentPath, ref shortFileName);
			
			// Builds an app-relative return URL from currentUrl. With app path "/shop" and URL
			// "/shop/news/?id=5", five characters are removed, leaving "/news/?id=5", and then "~"
			// gives "~/news/?id=5". With app path "/", the leading slash is removed and put back
			// before "~". Only the lengths are compared, not the prefix text.
			StringBuilder sbRetUrl = new StringBuilder(currentUrl);
			
			string appPath = request.ApplicationPath;
			if (!string.IsNullOrEmpty(appPath)
				&& sbRetUrl.Length >= appPath.Length)
				sbRetUrl.Remove(0, appPath.Length);

			if (sbRetUrl.Length == 0 || sbRetUrl[0] != '/')
				sbRetUrl.Insert(0, '/');
			sbRetUrl.Insert(0, '~');
			
			//Определяем возможные действия
			BXPrincipal principal = (BXPrincipal)HttpContext.Current.User;
			
			// canOperateInDir allows new folders in the parent directory; canOperateInFile allows
			// new pages there. canOperateOnFile allows editing this page, and isWritableDir comes
			// from BXSecureIO for the parent directory.
			bool canOperateInDir = principal.IsCanOperateFile(parentPath, "WriteDirectory");
			bool canOperateInFile = principal.IsCanOperateFile(parentPath, "WriteExecutable");
			bool canOperateOnFile = principal.IsCanOperateFile(filePath, "WriteExecutable");
			bool isWritableDir = BXSecureIO.CheckWriteDirectory(parentPath);	
			
			//Пункты меню
			BXPublicPanelMenu menu;
			// Reused for each menu below; each block either takes the menu's existing popup or
			// creates and attaches a new one.
			BXPopupMenuV2 popupMenu;

			// The Create menu must already exist; the next lines throw if the lookup finds
			// nothing.
			if (canOperateInFile)
			{
				menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.EditCreate, sectionList);
				if (menu == null)
					throw new InvalidOperationException("Could not find menu 'Create'!");
				popupMenu = menu.PopupMenu;
				if (popupMenu == null)
				{
					// The chained assignment attaches the new popup to the menu and keeps a local
					// reference for adding items.
					menu.PopupMenu = popupMenu = new BXPopupMenuV2();
				}

				if (canOperateInFile)
				{
					BXPopupMenuItem menuPatElement = new BXPopupMenuItem();
					menuPatElement.ID = "menuItemPageInDialog";
					popupMenu.AddItem(menuPatElement);
					
					menuPatElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.CreatePage");
					menuPatElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.CreatePage");
					menuPatElement.IconCssClass = "panel-new-file";
					// In String.Format, the doubled braces produce literal JavaScript object
					// braces around the dialog sizes. An empty parentPath yields "path=" with no
					// value.
					menuPatElement.ClientClickScript =							
							String.Format(@"jsPopup.ShowDialog('{0}?path={1}',{{'min_width':'655', 'min_height':'384', 'width':'655', 'height':'390' }})",
								VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/NewPageWizard.aspx"),
								!string.IsNullOrEmpty(parentPath) ? HttpUtility.UrlEncode(parentPath) : string.Empty);	
				}

				if (canOperateInFile)
				{
					// A new folder needs both rights: creating pages and creating directories in
					// the parent.
					if (canOperateInDir)
					{
						BXPopupMenuItem menuNewFolder = new BXPopupMenuItem();
						menuNewFolder.ID = "menuItemFolder";
						popupMenu.AddItem(menuNewFolder);
						
						menuNewFolder.Text = GetModuleMessage("Main.PopupMenuItem.Text.CreateFolder");
						menuNewFolder.Title = GetModuleMessage("Main.PopupMenuItem.Title.CreateFolder");
						menuNewFolder.IconCssClass = "panel-new-folder";
						menuNewFolder.ClientClickScript =
							String.Format(@"jsPopup.ShowDialog('{0}?path={1}',{{'min_width':'655', 'min_height':'384', 'width':'655', 'height':'390' }})",
								VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/NewFolderWizard.aspx"),
								!string.IsNullOrEmpty(parentPath) ? HttpUtility.UrlEncode(parentPath) : string.Empty);				
					}
				}

				// The separator and the "In control panel" submenu appear only in Editor or
				// Configurator mode.
				if (showMode == BXShowMode.Editor || showMode == BXShowMode.Configurator)
					popupMenu.AddItem(new BXPopupMenuSeparator());

				if (showMode == BXShowMode.Editor || showMode == BXShowMode.Configurator)
				{
					BXPopupMenuItemContainer submenu = new BXPopupMenuItemContainer();
					submenu.ID = "menuItemGotoCp";
					
					submenu.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
					popupMenu.AddItem(submenu);

					if (canOperateInFile)
					{
						BXPopupMenuItem pageElement = new BXPopupMenuItem();
						pageElement.ID = "menuItemPage";
						submenu.Items.Add(pageElement);
						
						pageElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.CreatePage");
						pageElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.CreatePage");
						pageElement.IconCssClass = "panel-new-file";
						// The inner Format builds the admin editor URL with the URL-encoded
						// default encoding name and back_url set to the encoded raw URL. The whole
						// URL is then JavaScript-encoded to sit inside the single-quoted argument.
						pageElement.ClientClickScript =
							String.Format(@"jsUtils.Redirect(arguments, '{0}')",
								 BXJSUtility.Encode(
									String.Format(@"{0}?path={1}&encoding={2}&new=&{3}={4}&showsaved=",
										BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
										!string.IsNullOrEmpty(parentPath) ? HttpUtility.UrlEncode(parentPath) : string.Empty,
										HttpUtility.UrlEncode(BXConfigurationUtility.DefaultEncoding.WebName),
										"back_url",
										HttpUtility.UrlEncode(request.RawUrl))));
					}
					
					if (canOperateInDir)
					{
						if (canOperateInFile)
						{
							BXPopupMenuItem folderElement = new BXPopupMenuItem();
							folderElement.ID = "menuItemGotoCpFolder";
							submenu.Items.Add(folderElement);
							
							folderElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.CreateFolder");
							folderElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.CreateFolder");
							folderElement.IconCssClass = "panel-new-folder";
							folderElement.ClientClickScript =
								String.Format(@"jsUtils.Redirect(arguments, '{0}?{1}={2}')",
									VirtualPathUtility.ToAbsolute("~/nordenex/admin/FileManNewFolder.aspx"),
									"back_url",
									BXJSUtility.Encode(HttpUtility.UrlEncode(request.RawUrl)));
						}
					}
				}

				// Inside this block the first popup item is the create-page dialog, so clicking
				// the menu button itself runs it.
				menu.PopupMenuItemIndexForDefaultAction = 0;
			}

			// Unlike Create, a missing Modify menu is not an error; every Modify block below is
			// then skipped. menu keeps this value through the following blocks.
			menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.EditModify, sectionList);
			if (canOperateOnFile && menu != null)
			{
				popupMenu = menu.PopupMenu;
				if (popupMenu == null)
				{
					menu.PopupMenu = popupMenu = new BXPopupMenuV2();
				}

				BXPopupMenuItem element = new BXPopupMenuItem();
				element.ID = "menuItemPageInEditor";
				popupMenu.AddItem(element);
				
				element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyPageInVisualEditor");
				element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageInVisualEditor");
				element.IconCssClass = "panel-edit-visual";
				// query is URL-encoded and then JavaScript-encoded, and returnUrl is the
				// "~"-prefixed URL built above.
				element.ClientClickScript = 
					String.Format(@"jsPopup.ShowDialog('{0}?path={1}&query={2}&returnUrl={3}',  {{'min_width':'775', 'min_height':'570', 'width':'775', 'height':'570', 'resize':'false' }})",
						VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/VisualPageEditor.aspx"),
						HttpUtility.UrlEncode(filePath),
						BXJSUtility.Encode(HttpUtility.UrlEncode(query)),
						HttpUtility.UrlEncode(sbRetUrl.ToString()));
				// The source-code editor opens the same dialog in PlainText mode, and only in
				// Configurator mode.
				if (showMode == BXShowMode.Configurator)
				{
					element = new BXPopupMenuItem();
					element.ID = "menuItemPageCode";
					popupMenu.AddItem(element);
					
					element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyPageSourceCode");
					element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageSourceCode");
					element.IconCssClass = "panel-edit-php";
					element.ClientClickScript = 
						String.Format(@"jsPopup.ShowDialog('{0}?vpe_mode=PlainText&path={1}&query={2}&returnUrl={3}',  {{'min_width':'780', 'min_height':'570', 'width':'780', 'height':'570', 'resize':'false' }})",
							VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/VisualPageEditor.aspx"),
							HttpUtility.UrlEncode(filePath),
							BXJSUtility.Encode(HttpUtility.UrlEncode(query)),
							HttpUtility.UrlEncode(sbRetUrl.ToString()));
				}
				popupMenu.AddItem(new BXPopupMenuSeparator());
				
				element = new BXPopupMenuItem();
				element.ID = "menuItemPageProperties";
				popupMenu.AddItem(element);
				
				element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyPageProperties");
				element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageProperties");
				element.IconCssClass = "panel-file-props";
				element.ClientClickScript = 
					String.Format(@"jsPopup.ShowDialog('{0}?path={1}&query={2}',  {{ }})",
						VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/PageSettings.aspx"),
						HttpUtility.UrlEncode(filePath),
						BXJSUtility.Encode(HttpUtility.UrlEncode(query)));					
			}
			// Folder properties are offered in the Modify popup whenever the parent directory is
			// writable, even when the page itself is not.
			if (menu != null)
			{
				if (isWritableDir)
				{
					popupMenu = menu.PopupMenu;
					if (popupMenu == null)
					{
						menu.PopupMenu = popupMenu = new BXPopupMenuV2();
					}
					
					BXPopupMenuItem folderElement = new BXPopupMenuItem();
					folderElement.ID = "menuItemFolderProperties";
					popupMenu.AddItem(folderElement);
					
					folderElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyFolderProperties");
					folderElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyFolderProperties");
					folderElement.IconCssClass = "panel-folder-props";
					folderElement.ClientClickScript = 
						String.Format(@"jsPopup.ShowDialog('{0}?path={1}&query={2}', {{}})", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/FolderSettings.aspx"),
						HttpUtility.UrlEncode(parentPath),
						BXJSUtility.Encode(HttpUtility.UrlEncode(query)));
				}
			}
			// Outside View mode, a separator and a control-panel submenu are appended to Modify.
			// Page entries need canOperateOnFile, and the folder entry needs isWritableDir, so the
			// submenu can be left empty.
			if (menu != null && showMode != BXShowMode.View)
			{
				popupMenu = menu.PopupMenu;
				if (popupMenu == null)
				{
					menu.PopupMenu = popupMenu = new BXPopupMenuV2();
				}

				popupMenu.AddItem(new BXPopupMenuSeparator());

				BXPopupMenuItemContainer submenu = new BXPopupMenuItemContainer();
				submenu.ID = "menuModifyPopupGotoCp";
				
				submenu.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
				popupMenu.AddItem(submenu);

				if (canOperateOnFile)
				{
					BXPopupMenuItem element = new BXPopupMenuItem();
					element.ID = "menuModifyPopupGotoCpPageInEditor";
					submenu.Items.Add(element);
					
					element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyPageInVisualEditor");
					element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageInVisualEditor");
					element.IconCssClass = "panel-edit-visual";
					element.ClientClickScript =
						String.Format(@"jsUtils.Redirect(arguments, '{0}')",
							 BXJSUtility.Encode(
								String.Format(@"{0}?path={1}&{2}={3}&showsaved=",
									BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
									HttpUtility.UrlEncode(filePath),
									"back_url",
									HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl))));
					
					if (showMode == BXShowMode.Configurator)
					{
						element = new BXPopupMenuItem();
						element.ID = "menuModifyPopupGotoCpPageCode";
						submenu.Items.Add(element);
						
						element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyPageSourceCode");
						element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageSourceCode");
						element.IconCssClass = "panel-edit-php";
						element.ClientClickScript =
							String.Format(@"jsUtils.Redirect(arguments, '{0}')",
								 BXJSUtility.Encode(
									String.Format(@"{0}?path={1}&{2}={3}&editor=text&showsaved=",
										BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
										HttpUtility.UrlEncode(filePath),
										"back_url",
										HttpUtility.UrlEncode(request.RawUrl))));
					}
					
					element = new BXPopupMenuItem();
					element.ID = "menuModifyPopupGotoCpPageProperties";
					submenu.Items.Add(element);
					
					element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyPageProperties");
					element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageProperties");
					element.IconCssClass = "panel-file-props";
					element.ClientClickScript =
						String.Format(@"jsUtils.Redirect(arguments, '{0}?path={1}&{2}={3}&tabIndex=1&showsaved=')",
							VirtualPathUtility.ToAbsolute("~/nordenex/admin/FileManEdit.aspx"),
							HttpUtility.UrlEncode(filePath),
							"back_url",
							BXJSUtility.Encode(HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl)));
				}

				if (isWritableDir)
				{
					BXPopupMenuItem folderElement = new BXPopupMenuItem();
					folderElement.ID = "menuModifyPopupGotoCpFolderProperties";
					submenu.Items.Add(folderElement);
					
					folderElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyFolderProperties");
					folderElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyFolderProperties");
					folderElement.IconCssClass = "panel-folder-props";
					folderElement.ClientClickScript =
						String.Format(@"jsUtils.Redirect(arguments, '{0}?path={1}', {{}})",
							VirtualPathUtility.ToAbsolute("~/nordenex/admin/FileManFolderSettings.aspx"),
							HttpUtility.UrlEncode(parentPath));
				}
			}
			// The menu button's default action is set to the first popup item only when at least
			// one item exists.
			if (menu != null && menu.PopupMenu != null && menu.PopupMenu.ItemCount > 0)
				menu.PopupMenuItemIndexForDefaultAction = 0;

			// The Cache menu is required under the same permission with which CreateMenu ensured
			// it.
			if (principal.IsCanOperate("CacheControl"))
			{
				menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.CacheGeneralCache, sectionList);
				if (menu == null)
					throw new InvalidOperationException("Could not find menu 'Cache'!");
				
				popupMenu = menu.PopupMenu;
				if (popupMenu == null)
				{
					menu.PopupMenu = popupMenu = new BXPopupMenuV2();
				}

				BXPopupMenuItem item = new BXPopupMenuItem();
				item.ID = "menuItemRefreshComponentCaches";
				popupMenu.AddItem(item);
				
				item.Text = GetModuleMessage("Main.PopupMenuItem.Text.RefreshComponentsCache");
				item.Title = GetModuleMessage("Main.PopupMenuItem.Title.RefreshComponentsCache");
				item.IconCssClass = "panel-comp-cache";
				// Runs on the server when the item is clicked. It broadcasts the refresh command
				// and then redirects to the current URL so the page reloads afterwards.
				item.ClientClickEventHandler = delegate(object sender, EventArgs e)
					{
						BXCommand command1 = new BXCommand("Nordenex.Main.BXPublicPanel.RefreshComponentCache");
						command1.Send();											
						
						HttpContext.Current.Response.Redirect(BXSefUrlManager.CurrentUrl.ToString());
					};


				item = new BXPopupMenuItem();
				item.ID = "menuItemRegreshMenuCaches";
				popupMenu.AddItem(item);
				
				item.Text = GetModuleMessage("Main.PopupMenuItem.Text.RefreshMenuCache");
				item.Title = GetModuleMessage("Main.PopupMenuItem.Title.RefreshMenuCache");
				item.IconCssClass = "panel-comp-cache";
				// Same pattern as the component-cache item, but it broadcasts the menu-cache
				// refresh command.
				item.ClientClickEventHandler = delegate(object sender, EventArgs e)
					{
						BXCommand command1 = new BXCommand("Nordenex.Main.BXPublicPanel.RefreshMenuCache");
						command1.Send();						
						
						HttpContext.Current.Response.Redirect(BXSefUrlManager.CurrentUrl.ToString());					};

				menu.PopupMenuItemIndexForDefaultAction = 0;
			}
			
			// The site and template are read once and used only by the Template menu block.
			BXSite site = BXSite.Current;
			string template = BXSite.CurrentTemplate;
			if (showMode == BXShowMode.Configurator && principal.IsCanOperate("ProductSettingsManage"))
			{
				menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.ComponentGeneralTemplate, sectionList);
				if (menu == null)
					throw new InvalidOperationException("Could not find menu 'Template'!");
				
				popupMenu = menu.PopupMenu;
				if (popupMenu == null)
				{
					menu.PopupMenu = popupMenu = new BXPopupMenuV2();
				}
				
				string styleFile;
				// The site styles item needs a current template and view access to its styles.css.
				if (!string.IsNullOrEmpty(template))
				{
					styleFile = BXPath.Combine("~/nordenex/templates/", template, "styles.css");
					if (BXSecureIO.CheckView(styleFile))
					{
						BXPopupMenuItem element = new BXPopupMenuItem();
						element.ID = "menuItemEditSiteStyles";
						popupMenu.AddItem(element);
						
						element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifySiteStyles");
						element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifySiteStyles");
						element.IconCssClass = "panel-edit-text";
						element.ClientClickScript =
							String.Format(@"jsPopup.ShowDialog('{0}?id={1}&StylesheetEditorMode=SiteStyle', {{ }})",
								VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/stylesheeteditor.aspx"),
								template);
					}
				}

				if (!string.IsNullOrEmpty(template))
				{
					// The template styles item likewise needs view access to template_styles.css.
					styleFile = BXPath.Combine("~/nordenex/templates/", template, "template_styles.css");
					if (BXSecureIO.CheckView(styleFile))
					{
						BXPopupMenuItem element = new BXPopupMenuItem();
						element.ID = "menuItemEditTemplateStyles";
						popupMenu.AddItem(element);
						
						element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyTemplateStyle");
						element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyTemplateStyle");
						element.IconCssClass = "panel-edit-text";
						element.ClientClickScript =
							String.Format(@"jsPopup.ShowDialog('{0}?id={1}&StylesheetEditorMode=TemplateStyle', {{ }})",
								VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/stylesheeteditor.aspx"),
								template,
								BXPageAsDialogBehaviour.QueryStringParameterName );
					}
				}
				// The control-panel submenu needs admin access. The separator is added only when a
				// template is set, because only then can the style items come before it.
				if (principal.IsCanOperate("AccessAdminSystem"))
				{
					if (!string.IsNullOrEmpty(template))
						popupMenu.AddItem(new BXPopupMenuSeparator());

					BXPopupMenuItemContainer submenu = new BXPopupMenuItemContainer();
					submenu.ID = "menuTemplatePopupGotoCp";
					
					submenu.Text = GetModuleMessage("Kernel.TopPanel.ControlPanel");
					popupMenu.AddItem(submenu);

					if (!string.IsNullOrEmpty(template))
					{
						BXPopupMenuItem element = new BXPopupMenuItem();
						element.ID = "menuTemplatePopupGotoCpEditTemplate";
						submenu.Items.Add(element);
						
						element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyTemplateInControlPanel");
						element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyTemplateInControlPanel");
						element.ClientClickScript =
							String.Format(@"jsUtils.Redirect(arguments, '{0}?id={1}&{2}={3}')",
								VirtualPathUtility.ToAbsolute("~/nordenex/admin/TemplateEdit.aspx"),
								template,
								"back_url",
								BXJSUtility.Encode(HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl)));
					}

					// The site-settings link uses the current site's id and is skipped when there
					// is no current site.
					if (site != null)
					{
						BXPopupMenuItem element = new BXPopupMenuItem();
						element.ID = "menuTemplatePopupGotoCpEditSite";
						submenu.Items.Add(element);
						
						element.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifySiteSettingsInControlPanel");
						element.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifySiteSettingsInControlPanel");
						element.ClientClickScript =
							String.Format(@"jsUtils.Redirect(arguments, '{0}?id={1}&{2}={3}')",
								VirtualPathUtility.ToAbsolute("~/nordenex/admin/SiteEdit.aspx"),
								site.Id,
								"back_url",
								BXJSUtility.Encode(HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl)));
					}
				}
			}
			
			// The Access menu is filled outside View mode when the user may change rights on
			// either the directory or the page.
			if (showMode != BXShowMode.View)
			{
				bool canSecureDir = principal.IsCanOperateFile(parentPath, "Security");
				bool canSecureFile = principal.IsCanOperateFile(filePath, "Security");
				if (canSecureDir || canSecureFile)
				{
					menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.EditAccess, sectionList);
					if (menu == null)
						throw new InvalidOperationException("Could not find menu 'Access'");
					popupMenu = menu.PopupMenu;
					if (popupMenu == null)
					{
						menu.PopupMenu = popupMenu = new BXPopupMenuV2();
					}

					if (canSecureFile)
					{
						BXPopupMenuItem securityOfFileElement = new BXPopupMenuItem();
						securityOfFileElement.ID = "menuItemAccess2Page";
						popupMenu.AddItem(securityOfFileElement);
						
						securityOfFileElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.AdjustAccessRightsForPage");
						securityOfFileElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.AdjustAccessRightsForPage");
						securityOfFileElement.IconCssClass = "panel-file-access";

						string virtualDir = VirtualPathUtility.GetDirectory(request.FilePath);
						string virtualFileName = VirtualPathUtility.GetFileName(request.FilePath);
						// The Security dialog receives the page path JavaScript-encoded, not
						// URL-encoded.
						securityOfFileElement.ClientClickScript =
							String.Format(@"jsPopup.ShowDialog('{0}?path={1}', {{}})",
								BXJSUtility.Encode(BXPath.ToVirtualAbsolutePath("~/nordenex/dialogs/Security.aspx")),
								BXJSUtility.Encode(filePath));
					}
					
					if (canSecureDir)
					{
						BXPopupMenuItem securityElement = new BXPopupMenuItem();
						securityElement.ID = "menuItemAccess2Folder";
						popupMenu.AddItem(securityElement);
						
						securityElement.Text = GetModuleMessage("Main.PopupMenuItem.Text.AdjustAccessRightsForFolder");
						securityElement.Title = GetModuleMessage("Main.PopupMenuItem.Title.AdjustAccessRightsForFolder");
						securityElement.IconCssClass = "panel-folder-access";
						securityElement.ClientClickScript =
							String.Format(@"jsPopup.ShowDialog('{0}?path={1}', {{}})",
								BXJSUtility.Encode(BXPath.ToVirtualAbsolutePath("~/nordenex/dialogs/Security.aspx")),
								BXJSUtility.Encode(parentPath));
						// Set only when the folder item is added. Index 0 is then the page item
						// when canSecureFile holds, and otherwise the folder item.
						menu.PopupMenuItemIndexForDefaultAction = 0;
					}
				}
			}

			if (showMode != BXShowMode.View)
			{
				if (canOperateOnFile)
				{
					// Delete has no popup; its action script opens the delete dialog and returns
					// false.
					menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.EditDelete, sectionList);
					if (menu == null)
						throw new InvalidOperationException("Could not find menu 'Delete'");

					menu.ClientClickActionScript =
						String.Format(@"jsPopup.ShowDialog('{0}?path={1}',  {{'min_width':'600', 'min_height':'150', 'width':'600', 'height':'150', 'resize':'false' }}); return false;",
							VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/deletepage.aspx"),
							HttpUtility.UrlEncode(filePath));
				}
			}

			// The Debug popup gets three items; the SQL statistics item shows a "checked" icon
			// while that mode is on.
			if (showMode == BXShowMode.Configurator && principal.Identity.IsAuthenticated && principal.IsCanOperate("SystemMaintenance"))
			{
				menu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.Debug, sectionList);
				if (menu == null)
					throw new InvalidOperationException("Could not find debug menu!");
				popupMenu = menu.PopupMenu;
				if (popupMenu == null)
				{
					menu.PopupMenu = popupMenu = new BXPopupMenuV2();
				}
				BXPopupMenuItem miDebugMenuMap = new BXPopupMenuItem();
				miDebugMenuMap.ID = "menuItemDebugMenuMap";
				miDebugMenuMap.Text = GetModuleMessage("MenuItemText.SiteMap");
				miDebugMenuMap.Title = GetModuleMessage("MenuItemTitle.SiteMap");
				miDebugMenuMap.ClientClickScript =
					string.Format("jsPopup.ShowDialog('{0}?debugMenuMode=SiteMap',{{ }})",
						VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/DebugMenu.aspx"));
				popupMenu.AddItem(miDebugMenuMap);

				BXPopupMenuItem miDebugMenuTree = new BXPopupMenuItem();
				miDebugMenuTree.ID = "menuItemDebugMenuTree";
				miDebugMenuTree.Text = GetModuleMessage("MenuItemText.MenuTree");
				miDebugMenuTree.Title = GetModuleMessage("MenuItemTitle.MenuTree");
				miDebugMenuTree.ClientClickScript =
					string.Format("jsPopup.ShowDialog('{0}',{{ }})",
						VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/DebugMenu.aspx"),
						!string.IsNullOrEmpty(parentPath) ? HttpUtility.UrlEncode(parentPath) : string.Empty);
				popupMenu.AddItem(miDebugMenuTree);

				BXPopupMenuItem miSqlStatistics = new BXPopupMenuItem();
				miSqlStatistics.ID = "menuDebugSqlStatistics";
				miSqlStatistics.Text = GetModuleMessage("MenuItemText.SqlStatistics");
				miSqlStatistics.Title = GetModuleMessage("MenuItemTitle.SqlStatistics");
				if (BXConfigurationUtility.IsSqlStatisticsMode)
					miSqlStatistics.IconCssClass = "checked";
				// Toggles SQL statistics on the server. The flag is flipped, sql_stats is set to
				// "Y" or "N" in the current URL, the mode is stored, and the browser is
				// redirected. For example, with statistics off the redirect carries sql_stats=Y.
				miSqlStatistics.ClientClickEventHandler = delegate(object sender, EventArgs e)
					{
						bool newSqlStatisticsFlag = !BXConfigurationUtility.IsSqlStatisticsMode;
						UriBuilder ub = new UriBuilder(BXSefUrlManager.CurrentUrl);
						BXQueryString qs = new BXQueryString(ub.Query);
						qs["sql_stats"] = newSqlStatisticsFlag ? "Y" : "N";
						// The leading '?' is trimmed because the UriBuilder.Query setter adds its
						// own.
						ub.Query = qs.ToString().TrimStart('?');
						BXConfigurationUtility.IsSqlStatisticsMode = newSqlStatisticsFlag;
									
						HttpContext.Current.Response.Redirect(ub.ToString());
					};
				popupMenu.AddItem(miSqlStatistics);
			}
			#region ControlPanelPanel
			// User menu items for an authenticated user: the account link needs three permissions,
			// while the logout link is always required.
			if (principal.Identity.IsAuthenticated)
			{
				if (principal.IsCanOperate("AccessAdminSystem") && principal.IsCanOperate("UserModifySelf") && principal.IsCanOperate("UserView"))
				{
					// The identity is cast to BXIdentity, so a different identity type throws
					// InvalidCastException here.
					BXUser user = ((BXIdentity)principal.Identity).User;
					if (user == null)
						throw new InvalidOperationException("Could not find user!");
						
					BXPublicPanelMenu userAccountMenu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.UserAccount, sectionList);
					if (userAccountMenu == null)
						throw new InvalidOperationException("Could not find user account menu!");
									
					userAccountMenu.ClientClickActionScript = 
						String.Format(@"jsUtils.Redirect(arguments, '{0}?id={1}'); return false;",
							VirtualPathUtility.ToAbsolute("~/nordenex/admin/AuthUsersEdit.aspx"),
							user.UserId);
				}
				
				BXPublicPanelMenu logoutMenu = BXPublicPanelPopulator.FindMenu(BXPublicPanelMenuEntry.UserLogout, sectionList);
				if (logoutMenu == null)
					throw new InvalidOperationException("Could not find user logout menu!");
				
				// Builds the logout URL from the current path without its query, then the request
				// query with logout set to empty. For example, "/news/?id=5" becomes
				// "/news/?id=5&logout=". A '?' at index 0 is not treated as a separator.
				StringBuilder sb = new StringBuilder();
				
				int index = currentUrl.IndexOf('?');
				sb.Append(index > 0 ? currentUrl.Substring(0, index) : currentUrl);
				NameValueCollection nv =  HttpUtility.ParseQueryString(query);
				nv["logout"] = string.Empty;
				sb.Append("?").Append(nv.ToString());
				logoutMenu.ClientClickActionScript =
					String.Format(@"jsUtils.Redirect(arguments, '{0}'); return false;", BXJSUtility.Encode(sb.ToString()));
			}
			#endregion ControlPanelPanel
		}
		#endregion private static class PopulateMenu

		/// <summary>
		/// Adds one level of folder items under srcPath to the collection. Their parent id is the
		/// bare prefix for an empty srcPath, and otherwise the prefix, an underscore and the
		/// encoded srcPath.
		/// </summary>
		private void DirectoryList2Menu(string srcPath, BXAdminMenuItemCollection collection)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			string thisItemId = string.IsNullOrEmpty(srcPath) ? FileManagerMenuItemId : FileManagerMenuItemId + '_' + HttpUtility.UrlEncode(srcPath);
			DataView dv = BXSecureIO.DirectoryList(srcPath, false);

			int n = 1;
			foreach (DataRowView drv in dv)
			{
				// Ids use the lowercase path, so folders differing only in case share one id.
				string path = (string)drv["path"];
				
				string encodedPath = HttpUtility.UrlEncode(path.ToLowerInvariant());
				string currentFolder = FileManagerMenuItemId + '_' + encodedPath;

				BXAdminMenuItem currentMenuItem= new BXAdminMenuItem(currentFolder, (string)drv["name"],
					string.Format("/nordenex/admin/FileMan.aspx?path={0}", encodedPath), thisItemId);
				currentMenuItem.ModuleId = ModuleId;
				currentMenuItem.AdditionalUrls.Add(string.Format("/nordenex/admin/FileManEdit.aspx?path={0}", encodedPath));
				
				// Sorting follows listing order, starting at 1.
				currentMenuItem.Sorting = n++;

				// Each child is listed again to mark it Dynamic only when it has children of its
				// own, which costs one extra listing per row.
				DataView dv1 = BXSecureIO.DirectoryList(path, false);
				currentMenuItem.Dynamic = (dv1.Count > 0);
				
				currentMenuItem.Icon = "fileman_menu_foldericon";
				currentMenuItem.PageIcon = "fileman_page_foldericon";
				
				collection.Add(currentMenuItem);
			}
		}

		/// <summary>
		/// Broadcasts the options-subscribe command and turns every Ok result into a child of the
		/// global-settings item. The result key, URL-encoded, forms both the item id and the
		/// module_id query value. Returns null when no module answered, and an empty array when
		/// none answered Ok.
		/// </summary>
		private BXAdminMenuItem[] GetModuleGlobalSettings()
		{
			BXCommand command = new BXCommand("Nordenex.Main.OnGlobalOptionsSubscribe");
			command.Send();

			Dictionary<string, BXCommandResult> dict = command.CommandResultDictionary;
			int n = dict != null ? dict.Count : 0;
			if (n == 0) return null;
			
			List<BXAdminMenuItem> _arItems = new List<BXAdminMenuItem>();

			foreach (string sName in dict.Keys)
			{
				BXCommandResult cRes = dict[sName];
				if (cRes.CommandResult == BXCommandResultType.Ok)
				{
					string sURLName = HttpUtility.UrlEncode(sName);
					BXAdminMenuItem item =
						new BXAdminMenuItem(ModuleGlobalSettingsMenuItemId + "_" + sURLName,
							cRes.Result.ToString(), "/nordenex/admin/Settings.aspx?module_id=" + sURLName, ModuleGlobalSettingsMenuItemId, null, 80);
					_arItems.Add(item);
				}
			}

			return _arItems.ToArray();
		}

		#region GetAdminMenu
		/// <summary>
		/// Builds the admin menu for the current user. It has five top-level groups sorted 10 to
		/// 50, plus permission-gated children, linked to their parent by id string. arOpenSections
		/// names the expanded sections and controls which dynamic children are built now.
		/// </summary>
		public BXAdminMenuItemCollection GetAdminMenu(string[] arOpenSections)
		{
			//Контекст меню
			BXAdminMenuItemCollection items = new BXAdminMenuItemCollection();

			List<string> listOfSectionIds = new List<string>(arOpenSections);

			BXPrincipal principal = HttpContext.Current.User as BXPrincipal;

			#region global_menu_content
			BXAdminMenuItem item = new BXAdminMenuItem("global_menu_content", GetMessage("Menu.Toolbar.Content"), "/nordenex/admin/ContentIndex.aspx", String.Empty, null, 10);
			item.Icon = "button_content";
			item.PageIcon = "content_title_icon";
			item.IndexIcon = "content_page_icon";
			item.ModuleId = ModuleId;
			items.Add(item);
			#endregion

			#region global_menu_services
			item = new BXAdminMenuItem("global_menu_services", GetMessage("Menu.Toolbar.Services"), null, String.Empty, null, 20);
			item.Icon = "button_services";
			item.PageIcon = "services_title_icon";
			item.IndexIcon = "services_page_icon";
			item.ModuleId = ModuleId;
			items.Add(item);
			#endregion

			#region global_menu_store
			item = new BXAdminMenuItem("global_menu_store", GetMessage("Menu.Toolbar.Shop"), null, String.Empty, null, 30);
			item.Icon = "button_store";
			item.PageIcon = "store_title_icon";
			item.IndexIcon = "store_page_icon";
			item.ModuleId = ModuleId;
			items.Add(item);
			#endregion

			#region global_menu_statistics
			item = new BXAdminMenuItem("global_menu_statistics", GetMessage("Menu.Toolbar.Statistic"), null, String.Empty, null, 40);
			item.Icon = "button_statistics";
			item.PageIcon = "statistics_title_icon";
			item.IndexIcon = "statistics_page_icon";
			item.ModuleId = ModuleId;
			items.Add(item);
			#endregion

			#region global_menu_settings
			item = new BXAdminMenuItem("global_menu_settings", GetMessage("Menu.Toolbar.Settings"), "/nordenex/admin/AllSettingsIndex.aspx", String.Empty, null, 50);
			item.Icon = "button_settings";
			item.PageIcon = "settings_title_icon";
			item.IndexIcon = "settings_page_icon";
			item.ModuleId = ModuleId;
			items.Add(item);
			#endregion

			#region authorization_manager
			// The authorization group appears with either permission, while its child items are
			// split between the two.
			bool canViewUsers = principal.IsCanOperate("UserView");

			bool canViewAuthSettings = principal.IsCanOperate("AuthorizationSettingsView");

			if (canViewUsers || canViewAuthSettings)
			{
				item = new BXAdminMenuItem("authorization_manager", GetMessage("Menu.Auth.Title"), "/nordenex/admin/AuthUsersList.aspx", "global_menu_settings", null, 40);
				item.Icon = "user_menu_icon";
				item.PageIcon = "user_page_icon";
				item.IndexIcon = "menu_users";
				item.ModuleId = ModuleId;
				items.Add(item);
			}

			if (canViewUsers)
			{
				items.Add(new BXAdminMenuItem("authorization_users", GetMessage("Menu.Auth.Users"), "/nordenex/admin/AuthUsersList.aspx", "authorization_manager", new string[] { "/nordenex/admin/AuthUsersEdit.aspx" }, 30, false, ModuleId));
			}

			if (canViewAuthSettings)
			{
				items.Add(new BXAdminMenuItem("authorization_roles", GetMessage("Menu.Auth.Roles"), "/nordenex/admin/AuthRolesList.aspx", "authorization_manager", new string[] { "/nordenex/admin/AuthRolesEdit.aspx", "/nordenex/admin/AuthRolesSync.aspx" }, 40, false, ModuleId));

				items.Add(new BXAdminMenuItem("authorization_tasks", GetMessage("Menu.Auth.Tasks"), "/nordenex/admin/AuthTasksList.aspx", "authorization_manager", new string[] { "/nordenex/admin/AuthTasksEdit.aspx" }, 50, false, ModuleId));

				items.Add(new BXAdminMenuItem("authorization_operations", GetMessage("Menu.Auth.Operations"), "/nordenex/admin/AuthOperationsList.aspx", "authorization_manager", new string[] { "/nordenex/admin/AuthOperationsEdit.aspx" }, 60, false, ModuleId));
			}
			#endregion

			#region main_settings
			// ProductSettingsView gates the whole settings, sites, mail, modules and tools subtree
			// below.
			if (principal.IsCanOperate("ProductSettingsView"))
			{
				item = new BXAdminMenuItem("main_settings", GetMessage("Menu.Main.Settings"), "/nordenex/admin/SettingsIndex.aspx", "global_menu_settings", null, 70);
				item.Icon = "sys_menu_icon";
				item.PageIcon = "sys_page_icon";
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_sites", GetMessage("Menu.Main.Sites"), "/nordenex/admin/SiteAdmin.aspx", "main_settings", null, 40);
				item.ModuleId = ModuleId;
				items.Add(item);
				item = new BXAdminMenuItem("main_siteslist", GetMessage("Menu.Main.SiteList"), "/nordenex/admin/SiteAdmin.aspx", "main_sites", new string[] { "/nordenex/admin/SiteEdit.aspx" }, 40);
				item.ModuleId = ModuleId;
				items.Add(item);
				item = new BXAdminMenuItem("main_templates", GetMessage("Menu.Main.SiteTemplates"), "/nordenex/admin/Template.aspx", "main_sites", new string[] { "/nordenex/admin/TemplateEdit.aspx" }, 40);
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_language", GetMessage("Menu.Main.Languages"), "/nordenex/admin/Language.aspx", "main_settings", new string[] { "/nordenex/admin/LanguageEdit.aspx" }, 50);
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_mail", GetMessage("Menu.Main.Mailer"), "/nordenex/admin/Mailer.aspx", "main_settings", null, 60);
				item.ModuleId = ModuleId;
				items.Add(item);
				item = new BXAdminMenuItem("main_mailer_templates", GetMessage("Menu.Main.MailerTemplates"), "/nordenex/admin/Mailer.aspx", "main_mail", new string[] { "/nordenex/admin/MailerEdit.aspx" }, 30);
				item.ModuleId = ModuleId;
				items.Add(item);
				item = new BXAdminMenuItem("main_mailer_types", GetMessage("Menu.Main.MailerTypes"), "/nordenex/admin/MailerTypes.aspx", "main_mail", null, 40);
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_modules", GetMessage("Menu.Main.Modules"), "/nordenex/admin/Modules.aspx", "main_settings", new string[] { "/nordenex/admin/ModulesInstall.aspx" }, 70);
				items.Add(item);

				item = new BXAdminMenuItem("main_custom_fields", GetMessage("Menu.Main.CustomFields"), "/nordenex/admin/CustomField.aspx", "main_settings", new string[] { "/nordenex/admin/CustomFieldEdit.aspx" }, 700);
				item.ModuleId = ModuleId;
				items.Add(item);
				item = new BXAdminMenuItem(ModuleGlobalSettingsMenuItemId, GetMessage("Menu.Main.GlobalSettings"), "/nordenex/admin/Settings.aspx", "main_settings", null, 80);
				// Marked Dynamic. Its children are added here only when the section is open or
				// Settings.aspx is being served; otherwise they come from the sub-menu branch of
				// ReceiveMessage.
				item.Dynamic = true;
				item.ModuleId = ModuleId;
				items.Add(item);

				if (listOfSectionIds.Contains(ModuleGlobalSettingsMenuItemId) || HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.Equals("~/nordenex/admin/Settings.aspx", StringComparison.InvariantCultureIgnoreCase))
				{
					BXAdminMenuItem[] _arItems = GetModuleGlobalSettings();
					if (_arItems != null && _arItems.Length > 0)
					{
						items.AddRange(_arItems);
					}
				}

				item = new BXAdminMenuItem("main_tools", GetMessage("Menu.Tools.Title"), "/nordenex/admin/ToolsIndex.aspx", "global_menu_settings", null, 80);
				item.Icon = "util_menu_icon";
				item.PageIcon = "util_page_icon";
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_logviewer", GetMessage("Menu.Tools.Log"), "/nordenex/admin/LogViewer.aspx", "main_tools", null, 40);
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_tools_schedulerlog", GetMessage("Menu.Tools.SchedulerLog"), "/nordenex/admin/Scheduler.aspx", "main_tools", null, 100);
				items.Add(item);

				item = new BXAdminMenuItem("main_tools_events_subscriptions", GetMessage("Menu.Tools.EventsSubscriptions"), "/nordenex/admin/EventSubscriptions.aspx", "main_tools", null, 90);
				item.ModuleId = ModuleId;
				items.Add(item);

				item = new BXAdminMenuItem("main_tools_url_rewriting", GetMessage("Menu.Tools.UrlRewriting"), "/nordenex/admin/UrlRewriting.aspx", "main_settings", new string[] { "/nordenex/admin/UrlRewritingEdit.aspx" }, 90);
				item.ModuleId = ModuleId;
				items.Add(item);
			}
			#endregion

			#region main_tools_update_system
			if (principal.IsCanOperate("UpdateSystem"))
			{
				item = new BXAdminMenuItem("main_tools_update_system", GetMessage("Menu.Tools.UpdateSystem"), "/nordenex/admin/UpdateSystem.aspx", "global_menu_settings",
					new string[] { "/nordenex/admin/UpdateSystemLog.aspx", "/nordenex/admin/UpdateSystemSettings.aspx" }, 100);
				item.Icon = "update_menu_icon";
				item.PageIcon = "update_page_icon";
				item.ModuleId = ModuleId;
				items.Add(item);
			}
			#endregion

			#region main_fileman_~
			if (principal.IsCanOperate("FileManage"))
			{
				// Root of the site-structure tree. Its id is the prefix plus the encoded "~", the
				// same id BuildFileManMenu uses as the parent of the top-level folders.
				item = new BXAdminMenuItem(FileManagerMenuItemId + '_' + HttpUtility.UrlEncode("~"), GetMessage("Menu.Main.SiteStructure"), "/nordenex/admin/FileMan.aspx", "global_menu_content",
					new string[] { "/nordenex/admin/FileManEdit.aspx", "/nordenex/admin/FileManView.aspx", "/nordenex/admin/FileManSecurity.aspx", "/nordenex/admin/FileManUpload.aspx",
					"/nordenex/admin/FileManNewFolder.aspx" }, 40);
				item.Icon = "fileman_menu_icon";
				item.PageIcon = "fileman_page_icon";
				item.Dynamic = true;
				item.ModuleId = ModuleId;
				items.Add(item);

				//Проверяем связанные секции
				listOfSectionIds = new List<string>(arOpenSections);
				IBXFileManPage page = HttpContext.Current.CurrentHandler as IBXFileManPage;
				if (page != null)
				{
					// When the current handler is a file-manager page, its path becomes the
					// selected and open section. Any exception is swallowed so the menu still
					// builds.
					try
					{
						string sectionId = FileManagerMenuItemId + '_' + HttpUtility.UrlEncode(page.ProvidePath());
						BXAdminMenuManager.SetSelected(sectionId);
						listOfSectionIds.Add(sectionId);
					}
					catch { }
				}
				// The subtree is built only when some open section id starts with the file-manager
				// prefix.
				if (listOfSectionIds.Exists(delegate(string s) { return s.StartsWith(FileManagerMenuItemId); }))
				{
					BuildFileManMenu(items, item, listOfSectionIds);
				}
			}
			#endregion

			return items;
		}
		#endregion GetAdminMenu

		/// <summary>
		/// For each open file-manager section it lists every ancestor path once, adding that path's
		/// child folders under the item for the path. With '/' as the separator, "~/docs/img" lists
		/// "~", "~/docs" and "~/docs/img" in turn.
		/// </summary>
		private void BuildFileManMenu(BXAdminMenuItemCollection collection, BXAdminMenuItem parent, List<string> arOpenSections)
		{
			string currentItemId = parent.ItemId;
			string s_start = FileManagerMenuItemId + '_';
			List<string> fileManSegments = new List<string>();
			foreach (string sId in arOpenSections)
			{
				if (sId.StartsWith(s_start))
				{
					fileManSegments.Add(sId);
				}
			}
			fileManSegments.Sort();

			List<string> usedPaths = new List<string>();
			foreach (string sectionId in fileManSegments)
			{
				// Decoded and lowercased so it matches the lowercase ids built for the child rows.
				string altPath = HttpUtility.UrlDecode(sectionId.Substring(s_start.Length)).ToLowerInvariant();
				// A section whose whole path is already listed adds nothing more.
				if (usedPaths.Contains(altPath))
				{
					continue;
				}
				string[] pathSegments = string.IsNullOrEmpty(altPath) ? new string[0] : altPath.Split(BXPath.AltDirectorySeparatorChar);
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < pathSegments.Length; i++)
				{
					if (i > 0)
					{
						sb.Append(BXPath.AltDirectorySeparatorChar);
					}
					sb.Append(pathSegments[i]);
					string currentPath = sb.ToString();
					// continue, not break: an already listed prefix is skipped, but deeper
					// segments of this path are still processed.
					if (usedPaths.Contains(currentPath))
					{
						continue;
					}
					string currentItem = s_start + HttpUtility.UrlEncode(currentPath);

					// Children are attached to currentItem, the id for this prefix, so each level
					// hangs under the item built one level up.
					DataView dv = BXSecureIO.DirectoryList(currentPath, false);

					int index = 1;
					foreach (DataRowView drv in dv)
					{
						string path = (string)drv["path"]; 
						string encodedPath = HttpUtility.UrlEncode(path.ToLowerInvariant());
						string currentFolder = FileManagerMenuItemId + '_' + encodedPath;

						BXAdminMenuItem currentMenuItem = new BXAdminMenuItem(currentFolder, (string)drv["name"],
							string.Format("/nordenex/admin/FileMan.aspx?path={0}", encodedPath), currentItem);

						currentMenuItem.AdditionalUrls.Add(string.Format("/nordenex/admin/FileManEdit.aspx?path={0}", encodedPath));
						
						currentMenuItem.Sorting = index++;

						// Unlike DirectoryList2Menu, every child is marked Dynamic without listing
						// its contents.
						currentMenuItem.Dynamic = true;
						currentMenuItem.Icon = "fileman_menu_foldericon";
						currentMenuItem.PageIcon = "fileman_page_foldericon";
						currentMenuItem.ModuleId = ModuleId;
						// An ArgumentException from Add is ignored, so the remaining rows are
						// still added.
						try
						{
							collection.Add(currentMenuItem);
						}
						catch (ArgumentException)
						{
						}
					}
					// Recorded only after its rows are added, so later sections sharing this
					// prefix skip listing it again.
					usedPaths.Add(currentPath);
				}
			}
		}
	}
}
