/*
 * Edits a parameter that holds an ordered list of chosen values out of an available list, stored
 * on the component as CSV. The server side keeps the selected values and the available items. It
 * reads and writes the component parameter and detects changes in posted data. The visible list is
 * built on the client: RenderControl writes an empty placeholder div plus a script that passes
 * items, selection and localized captions to Nordenex.ComponentParameterViewDoubleList.
 * GetRegistratorConstructionScript builds the same data as a registrator object for client-side
 * registration.
 */
namespace Nordenex.UI
{
	#region Using Directives

	using System;
	using System.Collections.Specialized;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using Nordenex.Components;
	using Nordenex.Components.Editor;
	using Nordenex.DataTypes;
	using Nordenex.Services;
	using Nordenex.Services.Js;
	using Nordenex.Services.Text;

	#endregion

	public class BXComponentParameterViewDoubleList : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
	{
		/// <summary>
		/// May be null after loading; the public getters return an empty array in that case.
		/// </summary>
		private string[] _selectedValues;
		private ListItem[] _values;

		public BXComponentParameterViewDoubleList(BXComponent component, string parameterKey)
			: base(component, parameterKey)
		{
		}

		public override BXParamType ComponentParameterType
		{
			get { return BXParamType.DoubleList; }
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
			set { _selectedValues = value; }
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

		/// <summary>
		/// Compares the posted list with the current one element by element, in order. With current
		/// ["a","b"] and input "b,a" the lengths match, but the first elements differ, so the
		/// result is changed. An empty or null input means no values at all.
		/// </summary>
		private bool LoadData(string dataStr)
		{
			int originalLength = _selectedValues != null ? _selectedValues.Length : 0;
			string[] strVal = (!string.IsNullOrEmpty(dataStr)) ? dataStr.Split(',') : null;

			bool areSettingsChanged = (originalLength != (strVal != null ? strVal.Length : 0));
			if (!areSettingsChanged)
			{
				// The loop only runs when both lengths are equal and greater than zero, so strVal
				// is not null here.
				for (int i = 0; i < originalLength; i++)
				{
					if (!string.Equals(_selectedValues[i], strVal[i], StringComparison.InvariantCulture))
					{
						areSettingsChanged = true;
						break;
					}
				}
			}

			if (areSettingsChanged)
			{
				// A cleared selection stores null here; the SelectedValues getter turns that into
				// an empty array.
				_selectedValues = strVal;
			}
			return areSettingsChanged;
		}

		public override bool LoadData(BXParamsBag<string> paramsBag)
		{
			if (paramsBag == null)
			{
				throw new ArgumentNullException("paramsBag");
			}
			// A bag without this control's UniqueID is read as an empty selection, so the
			// selection is cleared if one was set.
			return LoadData(paramsBag.ContainsKey(UniqueID) ? paramsBag[UniqueID] : string.Empty);
		}

		#region IPostBackDataHandler

		bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			ArePostDataReceived = true;
			// The posted string is split on commas. If the form sends several values under this
			// name, ASP.NET's NameValueCollection joins them with commas.
			AreSettingsLoadedFromPostData = LoadData(postCollection[postDataKey]);
			return AreSettingsLoadedFromPostData;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent() { }

		#endregion

		/// <summary>
		/// Returns null, not an empty array, when the parameter is absent or empty. Callers must
		/// handle the null case.
		/// </summary>
		private static string[] GetSelectedValues(BXComponent component, string parameterKey)
		{
			if (component == null)
			{
				throw new ArgumentNullException("component");
			}
			if (string.IsNullOrEmpty(parameterKey))
			{
				throw new ArgumentException("Is not assigned!", "parameterKey");
			}

			var selectedValuesStr = component.Parameters.ContainsKey(parameterKey) ? component.Parameters[parameterKey] : string.Empty;
			var selectedValues = !string.IsNullOrEmpty(selectedValuesStr) ? BXStringUtility.CsvToList(selectedValuesStr) : null;
			return selectedValues?.ToArray();
		}

		protected override void SettingsFromComponent()
		{
			string paramKey = ParameterKey;
			this._selectedValues = GetSelectedValues(Component, paramKey);
			this._values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, paramKey);
		}

		protected override void SettingsToComponent()
		{
			if (SuppressSettingsToComponent)
			{
				return;
			}

			string paramKey = ParameterKey;
			// An empty selection is written as an empty string rather than empty CSV.
			Component.Parameters[paramKey] = _selectedValues != null && _selectedValues.Length > 0
			                                 ? BXStringUtility.ListToCsv(_selectedValues)
			                                 : string.Empty;
		}

