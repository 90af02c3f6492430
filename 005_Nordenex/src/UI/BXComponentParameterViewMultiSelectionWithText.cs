/*
 * Edits a multi-valued parameter where the user can pick from a fixed list and also type extra
 * values. The values are stored on the component as CSV. RenderControl writes a multi-select of
 * the known items and a text box for each selected value absent from the list. It also writes one
 * blank text box and a "+" button that adds more boxes. All of these inputs share the control's
 * UniqueID as their name, so the post arrives as one comma-joined string, which LoadData splits
 * and compares with the current selection.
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
	using Nordenex.DataTypes;
	using Nordenex.Services;
	using Nordenex.Services.Text;
	using Nordenex.Components.Editor;

	#endregion

	public class BXComponentParameterViewMultiSelectionWithText : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		private string[] _selectedValues;
		private ListItem[] _values;

		public BXComponentParameterViewMultiSelectionWithText(BXComponent component, string parameterKey)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get
			{
				return BXParamType.MultiSelectionWithText;
			}
		}

		public string[] SelectedValues
		{
			get
			{
				if (_selectedValues == null)
				{
					_selectedValues = new string[0];
				}
				return _selectedValues;
			}
			// Every assignment goes through RemoveNullOrEmpty, including those from
			// SettingsFromComponent and LoadData.
			set
			{
				_selectedValues = BXComponentParameterViewHelper.RemoveNullOrEmpty(value);
			}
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

		protected override void SettingsFromComponent()
		{
			string paramKey = ParameterKey;

			string selectedValuesStr = Component.Parameters.ContainsKey(paramKey) ? Component.Parameters[paramKey] : string.Empty;
			// A missing or empty parameter gives null here, which the setter then handles.
			var selectedValues = !string.IsNullOrEmpty(selectedValuesStr) ? BXStringUtility.CsvToList(selectedValuesStr).ToArray() : null;
			SelectedValues = selectedValues;
			_values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, paramKey);
		}

		protected override void SettingsToComponent()
		{
			if (SuppressSettingsToComponent)
			{
				return;
			}

			string paramKey = ParameterKey;
			var selectedValues = SelectedValues;
			Component.Parameters[paramKey] = selectedValues.Length > 0 ? BXStringUtility.ListToCsv(selectedValues) : string.Empty;
		}

		/// <summary>
		/// Splits the comma-joined post and filters it. The stored selection is replaced only when
		/// ArrayDiff reports values removed from it or added to it. The result of that check is the
		/// return value.
		/// </summary>
		private bool LoadData(string dataStr)
		{
			var selectedValues = BXComponentParameterViewHelper.RemoveNullOrEmpty((!string.IsNullOrEmpty(dataStr)) ? dataStr.Split(',') : null);
			string[] removed, added;
			BXComponentParameterViewHelper.ArrayDiff(_selectedValues, selectedValues, out removed, out added);
			bool areSettingsChanged = removed.Length > 0 || added.Length > 0;

			if (areSettingsChanged)
			{
				SelectedValues = selectedValues;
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

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.WriteLine();
			writer.WriteBeginTag("div");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(ClientID));

			// Extra attributes are written after the id and before the tag is closed.
			RenderAttributes(writer);

			writer.Write('>');

			writer.WriteBeginTag("select");
			writer.WriteAttribute("id", HttpUtility.HtmlAttributeEncode(ClientID + ClientIDSeparator + "Select"));
			// The select shares its name with the text boxes below, so the browser posts the
			// chosen options and the typed values under one key.
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(UniqueID));
			writer.WriteAttribute("class", "bx-select-parameter");
			writer.WriteAttribute("size", "5");
			writer.WriteAttribute("multiple", "multiple");
			writer.Write('>');


			int originalLength = _values != null ? _values.Length : 0;
			for (int i = 0; i < originalLength; i++)
			{
				writer.WriteLine();
				var item = _values[i];
				writer.WriteBeginTag("option");
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(item.Value));
				// Marks options found in the current selection. When component settings rendering
				// is suppressed, no option is preselected and no typed-value boxes are written.
				if (!SuppressComponentSettingsRendering && BXComponentParameterViewHelper.FindIndexInArray(item.Value, _selectedValues) >= 0)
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

			// These are selected values that match no option value, such as text the user typed
			// earlier. Each one gets its own prefilled text box so it survives another postback.
			string[] addedValues = !SuppressComponentSettingsRendering ? BXComponentParameterViewHelper.ArrayDiffAdded(BXComponentParameterViewHelper.ConvertToStringArray(_values), _selectedValues) : null;
			int addedValuesLength = addedValues != null ? addedValues.Length : 0;
			for (int i = 0; i < addedValuesLength; i++)
			{
				writer.WriteLine();
				writer.WriteBeginTag("input");
				writer.WriteAttribute("type", "text");
				writer.WriteAttribute("class", "bx-input-parameter");
				writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(UniqueID));
				writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(addedValues[i]));
				writer.Write(" />");
				writer.WriteBeginTag("br");
				writer.Write(" />");
			}

			// An always-present blank box for a new value. Left empty, it adds an empty item to
			// the posted string.
			writer.WriteLine();
			writer.WriteBeginTag("input");
			writer.WriteAttribute("type", "text");
			writer.WriteAttribute("name", HttpUtility.HtmlAttributeEncode(UniqueID));
			writer.Write(" />");

			writer.WriteLine();
			writer.WriteBeginTag("input");
			writer.WriteAttribute("type", "button");
			writer.WriteAttribute("value", "+");
			// Adds a line break and a new text box with the same name just before the button, on
			// the client only.
			writer.WriteAttribute("onclick", HttpUtility.HtmlAttributeEncode(string.Format("this.parentNode.insertBefore(window.document.createElement('BR'), this); var inp = window.document.createElement('INPUT'); inp.type = 'text'; inp.name = '{0}'; this.parentNode.insertBefore(inp, this);", UniqueID)));
			writer.Write(" />");
			writer.WriteBeginTag("br");
			writer.Write(" />");

			writer.WriteEndTag("div");
		}


		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return ClientID;
		}
	}
}
