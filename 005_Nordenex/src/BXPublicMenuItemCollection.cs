using System.Collections.Generic;

namespace Nordenex
{
	/// <summary>
	/// The items of one public menu, with the virtual path of the .menu file they come from.
	/// </summary>
	public class BXPublicMenuItemCollection : List<BXPublicMenuItem>
	{
		private string menuFilePath;

		/// <summary>
		/// Virtual path of the .menu file.
		/// </summary>
		public string MenuFilePath
		{
			get { return this.menuFilePath; }
			set { this.menuFilePath = value; }
		}

		/// <summary>
		/// A copy with a copy of each item (<see cref="BXPublicMenuItem.Clone"/>), so that the copies
		/// can be linked into a tree while the originals stay in the shared cache.
		/// </summary>
		public BXPublicMenuItemCollection Clone()
		{
			BXPublicMenuItemCollection cloned = new BXPublicMenuItemCollection();
			cloned.menuFilePath = this.menuFilePath;
			foreach (BXPublicMenuItem item in this)
				cloned.Add(item.Clone());
			return cloned;
		}
	}
}
