/*
 * Edits a multi-line text component parameter as a textarea. SettingsFromComponent copies the
 * parameter value into Text. Posted or bag data replaces Text only when it differs, and
 * SettingsToComponent writes Text back. Rendering puts the text HTML-encoded in the element body
 * unless component settings rendering is suppressed.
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
    /// Represents a view for editing a parameter of type BXParamType.MultilineText.
    /// </summary>
    public class BXComponentParameterViewMultilineText : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
    {
        /// <summary>
        /// Starts empty, the same value used when the parameter is absent from the component.
        /// </summary>
        private string _text = string.Empty;

        public BXComponentParameterViewMultilineText(BXComponent component, string parameterKey)
            : base(component, parameterKey)
        {
        }

        public override BXParamType ComponentParameterType
        {
            get { return BXParamType.MultilineText; }
        }

        /// <summary>
        /// Returns the text value contained by the corresponding textarea element of the View.
        /// </summary>
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        private bool LoadData(string dataStr)
        {
            // This is an ordinal, case-sensitive comparison, and null differs from empty, so a
            // null input over empty text reports a change.
            var settingsChanged = !string.Equals(dataStr, Text);

            if (settingsChanged) Text = dataStr;

            return settingsChanged;
        }

        public override bool LoadData(BXParamsBag<string> paramsBag)
        {
            if (paramsBag == null) throw new ArgumentNullException("paramsBag");

            var name = UniqueID;
            // A missing key is taken as empty text, which clears any non-empty value.
            return LoadData(paramsBag.ContainsKey(name) ? paramsBag[name] : string.Empty);
        }

        #region IPostBackDataHandler Members

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            ArePostDataReceived = true;

            var dataStr = postCollection[postDataKey];
            // This is the same comparison as in LoadData, done inline. An absent post key makes
            // the indexer return null, which then replaces the text.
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
            Text = Component.Parameters.ContainsKey(ph) ? Component.Parameters[ph] : string.Empty;
        }

        protected override void SettingsToComponent()
        {
            if (SuppressSettingsToComponent) return;
            var ph = ParameterKey;
            // Text is written as is, with no trimming or conversion.
            Component.Parameters[ph] = Text;
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.WriteBeginTag("textarea");
            RenderAttributes(writer);
            writer.Write('>');
            // With suppression the textarea renders empty, though Text still holds the value.
            if (!SuppressComponentSettingsRendering)
            {
                writer.Write(HttpUtility.HtmlEncode(Text));
            }
            writer.WriteEndTag("textarea");
        }

        protected override void RenderAttributes(HtmlTextWriter writer)
        {
            // Base attributes come first, then the fixed CSS class.
            base.RenderAttributes(writer);
            writer.WriteAttribute("class", "bx-textarea");
        }

        #region IParamClientSideActionParticipantControl Members

        string IParamClientSideActionParticipantControl.GetClientID()
        {
            return ClientID;
        }

        #endregion
    }

}
