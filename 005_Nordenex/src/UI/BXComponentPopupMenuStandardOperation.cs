using System;

namespace Nordenex.UI
{
	/// <summary>
	/// The standard operations a component's pop-up menu may offer.
	/// </summary>
	[Flags]
	public enum BXComponentPopupMenuStandardOperation
	{
		None = 0,
		EditParameters = 1,
		CopyTemplate = 2,
		EditTemplate = 4,
		EditCssFile = 8,
		RefreshCache = 16
	}
}
