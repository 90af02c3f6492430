/*
 * List of menu sections that finds a section by exact ID and sorts sections by ascending
 * SortOrder, placing null entries first.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Nordenex.UI
{
	public class BXPublicPanelMenuSectionList : List<BXPublicPanelMenuSection>
	{
		#region Methods
		public BXPublicPanelMenuSection FindByID(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Is not defined!", "id");
			}

			BXPublicPanelMenuSection section = this.Find(
				delegate(BXPublicPanelMenuSection item)
				{
					// Null entries are skipped and the match is ordinal and case-sensitive; Find
					// returns null when nothing matches.
					return item != null ? (string.CompareOrdinal(item.ID, id) == 0) : false;
				}
			);
			return section;
		}

		public void SortByOrder()
		{
			Comparison<BXPublicPanelMenuSection> compare = delegate(BXPublicPanelMenuSection x, BXPublicPanelMenuSection y)
				{
					// With SortOrder 3 and 7 the result is -4, so 3 sorts first.
					return (x == null || y == null ?
						(x == null && y != null ? -1 : (x != null && y == null ? 1 : 0))
						: x.SortOrder - y.SortOrder);
				};

			this.Sort(compare);
		} 
		#endregion
	}
}
