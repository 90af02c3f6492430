/*
 * Admin list filter for text with a chosen comparison: a text box plus a drop-down of six
 * operations. The drop-down item values are fixed operation names while their displayed text is
 * localized, so InitValue, BuildFilter and the saved state all work with the names. The query
 * string or saved state supplies the text and operation, and BuildFilter emits one condition when
 * text is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web;

namespace Nordenex.UI
{
	#region BXTextBoxFilter

	[ToolboxItem(false)]
	public class BXTextBoxStringFilter : BXAdminFilterBaseItem
	{
		private string key = String.Empty;
		TextBox text = new TextBox();
		DropDownList operations = new DropDownList();

		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue("")]
		[Category("Behavior")]
		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		public BXTextBoxStringFilter()
			: base()
		{
			Controls.Add(text);
			Literal l = new Literal();
			l.Text = " ";
			Controls.Add(l);
			// In design mode the operation name itself is shown instead of a localized message,
			// and either text is HTML-encoded.
			operations.Items.Add(new ListItem(HttpUtility.HtmlEncode(
				this.DesignMode ? "Like" : Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminFilter.Like")),
				@"Like"));
			operations.Items.Add(new ListItem(HttpUtility.HtmlEncode(
				this.DesignMode ? "StartsLike" : Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminFilter.StartsLike")),
				@"StartsLike"));
			operations.Items.Add(new ListItem(HttpUtility.HtmlEncode(
				this.DesignMode ? "EndsLike" : Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminFilter.EndsLike")),
				@"EndsLike"));
			operations.Items.Add(new ListItem(HttpUtility.HtmlEncode(
				this.DesignMode ? "NotLike" : Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminFilter.NotLike")),
				@"NotLike"));
			operations.Items.Add(new ListItem(HttpUtility.HtmlEncode(
				this.DesignMode ? "Equal" : Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminFilter.Equal")),
				@"Equal"));
			operations.Items.Add(new ListItem(HttpUtility.HtmlEncode(
				this.DesignMode ? "NotEqual" : Nordenex.Services.BXLoc.GetModuleMessage("main", "AdminFilter.NotEqual")),
				@"NotEqual"));
			Controls.Add(operations);
		}

		public override bool InitValue()
		{
			if (!this.DesignMode)
			{
				// The operation comes from filter_ plus the lowercased key plus _op and is matched
				// to an item value ignoring case. An unknown operation leaves the selection as it
				// was.
				if (System.Web.HttpContext.Current.Request.QueryString[@"filter_" + key.ToLowerInvariant() + @"_op"] != null)
				{
					foreach (ListItem li in operations.Items)
					{
						if (System.Web.HttpContext.Current.Request.QueryString[@"filter_" + key.ToLowerInvariant() + @"_op"].Equals(li.Value, StringComparison.InvariantCultureIgnoreCase))
						{
							li.Selected = true;
							break;
						}
					}
				}
				// Only the text parameter decides the result: when it is present, even empty, the
				// method returns true.
				if (System.Web.HttpContext.Current.Request.QueryString[@"filter_" + key.ToLowerInvariant()] != null)
				{
					text.Text = System.Web.HttpContext.Current.Request.QueryString[@"filter_" + key.ToLowerInvariant()];
					return true;
				}
			}
			return false;
		}

		public override Nordenex.DataLayer.BXFormFilterItem[] BuildFilter()
		{
			if (!String.IsNullOrEmpty(Key) && !String.IsNullOrEmpty(text.Text))
			{
				Nordenex.DataLayer.BXSqlFilterOperators op;
				// Matching uses the lowercased selected value, and Like and any unrecognized value
				// both map to Like.
				switch (operations.SelectedValue.ToLowerInvariant())
				{
					case "startslike":
						op = DataLayer.BXSqlFilterOperators.StartsLike; break;
					case "endslike":
						op = DataLayer.BXSqlFilterOperators.EndsLike; break;
					case "notlike":
						op = DataLayer.BXSqlFilterOperators.NotLike; break;
					case "equal":
						op = DataLayer.BXSqlFilterOperators.Equal; break;
					case "notequal":
						op = DataLayer.BXSqlFilterOperators.NotEqual; break;
					default:
						op = DataLayer.BXSqlFilterOperators.Like; break;
				}
				return new DataLayer.BXFormFilterItem[] {
					new DataLayer.BXFormFilterItem(Key, text.Text, op) };
			}
			return new DataLayer.BXFormFilterItem[0];
		}

		public override void Reset()
		{
			this.text.Text = String.Empty;
			// Index 0 is the Like item, the first one the constructor adds.
			this.operations.SelectedIndex = 0;
		}

		public override IDictionary SaveState()
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			state["value"] = text.Text;
			// The operation is saved as its item value, the fixed name, so LoadState can select it
			// by value.
			state["operation"] = operations.SelectedValue;
			return state;
		}

		public override void LoadState(IDictionary state)
		{
			if (state.Contains("value"))
			{
				text.Text = (string)state["value"];
			}
			if (state.Contains("operation"))
			{
				operations.SelectedValue = (string)state["operation"];
			}
		}
	}

	#endregion BXTextBoxFilter
}
