using System;
using System.Collections.Generic;
using System.Web;

using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Forum
{
	/// <summary>
	/// Provides configuration related to the Forum module.
	/// </summary> 
	public static class BXForumModuleConfiguration
	{
		/// <summary>
		/// Must match the module id the listener attributes use.
		/// </summary>
		internal const string ConstantId = "forum";
		internal const string ConstantEventNameSearchProvideFilter = "Nordenex.Search.ProvideFilter";
		/// <summary>
		/// <para>Gets the name of the Forum module.</para>
		/// </summary>
		/// <value>A <see cref="System.String"/> object that represents the status message.</value>
		public static string Name
		{
			get { return BXForumModule.GetMessage("Module.Name"); }
		}
		/// <summary>
		/// <para>Gets the description of the Forum module.</para>
		/// </summary>
		/// <value>A <see cref="System.String"/> object that represents the status message.</value>
		public static string Description
		{
			get { return BXForumModule.GetMessage("Module.Description"); }
		}
		public static readonly string Id = "forum";
		public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);
	}
	/// <summary>
	/// <para>The Forum module itself.</para>
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Main.User.OnAfterCreate", "forum")]
	[BXModuleAsEventListener("Nordenex.Main.User.GetProfileExtensionProviders", "forum")]
	[BXModuleAsEventListener("Nordenex.Search.ProvideFilter", "forum")]
	[BXModuleAsEventListener("Nordenex.Main.User.OnDelete", "forum")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "forum")]
	[BXModuleAsEventListener("Nordenex.Search.IndexAll", "forum")]
	[BXModuleAsEventListener("Nordenex.Main.Site.OnDelete", "forum")]
	public class BXForumModule: BXModule
	{
		public override string ModuleId
		{
			get
			{
				return BXForumModuleConfiguration.Id;
			}
		}
		public override string Name
		{
			get
			{
				return BXForumModuleConfiguration.Name;
			}
		}
		public override string Description
		{
			get
			{
				return BXForumModuleConfiguration.Description;
			}
		}
		public override BXModuleInstaller GetInstaller()
		{
			return new BXForumModuleInstaller(this);
		}

		/// <summary>
		/// <para>Returns a localized message or a language independent message from a message file in the specified module's directory.</para>
		/// </summary>
		/// <param name="key">A <see cref="System.String"/> object that specifies the key within the messages, independent of the message's location.</param>
		/// <returns>A <see cref="System.String"/> object that represents the status message.</returns>
		/// <exception cref="System.ArgumentNullException">The specified message is not defined.</exception> 
		public static string GetMessage
		(
			string key
		)
		{
			return GetMessage(null, key, false);
		}
		/// <summary>
		/// <para>Returns a localized message or a language independent message from a message file in the specified module's directory.</para>
		/// </summary>
		/// <param name="key">A <see cref="System.String"/> object that specifies the key within the messages, independent of the message's location.</param>
		/// <param name="encode">Specifying <b>true</b> protects by encoding any character that has a special meaning in HTML.</param>
		/// <returns>A <see cref="System.String"/> object that represents the status message.</returns>
		/// <exception cref="System.ArgumentNullException">The specified message is not defined.</exception> 
		public static string GetMessage
		(
			string key, 
			bool encode
		)
		{
			return GetMessage(null, key, encode);
		}
		/// <summary>
		/// <para>Returns a localized message or a language independent message from a message file in the specified module's directory.</para>
		/// </summary>
		/// <param name="file">A <see cref="System.String"/> object that specifies the physical (virtual) path, relative to the module's directory, to the messages file.</param>
		/// <param name="key">A <see cref="System.String"/> object that specifies the key within the messages, independent of the message's location.</param>
		/// <returns>A <see cref="System.String"/> object that represents the status message.</returns>
		/// <exception cref="System.ArgumentNullException">The specified message is not defined.</exception> 
		public static string GetMessage
		(
			string file, 
			string key
		)
		{
			return GetMessage(file, key, false);
		}
		/// <summary>
		/// <para>Returns a localized message or a language independent message from a message file in the specified module's directory.</para>
		/// </summary>
		/// <param name="file">A <see cref="System.String"/> object that specifies the physical (virtual) path, relative to the module's directory, to the messages file.</param>
		/// <param name="key">A <see cref="System.String"/> object that specifies the key within the messages, independent of the message's location.</param>
		/// <param name="encode">Specifying <b>true</b> protects by encoding any character that has a special meaning in HTML.</param>
		/// <returns>A <see cref="System.String"/> object that represents the status message.</returns>
		/// <exception cref="System.ArgumentNullException">The specified message is not defined.</exception> 
		public static string GetMessage
		(
			string file, 
			string key, 
			bool encode
		)
		{
			// Both null and empty keys throw ArgumentNullException.
			if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");

			// Without a file, the module's default message set is used. Otherwise the file path is
			// resolved relative to the module directory.
			string value = string.IsNullOrEmpty(file)
				? BXLoc.GetModuleMessage(BXForumModuleConfiguration.Id, key)
				: BXLoc.GetMessage(BXForumModuleConfiguration.Path + file, key);

			// Encoding is applied after lookup, so stored messages stay raw text.
			if (encode) value = HttpUtility.HtmlEncode(value);

			return value;
		}
		#region Event handlers
		public override void ReceiveMessage(BXCommand command)
		{
			// Actions are compared in lower case, so the case labels must be written in lower case
			// to match the listener names declared on the class.
			switch (command.Action.ToLowerInvariant())
			{
				case "nordenex.search.indexall":
				{
					ReIndexModule(command);
					break;
				}
				#region Admin menu
				case "nordenex.modules.bxadminmenumanager.onbuildadminmenu":
				{
					command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, GetAdminMenu()));

					break;
				}
				#endregion
				case "nordenex.main.user.getprofileextensionproviders":
				{
					command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, BXForumProfileProvider.Instance));

					break;
				}
				case "nordenex.main.user.onaftercreate":
				{
					OnUserCreate(command);

					break;
				}
				case "nordenex.main.user.ondelete":
				{
					OnUserDelete(command);
					break;
				}
				case "nordenex.main.site.ondelete":
				{
					OnSiteDelete(command);

					break;
				}
				case "nordenex.search.providefilter":
				{
					OnSearchProvideFilter(command);
					break;
				}
			}
		}

		private void OnUserCreate(BXCommand command)
		{
			object entity;
			if(!command.Parameters.TryGetValue("Entity", out entity)) return;

			BXUser user = entity as BXUser;
			// The profile is created only when none exists, so a repeated create event does not
			// duplicate it.
			if(user != null && BXForumUser.GetById(user.UserId) == null)
			{
				try
				{
					BXForumUser forumUser = new BXForumUser();
					forumUser.Id = user.UserId;
					forumUser.Create();

					// The success key carries the user id. The error key on failure does not, so
					// errors from several users share one key.
					command.AddCommandResult(typeof(BXForumUser).Name + forumUser.Id, BXCommandResultType.Success);
				}
				catch(Exception)
				{
					command.AddCommandResult(typeof(BXForumUser).Name, BXCommandResultType.Error);
				}
			}
		}
		/// <summary>
		/// Deletes the member's topics first, then any posts still attributed to them, then the
		/// forum profile. Each item is deleted in its own call, so a failure part way leaves the
		/// earlier deletions in place and reports one Fatal result.
		/// </summary>
		private void OnUserDelete(BXCommand command)
		{
			object entity;
			if(!command.Parameters.TryGetValue("Entity", out entity)) return;

			BXUser user = entity as BXUser;
			if(user != null)
			{
				try
				{
					BXForumTopicCollection topics = BXForumTopic.GetList(new BXFilter(new BXFilterItem(BXForumTopic.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)), null);
					foreach(BXForumTopic topic in topics)
					{
						topic.Delete();
					}

					BXForumPostCollection posts = BXForumPost.GetList(new BXFilter(new BXFilterItem(BXForumPost.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)), null);
					foreach(BXForumPost post in posts)
					{
						post.Delete();
					}
	
					BXForumUser forumUser = BXForumUser.GetById(user.UserId);
					if(forumUser != null) forumUser.Delete();

					command.AddCommandResult(typeof(BXForumUser).Name + user.UserId, BXCommandResultType.Success);
				}
				catch(Exception exception)
				{
					command.AddCommandResult(typeof(BXForumUser).Name, new BXCommandResult(BXCommandResultType.Fatal, "BXForumUser.OnDelete.Error", BXForumModule.GetMessage("ForumUser.OnUserDelete.Error"), exception));
				}
			}
		}
		/// <summary>
		/// Removes only the links between boards and the deleted site; the boards themselves are
		/// kept.
		/// </summary>
		private void OnSiteDelete(BXCommand command)
		{
			object entity;
			if(!command.Parameters.TryGetValue("Entity", out entity)) return;

			BXSite site = entity as BXSite;
			if(site != null)
			{
				try
				{
					BXForum.BXForumSiteCollection forumSites = BXForum.BXForumSite.GetList(new BXFilter(new BXFilterItem(BXForum.BXForumSite.Fields.SiteId, BXSqlFilterOperators.Equal, site.Id)), null);
					foreach(BXForum.BXForumSite forumSite in forumSites)
					{
						forumSite.Delete();
					}

					command.AddCommandResult(typeof(BXForum.BXForumSite).Name, BXCommandResultType.Success);
				}
				catch(Exception exception)
				{
					command.AddCommandResult(typeof(BXForum.BXForumSite).Name, new BXCommandResult(BXCommandResultType.Fatal, "BXForumSite.OnDelete.Error", BXForumModule.GetMessage("ForumSite.OnSiteDelete.Error"), exception));
				}
			}
		}
		private void OnSearchProvideFilter(BXCommand command)
		{
			BXParamsBag<string> filter = new BXParamsBag<string>();

			BXCommandResult commandResult = new BXCommandResult(BXCommandResultType.Success, filter);	

			filter.Add("id", "forum");
			filter.Add("name", BXForumModule.GetMessage("Filter.Forums"));
			filter.Add("systemName", BXForumModule.GetMessage("Filter.Forums"));
			// Lower-casing a literal that is already lower case leaves it unchanged.
			filter.Add("moduleId", "forum".ToLowerInvariant());

			// Results are keyed by the current dictionary count, so each handler appends under the
			// next free index instead of overwriting.
			command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), commandResult);
		}
		/// <summary>
		/// Resumable reindex of approved posts. The recovery state maps the handler name to a pair:
		/// A is the last processed post id as text, and B is true once this handler has
		/// finished. A finished entry makes the method return at once, so a restarted run skips it.
		/// </summary>
		private void ReIndexModule(BXCommand command)
		{
			string handlerName = "BXForumModule";
			Dictionary<string, BXPair<string, bool>> recoveryState = (Dictionary<string, BXPair<string, bool>>)command.Parameters["recoveryState"];

			if(recoveryState.ContainsKey(handlerName) && recoveryState[handlerName].B) return;

			// A missing entry or an unparsable A (including the empty string stored on completion)
			// starts from id 0, i.e. a full reindex.
			long lasIndexedId = 0;
			if(recoveryState.ContainsKey(handlerName)
				&& !long.TryParse(recoveryState[handlerName].A, out lasIndexedId))
			{
				lasIndexedId = 0;
			}

			BXForumIndexingCache indexingCache = new BXForumIndexingCache();

			int countIndexed = 0;
			// Posts are read in ascending id order, 100 at a time, with id strictly greater than
			// the last one processed. Without the ascending order the id cursor could skip posts.
			do{
				BXFilter filter = new BXFilter(
						new BXFilterItem(BXForumPost.Fields.Approved, BXSqlFilterOperators.Equal, true),
						new BXFilterItem(BXForumPost.Fields.Topic.Approved, BXSqlFilterOperators.Equal, true),
						new BXFilterItem(BXForumPost.Fields.Forum.Active, BXSqlFilterOperators.Equal, true),
						new BXFilterItem(BXForumPost.Fields.Forum.IndexContent, BXSqlFilterOperators.Equal, true),
						new BXFilterItem(BXForumPost.Fields.Id, BXSqlFilterOperators.GreaterThan, lasIndexedId));

				BXOrderBy orderBy = new BXOrderBy(new BXOrderByPair(BXForumPost.Fields.Id,BXOrderByDirection.Asc));

				BXForumPostCollection coll = BXForumPost.GetList(filter,
					orderBy,
					new BXSelectAdd(BXForumPost.Fields.Topic),
					new BXQueryParams(new BXPagingOptions(0, 100)));

				// A page shorter than 100 ends the loop. A final page of exactly 100 costs one
				// more query that returns nothing.
				countIndexed = coll.Count;

				foreach (BXForumPost item in coll)
				{
					// The cursor advances before indexing, so a post whose indexing returns a
					// failure result is still counted as done and is not retried on the next page.
					lasIndexedId = item.Id;

					BXCommandResult commandResult = BXForumPost.IndexContent(item, item.Topic, indexingCache);

					command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), commandResult);
				}

				// The checkpoint is the last id processed. For example, after ids 1..100 it stores
				// "100". On resume the filter is "greater than 100", so indexing continues with
				// id 101. When the page is empty it stores the previous cursor.
				command.Callback(handlerName, lasIndexedId.ToString(), false);
			}
			while(countIndexed >= 100);

			// The empty string with true marks this handler complete, and that is what the early
			// return checks on the next run.
			command.Callback(handlerName, string.Empty, true);
		}

		public BXAdminMenuItemCollection GetAdminMenu()
		{
			BXAdminMenuItemCollection menuItemCollection = new BXAdminMenuItemCollection();

			// Global permission shows the whole section. Otherwise the section appears when at
			// least one board grants the permission through its own settings, and then the
			// category pages stay hidden.
			bool permission = BXPrincipal.Current.IsCanOperate("ForumAdminManage");
			bool showMenu = false;

			if(permission)
			{
				showMenu = true;
			}
			else
			{
				int count = BXForum.Count(new BXFilter(new BXFilterItem(BXForum.Fields.CheckPermissions, BXSqlFilterOperators.Equal, new string[] { "ForumAdminManage" })));
				showMenu = count > 0;
			}

			if(showMenu)
			{
				BXAdminMenuItem forumMenu = new BXAdminMenuItem(BXForumModuleConfiguration.Id, BXForumModule.GetMessage("Forum.Menu.Section.Title"), "/nordenex/admin/ForumList.aspx", "global_menu_services");
				forumMenu.ModuleId = ModuleId;
				forumMenu.Icon = "forum_menu_icon";
				forumMenu.PageIcon = "forum_page_icon";
				menuItemCollection.Add(forumMenu);

				// The second argument group lists the edit page so it is treated as part of this
				// item; the number is the sort order.
				menuItemCollection.Add(new BXAdminMenuItem("forum_list", BXForumModule.GetMessage("Forum.Menu.Forum.List"), "/nordenex/admin/ForumList.aspx", BXForumModuleConfiguration.Id, new string[] { "/nordenex/admin/ForumEdit.aspx" }, 10, false, ModuleId));
				if(permission)
				{
					menuItemCollection.Add(new BXAdminMenuItem("forum_category_list", BXForumModule.GetMessage("Forum.Menu.Category.List"), "/nordenex/admin/ForumCategoryList.aspx", BXForumModuleConfiguration.Id, new string[] { "/nordenex/admin/ForumCategoryEdit.aspx" }, 15, false, ModuleId));
				}
			}

			return menuItemCollection;
		}
		#endregion
	}
}
