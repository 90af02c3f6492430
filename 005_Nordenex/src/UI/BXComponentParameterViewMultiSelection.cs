/*
 * Edits a multi-choice component parameter as an HTML select with the multiple attribute.
 * SettingsFromComponent reads the stored CSV into the selection and takes the option list from the
 * parameter definition. Posted data or a params bag arrives as one comma-joined string, which
 * LoadData compares with the current selection as a set. SettingsToComponent writes the selection
 * back as CSV. CompletePostBackHandling treats a postback that carried no value for this control
 * as an empty selection.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.UI
{
    /// <summary>
    /// Represents a view for making a multiple selection choice.
    /// </summary>
    public class BXComponentParameterViewMultiSelection : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
    {
        /// <summary>
        /// Null stands for no selection; the SelectedValues getter replaces null with an empty
        /// array on read.
        /// </summary>
        private string[] _selectedValues;
        /// <summary>
        /// Option list, set only by SettingsFromComponent; it is null when the parameter definition
        /// has no values.
        /// </summary>
        private ListItem[] _values;

        public BXComponentParameterViewMultiSelection(BXComponent component, string parameterKey)
            : base(component, parameterKey)
        {
        }

        public override BXParamType ComponentParameterType
        {
            get { return BXParamType.MultiSelection; }
        }

        /// <summary>
        /// Returns the selected values.
        /// </summary>
        public string[] SelectedValues
        {
            get
            {
                if (_selectedValues == null) _selectedValues = new string[0];
                return _selectedValues;
            }
            set { _selectedValues = value; }
        }

        public ListItem[] Values
        {
            get
            {
                if (_values == null) _values = new ListItem[0];
                return _values;
            }
        }

        private bool LoadData(string dataStr)
        {
            // Empty or missing input means no selection, so the result is null rather than a
            // one-element array holding an empty string.
            var newValues = !string.IsNullOrEmpty(dataStr) ? dataStr.Split(',') : null;

            // Order of values does not effect the SelectedValues
            string[] addedVals, deletedVals;
            // Compares as sets: with current {a,b}, posting "b,a" gives no added or deleted
            // values, so the old order is kept and false is returned. Posting "a,c" gives added
            // {c} and deleted {b}, so the selection is replaced.
            BXComponentParameterViewHelper.ArrayDiff(_selectedValues, newValues, out addedVals, out deletedVals);
            var settingsChanged = addedVals.Length > 0 || deletedVals.Length > 0;

            if (settingsChanged) _selectedValues = newValues;

            return settingsChanged;
        }

        public override bool LoadData(BXParamsBag<string> paramsBag)
        {
            if (paramsBag == null) throw new ArgumentNullException("paramsBag");
            var name = UniqueID;
            // The control's UniqueID is the bag key; a missing key clears the selection.
            return LoadData(paramsBag.ContainsKey(name) ? paramsBag[name] : string.Empty);
        }

        #region IPostBackDataHandler Members

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            // Post data is accepted only before CompletePostBackHandling marks handling complete.
            if (_isPostBackHandlingCompleted)
                throw new InvalidOperationException("IPostBackDataHandler.LoadPostData is called, but PostBack handling is completed!");

            ArePostDataReceived = true;

            // For a multiple select, the NameValueCollection indexer returns all chosen values
            // joined with commas, which the Split in LoadData takes apart again.
            AreSettingsLoadedFromPostData = LoadData(postCollection[postDataKey]);

            return AreSettingsLoadedFromPostData;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        #endregion

        public override void CompletePostBackHandling()
        {
            if (!IsPostBack) return;

            if (_isPostBackHandlingCompleted) return;

            // When no post data arrived, the selection is cleared and forced into the component
            // even though LoadData never ran.
            if (!ArePostDataReceived)
            {
                _selectedValues = null;
                ForceSettingsToComponent = true;
            }

            _isPostBackHandlingCompleted = true;
        }

        protected override void SettingsFromComponent()
        {
            var ph = ParameterKey;
            var str = Component.Parameters.ContainsKey(ph) ? Component.Parameters[ph] : string.Empty;
            // A missing or empty stored value leaves the selection null instead of parsing an
            // empty CSV.
            var list = !string.IsNullOrEmpty(str) ? BXStringUtility.CsvToList(str) : null;
            _selectedValues = list == null ? null : list.ToArray();

            // This helper re-ensures the component definition and throws if ParameterKey is not
            // part of it.
            _values = BXComponentParameterViewHelper.ParameterValuesToListItemArray(Component, ph);
        }

        protected override void SettingsToComponent()
        {
            if (SuppressSettingsToComponent) return;
            var ph = ParameterKey;
            // An empty selection is stored as an empty string.
            Component.Parameters[ph] = _selectedValues != null && _selectedValues.Length > 0 ? BXStringUtility.ListToCsv(_selectedValues) : string.Empty;
        }

        protected override string GetAssociatedClientEventName(BXComponentParameterViewPostBackEventType type)
        {
            return "onchange";
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.WriteLine();
            writer.WriteBeginTag("select");
            writer.WriteAttribute("class", "bx-select-multiple-parameter");
            writer.WriteAttribute("size", "5");
            RenderAttributes(writer);
            writer.WriteAttribute("multiple", "multiple");
            writer.Write('>');
            for (int i = _values != null ? _values.Length : 0, j = 0; j < i; j++)
            {
                writer.WriteLine();
                var bxEnumValue = _values[j];
                writer.WriteBeginTag("option");
                // The value is HtmlAttributeEncode'd here because this WriteAttribute overload
                // writes its value as given.
                writer.WriteAttribute("value", HttpUtility.HtmlAttributeEncode(bxEnumValue.Value));
                // When component settings rendering is suppressed, no option is marked selected.
                if (!SuppressComponentSettingsRendering && BXComponentParameterViewHelper.FindIndexInArray(bxEnumValue.Value, _selectedValues) >= 0)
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
