using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// A dialog section item that renders a control.
	/// </summary>
	public class BXDialogDataItemControl : BXDialogDataItemBase
	{
		private Control charge;

		public BXDialogDataItemControl(Control charge)
		{
			this.charge = charge;
		}

		/// <summary>
		/// The control the item renders.
		/// </summary>
		public object Charge
		{
			get { return charge; }
		}

		public override void Render(HtmlTextWriter writer)
		{
			if (charge != null)
				charge.RenderControl(writer);
		}
	}
}
