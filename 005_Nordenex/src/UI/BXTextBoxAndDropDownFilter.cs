/*
 * Filters one key by free text, by a drop-down value, or by both at once. InitValue sends a
 * query-string value to the drop-down when an item matches and to the text box otherwise.
 * BuildFilter adds an Equal condition on Key for each non-empty part, and CustomBuildFilter
 * handlers may then rewrite that list.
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
    /// in the same filter item
    /// </summary>
    [System.ComponentModel.ToolboxItem(false),ParseChildren(true, "Values")]
    public class BXTextBoxAndDropDownFilter : BXAdminFilterBaseItem
    {
        TextBox text = new TextBox();
        DropDownList values = new DropDownList();

        [
         Category("Behavior"),
         DefaultValue(""),
         DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
         PersistenceMode(PersistenceMode.Attribute)
        ]
        public string Key
        {
            get { return key; }
            set { key = value; }
        }
        string key = string.Empty;

        [
         Category("Behavior"),
         MergableProperty(false),
         PersistenceMode(PersistenceMode.InnerDefaultProperty)
        ]
        public ListItemCollection Values
        {
            get { return values.Items; }
        }

        public event EventHandler<BuildFilterEventArgs> CustomBuildFilter;

        /// <summary>
        /// Handlers read DropDownValue and TextBoxValue and edit FilterItems, which BuildFilter
        /// then returns as the result.
        /// </summary>
        public class BuildFilterEventArgs : EventArgs
        {
            List<BXFormFilterItem> filterItems;
            string dropDownValue;
            string textBoxValue;

            public List<BXFormFilterItem> FilterItems { get { return filterItems; } }
            public string DropDownValue { get { return dropDownValue; } }
            public string TextBoxValue { get { return textBoxValue; } }

            internal BuildFilterEventArgs(string dropDownValue, string textBoxValue, IEnumerable<BXFormFilterItem> filterItems)
            {
                this.dropDownValue = dropDownValue;
                this.textBoxValue = textBoxValue;
                this.filterItems = new List<BXFormFilterItem>(filterItems);
            }
        }

        public BXTextBoxAndDropDownFilter()
        {
            Controls.Add(text);
            Literal c = new Literal();
            // A literal space separates the text box from the drop-down in the rendered output.
            c.Text = " ";
            Controls.Add(c);
            Controls.Add(values);
        }

        public override bool InitValue()
        {
            if (!this.DesignMode)
            {
                // Example: with Key CITY and items 1 and 2, ?filter_city=2 selects item 2, while
                // ?filter_city=Paris puts Paris in the text box. Either way the method returns
                // true.
                if (HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()] != null)
                {
                    if (values.Items.FindByValue(HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()]) != null)
                    {
                        values.SelectedValue = HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()];
                        return true;
                    }
                    else
                    {
                        text.Text = HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()];
                        return true;
                    }
                }
            }
            return false;
        }

        public override BXFormFilterItem[] BuildFilter()
        {
            List<BXFormFilterItem> items = new List<BXFormFilterItem>();
            // With an empty Key no built-in condition is made, but the event below still runs.
            if (!string.IsNullOrEmpty(Key))
            {
                // Text and selection are tested separately, so text abc with selected value 5
                // yields two Equal conditions on the same Key. Both values are passed as raw
                // strings.
                if (!string.IsNullOrEmpty(text.Text))
                {
                    items.Add(new BXFormFilterItem(Key, text.Text, BXSqlFilterOperators.Equal));
                }
                if (!string.IsNullOrEmpty(values.SelectedValue))
                {
                    items.Add(new BXFormFilterItem(Key, values.SelectedValue, BXSqlFilterOperators.Equal));
                }
            }
            if (CustomBuildFilter != null)
            {
                // The handlers get both values and a copy of the list; the list they leave behind
                // replaces the one built here.
                BuildFilterEventArgs args = new BuildFilterEventArgs(values.SelectedValue, text.Text, items);
                CustomBuildFilter(this, args);
                items = args.FilterItems;
            }
            return items.ToArray();
        }

        public override void Reset()
        {
            // Both parts are cleared so that a later BuildFilter does not keep the old text
            // condition.
            values.SelectedIndex = -1;
            text.Text = string.Empty;
        }

        public override System.Collections.IDictionary SaveState()
        {
            Dictionary<string, object> state = new Dictionary<string, object>();
            state["value"] = values.SelectedValue;
            state["text"] = text.Text;
            return state;
        }

        public override void LoadState(System.Collections.IDictionary state)
        {
            // Here value holds the selection and text holds the typed text; a missing entry leaves
            // that part unchanged.
            if (state.Contains("value"))
                values.SelectedValue = (string)state["value"];
            if (state.Contains("text"))
                text.Text = (string)state["text"];
        }
    }
}
