using Nordenex.Configuration;

namespace Nordenex.UI
{
	/// <summary>
	/// Creates a component's own pop-up menu items for the given show mode.
	/// </summary>
	public delegate BXPopupMenuBaseItem[] BXCreateCustomComponentToolbarPopupMenuItems(BXShowMode showMode);
}
