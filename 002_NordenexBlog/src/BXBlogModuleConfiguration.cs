/*
 * Holds the blog module's fixed identity: its id, the names of the events it works with, admin
 * page URLs, system mail event type names, and the localized titles used for the admin menu and
 * component group. Id and Path are computed once, when the class is first used. The titles are
 * read through BXBlogModule.GetMessage on every access, so they follow the current message
 * resources.
 */
using System.Collections.Generic;
using Nordenex.Configuration;
using Nordenex.Components;
using Nordenex.Security;
using System.Web.SessionState;
using System.Data.SqlClient;
using Nordenex;

namespace Nordenex.Blog
{
	public static class BXBlogModuleConfiguration
	{
		internal const string ConstantId = "Blog";
		internal const string ConstantEventNameBuildAdminMenu = "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu";
		internal const string ConstantEventNameRegisterMailEventTypes = "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes";
		internal const string ConstantEventNameSiteOnDelete = "Nordenex.Main.Site.OnDelete";
		internal const string ConstantEventNameUserOnAfterCreate = "Nordenex.Main.User.OnAfterCreate";
		internal const string ConstantEventNameUserOnDelete = "Nordenex.Main.User.OnDelete";

		/// <summary>
		/// Path below is computed from this field, and static initializers run in declaration
		/// order, so Id must stay declared before Path.
		/// </summary>
		public static readonly string Id = ConstantId;
		public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);

		#region Paths to admin pages
		internal const string ConstantAdminUrlBlogIndex = "/nordenex/admin/BlogIndex.aspx";
		internal const string ConstantAdminUrlBlogList = "/nordenex/admin/BlogList.aspx";
		internal const string ConstantAdminUrlBlogEdit = "/nordenex/admin/BlogEdit.aspx";
		internal const string ConstantAdminUrlBlogCategoryList = "/nordenex/admin/BlogCategoryList.aspx";
		internal const string ConstantAdminUrlBlogCategoryEdit = "/nordenex/admin/BlogCategoryEdit.aspx";
		#endregion /* Paths to admin pages */

		#region Administration menu
		internal static string MenuItemBlogTitle { get { return BXBlogModule.GetMessage("AdminMenuItem.BlogTitle"); } }
		#endregion

		#region System events type names
		internal static IEnumerable<string> GetEventTypes()
		{
			// A new array is returned on each call, so no caller can change the list that other
			// callers see.
			return new string[] { "BlogNewComment", "BlogNewComment2Comment" };
		}
		#endregion

		#region Administration menu
		internal static string MenuItemBlogListTitle { get { return BXBlogModule.GetMessage("AdminMenuItem.BlogListTitle"); } }
		internal static string MenuItemBlogCategoryListTitle { get { return BXBlogModule.GetMessage("AdminMenuItem.BlogCategoryListTitle"); } }
		#endregion

		#region Module name and description

		public static string Name { get { return BXBlogModule.GetMessage("Module.Name"); } }
		public static string Description { get { return BXBlogModule.GetMessage("Module.Description"); } }
		#endregion /* Module name and description */

		#region Component helpers

		public static BXComponentGroup GetComponentGroup()
		{
			// The group is built fresh on each call from the module id and its localized name, in
			// the Communication category.
			return new BXComponentGroup(Id, Name, 100, BXComponentGroup.Communication);
		}
		#endregion
	}
}
