/*
 * Holds one entry of the public panel menu: its id, caption, hints, icon CSS class, sort order,
 * owning section and show mode. Values are set only through the constructor chain, where each
 * longer overload adds fields on top of a shorter one, and are read back through get-only
 * properties.
 */
using System;
using System.Web;
using System.Web.UI;

using Nordenex.Configuration;

namespace Nordenex.UI
{
	public class BXPublicPanelMenuInfo
	{
		#region Fields
		private string mID = String.Empty;
		private string mCaption = String.Empty;
		private string mHint = String.Empty;
        private string mNoActionHint = String.Empty;
		private string mIconCssClass = String.Empty;
		private int mOrder;
		/// <summary>
		/// Defaults to true; only the two longest constructors can turn it off.
		/// </summary>
		private bool influencePublicPanelVisibility = true;
		private BXPublicPanelMenuSectionInfo mSectionInfo;
		private BXShowMode showMode;
		#endregion

		#region Constructors
		public BXPublicPanelMenuInfo(string id, string caption, string hint, string iconCssClass, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode)
		{
			// The section is required, so SectionInfo is never null; the string arguments are
			// stored as passed, null included, replacing the String.Empty defaults.
			if (sectionInfo == null)
				throw new ArgumentNullException("sectionInfo");

			mID = id;
			mCaption = caption;
			mHint = hint;
			mIconCssClass = iconCssClass;
			mSectionInfo = sectionInfo;
			this.showMode = showMode;
		}

		/// <summary>
		/// Order is set only from this overload onward; the first constructor leaves it at 0.
		/// </summary>
		public BXPublicPanelMenuInfo(string id, string caption, string hint, string iconCssClass, int order, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode)
			: this(id, caption, hint, iconCssClass, sectionInfo, showMode)
		{
			mOrder = order;
		}

		public BXPublicPanelMenuInfo(string id, string caption, string hint, string iconCssClass, int order, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode, bool influencePublicPanelVisibility)
			: this(id, caption, hint, iconCssClass, order, sectionInfo, showMode)
		{
			this.influencePublicPanelVisibility = influencePublicPanelVisibility;
		}

        /// <summary>
        /// Only this overload takes a hint for the no-action case; built any other way,
        /// NoActionHint stays String.Empty.
        /// </summary>
        public BXPublicPanelMenuInfo(string id, string caption, string hint, string noActionHint, string iconCssClass, int order, BXPublicPanelMenuSectionInfo sectionInfo, BXShowMode showMode, bool influencePublicPanelVisibility)
            : this(id, caption, hint, iconCssClass, order, sectionInfo, showMode)
        {
            this.influencePublicPanelVisibility = influencePublicPanelVisibility;
            this.mNoActionHint = noActionHint;
        }
		#endregion

		#region Properties Public
		public string ID
		{
			get { return mID; }
		}

		public string Caption
		{
			get { return mCaption; }
		}

		public string Hint
		{
			get { return mHint; }
		}

        public string NoActionHint
        {
            get { return mNoActionHint; }
        }

		public string IconCssClass
		{
			get { return mIconCssClass; }
		}

		public int Order
		{
			get { return mOrder; }
		}

		public bool InfluencePublicPanelVisibility
		{
			get { return influencePublicPanelVisibility; }
		}

		public BXPublicPanelMenuSectionInfo SectionInfo
		{
			get { return mSectionInfo; }
		}

		public BXShowMode ShowMode
		{
			get { return showMode; }
		}
		#endregion
	}
}
