using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// One section of a popup dialog: the items it shows, in order.
	/// </summary>
	public class BXDialogSectionData
	{
		private BXDialogSectionType type;
		private List<BXDialogDataItemBase> items = new List<BXDialogDataItemBase>();

		public BXDialogSectionData(BXDialogSectionType type)
		{
			this.type = type;
		}

		public BXDialogSectionType Type
		{
			get { return type; }
		}

		public IList<BXDialogDataItemBase> Items
		{
			get { return items; }
		}

		/// <summary>
		/// Adds a text item; the text is shown as plain text.
		/// </summary>
		public BXDialogDataItemBase CreateItemFromString(string text)
		{
			BXDialogDataItemBase item = new BXDialogDataItemString(text);
			items.Add(item);
			return item;
		}

		/// <summary>
		/// Adds an item that renders the control.
		/// </summary>
		public BXDialogDataItemBase CreateItemFromControl(Control control)
		{
			BXDialogDataItemBase item = new BXDialogDataItemControl(control);
			items.Add(item);
			return item;
		}

		/// <summary>
		/// The items to render, as a copy, so rendering may not change the section.
		/// </summary>
		public IList<BXDialogDataItemBase> PrepareItemsForRendering()
		{
			return items.ToArray();
		}
	}
}
