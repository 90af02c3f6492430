using Nordenex.Configuration;

namespace Nordenex.Advertising
{
	/// <summary>
	/// Contains a set of constants that is a module configuration.
	/// </summary>
	public static class BXAdvertisingModuleConfiguration
	{
		#region Constants

		internal const string ConstantId = "Advertising";
		/// <summary>
		/// These event names must match the names in the BXModuleAsEventListener attributes on
		/// BXAdvertisingModule, which is why they are constants.
		/// </summary>
		internal const string ConstantEventNameBuildAdminMenu = "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu";
		internal const string ConstantEventNameBannerModification = "Nordenex.Advertising.BXAdvertisingBanner.OnAfterUpdate";
		internal const string ConstantEventNameBannerDeletion = "Nordenex.Advertising.BXAdvertisingBanner.OnAfterDelete";
		/// <summary>
		/// Admin page paths that the menu entries link to.
		/// </summary>
		internal const string ConstantAdminUrlIndex = "/nordenex/admin/AdvertisingIndex.aspx";
		internal const string ConstantAdminUrlBannerList = "/nordenex/admin/AdvertisingBannerList.aspx";
		internal const string ConstantAdminUrlBannerEdit = "/nordenex/admin/AdvertisingBannerEdit.aspx";
		internal const string ConstantAdminUrlSpaceList = "/nordenex/admin/AdvertisingSpaceList.aspx";
		internal const string ConstantAdminUrlSpaceEdit = "/nordenex/admin/AdvertisingSpaceEdit.aspx";

		#endregion

		/// <summary>
		/// An identifier that uniqely represents the name of the module.
		/// </summary>
		public static readonly string Id = ConstantId;

		/// <summary>
		/// A physical path to location where the module is installed.
		/// </summary>
		public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);

		/// <summary>
		/// Gets the name of module ("Advertising").
		/// </summary>
		public static string Name { get { return BXAdvertisingModule.GetMessage("Module.Name"); } }

		/// <summary>
		/// Gets the descriptionof module ("Storing and rotating of image and HTML based banners.").
		/// </summary>
		public static string Description { get { return BXAdvertisingModule.GetMessage("Module.Description"); } }

		/// <summary>
		/// These titles are HTML-encoded, because GetMessage encodes by default.
		/// </summary>
		internal static string MenuRootItemTitle { get { return BXAdvertisingModule.GetMessage("AdminMenuItem.AdvertisingRootTitle"); } }
		internal static string MenuBannerListItemTitle { get { return BXAdvertisingModule.GetMessage("AdminMenuItem.AdvertisingBannerListTitle"); } }
		internal static string MenuSpaceListItemTitle { get { return BXAdvertisingModule.GetMessage("AdminMenuItem.AdvertisingSpaceTitle"); } }
	}
}
