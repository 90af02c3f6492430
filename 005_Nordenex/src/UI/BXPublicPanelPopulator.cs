/*
 * Turns public-panel enum values into section and menu descriptors, which carry fixed string IDs
 * and localized captions, and finds or adds the matching objects in a section list.
 * GetMenuSectionInfo and GetMenuInfo are where descriptors are built; the remaining methods call
 * them and then search by ID, so the ID strings are what tie a menu to its section from one call
 * to the next. EnsureMenu adds whatever section or menu is absent, FindMenuSection adds a section
 * only when asked, and FindMenu only looks up. Each GetMenuInfo call builds a new descriptor and
 * reads its localized messages again.
 */
using System;
using Nordenex.Services;
using System.Web;
using System.Globalization;
using Nordenex.Configuration;
using Nordenex.Security;

namespace Nordenex.UI
{
	/// <summary>
	/// Provides methods for public panel menu populating
	/// </summary>
	public static class BXPublicPanelPopulator
	{
		/// <summary>
		/// These IDs are the keys that FindByID matches on, so changing one means a section added
		/// under the old value is no longer found.
		/// </summary>
		private static readonly string srSectionIdEdit = "MainEditPublicMenuSection";
		private static readonly string srSectionIdComponentGeneral = "ComponentGeneralPublicMenuSection";
		private static readonly string srSectionIdUser = "MainUserPublicMenuSection";
		private static readonly string srSectionIdMenuGeneral = "MenuGeneralPublicMenuSection";
		private static readonly string srSectionIdCacheGeneral = "MenuCacheGereralPublicMenuSection";

		private static readonly string srMenuEditCreate = "MainEditCreateMenu";
		private static readonly string srMenuEditModify = "MainEditModifyMenu";
		private static readonly string srMenuEditAccess = "MainEditAccessMenu";
		private static readonly string srMenuEditDelete = "MainEditDeleteMenu";

		private static readonly string srMenuUserAccount = "MainUserAccountMenu";
		private static readonly string srMenuUserLogout = "MainUserLogoutMenu";
		private static readonly string srMenuDebug = "MainMenuItemDebug";
		private static readonly string srMenuComponentGeneralComponent = "MainComponentGeneralComponentMenu";
		private static readonly string srMenuComponentGeneralTemplate = "MainComponentGeneralTemplateMenu";
		private static readonly string srMenuMenuGeneralMenu = "MenuGeneralMenuMenu";
		private static readonly string srMenuCacheGeneralCache = "MainCacheGeneralCacheMenu";

