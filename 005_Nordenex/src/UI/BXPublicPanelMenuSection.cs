/*
 * Web control that groups BXPublicPanelMenu children into one section and writes them out only
 * when at least one child reports it should render. The section is set up directly or from a
 * BXPublicPanelMenuSectionInfo, whose ID, sort order and sort flag the constructor copies in. When
 * SortChildrenBeforeRender is set, children render ordered by SortOrder and then Caption;
 * otherwise they render in the order they were added. In both cases children whose ShouldRender is
 * false are skipped.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Globalization;

namespace Nordenex.UI
{
	public class BXPublicPanelMenuSection : Control
	{
		#region Class Variables

		private string mName = string.Empty;

		private int mSortOrder;

		private bool mSortChildrenBeforeRender;

		#endregion

		#region Constructor

		public BXPublicPanelMenuSection()
		{
		}

		public BXPublicPanelMenuSection(BXPublicPanelMenuSectionInfo info)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			// Name is not taken from info and stays empty.
			this.ID = info.ID;
			this.SortOrder = info.SortOrder;
			this.SortChildrenBeforeRender = info.SortChildrenBeforeRender;
		}

		#endregion

		#region Class Properties

		public bool ShouldRender
		{
			get
			{
				if (this.Controls.Count == 0)
				{
					return false;
				}

				// Every child is cast to BXPublicPanelMenu, so a child of any other type throws
				// during enumeration.
				foreach (BXPublicPanelMenu item in this.Controls)
				{
					if (item.ShouldRender)
					{
						return true;
					}
				}

				return false;
			}
		}

		#endregion

		#region Implementation

		protected override void Render(HtmlTextWriter writer)
		{
			if (this.ShouldRender)
			{
				this.RenderChildren(writer);
			}
		}

		protected override void RenderChildren(HtmlTextWriter writer)
		{
			int count = this.Controls.Count;

			if(count == 0)
			{
				return;
			}

			if (!this.mSortChildrenBeforeRender)
			{
				foreach (BXPublicPanelMenu item in this.Controls)
				{
					if (item.ShouldRender)
					{
						item.RenderControl(writer);
					}
				}
			}
			else
			{
				// Sorting works on a copy, so the Controls collection keeps its insertion order.
				Control[] controls = new Control[count];
				this.Controls.CopyTo(controls, 0);
				Array.Sort<Control>(
					controls,
					delegate(Control x, Control y)
					{
						// Null entries sort before any menu.
						if (x == null)
						{
							if (y == null)
							{
								return 0;
							}
							return -1;
						}

						if (y == null)
						{
							return 1;
						}

						BXPublicPanelMenu xItem = x as BXPublicPanelMenu;
						BXPublicPanelMenu yItem = y as BXPublicPanelMenu;

						if(xItem == null || yItem == null)
						{
							throw new InvalidOperationException("BXPublicPanelMenu type is expected!");
						}

						// Lower SortOrder comes first; equal orders fall back to a case-sensitive
						// comparison of Caption under the invariant culture, so order 10 "Edit"
						// renders before order 10 "View".
						int retVal = xItem.SortOrder - yItem.SortOrder;

						if (retVal == 0)
						{
							retVal = string.Compare(
								xItem.Caption,
								yItem.Caption,
								false,
								CultureInfo.InvariantCulture
								);
						}

						return retVal;
					}
					);

				foreach (Control item in controls)
				{
					BXPublicPanelMenu menu = (BXPublicPanelMenu)item;
					if (menu.ShouldRender)
					{
						menu.RenderControl(writer);
					}
				}
			}
		}

		#endregion

		#region Events

		public string Name
		{
			get { return mName; }
			set
			{
				mName = value;
			}
		}

		public int SortOrder
		{
			get { return mSortOrder; }
			set
			{
				mSortOrder = value;
			}
		}

		public bool SortChildrenBeforeRender
		{
			get { return mSortChildrenBeforeRender; }
			set
			{
				mSortChildrenBeforeRender = value;
			}
		}

		public void Add(BXPublicPanelMenu item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			// Adding the same instance a second time is ignored.
			if (this.Controls.Contains(item))
			{
				return;
			}

			this.Controls.Add(item);
		}

		public BXPublicPanelMenu FindByID(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentException("Is not specified!", "id");
			}

			BXPublicPanelMenu retVal = null;

			// Returns the first child whose ID matches exactly, or null when none does.
			foreach (Control item in this.Controls)
			{
				if (item.ID == id)
				{
					retVal = (BXPublicPanelMenu)item;
					break;
				}
			}

			return retVal;
		}

		#endregion
	}
}
