using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Base of the administration pages.
	/// </summary>
	public class BXAdminPage : BXPage
	{
		/// <summary>
		/// Finds a control by ID anywhere in the page.
		/// </summary>
		public Control FindControlRecursive(string id)
		{
			return FindControlRecursive(id, this);
		}

		/// <summary>
		/// Finds a control by ID in root or, depth first, among its descendants.
		/// </summary>
		public static Control FindControlRecursive(string id, Control root)
		{
			if (root == null)
				return null;
			if (root.ID == id)
				return root;
			foreach (Control child in root.Controls)
			{
				Control found = FindControlRecursive(id, child);
				if (found != null)
					return found;
			}
			return null;
		}
	}
}
