using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
    /// <summary>
    /// The head elements a page shown as a dialog writes into the dialog's head, in the order
    /// they were added.
    /// </summary>
    public sealed class BXPageHeadItemsCollection
    {
        private List<BXPageHeadItem> items = new List<BXPageHeadItem>();

        public int Count
        {
            get
            {
                return this.items.Count;
            }
        }

        internal void Add(BXPageHeadItem item)
        {
            this.items.Add(item);
        }

        public void Render(HtmlTextWriter writer)
        {
            foreach (BXPageHeadItem item in this.items)
            {
                item.Render(writer);
            }
        }
    }
}
