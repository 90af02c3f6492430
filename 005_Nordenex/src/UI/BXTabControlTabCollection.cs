using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.Security;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex.UI
{
	#region Collection object
	/// <summary>
	/// Tab list that keeps no storage of its own: every operation reads or changes the owner's tab
	/// container controls, so order and count always match the control tree.
	/// </summary>
	public sealed class BXTabControlTabCollection : IList
	{
		internal BXTabControl owner;

		internal BXTabControlTabCollection(BXTabControl owner)
		{
			this.owner = owner;
		}

		/// <overload>
		/// Adds a tab to the set of tabs on the TabControl.
		/// </overload>
		/// <summary>
		/// Adds the specified tab to the end of the tab list.
		/// </summary>
		/// <param name="tab">The <see cref="BXTabControlTab"/> to add.</param>
		public int Add(BXTabControlTab tab)
		{
			// An index of -1 makes the control collection append, so the new tab ends up last and
			// Count - 1 is its index.
			AddAt(-1, tab);
			return (owner.tabContainer.Controls.Count - 1);
		}

		/// <summary>
		/// Adds the specified tab at the specified index.
		/// </summary>
		/// <param name="index">The index at which to insert the tab.</param>
		/// <param name="tab">The <see cref="BXTabControlTab"/> to add.</param>
		public void AddAt(int index, BXTabControlTab tab)
		{
			// The owner link is set before insertion so the tab already belongs to this collection
			// when it joins the control tree.
			tab.owner = this;
			owner.tabContainer.Controls.AddAt(index, tab);
			// Any change to the tab set flags the owner to rebuild its child controls.
			owner.RequireControlsRecreated = true;
			// If the added tab comes in selected, every other tab is deselected, so at most one
			// tab stays selected after an add.
			ValidateSelected(tab);
		}
		/// <summary>
		/// Inserts the specified tab at the specified index.
		/// </summary>
		/// <param name="index">The index at which to insert the tab.</param>
		/// <param name="tab">The <see cref="BXTabControlTab"/> to add.</param>
		public void Insert(int index, BXTabControlTab tab)
		{
			AddAt(index, tab);
		}

		/// <summary>
		/// Adds an array of tab objects to the TabControl.
		/// </summary>
		/// <param name="tabs">The array of tabs to add to the TabControl.</param>
		///<exception cref="ArgumentNullException">The <paramref name="tabs"/> parameters is null.</exception>
		public void AddRange(BXTabControlTab[] tabs)
		{
			if (tabs == null)
			{
				throw new ArgumentNullException("tabs");
			}

			foreach (BXTabControlTab tab in tabs)
			{
				Add(tab);
			}
		}

		/// <summary>
		/// Removes the tab collection and any tabs in the collection.
		/// </summary>
		public void Clear()
		{
			if (owner.tabContainer.HasControls())
			{
				// Owner links are cleared before the controls are dropped; after the clear the
				// enumeration would find nothing.
				foreach (BXTabControlTab tab in this)
				{
					tab.owner = null;
				}
				owner.tabContainer.Controls.Clear();
				owner.RequireControlsRecreated = true;
			}
		}

		/// <summary>
		/// Copies the items of a collection to an array, starting at a specific index.
		/// </summary>
		/// <param name="array">The one-dimensional array that is the destination of the items copied from a collection. The array must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		public void CopyTo(BXTabControlTab[] array, int index)
		{
			// A null array is ignored rather than rejected, so copying into nothing silently does
			// nothing.
			if (array == null)
			{
				return;
			}

			IEnumerator enum2 = this.GetEnumerator();
			while (enum2.MoveNext())
			{
				// Writes continue past index one slot per tab, so the array needs Count free slots
				// from index on.
				array.SetValue(enum2.Current, index++);
			}
		}

        /// <summary>
        /// Returns the index of the specified tab in the collection.
        /// </summary>
        /// <param name="tab">The <see cref="BXTabControlTab"/> for which to search.</param>
        /// <returns>The zero-based index of the first occurrence of value if found; otherwise, -1</returns>
        public int IndexOf(BXTabControlTab tab)
        {
            // An empty container reports -1 at once without searching.
            if (owner.tabContainer.HasControls())
            {
                return owner.tabContainer.Controls.IndexOf(tab);
            }
            return -1;
        }


        /// <summary>
		/// Removes the specified item from the collection.
		/// </summary>
		/// <param name="tab">The <see cref="BXTabControlTab"/> to remove from the collection.</param>
		public void Remove(BXTabControlTab tab)
		{
			tab.owner = null;
			owner.tabContainer.Controls.Remove(tab);
			owner.RequireControlsRecreated = true;
		}
		/// <summary>
		/// Removes a tab at the given index from the collection.
		/// </summary>
		/// <param name="index">The index of the tab to remove from the collection.</param>
		public void RemoveAt(int index)
		{
			// The indexer is read before removal, so an out-of-range index throws before anything
			// changes.
			this[index].owner = null;
			owner.tabContainer.Controls.RemoveAt(index);
			owner.RequireControlsRecreated = true;
        }

        /// <summary>
        /// Determines whether the tab collection contains the specified value.
        /// </summary>
        /// <param name="value">The <see cref="BXTabControlTab"/> to locate in the tab collection.</param>
        /// <returns>true if the <see cref="BXTabControlTab"/> belongs to the tab collection; otherwise, false.</returns>
        public bool Contains(BXTabControlTab value)
        {
            return (owner.tabContainer.Controls.Contains(value));
        }
        public IEnumerator GetEnumerator()
		{
			return owner.tabContainer.Controls.GetEnumerator();
		}

		int IList.Add(Object value)
		{
			return Add((BXTabControlTab)value);
		}

		void IList.Clear()
		{
			Clear();
		}

        bool IList.Contains(object value)
        {
			// These non-generic members cast directly, so a value that is not a tab throws
			// InvalidCastException.
			return (owner.tabContainer.Controls.Contains((BXTabControlTab)value));
        }

		int IList.IndexOf(object value)
		{
			return (owner.tabContainer.Controls.IndexOf((BXTabControlTab)value));
		}

		void IList.Insert(int index, Object value)
		{
			AddAt(index, (BXTabControlTab)value);
		}

		void IList.Remove(object value)
		{
			Remove((BXTabControlTab)value);
		}

		void IList.RemoveAt(int index)
		{
			RemoveAt(index);
		}
        bool IList.IsFixedSize
        {
            get
            {
                return false;
            }
        }

        bool IList.IsReadOnly
        {
            get
            {
                return false;
            }
        }

		object IList.this[int index]
		{
			get
			{
				return owner.tabContainer.Controls[index];
			}

			set
			{
				// Replacing a tab is done as remove then insert at the same index, which also
				// clears the old tab's owner link.
				RemoveAt(index);
				AddAt(index, (BXTabControlTab)value);
				owner.RequireControlsRecreated = true;
			}
		}

        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null)
            {
                return;
            }

            IEnumerator e = this.GetEnumerator();
            while (e.MoveNext())
            {
                array.SetValue(e.Current, index++);
            }
        }

        /// <summary>
        /// Gets the number of tabs in the tab collection.
        /// </summary>
        public int Count
        {
            get
            {
                if (owner.tabContainer.HasControls())
                {
                    return owner.tabContainer.Controls.Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the tab collection is read-only.
        /// </summary>
        /// <returns>true if the tab collection is read-only; otherwise, false.</returns>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether access to the tab collection is synchronized.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the tab at the specified index.
        /// </summary>
        public BXTabControlTab this[int index]
        {
            get
            {
                return (BXTabControlTab)owner.tabContainer.Controls[index];
            }
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the tab collection.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

#region Helper methods

        /// <summary>
        /// Selection is exclusive: when sel is selected, all other tabs are turned off; an
        /// unselected sel changes nothing.
        /// </summary>
        internal void ValidateSelected(BXTabControlTab sel)
        {
            if (!sel.Selected)
            {
                return;
            }
            for (int i = 0; i < Count; i++)
            {
                if (this[i] != sel)
                {
                    this[i].Selected = false;
                }
            }
        }

#endregion
	}
#endregion
}
