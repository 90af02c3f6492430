using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// A multi-action toolbar item that appears in the toolbar's action drop-down.
	/// </summary>
	public interface IBXMamListItem
	{
		ListItem InitializeListItem();
	}
}
