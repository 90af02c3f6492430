/*
 * Admin list filter for a date range, built on a loaded TimeInterval user control reached through
 * ITimeInterval. Dates can come from the query string or from saved state. BuildFilter turns a set
 * start into a GreaterOrEqual condition and a set end into a LessOrEqual one. DateTime.MinValue
 * marks an unset start and DateTime.MaxValue an unset end.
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
	#region BXTimeIntervalFilter

	[ToolboxItem(false)]
	public class BXTimeIntervalFilter: BXAdminFilterBaseItem
	{
		private string key = String.Empty;
		private Control control;
		private ITimeInterval interval;

		public override bool InitValue()
		{
			bool returnValue = false;
			if (!this.DesignMode)
			{
				if (System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_from"] != null)
				{
					DateTime dt;
					// A string that fails to parse leaves dt at DateTime.MinValue, so it is
					// skipped just like a missing parameter.
					DateTime.TryParse(System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_from"], out dt);
					if (dt != DateTime.MinValue)
					{
						interval.StartDate = dt;
						returnValue = true;
					}
				}
				if (System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_to"] != null)
				{
					DateTime dt;
					DateTime.TryParse(System.Web.HttpContext.Current.Request.QueryString["filter_" + key.ToLowerInvariant() + "_to"], out dt);
					if (dt != DateTime.MinValue)
					{
						interval.EndDate = dt;
						returnValue = true;
					}
				}
			}
			return returnValue;
		}

		[Category("Behavior")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue(""), PersistenceMode(PersistenceMode.Attribute)]
		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		public BXTimeIntervalFilter()
			: base()
		{
			// A throwaway UserControl is used only to call LoadControl for the ascx. A load or
			// cast exception is swallowed, leaving interval unassigned.
			UserControl uc = new UserControl();
			try
			{
				control = uc.LoadControl("~/nordenex/controls/Main/TimeInterval.ascx");
				Controls.Add(control);
				interval = (ITimeInterval)control;
			}
			catch (Exception)
			{

			}
		}

		public override Nordenex.DataLayer.BXFormFilterItem[] BuildFilter()
		{
			List<Nordenex.DataLayer.BXFormFilterItem> filterItems = new List<Nordenex.DataLayer.BXFormFilterItem>();
			if (!String.IsNullOrEmpty(Key))
			{
				if (interval.StartDate != DateTime.MinValue)
					filterItems.Add(new Nordenex.DataLayer.BXFormFilterItem(Key, interval.StartDate, DataLayer.BXSqlFilterOperators.GreaterOrEqual));
				if (interval.EndDate != DateTime.MaxValue)
					filterItems.Add(new Nordenex.DataLayer.BXFormFilterItem(Key, interval.EndDate, DataLayer.BXSqlFilterOperators.LessOrEqual));
			}
			return filterItems.ToArray();
		}

		public override void Reset()
		{
			// Sets the control's string form to a lone semicolon, with nothing on either side of
			// it.
			interval.Str = ";";
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// In the designer, a static HTML mock-up is written instead of the user control: two
			// inputs, each followed by a calendar icon.
			if (!this.DesignMode)
			{
				base.Render(writer);
			}
			else
			{
				Image img = new Image();
				img.ImageUrl = BXThemeHelper.SimpleCombineWithCurrentThemePath("images/calendar/icon.gif");
				img.CssClass = "calendar-icon";
				writer.Write("<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\"><tr>");
				writer.Write("<td><input type=\"textbox\" /></td>");
				writer.Write("<td>&nbsp;</td>");
				writer.Write("<td>");
				img.RenderControl(writer);
				writer.Write("</td>");
				writer.Write("<td>&nbsp;-&nbsp;</td>");
				writer.Write("<td><input type=\"textbox\" /></td>");
				writer.Write("<td>&nbsp;</td>");
				writer.Write("<td>");
				img.RenderControl(writer);
				writer.Write("</td>");
				writer.Write("</tr></table>");
			}
		}

		public override IDictionary SaveState()
		{
			Dictionary<string, object> state = new Dictionary<string, object>();
			// Dates are stored as DateTime values, so LoadState casts them back directly.
			state["start"] = interval.StartDate;
			state["end"] = interval.EndDate;
			return state;
		}

		public override void LoadState(IDictionary state)
		{
			if (state.Contains("start"))
			{
				interval.StartDate = (DateTime)state["start"];
			}
			if (state.Contains("end"))
			{
				interval.EndDate = (DateTime)state["end"];
			}
		}
	}
	#endregion BXTimeIntervalFilter
}
