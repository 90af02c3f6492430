/*
 * Filters one key by text typed into a single text box, compared with Operation and typed by
 * ValueType. The text comes either from the query string in InitValue or from saved state.
 * BuildFilter turns it into conditions only when both Key and the text are non-empty.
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
    ///Implements text box in the filter
    ///</summary>
	[System.ComponentModel.ToolboxItem(false)]
	public class BXTextBoxFilter : BXAdminFilterBaseItem
	{
		TextBox text = new TextBox();

        /// <summary>
        /// Key name of the filter item
        /// </summary>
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

        /// <summary>
        /// Comparision operator used to generate SQL where condition 
        /// </summary>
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
		/// <summary>
		/// When not set in markup, op holds the enum's default value; the DefaultValue attribute
		/// only guides the designer and serialization.
		/// </summary>
		BXSqlFilterOperators op;

        /// <summary>
        /// Value type to compare in SQL where condition
        /// </summary>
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

        public BXTextBoxFilter()
        {
            Controls.Add(text);
        }

		public override bool InitValue()
		{
            if (!this.DesignMode)
            {
                // A parameter that is present but empty still counts: ?filter_name= sets the text
                // to an empty string and returns true, yet BuildFilter then yields no conditions.
                if (HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()] != null)
                {
                    text.Text = HttpContext.Current.Request.QueryString["filter_" + this.key.ToLowerInvariant()];
                    return true;
                }
            }
		    return false;
		}

		public override BXFormFilterItem[] BuildFilter()
		{
            if (!string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(text.Text))
            {
                // The raw text goes to BuildSingleValueFilter together with the configured
                // operator and value type.
                return BuildSingleValueFilter(Key, text.Text, this.op, this.valueType);
            }
            return new BXFormFilterItem[0];
		}

        public override void Reset()
		{
			// Emptying the text is enough to make BuildFilter return an empty array.
			text.Text = string.Empty;
		}

		public override System.Collections.IDictionary SaveState()
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			state["value"] = text.Text;
			return state;
		}

		public override void LoadState(System.Collections.IDictionary state)
		{
			// Without a value entry the current text is kept.
			if (state.Contains("value"))
				text.Text = (string)state["value"];
		}
	}
}