		/// <summary>
		/// Returns JavaScript source for an object whose register function takes registration
		/// options. It fills in the Items, SelectedValues and Captions custom data only when the
		/// caller has not set them, then creates the client view.
		/// </summary>
		internal static string GetRegistratorConstructionScript(BXComponentParameterViewRegistrationOptions options)
		{
			if (options == null)
			{
				throw new ArgumentNullException("options");
			}

			System.Text.StringBuilder builder = new System.Text.StringBuilder();

			string itemsStr = "[]";
			string selectedValuesStr = "[]";

			string captionsStr = "{}";

			// The captions object is built first. The same builder is then cleared with Length = 0
			// and reused for the other parts.
			builder.Append('{');

			builder.Append("HeaderAvailable:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.AvailableFields")) + "\",");
			builder.Append("HeaderSelected:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.SelectedFields")) + "\",");

			builder.Append("TitleUp:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveUp")) + "\",");
			builder.Append("TitleDown:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveDown")) + "\",");
			builder.Append("TitleRemove:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Kernel.Delete")) + "\"");

			builder.Append('}');
			captionsStr = builder.ToString();

			BXComponent component = options.Component;
			if (component == null)
			{
				throw new InvalidOperationException("Component is not found!");
			}

			string paramName = options.ParameterName;
			// With SkipValueHandling set, items and selected values stay as empty arrays "[]" and
			// the component parameters are not read.
			if ((options.Flags & BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling) != BXComponentParameterViewRegistrationOptionsFlags.SkipValueHandling)
			{

				builder.Length = 0;
				BXComponentParameterViewHelper.ParameterValuesToJsonArray(component, paramName, builder);
				itemsStr = builder.ToString();

				builder.Length = 0;
				BXComponentParameterViewHelper.ArrayToJson(GetSelectedValues(component, paramName), builder);
				selectedValuesStr = builder.ToString();
			}
			builder.Length = 0;

			// Braces are doubled because this is a format string. The placeholders 0, 1 and 2
			// receive the items, selection and captions JSON.
			builder.AppendFormat(
				"{{ register: function(options){{ if(!(options && options instanceof Nordenex.ComponentParameterRegistrationOptions)) return null; var customData = options.getCustomData(); if(!(\"Items\" in customData)) customData[\"Items\"] = {0}; if(!(\"SelectedValues\" in customData)) customData[\"SelectedValues\"] = {1}; if(!(\"Captions\" in customData)) customData[\"Captions\"] = {2}; return Nordenex.ComponentParameterViewDoubleList.create(options); }} }}",
				itemsStr, selectedValuesStr, captionsStr);
			return builder.ToString();
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			string itemsStr = string.Empty;
			string selectedValuesStr = string.Empty;
			string captionsStr = string.Empty;

			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.Append('[');

			// The items are emitted as a JSON-like array of {text, value} with JS-encoded strings.
			// A null list gives "[]".
			int originalLength = _values != null ? _values.Length : 0;
			for (int i = 0; i < originalLength; i++)
			{
				if (i != 0)
				{
					builder.Append(',');
				}
				var item = _values[i];
				builder.AppendFormat("{{ text:\"{0}\", value:\"{1}\" }}", BXJSUtility.Encode(item.Text), BXJSUtility.Encode(item.Value));
			}
			builder.Append(']');
			itemsStr = builder.ToString();

			builder.Length = 0;

			builder.Append('[');

			int selectedValuesLength = _selectedValues != null ? _selectedValues.Length : 0;
			for (int j = 0; j < selectedValuesLength; j++)
			{
				if (j != 0)
				{
					builder.Append(',');
				}
				builder.AppendFormat("\"{0}\"", BXJSUtility.Encode(_selectedValues[j]));
			}
			builder.Append(']');
			selectedValuesStr = builder.ToString();
			builder.Length = 0;

			builder.Append('{');

			builder.Append("HeaderAvailable:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.AvailableFields")) + "\",");
			builder.Append("HeaderSelected:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "BXComponentParameterDoubleList.SelectedFields")) + "\",");

			builder.Append("TitleUp:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveUp")) + "\",");
			builder.Append("TitleDown:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "GridViewSettings.ButtonText.MoveDown")) + "\",");
			builder.Append("TitleRemove:\"" + BXJSUtility.Encode(BXLoc.GetModuleMessage("main", "Kernel.Delete")) + "\"");

			builder.Append('}');
			captionsStr = builder.ToString();

			// The placeholder div is rendered empty; the client script places the list inside it.
			string placeHolderID = ClientID + ClientIDSeparator + "PlaceHolder";

			writer.AddAttribute(HtmlTextWriterAttribute.Id, placeHolderID);
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();

			writer.WriteBeginTag("script");
			writer.WriteAttribute("type", "text/javascript");
			writer.Write('>');
			// Arguments to the create call, in order: the component's ClientID, the parameter key,
			// this ClientID, the placeholder element and true. The last argument carries UniqueID
			// as NameForValueInput, the form field name that LoadPostData reads back.
			writer.WriteLine(@"Nordenex.ComponentParameterViewDoubleList.create(Nordenex.ComponentParameterRegistrationOptions.create(""{6}"", ""{7}"", ""{0}"", document.getElementById(""{5}""), true, {{ NameForValueInput:""{1}"", Items:{2}, SelectedValues:{3}, Captions:{4} }}));",
			                 ClientID, UniqueID, itemsStr, selectedValuesStr, captionsStr, placeHolderID, Component.ClientID, ParameterKey);
			writer.WriteEndTag("script");
		}

		string IParamClientSideActionParticipantControl.GetClientID()
		{
			return ClientID;
		}
	}
}
