/*
 * Holds the ID of an update panel as a sub-property that a designer property grid shows expanded
 * under its owning control.
 */
using Nordenex.DataLayer;
using System.ComponentModel;

namespace Nordenex.UI
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class AjaxReadyConfiguration
    {
        private string _updatePanelId;
        /// <summary>
        /// ControlIDConverter lets the designer offer the IDs of controls on the page as choices
        /// for this value.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(System.Web.UI.WebControls.ControlIDConverter))]
        [System.ComponentModel.Category("Ajax")]
        [System.ComponentModel.NotifyParentProperty(true)]
        public virtual string UpdatePanelId
        {
            get { return _updatePanelId; }
            set { _updatePanelId = value; }
        }
    }
}
