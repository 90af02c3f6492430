/*
 * Filters an admin list on one key by a value chosen in a drop-down whose items come from the
 * inner markup. InitValue reads the value from the query string, and BuildFilter turns the
 * selection into an Equal condition on Key. SaveState and LoadState keep the selection under
 * "value".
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
    using Nordenex.Components;

    ///<summary>
    ///Implements drop-down property filter item
    ///</summary>
    [System.ComponentModel.ToolboxItem(false), ParseChildren(true, "Values")]
    public class BXDropDownFilter : BXAdminFilterBaseItem
    {
        /// <summary>
        /// Added as a child control in the constructor; its Items back the Values property, so list
        /// items written inside the tag land in this drop-down.
        /// </summary>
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
         MergableProperty(false),
         PersistenceMode(PersistenceMode.InnerDefaultProperty)
        ]
        public ListItemCollection Values
        {
            get { return values.Items; }
        }

        public BXDropDownFilter()
        {
            Controls.Add(values);
        }

        public override bool InitValue()
        {
            // Outside design mode this reads HttpContext.Current, so it needs an active request.
            if (!this.DesignMode)
            {
                // The parameter name is filter_ plus Key in lower case. With Key STATUS,
                // ?filter_status=A selects the item whose value is A and returns true, while
                // ?filter_status=Z with no such item returns false and leaves the selection as it
                // was.
                if (HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()] != null)
                {
                    if (values.Items.FindByValue(HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()]) != null)
                    {
                        values.SelectedValue = HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()];
                        return true;
                    }
                }
            }
            return false;
        }

        public override BXFormFilterItem[] BuildFilter()
        {
            // Yields no conditions when Key or the selected value is empty.
            if (!string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(values.SelectedValue))
            {
                return BuildSingleValueFilter(Key, values.SelectedValue, BXSqlFilterOperators.Equal, this.valueType);
            }
            return new BXFormFilterItem[0];
        }

        public override void Reset()
        {
            values.SelectedIndex = -1;
        }

        public override System.Collections.IDictionary SaveState()
        {
            Dictionary<string, object> state = new Dictionary<string, object>();
            state["value"] = values.SelectedValue;
            return state;
        }

        public override void LoadState(System.Collections.IDictionary state)
        {
            // A missing entry leaves the current selection unchanged.
            if (state.Contains("value"))
                values.SelectedValue = (string)state["value"];
        }
    }
}
