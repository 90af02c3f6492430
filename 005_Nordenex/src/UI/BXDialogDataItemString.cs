using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// A dialog section item that shows a text.
	/// </summary>
	public class BXDialogDataItemString : BXDialogDataItemBase
	{
		private string text;

		public BXDialogDataItemString(string text)
		{
			this.text = text;
		}

		public override void Render(HtmlTextWriter writer)
		{
			writer.WriteEncodedText(text ?? string.Empty);
		}
	}
}
