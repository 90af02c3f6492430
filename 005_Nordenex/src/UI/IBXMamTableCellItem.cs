using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// A multi-action toolbar item that renders as a cell of the toolbar.
	/// </summary>
	public interface IBXMamTableCellItem
	{
		/// <summary>
		/// Builds the item's cell; activeState tells whether the toolbar's commands start active.
		/// </summary>
		TableCell InitializeCell(IPostBackContainer container, bool activeState);
	}
}
