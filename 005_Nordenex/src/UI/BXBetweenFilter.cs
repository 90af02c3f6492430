/*
 * Admin list filter for a range, shown as two text boxes separated by an ellipsis. Either bound
 * can come from the query string or from saved state. BuildFilter turns each non-empty bound into
 * its own condition, GreaterOrEqual for the lower bound and LessOrEqual for the upper, both
 * converted through the shared value type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	[ToolboxItem(false)]
	public class BXBetweenFilter : BXAdminFilterBaseItem
	{
		private string key = String.Empty;

		[DefaultValue(""), PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Category("Behavior")]
		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		private BXAdminFilterValueType valueType;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DefaultValue(BXAdminFilterValueType.String)]
		[Category("Behavior")]
		public BXAdminFilterValueType ValueType
		{
			get { return valueType; }
			set { valueType = value; }
		}

		TextBox text1 = new TextBox();
		TextBox text2 = new TextBox();

		public BXBetweenFilter()
			: base()
		{
			Controls.Add(text1);
			Literal l = new Literal();
			l.Text = " ... ";
			Controls.Add(l);
			Controls.Add(text2);
		}

		public override bool InitValue()
		{
			bool returnValue = false;

			if (!this.DesignMode)
			{
				// With Key Price the bounds come from filter_price_from and filter_price_to. The
				// result is true if either parameter is present, even when its value is empty.
				if (System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_from"] != null)
				{
					text1.Text = System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_from"];
					returnValue = true;
				}
				if (System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_to"] != null)
				{
					text2.Text = System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_to"];
					returnValue = true;
				}
			}
			return returnValue;
		}

		public override Nordenex.DataLayer.BXFormFilterItem[] BuildFilter()
		{
			List<Nordenex.DataLayer.BXFormFilterItem> filterItems = new List<Nordenex.DataLayer.BXFormFilterItem>();
			// Filling only the from box yields one condition, so a range open on either side
			// works; an empty Key yields no conditions.
			if (!String.IsNullOrEmpty(Key))
			{
				if (!String.IsNullOrEmpty(text1.Text))
				{
					filterItems.AddRange(
						BXAdminFilterBaseItem.BuildSingleValueFilter(Key, text1.Text, DataLayer.BXSqlFilterOperators.GreaterOrEqual, ValueType)
					);
				}
				if (!String.IsNullOrEmpty(text2.Text))
				{
					filterItems.AddRange(
						BXAdminFilterBaseItem.BuildSingleValueFilter(Key, text2.Text, DataLayer.BXSqlFilterOperators.LessOrEqual, ValueType)
					);
				}
			}
			return filterItems.ToArray();
		}

		public override void Reset()
		{
			text1.Text = String.Empty;
			text2.Text = String.Empty;
		}

		/// <summary>
		/// The start and end keys hold the raw text of the two boxes, which LoadState reads back. A
		/// missing key leaves that box as it was.
		/// </summary>
		public override IDictionary SaveState()
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			state["start"] = text1.Text;
			state["end"] = text2.Text;
			return state;
		}

		public override void LoadState(IDictionary state)
		{
			if (state.Contains("start"))
			{
				text1.Text = (string)state["start"];
			}
			if (state.Contains("end"))
			{
				text2.Text = (string)state["end"];
			}
		}
	}
}
