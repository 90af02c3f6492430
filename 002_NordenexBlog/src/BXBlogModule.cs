/*
 * Connects the blog module to the host platform. It reports the module's identity, answers the
 * platform events it subscribes to, builds admin menu items, and removes or creates blog data when
 * sites and users change. Localized text comes from one GetMessage overload, which the other
 * overloads call with default arguments. A separate comment chain turns user input into HTML by
 * passing it through BBCode handling and a series of text processors joined by their Next
 * references. The installer adds permission operations, role tasks, role links and mail templates,
 * and removes operations and templates on uninstall. InstallDB, UninstallDB and InstallData do
 * their own work before calling the base method, while the two event methods call the base method
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Nordenex.CommunicationUtility;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Blog
{
	/// <summary>
	/// These attributes subscribe the module, under the id "Blog", to five platform events.
	/// ReceiveMessage sends each of the same five names to its own handler.
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Main.Site.OnDelete", "Blog")]
	[BXModuleAsEventListener("Nordenex.Main.User.OnAfterCreate", "Blog")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "Blog")]
	[BXModuleAsEventListener("Nordenex.Main.User.OnDelete", "Blog")]
	[BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", "Blog")]
	public class BXBlogModule : BXModule
	{
		#region Получить модуль.
		/// <summary>
		/// Возвращает ID модуля.
		/// </summary>
		public override string ModuleId
		{
			get
			{
				return BXBlogModuleConfiguration.Id;
			}
		}

		/// <summary>
		/// Возвращает имя модуля.
		/// </summary>
		public override string Name
		{
			get
			{
				return BXBlogModuleConfiguration.Name;
			}
		}

		/// <summary>
		/// Возвращает описание модуля.
		/// </summary>
		public override string Description
		{
			get
			{
				return BXBlogModuleConfiguration.Description;
			}
		}

		/// <summary>
		/// Получить объект для установки/удаления модуля.
		/// </summary>
		/// <returns>Установщик модуля.</returns>
		public override BXModuleInstaller GetInstaller()
		{
			return new BXBlogModuleInstaller(this);
		}

		/// <summary>
		/// Обрабатывает команду, полученную модулем.
		/// </summary>
		/// <param name="command">Принимаемая команда.</param>
		public override void ReceiveMessage(BXCommand command)
		{
			if (command == null)
				return;

			// Both sides are upper-cased before an ordinal comparison, so an action matches
			// whatever its letter case. An action that matches none of the five names is ignored
			// and adds no result to the command.
			var action = command.Action.ToUpper();
			if (String.Equals(action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu".ToUpper(), StringComparison.Ordinal))
			{
				// The menu result is keyed by this class's full type name. An empty collection
				// from GetAdminMenu is still reported as success.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, GetAdminMenu()));
				return;
			}

			if (String.Equals(action, "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes".ToUpper(), StringComparison.Ordinal))
			{
				CreateEventTypes(command);
				return;
			}

			if (String.Equals(action, "Nordenex.Main.Site.OnDelete".ToUpper(), StringComparison.Ordinal))
			{
				HandleSiteDeletion(command);
				return;
			}

			if (String.Equals(action, "Nordenex.Main.User.OnAfterCreate".ToUpper(), StringComparison.Ordinal))
			{
				HandleUserCreation(command);
				return;
			}

			if (String.Equals(action, "Nordenex.Main.User.OnDelete".ToUpper(), StringComparison.Ordinal))
			{
				HandleUserDeletion(command);
				return;
			}
		}

		#endregion

		#region Получить локализованные сообщения.
		/// <summary>
		/// Возвращает локализованное сообщение в кодировке HTML.
		/// </summary>
		/// <param name="key">Ключ сообщения.</param>
		/// <returns>Сообщение в формате HTML.</returns>
		public static string GetMessage(string key)
		{
			return GetMessage(null, key, true);
		}

		/// <summary>
		/// Возвращает локализованное сообщение как есть.
		/// </summary>
		/// <param name="key">Ключ сообщения.</param>
		/// <returns>Сообщение без HTML-кодирования.</returns>
		public static string GetMessageRaw(string key)
		{
			return GetMessage(null, key, false);
		}

		/// <summary>
		/// Возвращает локализованное сообщение.
		/// </summary>
		/// <param name="key">Ключ сообщения.</param>
		/// <param name="htmlEncode">Признак необходимости HTML-кодирования результата.</param>
		/// <returns>Сообщение.</returns>
		public static string GetMessage(string key, bool htmlEncode)
		{
			return GetMessage(null, key, htmlEncode);
		}

		/// <summary>
		/// Возвращает локализованное сообщение в кодировке HTML.
		/// </summary>
		/// <param name="file">Имя файла, который содержит ключ сообщения.</param>
		/// <param name="key">Ключ сообщения.</param>
		/// <returns>Сообщение в формате HTML.</returns>
		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, true);
		}

		/// <summary>
		/// Возвращает локализованное сообщение как есть.
		/// </summary>
		/// <param name="file">Имя файла, который содержит ключ сообщения.</param>
		/// <param name="key">Ключ сообщения.</param>
		/// <returns>Сообщение без HTML-кодирования.</returns>
		public static string GetMessageRaw(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		/// <summary>
		/// Возвращает локализованное сообщение.
		/// </summary>
		/// <param name="file">Имя файла, который содержит ключ сообщения.</param>
		/// <param name="key">Ключ сообщения.</param>
		/// <param name="htmlEncode">Признак необходимости HTML-кодирования результата.</param>
		/// <returns>Сообщение.</returns>
		public static string GetMessage(string file, string key, bool htmlEncode)
		{
			// Every other overload ends up here, so GetMessage and GetMessageRaw also throw for a
			// null or empty key.
			if (String.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");

			// With no file, the module-wide messages for the module id are used. Otherwise the
			// file name is appended to the module path, as with the "BBCode" file that the comment
			// chain asks for.
			string result = (String.IsNullOrEmpty(file))
				? BXLoc.GetModuleMessage(BXBlogModuleConfiguration.Id, key)
				: BXLoc.GetMessage(BXBlogModuleConfiguration.Path + file, key);
			// A missing message is returned as an empty string rather than null, and no encoding
			// is applied to it.
			if (String.IsNullOrEmpty(result))
				return String.Empty;

			return htmlEncode ? HttpUtility.HtmlEncode(result) : result;
		}
		#endregion

		#region Получить пункты меню администратора.
		/// <summary>
		/// Возвращает коллекцию пунктов главного меню администратора.
		/// </summary>
		public BXAdminMenuItemCollection GetAdminMenu()
		{
			var result = new BXAdminMenuItemCollection();

			// Users without the AdminManagement operation get an empty collection, so none of the
			// three items appear for them.
			if (!BXPrincipal.Current.IsCanOperate(BXBlog.Operations.AdminManagement))
			{
				return result;
			}

			var mainMenu = new BXAdminMenuItem("menu_blog",
				BXBlogModuleConfiguration.MenuItemBlogTitle,
				"/nordenex/admin/BlogIndex.aspx",
				"global_menu_services");
			mainMenu.ModuleId = "Blog";
			mainMenu.Icon = "blog_menu_icon";
			mainMenu.PageIcon = "blog_page_icon";

			result.Add(mainMenu);

			// Each child item is attached to the root through the id "menu_blog", given as the
			// fourth argument.
			var menuItem = new BXAdminMenuItem(
				"menu_blog_list",
				BXBlogModuleConfiguration.MenuItemBlogListTitle,
				"/nordenex/admin/BlogList.aspx",
				"menu_blog",
				new[] { "/nordenex/admin/BlogEdit.aspx" },
				10,
				false,
				"Blog");

			result.Add(menuItem);

			menuItem = new BXAdminMenuItem(
				"menu_blog_category_list",
				BXBlogModuleConfiguration.MenuItemBlogCategoryListTitle,
				"/nordenex/admin/BlogCategoryList.aspx",
				"menu_blog",
				new[] { "/nordenex/admin/BlogCategoryEdit.aspx" },
				15,
				false,
				"Blog");

			result.Add(menuItem);

			return result;
		}
		#endregion

		private void CreateEventTypes(BXCommand command)
		{
			foreach (var eventName in BXBlogModuleConfiguration.GetEventTypes())
			{
				// Each event type is registered with localization keys built from its name. For
				// example, "X" gets "EventType.X.Name" and raises "Nordenex.Blog.X".
				BXMailEventTypeManager.Register(new BXMailEventType(eventName)
				{
					ModuleId = "Blog",
					NameLid = "EventType." + eventName + ".Name",
					DescriptionLid = "EventType." + eventName + ".Description",
					Events = { "Nordenex.Blog." + eventName }
				});
			}

			// Success is reported once, after the loop. An exception from Register is not caught
			// here, so it leaves the command without this module's result.
			command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success));
		}

		private void HandleSiteDeletion(BXCommand command)
		{
			Object entityValue;
			// The handler needs the deleted site in the "Entity" parameter. If that parameter is
			// missing or holds another type, the handler returns without adding any result.
			if (!command.Parameters.TryGetValue("Entity", out entityValue) || !(entityValue is BXSite))
				return;

			var site = (BXSite)entityValue;
			try
			{
				// The site's links are deleted by one filter inside the transaction.
				var filter = new BXFilter(new BXFilterItem(BXBlogCategory2Site.Fields.SiteId, BXSqlFilterOperators.Equal, site.Id));
				var connection = new BXSqlConnection();
				BXSqlTransaction transaction = null;
				try
				{
					connection.Open();
					transaction = connection.BeginTransaction();

					BXBlogCategory2Site.Delete(filter, connection, transaction);

					transaction.Commit();
				}
				catch
				{
					// The transaction is still null if Open or BeginTransaction fails, so rollback
					// is only tried once a transaction exists. The rethrow reaches the outer
					// catch, which records an Error result that carries the exception.
					if (transaction != null)
					{
						transaction.Rollback();
					}
					throw;
				}
				finally
				{
					// The connection is closed only when it is still open, whether the block
					// committed or failed.
					if (connection.State == ConnectionState.Open)
					{
						connection.Close();
					}
				}

				command.AddCommandResult("BXBlogCategory2Site", BXCommandResultType.Success);
			}
			catch (Exception ex)
			{
				command.AddCommandResult("BXBlogCategory2Site", new BXCommandResult(
					BXCommandResultType.Error,
					"BXBlogCategory2Site.OnDelete.Error",
					BXBlogModule.GetMessage("BXBlogCategory2Site.OnSiteDelete.Error"),
					ex));
			}
		}

		private void HandleUserDeletion(BXCommand command)
		{
			Object entityValue;
			if (!command.Parameters.TryGetValue("Entity", out entityValue) || !(entityValue is BXUser))
				return;

			var user = (BXUser)entityValue;
			try
			{
				// A user with no blog user record is skipped, and no result is added.
				var blogUser = BXBlogUser.GetById(user.UserId);
				if (blogUser == null) return;

				// The three lists are read before the connection below is opened, so these reads
				// are not part of the transaction.
				var comments = BXBlogComment.GetList(
					new BXFilter(new BXFilterItem(BXBlogComment.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)));
				var posts = BXBlogPost.GetList(
					new BXFilter(new BXFilterItem(BXBlogPost.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)));
				var blogs = BXBlog.GetList(
					new BXFilter(new BXFilterItem(BXBlog.Fields.OwnerId, BXSqlFilterOperators.Equal, user.UserId)));
				var connection = new BXSqlConnection();
				BXSqlTransaction transaction = null;
				try
				{
					connection.Open();
					transaction = connection.BeginTransaction();

					// Comments are deleted first, then posts, then blogs, and the blog user record
					// last. All of these deletes share one transaction, so a failure on any item
					// rolls back every delete made so far.
					foreach (var item in comments)
						item.Delete(connection, transaction);
					foreach (var item in posts)
						item.Delete(connection, transaction);
					foreach (var item in blogs)
						item.Delete(connection, transaction);
					blogUser.Delete(connection, transaction);

					transaction.Commit();
				}
				catch
				{
					if (transaction != null)
					{
						transaction.Rollback();
					}
					throw;
				}
				finally
				{
					if (connection.State == ConnectionState.Open)
					{
						connection.Close();
					}
				}

				command.AddCommandResult("BXBlogUser", BXCommandResultType.Success);
			}
			catch (Exception ex)
			{
				command.AddCommandResult("BXBlogUser", new BXCommandResult(
					BXCommandResultType.Error,
					"BXBlogUser.OnDelete.Error",
					BXBlogModule.GetMessage("BXBlogUser.OnSiteDelete.Error"),
					ex));
			}
		}

		private void HandleUserCreation(BXCommand command)
		{
			Object entityValue;
			if (!command.Parameters.TryGetValue("Entity", out entityValue) || !(entityValue is BXUser))
				return;

			var user = (BXUser)entityValue;

			try
			{
				var blogUser = BXBlogUser.GetById(user.UserId);

				// An existing record turns the handler into a no-op, so a repeated create event
				// never makes a second blog user.
				if (blogUser != null) return;

				blogUser = new BXBlogUser();
				// The blog user takes the platform user's id, which is how HandleUserDeletion
				// later finds it through GetById.
				blogUser.Id = user.UserId;
				blogUser.Create();

				command.AddCommandResult("BXBlogUser", BXCommandResultType.Success);
			}
			catch (Exception)
			{
				// Any failure is reported as UnknownError, and the exception is not attached.
				command.AddCommandResult("BXBlogUser", BXCommandResultType.UnknownError);
			}
		}
	}

	/// <summary>
	/// Holds one processing pipeline for comment text. A single instance keeps its settings and,
	/// once built, its regex for stripping tags.
	/// </summary>
	public class BXBlogCommentChain
	{
		#region Поля
		BXBBCodeProcessor bbCode;
		BXStandardBBCodeSet bbCodeSet;
		BXTextUrlProcessor textUrl;
		BXWordBreakingProcessor wordBreaking;
		BXHtmlEncodingProcessor htmlEncoding;
		BXLineBreakingProcessor lineBreaking;
		/// <summary>
		/// This regex is built on the first StripBBCode call and then reused, so tags added to the
		/// set later are not matched by it.
		/// </summary>
		Regex codeStripper;
		/// <summary>
		/// This filter is created the first time images are disabled and kept for later toggles.
		/// </summary>
		IBXBBCodeTagFilter imgFilter;
		/// <summary>
		/// The flag starts as true, which matches a tag set that has no image filter yet.
		/// </summary>
		bool enableImages = true;
		#endregion

		#region Конструктор
		public BXBlogCommentChain()
		{
			// BBCode processors
			bbCodeSet = new BXStandardBBCodeSet();
			// The quote and code tags get table wrappers. Their header text is read from the
			// "BBCode" message file and HTML-encoded by GetMessage.
			bbCodeSet.AddProcessor("quote", new BXBBCodeSimpleTagProcessor("quote", true, "<table class=\"blog-quote\"><tr><th>" + BXBlogModule.GetMessage("BBCode", "Header.Quote") + "</th></tr><tr><td>", "</td></tr></table>", false, false));
			bbCodeSet.AddProcessor("code", new BXBBCodeCodeBlockTagProcessor("code", "<table class=\"blog-code\"><tr><th>" + BXBlogModule.GetMessage("BBCode", "Header.Code") + "</th></tr><tr><td>", "</td></tr></table>"));
			bbCode = new BXBBCodeProcessor(bbCodeSet);

			// Text post processors
			textUrl = new BXTextUrlProcessor();
			// Word breaking starts with a limit of 15, which the MaxWordLength property reads and
			// changes.
			wordBreaking = new BXWordBreakingProcessor(15);
			htmlEncoding = new BXHtmlEncodingProcessor();
			lineBreaking = new BXLineBreakingProcessor();

			// The order of these links is the order in which text passes through the processors:
			// BBCode, URLs, word breaking, HTML encoding, then line breaking.
			bbCode.Next = textUrl;
			textUrl.Next = wordBreaking;
			wordBreaking.Next = htmlEncoding;
			htmlEncoding.Next = lineBreaking;
		}

		public BXBlogCommentChain(BXBlog settings) : this() { }
		#endregion

		#region Методы
		public void Process(string input, TextWriter writer)
		{
			// Only the head of the chain is called here. Output still goes through every linked
			// processor to the writer.
			bbCode.Process(input, writer);
		}

		public string Process(string input)
		{
			// This overload collects the same chain output in a StringWriter and returns it as a
			// string.
			using (var writer = new StringWriter())
			{
				bbCode.Process(input, writer);
				return writer.ToString();
			}
		}

		public string CorrectBBCode(string input)
		{
			// When BBCode is disabled, the input is returned unchanged.
			if (!this.EnableBBCode) return input;
			return this.bbCode.Correct(input);
		}

		public string StripBBCode(string input)
		{
			// Null or empty input is returned as it is, before any regex is built.
			if (String.IsNullOrEmpty(input)) return input;

			if (this.codeStripper == null)
			{
				var re = new StringBuilder();
				// For a set whose tag names were b and quote, the pattern is
				// \[(/)?(?:\*|b|quote)(?(1)|(?:=[^\]]+)?)\]. The conditional lets only opening
				// tags carry "=value". So "[quote=x]" and "[/quote]" are removed, but "[/quote=x]"
				// stays. Matching ignores case.
				re.Append(@"\[(/)?(?:");
				re.Append(Regex.Escape("*"));
				foreach (var tag in this.bbCode.BBCodeSet.GetTagNames())
				{
					re.Append('|');
					re.Append(Regex.Escape(tag));
				}
				re.Append(@")(?(1)|(?:=[^\]]+)?)\]");
				this.codeStripper = new Regex(re.ToString(), RegexOptions.IgnoreCase);
			}
			return this.codeStripper.Replace(input, String.Empty);
		}
		#endregion

		#region Свойства
		public bool EnableBBCode
		{
			// This property reads and sets the BBCode processor's own flag, which CorrectBBCode
			// checks.
			get { return this.bbCode.Enabled; }
			set { this.bbCode.Enabled = value; }
		}

		public bool EnableEmoticons
		{
			get { return false; }
			set { }
		}

		public bool EnableImages
		{
			get { return this.enableImages; }
			set
			{
				// Returning when the value has not changed stops the filter from being added
				// twice, or removed when it was never added.
				if (this.enableImages == value)
					return;

				// Enabling images removes the deny filter. Disabling them adds a filter that
				// denies the "img" tag. The filter is created once and the same instance is
				// reused, so the later Remove finds it.
				if (value)
					this.bbCodeSet.Filters.Remove(this.imgFilter);
				else
					this.bbCodeSet.Filters.Add(this.imgFilter ?? (this.imgFilter = new BXBBCodeTagDenyFilter(new [] { "img" })));

				this.enableImages = value;
			}
		}

		public int MaxWordLength
		{
			// The limit lives on the word-breaking processor itself, so a change affects all later
			// Process calls.
			get { return this.wordBreaking.MaxLength; }
			set { this.wordBreaking.MaxLength = value; }
		}
		#endregion
	}

	public class BXBlogModuleInstaller : BXModuleInstaller
	{
		#region Конструктор
		public BXBlogModuleInstaller(BXModule module)
			: base(module)
		{
		}
		#endregion

		#region Установка модуля
		/// <summary>
		/// Устанавливает операции модуля.
		/// </summary>
		public override void InstallDB()
		{
			// Each blog operation is created only if no operation with that name exists, so a
			// reinstall skips the existing ones. Operations are tied to the module id, which
			// UninstallDB filters on.
			var operations = BXBlog.Operations.GetNames();
			foreach (var operation in operations)
			{
				// Создаём операцию.
				if (BXRoleOperationManager.GetByName(operation) == null)
				{
					BXRoleOperationManager.Create(operation, BXBlogModuleConfiguration.Id);
				}
			}

			base.InstallDB();
		}

		/// <summary>
		/// Удаляет операции модуля.
		/// </summary>
		public override void UninstallDB()
		{
			// Подготавливаем фильтр по операциям модуля.
			var filter = new BXFormFilter(new BXFormFilterItem("ModuleId", BXBlogModuleConfiguration.Id, BXSqlFilterOperators.Equal));

			// Получаем операции модуля.
			var operations = BXRoleOperationManager.GetList(filter, new BXOrderBy_old(new[] { "OperationName", "Asc" }));

			// Удаляем все операции.
			foreach (var operation in operations)
			{
				// Operations are deleted one at a time by id. After that, the base uninstall runs.
				BXRoleOperationManager.Delete(operation.OperationId);
			}

			base.UninstallDB();
		}

		/// <summary>
		/// Устанавливает данные модуля.
		/// </summary>
		public override void InstallData()
		{
			// Создаём ролевые задания и связываем их с операциями.

			const string administratorsRoleName = "BXBlogAdmin";
			const string moderatorRoleName = "BXBlogModerator";
			const string memberRoleName = "BXBlogMember";
			const string guestRoleName = "BXBlogGuest";

			// There are four tasks. The admin task gets every operation, the moderator task every
			// one except AdminManagement, the member task five, and the guest task only public
			// viewing.
			var tasksToOperations = new Dictionary<String, String[]>(4);
			tasksToOperations[administratorsRoleName] = BXBlog.Operations.GetNames();
			tasksToOperations[moderatorRoleName] = Array.FindAll(
				BXBlog.Operations.GetNames(),
				op => op != BXBlog.Operations.AdminManagement);
			tasksToOperations[memberRoleName] = new [] {
				BXBlog.Operations.BlogPublicView,
				BXBlog.Operations.Blogging,
				BXBlog.Operations.PostComment,
				BXBlog.Operations.OwnCommentDelete,
				BXBlog.Operations.OwnBlogCommentDelete
			};
			tasksToOperations[guestRoleName] = new [] { BXBlog.Operations.BlogPublicView };

			foreach (var pair in tasksToOperations)
			{
				// Create roleTask if it doesn't exist; bind operations if it has none.
				var roleTask = BXRoleTaskManager.GetByName(pair.Key);
				if (roleTask == null)
				{
					roleTask = BXRoleTaskManager.Create(pair.Key, BXBlogModule.GetMessage("Task." + pair.Key + ".Title"), null);
				}

				// Operations are bound only to a task that has none, so a task whose operations
				// were already set keeps them. If Create returns null, binding is skipped.
				if (roleTask != null && roleTask.GetOperations().Count == 0)
				{
					BXRoleTaskManager.AddTasksToOperations(new [] { pair.Key }, pair.Value);
				}
			}

			// Создаем роль администратора блогов - если такая роль не создана.
			BXRole blogAdminRole;
			// blogAdminRole ends up as either the found role or the newly created system role. If
			// Create returns null, the next step is skipped.
			var administratorsRole = blogAdminRole = BXRoleManager.GetByName(administratorsRoleName);
			if (administratorsRole == null)
			{
				blogAdminRole = BXRoleManager.Create(administratorsRoleName, BXBlogModule.GetMessage("Role.BXBlogAdmin.Title"), isSystem: true);
			}

			// Добавляем текущего пользователя в роль BXBlogAdmin.
			var currentIdentity = BXPrincipal.Current.GetIdentity();
			// The installing user is added to BXBlogAdmin only when there is an identity and that
			// user is not already in a role with that name.
			if (blogAdminRole != null && currentIdentity != null && !currentIdentity.User.GetRoles().Exists(role => role.RoleName == blogAdminRole.RoleName))
			{
				currentIdentity.User.AddToRole(blogAdminRole.RoleName);
			}

			// Связываем операции и роли.
			var pairs = new Dictionary<string, string>(3);
			// Keys are role names and values are task names. BXBlogAdmin maps to its own task, and
			// the platform roles "Guest" and "User" map to the guest and member tasks.
			pairs[administratorsRoleName] = administratorsRoleName;
			pairs["Guest"] = guestRoleName;
			pairs["User"] = memberRoleName;

			foreach (var pair in pairs)
			{
				string roleName = pair.Key;
				string taskName = pair.Value;

				BXRole role = null;
				var roleFound = BXRoleManager.GetByName(roleName);
				role = roleFound;
				// A link is added only when both the role and the task exist and the role lacks a
				// task with that name, so repeating the install adds no duplicate links.
				if (roleFound != null && BXRoleTaskManager.GetByName(taskName) != null && !role.GetTasks().Exists(task => String.Equals(task.TaskName, taskName)))
				{
					BXRoleManager.AddRolesToTasks(new[] { roleName }, new[] { taskName });
				}
			}

			base.InstallData();
		}

		public override void InstallEvents()
		{
			base.InstallEvents();

			// Добавить шаблоны события.
			var languages = BXLanguage.GetList();
			foreach (var language in languages)
			{
				// Sites are grouped by language so that each template gets text in the language of
				// the sites it serves.
				var sites = BXSite.GetList(new BXFilter(new BXFilterItem(BXSite.Fields.Language.ID, BXSqlFilterOperators.Equal, language.Id)));
				var sitesInstance = new List<BXMailerTemplate.BXSite>();

				foreach (var site in sites)
				{
					sitesInstance.Add(new BXMailerTemplate.BXSite(site.Id));
				}

				// Languages with no sites get no templates.
				if (sitesInstance.Count < 1) continue;

				foreach (var eventType in BXBlogModuleConfiguration.GetEventTypes())
				{
					var templates = BXMailerTemplate.GetList(new BXFilter(
						new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventType),
						new BXFilterItem(BXMailerTemplate.Fields.Sites.Site.Language.ID, BXSqlFilterOperators.Equal, language.Id)));

					// If a template with this event name already exists on any site of this
					// language, none is created, so existing templates are left as they are.
					if (templates.Count > 0) continue;

					var template = new BXMailerTemplate(eventType);
					template.Active = true;
					// The sender and recipient are stored as #-delimited tokens rather than fixed
					// addresses.
					template.EmailFrom = "#DEFAULT_EMAIL_FROM#";
					template.EmailTo = "#EmailTo#";
					template.Bcc = String.Empty;
					template.BodyType = BXMailerTemplateBodyType.Text;
					// The subject and body come from the "Blog" module messages for this language,
					// keyed by the event name.
					template.Subject = BXLoc.GetModuleMessage(language.Id, "Blog", "EventTemplate." + eventType + ".Subject");
					template.Message = BXLoc.GetModuleMessage(language.Id, "Blog", "EventTemplate." + eventType + ".Message");
					template.Sites.AddRange(sitesInstance);
					template.Save();
				}
			}
		}

		public override void UninstallEvents()
		{
			base.UninstallEvents();

			// Удаляем шаблоны
			foreach (var eventType in BXBlogModuleConfiguration.GetEventTypes())
			{
				// Every template named after a blog event type is removed, whatever its language
				// or site.
				var templates = BXMailerTemplate.GetList(new BXFilter(
					new BXFilterItem(BXMailerTemplate.Fields.Name, BXSqlFilterOperators.Equal, eventType)));
				foreach (var template in templates)
				{
					template.Delete();
				}
			}
		}
		#endregion
	}

	#region Перечисления

	/// <summary>
	/// These byte-backed values start at 1, so a zero or default value matches no named member.
	/// </summary>
	public enum BXBlogAddCommentPermission : byte
	{
		Everyone = 1,
		Registered = 2,
		Friends = 3,
		NoOne = 4,
	}

	public enum BXBlogCommentApproval : byte
	{
		None = 1,
		Anonymous = 2,
		NotFriends = 3,
		Everything = 4,
	}

	public enum BXBlogPostVisibilityMode : byte
	{
		Everyone = 1,
		Registered = 2,
		Friends = 3,
		Author = 4,
	}

	/// <summary>
	/// This enum has no access modifier, so it is internal to the assembly. Its values also start
	/// at 1.
	/// </summary>
	enum NestedSetsSynchronizationMode : byte
	{
		Addition = 1,
		Deletion = 2,
		Modification = 3
	}

	#endregion
}
