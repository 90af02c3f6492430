namespace Nordenex.UI
{
	/// <summary>
	/// The standard menus (buttons) of the public panel.
	/// </summary>
	public enum BXPublicPanelMenuEntry
	{
		EditCreate,
		EditModify,
		EditAccess,
		EditDelete,
		UserAccount,
		UserLogout,
		ComponentGeneralComponent,
		ComponentGeneralTemplate,
		MenuGeneralMenu,
		CacheGeneralCache,
		Debug
	}
}
