using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Base of the site templates' master pages.
	/// </summary>
	public class BXMasterPage : MasterPage
	{
		/// <summary>
		/// The IDs of the master's content placeholders.
		/// </summary>
		public IEnumerable<string> GetContentPlaceholders()
		{
			foreach (object id in ContentPlaceHolders)
				yield return (string)id;
		}
	}
}
