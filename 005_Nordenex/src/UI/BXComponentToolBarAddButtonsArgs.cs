/*
 * Event data holding a list of link buttons that starts empty and that receivers fill in; the
 * property only exposes that list and never replaces it.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
    public class BXComponentToolBarAddButtonsArgs : EventArgs
    {
        public List<LinkButton> Buttons 
        { 
            get { return buttons; }
        }
        private List<LinkButton> buttons = new List<LinkButton>();
    }
}
