/*
 * Edits a single-valued parameter that is either one of a fixed list of items or free text, stored
 * as a plain string on the component. RenderControl writes a select whose first, empty-valued
 * option means "other", followed by the items, plus a text box with the same name. The text box is
 * disabled unless "other" is chosen, and disabled inputs are not posted. LoadData therefore
 * receives the chosen item, or the typed text, possibly comma-joined with other parts, and reduces
 * it to one value.
 */
namespace Nordenex.UI
{
	#region Using Directives

	using System;
	using System.Collections.Specialized;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using Nordenex.Components;
	using Nordenex.Components.Editor;
	using Nordenex.DataTypes;
	using Nordenex.Services;

	#endregion

	public class BXComponentParameterViewSingleSelectionWithText : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		private ListItem[] _values;
		/// <summary>
		/// Starts empty rather than null, and an empty value means nothing is selected.
		/// </summary>
		private string _selectedValue = string.Empty;

		public BXComponentParameterViewSingleSelectionWithText(BXComponent component, string parameterKey)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.SingleSelectionWithText; }
		}

		public ListItem[] Values
		{
			get
			{
				if (_values == null)
				{
					_values = new ListItem[0];
				}
				return _values;
			}
		}

		public string SelectedValue
		{
			get { return _selectedValue; }
			set
			{
				if (string.Equals(_selectedValue, value))
				{
					return;
				}
				_selectedValue = value;
			}
		}

		/// <summary>
		/// Walks the non-empty parts of the post in order. It keeps the last part that matches an
		/// item, but stops at the first part that matches none, so typed text wins over a listed
		/// item. For example, "Other" chosen with text "abc" posts ",abc": the empty part is
		/// skipped and "abc" is taken.
		/// </summary>
		private bool LoadData(string dataStr)
		{
			var selectedValues = (!string.IsNullOrEmpty(dataStr)) ? dataStr.Split(',') : null;
			string selectedValue = string.Empty;
			int selectedValuesLength = selectedValues != null ? selectedValues.Length : 0;
			if (selectedValuesLength > 0)
			{
				for (int i = 0; i < selectedValuesLength; i++)
				{
					var value = selectedValues[i];
					if (!string.IsNullOrEmpty(value))
					{
						selectedValue = value;
						if (BXComponentParameterViewHelper.FindIndexInArray(value, _values) < 0)
						{
							break;
						}
					}
				}
			}

			// Reports a change only when the resolved value differs from the current one, using an
			// ordinal comparison.
			bool areSettingsChanged = !string.Equals(selectedValue, SelectedValue);
			if (areSettingsChanged)
			{
				SelectedValue = selectedValue;
			}

			return areSettingsChanged;
		}

		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
			{
				throw new ArgumentNullException("paramsBag");
			}
			return LoadData(paramsBag.ContainsKey(UniqueID) ? paramsBag[UniqueID] : string.Empty);
		}

		#region IPostBackDataHandler

		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			ArePostDataReceived = true;
			AreSettingsLoadedFromPostData = LoadData(postCollection[postDataKey]);
			return AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent() { }

		#endregion

		protected override void SettingsFromComponent()
		{
			string paramKey = ParameterKey;
			// The raw parameter string is used as is, with no CSV parsing, unlike the multi-value
			// views.
			SelectedValue = Component.Parameters.ContainsKey(paramKey) ? Component.Parameters[paramKey] : string.Empty;
			_values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, paramKey);
		}

		protected override void SettingsToComponent()
		{
			if (SuppressSettingsToComponent)
			{
				return;
			}

			string paramKey = ParameterKey;
			Component.Parameters[paramKey] = SelectedValue;
		}


		public override void RenderControl(HtmlTextWriter writer)
		{
			string txtBoxId = ClientID + ClientIDSeparator + "Text";
			writer.WriteLine();
			writer.WriteBeginTag("div");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(ClientID));

			RenderAttributes(writer);

			writer.Write('>');

			writer.WriteBeginTag("select");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(ClientID) + ClientIDSeparator + "Select");
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(UniqueID));
			// Choosing any entry other than the first ("other") disables the text box, which keeps
			// its text out of the post.
			writer.WriteAttribute("onchange", HttpUtility.HtmlAttributeEncode(string.Format("document.getElementById(\"{0}\").disabled = this.selectedIndex != 0;", txtBoxId)));
			writer.WriteAttribute("class", "bx-select-parameter");
			writer.Write('>');

			int originalLength = _values != null ? _values.Length : 0;
			// An empty stored value is treated like suppressed rendering, so nothing is matched or
			// prefilled.
			bool suppressComponentSettingsRendering = SuppressComponentSettingsRendering || string.IsNullOrEmpty(_selectedValue);
			int selectedValueIndex = !suppressComponentSettingsRendering ? BXComponentParameterViewHelper.FindIndexInArray(_selectedValue, _values) : -1;

			writer.WriteLine();
			writer.WriteBeginTag("option");
			writer.WriteAttribute("value", "");
			// "Other" is preselected when the stored value matches no item, or when there are no
			// items at all.
			if ((selectedValueIndex < 0 && !suppressComponentSettingsRendering) || originalLength == 0)
			{
				writer.WriteAttribute("selected", "selected");
			}
			writer.Write('>');
			writer.Write(HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "ComponentEditor.Other")));
			writer.WriteEndTag("option");

			for (int i = 0; i < originalLength; i++)
			{
				writer.WriteLine();
				var item = _values[i];
				writer.WriteBeginTag("option");
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(item.Value));
				// With no stored value, or when rendering is suppressed, the first real item is
				// preselected instead.
				if (selectedValueIndex == i || (i == 0 && selectedValueIndex < 0 && suppressComponentSettingsRendering != false))
				{
					writer.WriteAttribute("selected", "selected");
				}
				writer.Write('>');
				writer.Write(HttpUtility.HtmlEncode(item.Text));
				writer.WriteEndTag("option");
			}

			writer.WriteLine();
			writer.WriteEndTag("select");

			writer.WriteLine();
			writer.WriteBeginTag("br");
			writer.Write(" />");

			writer.WriteLine();
			writer.WriteBeginTag("input");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(txtBoxId));
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(UniqueID));
			// A value not in the list is shown in the enabled text box. Otherwise the box starts
			// disabled, unless there are no items, in which case it stays enabled as the only way
			// to enter a value.
			if (selectedValueIndex < 0 && !suppressComponentSettingsRendering)
			{
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(_selectedValue));
			}
			else if (originalLength != 0)
			{
				writer.WriteAttribute("disabled", "disabled");
			}
			writer.Write(" />");

			writer.WriteEndTag("div");
		}

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return ClientID;
		}
	}
}
