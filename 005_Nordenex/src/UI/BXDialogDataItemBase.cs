using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// An item of a dialog section.
	/// </summary>
	public abstract class BXDialogDataItemBase
	{
		public abstract void Render(HtmlTextWriter writer);
	}
}
