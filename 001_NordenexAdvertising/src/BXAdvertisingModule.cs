using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Represents a module of product of imaging or text based banners gives a way to publish them in different places of web site representing <see cref="BXAdvertisingSpace"/> and define groups of users who are able to see them through <see cref="BXAdvertisingBanner"/> entity.
	/// </summary>
	[BXModuleAsEventListener(BXAdvertisingModuleConfiguration.ConstantEventNameBuildAdminMenu, "Advertising")]
	[BXModuleAsEventListener(BXAdvertisingModuleConfiguration.ConstantEventNameBannerModification, "Advertising")]
	[BXModuleAsEventListener(BXAdvertisingModuleConfiguration.ConstantEventNameBannerDeletion, "Advertising")]
	public class BXAdvertisingModule : BXModule
	{
		/// <summary>
		/// Serializes the cache check-and-insert in GetBannerById against the cache removal done
		/// when a banner is updated or deleted.
		/// </summary>
		private static readonly object _bannerCacheLock = new object();

		#region Operations
		/// <summary>
		/// Represents operations.
		/// </summary>
		public static class Operations
		{
			/// <summary>
			/// Returns the list of all supported operations.
			/// </summary>
			/// <returns>The list of all supported operations.</returns>
			public static string[] GetNames()
			{
				return new string[] { SpaceManagement, BannerManagement };
			}

			/// <summary>
			/// Gets the name of operation allows performing spaces management related actions.
			/// </summary>
			public static readonly string SpaceManagement = "AdvertisingSpaceManagement";

			/// <summary>
			/// Gets the name of operation allows performing baner management related actions.
			/// </summary>
			public static readonly string BannerManagement = "AdvertisingBannerManagement";
		}
		#endregion

		/// <summary>
		/// Identifier of current module.
		/// </summary>
		public override string ModuleId
		{
			get { return BXAdvertisingModuleConfiguration.Id; }
		}

		/// <summary>
		/// Name of module (this value is not limited and can be localizable).
		/// </summary>
		public override string Name
		{
			get { return BXAdvertisingModuleConfiguration.Name; }
		}

		/// <summary>
		/// Description (this value is not limited and can be localizable).
		/// </summary>
		public override string Description
		{
			get { return BXAdvertisingModuleConfiguration.Description; }
		}

		/// <summary>
		/// Returns implementation of infrastructural mechanism for installing and uninstalling of current module.
		/// </summary>
		/// <returns>Implementation of infrastructural mechanism for installing and uninstalling of current module.</returns>
		public override BXModuleInstaller GetInstaller()
		{
			return new BXAdvertisingModuleInstaller(this);
		}

		/// <summary>
		/// Callback method invokes during <see cref="BXCommand"/> message posting in the message pool by external environment the current module shares into.
		/// </summary>
		/// <param name="command">The message.</param>
		/// <exception cref="BXDataConnectionException">Module database connection fails.</exception>
		/// <exception cref="BXDataLayerException">Custom database connection fails.</exception>
		public override void ReceiveMessage(BXCommand command)
		{
			if (command == null)
				return;

			// Action names are compared in upper case, so matching ignores the case of the event
			// name.
			var action = command.Action.ToUpper();
			if (string.Equals(action, BXAdvertisingModuleConfiguration.ConstantEventNameBuildAdminMenu.ToUpper(), StringComparison.Ordinal))
			{
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.AdministrativeMenuItems, GetAdminMenu()));
			}
			else if (string.Equals(action, BXAdvertisingModuleConfiguration.ConstantEventNameBannerDeletion.ToUpper(), StringComparison.Ordinal)
				|| string.Equals(action, BXAdvertisingModuleConfiguration.ConstantEventNameBannerModification.ToUpper(), StringComparison.Ordinal))
			{
				// Without an HTTP context there is no cache to invalidate, so the event is
				// ignored.
				HttpContext context = HttpContext.Current;
				if (context == null)
					return;

				object o;
				if (command.Parameters.TryGetValue("ID", out o))
				{
					int id = 0;
					try
					{
						// An ID that cannot be converted is left at zero and skipped.
						id = Convert.ToInt32(o);
					}
					catch (Exception)
					{
					}
					if (id > 0)
					{
						lock(_bannerCacheLock)
						{
							context.Cache.Remove(GetBannerCacheKey(id));
						}
					}
				}
			}
		}

		private static string GetBannerCacheKey(int id)
		{
			// The key is per banner ID, so updating one banner evicts only its own entry.
			return "Nordenex.Advertising.BXAdvertisinBanner#" + id.ToString();
		}

		/// <summary>
		/// Gets the banner by <see cref="id"/> stored in cache.
		/// </summary>
		/// <param name="id">The banner ID.</param>
		/// <returns></returns>
		public static BXAdvertisingBanner GetBannerById(int id)
		{
			// Outside a web request the cache is not used, and every call reads the banner from
			// the database.
			HttpContext context = HttpContext.Current;
			if (context == null)
				return BXAdvertisingBanner.GetById(id);

			string key = GetBannerCacheKey(id);
			BXAdvertisingBanner banner = (BXAdvertisingBanner)context.Cache[key];
			if (banner != null)
				return banner;

			lock (_bannerCacheLock)
			{
				// The cache is checked again under the lock so that concurrent misses load and
				// insert the banner only once.
				banner = (BXAdvertisingBanner)context.Cache[key];
				if (banner != null)
					return banner;
				banner = BXAdvertisingBanner.GetById(id);
				// A missing banner is not cached, so repeated lookups of an absent ID each go to
				// the database.
				if (banner != null)
				{
					// The entry uses a one-hour sliding expiration: each read pushes it back, and
					// it drops out after an hour without reads.
					context.Cache.Insert(key, banner, null, Cache.NoAbsoluteExpiration, new TimeSpan(1, 0, 0), CacheItemPriority.Normal, null);
				}
				return banner;
			}
		}

		/// <summary>
		/// Retrieves a string represents a text value from a portable HTML-encoded string depends on localization.
		/// </summary>
		/// <param name="key">The key of the message that was specified when the message was created.</param>
		/// <returns>A string represents a text value from a portable HTML-encoded string depends on localization.</returns>
		/// <exception cref="ArgumentException">key is <see langword="null"/> or empty.</exception>
		public static string GetMessage(string key)
		{
			return GetMessage(null, key, true);
		}

		/// <summary>
		/// Retrieves a string represents a text value from a portable HTML-encoded string depends on localization.
		/// </summary>
		/// <param name="key">The key of the message that was specified when the message was created.</param>
		/// <returns>A string represents a text value from a portable HTML-encoded string depends on localization.</returns>
		/// <exception cref="ArgumentException">key is <see langword="null"/> or empty.</exception>
		public static string GetMessageRaw(string key)
		{
			return GetMessage(null, key, false);
		}

		/// <summary>
		/// Retrieves a string represents a text value from a portable HTML-encoded string depends on localization.
		/// </summary>
		/// <param name="key">The key of the message that was specified when the message was created.</param>
		/// <param name="htmlEncode">If set to <see langword="true"/> the result will be encoded.</param>
		/// <returns>A string represents a text value from a portable HTML-encoded string depends on localization.</returns>
		/// <exception cref="ArgumentException">key is <see langword="null"/> or empty.</exception>
		public static string GetMessage(string key, bool htmlEncode)
		{
			return GetMessage(null, key, htmlEncode);
		}

		/// <summary>
		/// Retrieves a string represents a text value from a portable HTML-encoded string depends on localization.
		/// </summary>
		/// <param name="file">The file where the message is stored, if the one is not provided the message will be looked up the <see cref="ModuleId"/> scope.</param>
		/// <param name="key">The key of the message that was specified when the message was created.</param>
		/// <returns>A string represents a text value from a portable HTML-encoded string depends on localization.</returns>
		/// <exception cref="ArgumentException">key is <see langword="null"/> or empty.</exception>
		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, true);
		}

		/// <summary>
		/// Retrieves a string represents a text value from a portable HTML-encoded string depends on localization.
		/// </summary>
		/// <param name="file">The file where the message is stored, if the one is not provided the message will be looked up the <see cref="ModuleId"/> scope.</param>
		/// <param name="key">The key of the message that was specified when the message was created.</param>
		/// <returns>A string represents a text value from a portable HTML-encoded string depends on localization.</returns>
		/// <exception cref="ArgumentException">key is <see langword="null"/> or empty.</exception>
		public static string GetMessageRaw(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		/// <summary>
		/// Retrieves a string represents a text value from a portable HTML-encoded string depends on localization.
		/// </summary>
		/// <param name="file">The file where the message is stored, if the one is not provided the message will be looked up the <see cref="ModuleId"/> scope.</param>
		/// <param name="key">The key of the message that was specified when the message was created.</param>
		/// <param name="htmlEncode">If set to <see langword="true"/> the result will be encoded.</param>
		/// <returns>A string represents a text value from a portable HTML-encoded string depends on localization.</returns>
		/// <exception cref="ArgumentException">key is <see langword="null"/> or empty.</exception>
		public static string GetMessage(string file, string key, bool htmlEncode)
		{
			// The key is validated first, even when the message would come from a file.
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");
			string message =
				string.IsNullOrEmpty(file)
					? BXLoc.GetModuleMessage(BXAdvertisingModuleConfiguration.Id, key)
					: BXLoc.GetMessage(BXAdvertisingModuleConfiguration.Path + file, key);
			// A missing translation gives an empty string, never null.
			if (string.IsNullOrEmpty(message))
				return string.Empty;
			return htmlEncode ? HttpUtility.HtmlEncode(message) : message;
		}

		/// <summary>
		/// Gets list of elements of administrative menu stored with administrative part of module.
		/// </summary>
		public BXAdminMenuItemCollection GetAdminMenu()
		{
			BXAdminMenuItemCollection items = new BXAdminMenuItemCollection();

			bool isSpaceManagementAllowed = BXPrincipal.Current.IsCanOperate(BXAdvertisingModule.Operations.SpaceManagement);
			bool isBannerManagementAllowed = BXPrincipal.Current.IsCanOperate(BXAdvertisingModule.Operations.BannerManagement);
			// If neither operation is allowed, the root entry is not added either.
			if (!isSpaceManagementAllowed && !isBannerManagementAllowed)
				return items;

			BXAdminMenuItem item = new BXAdminMenuItem(
				"menu_advertising"
				, BXAdvertisingModuleConfiguration.MenuRootItemTitle
				, BXAdvertisingModuleConfiguration.ConstantAdminUrlIndex
				, "global_menu_services"
				);
			item.ModuleId = BXAdvertisingModuleConfiguration.ConstantId;
			item.Icon = "advertising_menu_icon";
			item.PageIcon = "advertising_page_icon";
			items.Add(item);

			// Each child names "menu_advertising" as its parent, so that ID must stay equal to the
			// root item's ID. The sort values 10 and 15 put banners before spaces.
			if (isBannerManagementAllowed)
			{
				BXAdminMenuItem bannerListItem = new BXAdminMenuItem(
					"menu_advertising_banner_list"
					, BXAdvertisingModuleConfiguration.MenuBannerListItemTitle
					, BXAdvertisingModuleConfiguration.ConstantAdminUrlBannerList
					, "menu_advertising"
					, new string[] {BXAdvertisingModuleConfiguration.ConstantAdminUrlBannerEdit}
					, 10
					, false
					, BXAdvertisingModuleConfiguration.ConstantId
					);
				items.Add(bannerListItem);
			}

			if (isSpaceManagementAllowed)
			{
				BXAdminMenuItem spaceListItem = new BXAdminMenuItem(
					"menu_advertising_space_list"
					, BXAdvertisingModuleConfiguration.MenuSpaceListItemTitle
					, BXAdvertisingModuleConfiguration.ConstantAdminUrlSpaceList
					, "menu_advertising"
					, new string[] {BXAdvertisingModuleConfiguration.ConstantAdminUrlSpaceEdit}
					, 15
					, false
					, BXAdvertisingModuleConfiguration.ConstantId
					);
				items.Add(spaceListItem);
			}
			return items;
		}
	}
}