		/// <summary>
		/// Gets the menu section info
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		public static BXPublicPanelMenuSectionInfo GetMenuSectionInfo(BXPublicPanelMenuSectionEntry entry)
		{
			// Each call returns a new descriptor. Values not listed, including integers cast to
			// the enum, throw NotSupportedException; for an undefined value, Enum.GetName returns
			// null and the message reads "'' is not supported!".
			switch (entry)
			{
				case BXPublicPanelMenuSectionEntry.Edit:
					return new BXPublicPanelMenuSectionInfo(srSectionIdEdit, 0);
				case BXPublicPanelMenuSectionEntry.ComponentGenaral:
					return new BXPublicPanelMenuSectionInfo(srSectionIdComponentGeneral, 128, true);
				case BXPublicPanelMenuSectionEntry.User:
					return new BXPublicPanelMenuSectionInfo(srSectionIdUser, int.MaxValue);
				case BXPublicPanelMenuSectionEntry.MenuGeneral:
					return new BXPublicPanelMenuSectionInfo(srSectionIdMenuGeneral, 64);
				case BXPublicPanelMenuSectionEntry.CacheGeneral:
					return new BXPublicPanelMenuSectionInfo(srSectionIdCacheGeneral, 256);
				default:
					throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "'{0}' is not supported!", Enum.GetName(typeof(BXPublicPanelMenuSectionEntry), entry)));
			}
		}

		/// <summary>
		/// Creates menu section based on entry
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		public static BXPublicPanelMenuSection CreateMenuSection(BXPublicPanelMenuSectionEntry entry)
		{
			// The new section is not added to any list; FindMenuSection and EnsureMenu do that.
			return new BXPublicPanelMenuSection(GetMenuSectionInfo(entry));
		}

		/// <summary>
		/// Returns the menu section
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="sectionList"></param>
		/// <param name="createIfNotFound">if set to <c>true</c> then creates new section.</param>
		/// <returns></returns>
		public static BXPublicPanelMenuSection FindMenuSection(BXPublicPanelMenuSectionEntry entry, BXPublicPanelMenuSectionList sectionList, bool createIfNotFound)
		{
			if (sectionList == null)
				throw new ArgumentNullException("sectionList");
			BXPublicPanelMenuSectionInfo sectionInfo = GetMenuSectionInfo(entry);
			BXPublicPanelMenuSection section = null;
			// Sections are matched only by ID. When none matches and createIfNotFound is false,
			// the result is null.
			if ((section = sectionList.FindByID(sectionInfo.ID)) == null)
				if (createIfNotFound)
				{
					section = new BXPublicPanelMenuSection(sectionInfo);
					sectionList.Add(section);
				}

			return section;
		}

		/// <summary>
		/// Get the menu info
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="showMode"></param>
		/// <returns></returns>
		public static BXPublicPanelMenuInfo GetMenuInfo(BXPublicPanelMenuEntry entry, BXShowMode showMode)
		{
			// Captions and hints come from the "main" module's messages. Edit items go to the Edit
			// section, the account and logout items to User, the component and template items to
			// ComponentGenaral, the menu item to MenuGeneral, and the cache and debug items to
			// CacheGeneral.
			switch (entry)
			{
				#region Edit menu items
				case BXPublicPanelMenuEntry.EditCreate:
					return new BXPublicPanelMenuInfo(srMenuEditCreate, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Create"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Create"), "icon-create", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				case BXPublicPanelMenuEntry.EditModify:
					return new BXPublicPanelMenuInfo(srMenuEditModify, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Modify"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Modify"), "icon-edit", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				case BXPublicPanelMenuEntry.EditAccess:
					return new BXPublicPanelMenuInfo(srMenuEditAccess, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Access"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Access"), "icon-access", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				case BXPublicPanelMenuEntry.EditDelete:
					return new BXPublicPanelMenuInfo(srMenuEditDelete, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Delete"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Delete"), "icon-delete", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				#endregion
				#region User menu items
				case BXPublicPanelMenuEntry.UserAccount:
					// Needs a current HTTP request whose User is a BXPrincipal with a BXIdentity;
					// otherwise a cast fails or HttpContext.Current is null. The caption is built
					// as "FirstName LastName (UserName)", so the values "A", "B" and "ab" give "A
					// B (ab)".
					BXPrincipal principal = (BXPrincipal)HttpContext.Current.User;
					BXUser user = ((BXIdentity)principal.Identity).User;
					if (user == null)
						throw new InvalidOperationException("Could not find user!");
					return new BXPublicPanelMenuInfo(srMenuUserAccount, string.Format(CultureInfo.CurrentCulture, "{0} {1} ({2})", user.FirstName, user.LastName, user.UserName), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.ModifyCurrentUserProfile"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.CurrentUserProfileInfo"), "icon-user", 0, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.User), showMode, false);
				case BXPublicPanelMenuEntry.UserLogout:
					return new BXPublicPanelMenuInfo(srMenuUserLogout, BXLoc.GetModuleMessage("main", "Kernel.TopPanel.Logout"), BXLoc.GetModuleMessage("main", "Kernel.TopPanel.LogoutTitle"), "icon-key", 0, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.User), showMode, false);
				#endregion
				#region Component menu items
				case BXPublicPanelMenuEntry.ComponentGeneralComponent:
					return new BXPublicPanelMenuInfo(srMenuComponentGeneralComponent, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Components"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Components"), "icon-components", 0, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.ComponentGenaral), showMode);
				case BXPublicPanelMenuEntry.ComponentGeneralTemplate:
					return new BXPublicPanelMenuInfo(srMenuComponentGeneralTemplate, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.ModifyTemplate"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.ModifyTemplate"), "icon-template", 2, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.ComponentGenaral), showMode); ;
				#endregion
				#region Menu menu items
				case BXPublicPanelMenuEntry.MenuGeneralMenu:
					return new BXPublicPanelMenuInfo(srMenuMenuGeneralMenu, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.ModifyMenu"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.ModifyMenu"), "icon-menu", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.MenuGeneral), showMode);
				#endregion
				#region Cache menu items
				case BXPublicPanelMenuEntry.CacheGeneralCache:
					return new BXPublicPanelMenuInfo(srMenuCacheGeneralCache, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.RefreshCache"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.RefreshCache"), "icon-cache", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.CacheGeneral), showMode);
				#endregion
				case BXPublicPanelMenuEntry.Debug:
					// Debug is placed in the CacheGeneral section, so finding or ensuring it goes
					// through that section's ID.
					return new BXPublicPanelMenuInfo(srMenuDebug, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Debug"), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Debug"), "icon-debug", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.CacheGeneral), showMode);
				default:
					throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "'{0}' is not supported!", Enum.GetName(typeof(BXPublicPanelMenuEntry), entry)));
			}
		}

		/// <summary>
		/// Creates menu based on entry
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="showMode"></param>
		/// <returns></returns>
		public static BXPublicPanelMenu CreateMenu(BXPublicPanelMenuEntry entry, BXShowMode showMode)
		{
			return new BXPublicPanelMenu(GetMenuInfo(entry, showMode));
		}

		/// <summary>
		/// Ensures the menu and its section exist in the section list
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="showMode"></param>
		/// <param name="sectionList"></param>
		/// <returns></returns>
		public static BXPublicPanelMenu EnsureMenu(BXPublicPanelMenuEntry entry, BXShowMode showMode, BXPublicPanelMenuSectionList sectionList)
		{
			if (sectionList == null)
				throw new ArgumentNullException("sectionList");
			// The descriptor is built first because its section info decides which section the
			// menu goes into.
			BXPublicPanelMenuInfo menuInfo = GetMenuInfo(entry, showMode);
			BXPublicPanelMenuSectionInfo sectionInfo = menuInfo.SectionInfo;
			if (sectionInfo == null)
				throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Could not find section for menu item {{ID:'{0}'}}!", menuInfo.ID));
			BXPublicPanelMenuSection section = null;
			// The section is created and added when absent, so the check on section below always
			// passes.
			if ((section = sectionList.FindByID(sectionInfo.ID)) == null)
			{
				section = new BXPublicPanelMenuSection(sectionInfo);
				sectionList.Add(section);
			}
			BXPublicPanelMenu menu = null;
			if (section != null)
				if ((menu = section.FindByID(menuInfo.ID)) == null)
				{
					menu = new BXPublicPanelMenu(menuInfo);
					section.Add(menu);
				}
			// ShowMode is merged with a bitwise OR. Repeated calls for the same menu can add modes
			// but never remove one: a menu holding mode X, ensured again with Y, ends up with X |
			// Y.
			menu.ShowMode |= showMode;
			return menu;
		}

		/// <summary>
		/// Finds the menu
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="sectionList"></param>
		/// <returns></returns>
		public static BXPublicPanelMenu FindMenu(BXPublicPanelMenuEntry entry, BXPublicPanelMenuSectionList sectionList)
		{
			if (sectionList == null)
				throw new ArgumentNullException("sectionList");
			// None is passed because only the IDs and the section info are used. Even so, looking
			// up UserAccount still reads the current user and throws when there is none.
			BXPublicPanelMenuInfo menuInfo = GetMenuInfo(entry, BXShowMode.None);
			BXPublicPanelMenuSectionInfo sectionInfo = menuInfo.SectionInfo;
			if (sectionInfo == null)
				throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Could not find section for menu item {{ID:'{0}'}}!", menuInfo.ID));
			BXPublicPanelMenuSection section = sectionList.FindByID(sectionInfo.ID);
			if (section == null)
				return null;
			return section.FindByID(menuInfo.ID);
		}
	}
}
