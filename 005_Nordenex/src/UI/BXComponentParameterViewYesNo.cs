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
    /// Represents a view for choosing in parameters of type BXParamType.YesNo.
    /// </summary>
    public class BXComponentParameterViewYesNo : BXComponentParameterView, IPostBackDataHandler, IParamClientSideActionParticipantControl
    {
        public BXComponentParameterViewYesNo(BXComponent component, string parameterKey)
            : base(component, parameterKey)
        {
        }

        public override BXParamType ComponentParameterType
        {
            get { return BXParamType.YesNo; }
        }

        /// <summary>
        /// An unchecked checkbox posts no value, so LoadPostData may never run for it. Clearing Yes
        /// first and forcing a save makes a missing post value mean No.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            if (IsPostBack)
            {
                // When we will encounter Yes instead of No after
                // the loading process of the PostData, then the component
                // settings must be changed.
                // So now we turn off the Yes in the begining
                // of the load data process.
                Yes = false;
                // and during the next load of the PostData we can
                // understand the state of the component settings
                // and change them accordingly.
                ForceSettingsToComponent = true;
            }

            base.OnInit(e);
        }

        /// <summary>
        /// Returns True if the corresponding input element of the View is checked.
        /// </summary>
        public bool Yes
        {
            get
            {
                // Checked state lives in the rendered "checked" attribute, so it round-trips with
                // the control's attributes.
                string value = Attributes["checked"];
                return value == null ? false : value.Equals("checked", StringComparison.InvariantCulture);
            }
            set
            {
                if (value) Attributes["checked"] = "checked";
                else Attributes["checked"] = null;
            }
        }

        protected override void SettingsFromComponent()
        {
            var ph = ParameterKey;
            try
            {
                // A missing parameter means No; a value Convert.ToBoolean cannot parse is caught
                // below and also means No.
                Yes = Component.Parameters.ContainsKey(ph) ? Convert.ToBoolean(Component.Parameters[ph]) : false;
            }
            catch(FormatException)
            {
                Yes = false; // default to false
            }
        }

        protected override void SettingsToComponent()
        {
            if (SuppressSettingsToComponent) return;
            var ph = ParameterKey;
            Component.Parameters[ph] = Yes.ToString();
        }

        protected override string GetAssociatedClientEventName(BXComponentParameterViewPostBackEventType type)
        {
            return "onclick";
        }

        /// <summary>
        /// Any non-empty posted value counts as checked, since a checkbox posts something only when
        /// ticked.
        /// </summary>
        private bool LoadData(string dataStr)
        {
            var yes = !string.IsNullOrEmpty(dataStr);

            // Returns true only when the checked state actually changes.
            var settingsChanged = yes != Yes;
            if (settingsChanged) Yes = yes;

            return settingsChanged;
        }

        public override bool LoadData(BXParamsBag<string> paramsBag)
        {
            if (paramsBag == null) throw new ArgumentNullException("paramsBag");

            var name = UniqueID;
            // A missing key is treated as unchecked.
            return LoadData(paramsBag.ContainsKey(name) ? paramsBag[name] : string.Empty);
        }
        #region IPostBackDataHandler Members

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            ArePostDataReceived = true;

            // postCollection returns null when the checkbox was not posted, which LoadData reads
            // as unchecked.
            var dataStr = postCollection[postDataKey];
            AreSettingsLoadedFromPostData = LoadData(dataStr);
            return AreSettingsLoadedFromPostData;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        #endregion

        public override void RenderControl(HtmlTextWriter writer)
        {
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
                // Rendering the control with an empty "checked" entry suppresses the stored state,
                // so the browser state from the postback is kept.
                var tempAttributes = new Dictionary<string, string>();
                tempAttributes.Add("checked", string.Empty);
                base.RenderAttributes(writer, tempAttributes);
            }
            // Type and class are written after the base attributes on every path.
            writer.WriteAttribute("type", "checkbox");
            writer.WriteAttribute("class", "bx-input-checkbox-parameter");
        }

        #region IParamClientSideActionParticipantControl Members

        string IParamClientSideActionParticipantControl.GetClientID()
        {
            return ClientID;
        }

        #endregion
    }

}
