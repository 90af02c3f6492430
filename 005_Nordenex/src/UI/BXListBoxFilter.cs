/*
 * Admin list filter offering a multi-select list box whose items are declared as inner markup
 * through Values. Selections come from a comma-separated query string parameter or from saved
 * state. BuildFilter converts the selected values to the configured value type and emits one In
 * condition over them.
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
	[ParseChildren(true, "Values"), ToolboxItem(false)]
	public class BXListBoxFilter : BXAdminFilterBaseItem
	{
		private string key = String.Empty;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue(""), PersistenceMode(PersistenceMode.Attribute)]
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

		ListBox values = new ListBox();

		[Category("Behavior")]
		[MergableProperty(false)]
		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public ListItemCollection Values
		{
			get { return values.Items; }
		}

		public override bool InitValue()
		{
			if (this.DesignMode) return false;

			// For Key Color and filter_color=red,blue, red and blue are each selected if they
			// match an item value. Values matching no item are ignored, and the result is true
			// when at least one matched.
			string filterValue = System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant()];
			if (String.IsNullOrEmpty(filterValue)) return false;

			int countFound = 0;
			// Clears earlier selections first, so only the values from the query string remain
			// selected.
			values.ClearSelection();
			foreach (string s in filterValue.Split(','))
			{
				ListItem li = values.Items.FindByValue(s);
				if (li != null)
				{
					li.Selected = true;
					countFound++;
				}
			}

			return countFound > 0;
		}

		public BXListBoxFilter()
			: base()
		{
			values.SelectionMode = ListSelectionMode.Multiple;
			Controls.Add(values);
		}

		/// <summary>
		/// Returns the values of the selected items in list order, or an empty array when none are
		/// selected.
		/// </summary>
		private string[] GetSelectedValues()
		{
			List<string> returnValue = null;
			foreach (ListItem li in values.Items)
			{
				if (li.Selected)
				{
					if (returnValue == null) { returnValue = new List<string>(); }
					returnValue.Add(li.Value);
				}
			}
			if (returnValue == null) { return new string[0]; }
			return returnValue.ToArray();
		}

		/// <summary>
		/// Converts each string with Convert.ChangeType and drops any that fail, so the result can
		/// be shorter than the input; for int, the inputs 1, x and 3 give 1 and 3.
		/// </summary>
		private static object[] ConvertArray<T>(string[] src)
		{
			if (src == null || src.Length == 0) return new object[] { };
			List<object> returnValue = new List<object>();
			foreach (string s in src)
			{
				object newValue = null;
				try
				{
					newValue = Convert.ChangeType(s, typeof(T));
					returnValue.Add(newValue);
				}
				catch (Exception)
				{
				}
			}
			return returnValue.ToArray();
		}

		public override Nordenex.DataLayer.BXFormFilterItem[] BuildFilter()
		{
			// SelectedValue is empty when nothing is selected, which stops the method here.
			if (!String.IsNullOrEmpty(Key) && !String.IsNullOrEmpty(values.SelectedValue))
			{
				String[] filterValues = this.GetSelectedValues();
				if (filterValues.Length == 0) return new DataLayer.BXFormFilterItem[0];

				object[] filterValuesTyped = null;
				switch (this.ValueType)
				{
					case BXAdminFilterValueType.String:
						filterValuesTyped = filterValues;
						break;
					case BXAdminFilterValueType.Integer:
						filterValuesTyped = ConvertArray<int>(filterValues);
						break;
					case BXAdminFilterValueType.Float:
						filterValuesTyped = ConvertArray<Double>(filterValues);
						break;
					case BXAdminFilterValueType.Boolean:
						filterValuesTyped = ConvertArray<bool>(filterValues);
						break;
					case BXAdminFilterValueType.DateTime:
						filterValuesTyped = ConvertArray<DateTime>(filterValues);
						break;
				// Value types outside these cases leave the typed array null, so no condition is
				// built.
				default:
					break;
				}
				// If every value fails to convert, no condition is returned at all, rather than
				// one over an empty list.
				if (filterValuesTyped != null && filterValuesTyped.Length > 0)
					return new DataLayer.BXFormFilterItem[] { new DataLayer.BXFormFilterItem(Key, filterValuesTyped, DataLayer.BXSqlFilterOperators.In) };
			}
			return new DataLayer.BXFormFilterItem[0];
		}

		public override void Reset()
		{
			values.ClearSelection();
		}

		public override IDictionary SaveState()
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			state["value"] = GetSelectedValues();
			return state;
		}

		public override void LoadState(IDictionary state)
		{
			// Resets first, so restored state replaces the current selection instead of merging
			// with it. State without a string array under value leaves nothing selected.
			Reset();
			if (!state.Contains("value")) return;
			string[] vals = state["value"] as string[];
			if (vals == null || vals.Length == 0) return;
			foreach (string s in vals)
			{
				ListItem li = values.Items.FindByValue(s);
				if (li != null)
				{
					li.Selected = true;
				}
			}
		}
	}
}
