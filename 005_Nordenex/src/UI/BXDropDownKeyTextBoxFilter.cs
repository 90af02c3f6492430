/*
 * Filters on a property picked at run time: the drop-down lists property names and the text box
 * holds the value to compare. BuildFilter combines the selected key and the text using Operation
 * and ValueType, then lets CustomBuildFilter handlers edit or replace the conditions. SaveState
 * and LoadState keep both parts under "key" and "value".
 */
namespace Nordenex.UI
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web;
    using Nordenex.DataLayer;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Implements both text box and drop-down property filter item
    /// in the same filter item. The text table shows the value of 
    /// the property selected in the drop-down. So here drop-down
    /// has more complex role - it receives the name of a property. 
    /// </summary>
    [System.ComponentModel.ToolboxItem(false), ParseChildren(true, "Keys")]
    public class BXDropDownKeyTextBoxFilter : BXAdminFilterBaseItem
    {
        TextBox text = new TextBox();
        DropDownList keys = new DropDownList();

        [
         Category("Behavior"),
         MergableProperty(false),
         PersistenceMode(PersistenceMode.InnerDefaultProperty)
        ]
        public ListItemCollection Keys
        {
            get { return keys.Items; }
        }

        [
         Category("Behavior"),
         DefaultValue(BXAdminFilterValueType.String),
         DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
         PersistenceMode(PersistenceMode.Attribute)
        ]
        public BXAdminFilterValueType ValueType
        {
            get { return valueType; }
            set { valueType = value; }
        }
        BXAdminFilterValueType valueType;

        [
         Category("Behavior"),
         DefaultValue(BXSqlFilterOperators.Equal),
         DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
         PersistenceMode(PersistenceMode.Attribute)
        ]
        public BXSqlFilterOperators Operation
        {
            get { return op; }
            set { op = value; }
        }
        BXSqlFilterOperators op;

        public event EventHandler<BuildFilterEventArgs> CustomBuildFilter;

        /// <summary>
        /// Carries the selected key, the text and a copy of the conditions built so far. Handlers
        /// change FilterItems in place, and BuildFilter returns that list.
        /// </summary>
        public class BuildFilterEventArgs : EventArgs
        {
            List<BXFormFilterItem> filterItems;

            public List<BXFormFilterItem> FilterItems { get { return filterItems; } }
            public string KeyValue { get { return keyValue; } }
            public string TextBoxValue { get { return textBoxValue; } }

            string keyValue;
            string textBoxValue;

            internal BuildFilterEventArgs(string keyValue, string textBoxValue, IEnumerable<BXFormFilterItem> filterItems)
            {
                this.keyValue = keyValue;
                this.textBoxValue = textBoxValue;
                // Copied into a new list, so handlers that change FilterItems never alter the
                // caller's array.
                this.filterItems = new List<BXFormFilterItem>(filterItems);
            }
        }

        public BXDropDownKeyTextBoxFilter()
        {
            Controls.Add(text);
            // A single space keeps the text box and the drop-down apart when rendered.
            Literal c = new Literal();
            c.Text = " ";
            Controls.Add(c);
            Controls.Add(keys);
        }

        /// <summary>
        /// The first key, in item order, whose "filter_" query parameter is present gets selected
        /// and fills the text. Any earlier selection is cleared before the item is selected.
        /// </summary>
        public override bool InitValue()
        {
            if (!this.DesignMode)
            {
                foreach (ListItem item in keys.Items)
                {
                    // Example: with keys NAME and ID and ?filter_id=7, ID is selected and the text
                    // becomes 7. When both parameters are present, NAME wins because it comes
                    // first.
                    if (HttpContext.Current.Request.QueryString["filter_" + item.Value.ToLowerInvariant()] != null)
                    {
                        keys.ClearSelection();
                        item.Selected = true;
                        text.Text = HttpContext.Current.Request.QueryString["filter_" + item.Value.ToLowerInvariant()];
                        return true;
                    }
                }
            }
            return false;
        }

        public override BXFormFilterItem[] BuildFilter()
        {
            BXFormFilterItem[] items;
            // Both parts must be non-empty; otherwise the built-in filter is empty, though
            // handlers can still add conditions.
            if (!string.IsNullOrEmpty(keys.SelectedValue) && !string.IsNullOrEmpty(text.Text))
            {
                items = BuildSingleValueFilter(keys.SelectedValue, text.Text, op, valueType);
            }
            else
                items = new BXFormFilterItem[0];

            // Raised even when no built-in condition was made, so a handler can supply the whole
            // filter from KeyValue and TextBoxValue.
            if (CustomBuildFilter != null)
            {
                BuildFilterEventArgs args = new BuildFilterEventArgs(keys.SelectedValue, text.Text, items);
                CustomBuildFilter(this, args);
                // Whatever the handlers leave in the list becomes the result; clearing it yields
                // no conditions.
                items =  args.FilterItems.ToArray();
            }
            return items;
        }

        /// <summary>
        /// Emptying the text is enough to make the built-in filter empty, since BuildFilter
        /// requires non-empty text.
        /// </summary>
        public override void Reset()
        {
            keys.SelectedIndex = -1;
            text.Text = string.Empty;
        }

        public override System.Collections.IDictionary SaveState()
        {
            Dictionary<string, object> state = new Dictionary<string, object>();
            state["key"] = keys.SelectedValue;
            state["value"] = text.Text;
            return state;
        }

        public override void LoadState(System.Collections.IDictionary state)
        {
            // Each part is restored only if it was saved, so a state holding just value keeps the
            // current key.
            if (state.Contains("key"))
                keys.SelectedValue = (string)state["key"];
            if (state.Contains("value"))
                text.Text = (string)state["value"];
        }
    }
}
