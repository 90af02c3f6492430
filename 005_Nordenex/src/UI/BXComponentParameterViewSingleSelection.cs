/*
 * Edits a single-choice component parameter as an HTML select. SettingsFromComponent takes the
 * stored value and the option list from the parameter definition. LoadData and LoadPostData
 * replace the chosen value when the incoming string differs, and SettingsToComponent stores it
 * back. Rendering marks the option whose value matches exactly.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
    /// <summary>
    /// Represents a view for making a single selection choice. Section type of the 
    /// corresponding component parameter is BXParamType.SingleSelection.
    /// </summary>
    public class BXComponentParameterViewSingleSelection : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
    {
        /// <summary>
        /// Set only by SettingsFromComponent and null when the definition has no values; the Values
        /// getter then substitutes an empty array.
        /// </summary>
        private ListItem[] _values;
        /// <summary>
        /// Starts empty, matching the value used when the parameter is absent.
        /// </summary>
        private string _selectedValue = string.Empty;

        public BXComponentParameterViewSingleSelection(BXComponent component, string parameterKey)
            : base(component, parameterKey)
        {
        }

        public override BXParamType ComponentParameterType
        {
            get { return BXParamType.SingleSelection; }
        }

        /// <summary>
        /// Returns the selected value.
        /// </summary>
        public string SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                // An equal value is ignored, so assigning the current value has no effect.
                if (string.Equals(_selectedValue, value)) return;
                _selectedValue = value;
            }
        }

        private bool LoadData(string dataStr)
        {
            // Ordinal comparison: with "10" selected, incoming "10" returns false, while "20"
            // replaces the value and returns true.
            var settingsChanged = !string.Equals(dataStr, SelectedValue);

            if (settingsChanged) SelectedValue = dataStr;

            return settingsChanged;
        }

        public override bool LoadData(BXParamsBag<string> paramsBag)
        {
            if (paramsBag == null) throw new ArgumentNullException("paramsBag");

            var name = UniqueID;
            // A missing key gives an empty string, which marks no option unless one has an empty
            // value.
            return LoadData(paramsBag.ContainsKey(name) ? paramsBag[name] : string.Empty);
        }

        #region IPostBackDataHandler Members

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            ArePostDataReceived = true;

            // A single select posts its one chosen value. If the key is absent the indexer returns
            // null, which differs from any stored string.
            AreSettingsLoadedFromPostData = LoadData(postCollection[postDataKey]);
            return AreSettingsLoadedFromPostData;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        #endregion

        public ListItem[] Values
        {
            get
            {
                if (_values == null) _values = new ListItem[0];
                return _values;
            }
        }

        protected override void SettingsFromComponent()
        {
            var ph = ParameterKey;
            // The field is assigned directly, and the helper call throws if ParameterKey is not in
            // the component definition.
            _selectedValue = Component.Parameters.ContainsKey(ph) ? Component.Parameters[ph] : string.Empty;
            _values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, ph);
        }

        protected override void SettingsToComponent()
        {
            if (SuppressSettingsToComponent) return;
            var ph = ParameterKey;
            // Stores the selected value as is; it is not checked against the option list.
            Component.Parameters[ph] = SelectedValue;
        }

        protected override string GetAssociatedClientEventName(BXComponentParameterViewPostBackEventType type)
        {
            return "onchange";
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.WriteLine();
            writer.WriteBeginTag("select");
            writer.WriteAttribute("class", "bx-select-parameter");
            RenderAttributes(writer);
            writer.Write('>');
            for (int i = _values != null ? _values.Length : 0, j = 0; j < i; j++)
            {
                writer.WriteLine();
                var bxEnumValue = _values[j];
                writer.WriteBeginTag("option");
                // Encoded here because this WriteAttribute overload writes its value as given.
                writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(bxEnumValue.Value));
                // Exact ordinal match. If the stored value matches no option, none is marked and
                // the browser shows the first option as chosen.
                if (!SuppressComponentSettingsRendering && string.Equals(_selectedValue, bxEnumValue.Value))
                    writer.WriteAttribute("selected", "selected");
                writer.Write('>');
                writer.Write(HttpUtility.HtmlEncode(bxEnumValue.Text));
                writer.WriteEndTag("option");
            }
            writer.WriteLine();
            writer.WriteEndTag("select");
        }

        #region IParamClientSideActionParticipantControl Members

        string IParamClientSideActionParticipantControl.GetClientID()
        {
            return ClientID;
        }

        #endregion
    }
}
