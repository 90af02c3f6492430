namespace Nordenex.UI
{
	/// <summary>
	/// The standard sections of the public panel.
	/// </summary>
	public enum BXPublicPanelMenuSectionEntry
	{
		Edit,
		ComponentGenaral,
		User,
		MenuGeneral,
		CacheGeneral
	}
}
