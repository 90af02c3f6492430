/*
 * Edits a single-line text component parameter as an input of type text. The text is kept in the
 * control's value attribute, so the normal attribute rendering emits it. SettingsFromComponent and
 * SettingsToComponent copy it between the control and the component parameter. LoadData and
 * LoadPostData replace it only when the incoming string differs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
    /// <summary>
    /// Represents a view for editing a parameter of type BXParamType.Text.
    /// </summary>
    public class BXComponentParameterViewText : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
    {
        public BXComponentParameterViewText(BXComponent component, string parameterKey)
            : base(component, parameterKey)
        {
        }

        public override BXParamType ComponentParameterType
        {
            get { return BXParamType.Text; }
        }

        /// <summary>
        /// Returns the text contained by the corresponding input element of the View.
        /// </summary>
        public string Text
        {
            get
            {
                // The text is kept in the Attributes collection rather than in a field, and a
                // missing attribute reads as empty.
                var value = Attributes["value"];
                return value == null ? string.Empty : value;
            }
            set
            {
                // Skips the write when the attribute already holds the same value.
                if (string.Equals(Attributes["value"], value)) return;
                Attributes["value"] = value;
            }
        }

        private bool LoadData(string dataStr)
        {
            // Compared with Text, which maps a missing attribute to empty, so empty input over no
            // attribute is no change; null input still differs.
            var settingsChanged = !string.Equals(dataStr, Text);

            if (settingsChanged) Text = dataStr;

            return settingsChanged;
        }

        public override bool LoadData(BXParamsBag<string> paramsBag)
        {
            if (paramsBag == null) throw new ArgumentNullException("paramsBag");

            var name = UniqueID;
            // A missing bag key is taken as empty text and clears any value.
            return LoadData(paramsBag.ContainsKey(name) ? paramsBag[name] : string.Empty);
        }

        #region IPostBackDataHandler Members

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            ArePostDataReceived = true;

            var dataStr = postCollection[postDataKey];
            // This is the same check as in LoadData, done inline on the raw posted string.
            AreSettingsLoadedFromPostData = !string.Equals(dataStr, Text);
            if (AreSettingsLoadedFromPostData) Text = dataStr;
            return AreSettingsLoadedFromPostData;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        #endregion

        protected override void SettingsFromComponent()
        {
            var ph = ParameterKey;
            // Assigning through Text places the stored parameter value into the value attribute
            // used at render time.
            Text = Component.Parameters.ContainsKey(ph) ? Component.Parameters[ph] : string.Empty;
        }

        protected override void SettingsToComponent()
        {
            if (SuppressSettingsToComponent) return;
            var ph = ParameterKey;
            Component.Parameters[ph] = Text;
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            // Writes a self-closing input; its value comes from RenderAttributes.
            writer.WriteBeginTag("input");
            RenderAttributes(writer);
            writer.Write(" />");
        }

        protected override void RenderAttributes(HtmlTextWriter writer)
        {
            // component parameters reflection here is turned off thus the default ASP.NET behaviour occurs at this step
            // alowwing control to keep its state from the postback automatically.
            if (!SuppressComponentSettingsRendering) base.RenderAttributes(writer);
            else
            {
                // Hands the base method a one-entry map with value set to empty in place of the
                // stored text.
                var tempAttributes = new Dictionary<string, string>();
                tempAttributes.Add("value", string.Empty);
                base.RenderAttributes(writer, tempAttributes);
            }
            // Written after the base attributes in both branches, so type and class are the same
            // on every render.
            writer.WriteAttribute("type", "text");
            writer.WriteAttribute("class", "bx-input-parameter");
        }

        #region IParamClientSideActionParticipantControl Members

        string IParamClientSideActionParticipantControl.GetClientID()
        {
            return ClientID;
        }

        #endregion
    }
}
