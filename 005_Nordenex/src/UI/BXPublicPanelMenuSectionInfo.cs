/*
 * Immutable settings for a BXPublicPanelMenuSection: its ID, its sort order and whether its
 * children are sorted before rendering, all copied into the section by its constructor.
 */
using System.Web.UI;

namespace Nordenex.UI
{
	public class BXPublicPanelMenuSectionInfo
	{
		#region Class Variables

		private string mID;

		private int mSortOrder;

		private bool mSortChildrenBeforeRender;

		#endregion

		#region Constructor

		/// <summary>
		/// SortChildrenBeforeRender stays false with this constructor.
		/// </summary>
		public BXPublicPanelMenuSectionInfo(string id, int sortOrder)
		{
			mID = id;
			mSortOrder = sortOrder;
		}

		public BXPublicPanelMenuSectionInfo(string id, int sortOrder, bool sortChildrenBeforeRender)
			: this(id, sortOrder)
		{
			mSortChildrenBeforeRender = sortChildrenBeforeRender;
		}

		#endregion

		#region Class Properties

		public string ID
		{
			get { return mID; }
		}

		public int SortOrder
		{
			get { return mSortOrder; }
		}

		public bool SortChildrenBeforeRender
		{
			get { return mSortChildrenBeforeRender; }
		}

		#endregion
	}
}
