/*
 * Edits a string by choosing from a list of ListItem options rendered as a single-row select
 * element. Load reads the settings and the "items" list and stores the current value. Validate
 * replaces the value with the posted one, optionally requires it to be among the items, and
 * enforces required. Save returns the stored value. With treatEmptyAsNull, an empty value is kept
 * as "" while editing and returned as null from Save.
 */
using System.Security;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.IO;
using Nordenex.Main;

namespace Nordenex.UI
{
    public sealed class BXListFieldEditor : IBXFieldEditor<string>
    {
        /// <summary>
        /// Slot {2} takes an optional style attribute, {3} the size, and {4} extra attributes,
        /// which Render leaves empty.
        /// </summary>
        private const string DropDownStart = "<select name=\"{0}\" id=\"{1}\"{2} class=\"custom-field-list\" size=\"{3}\"{4}>";
        private const string DropDownOption = "<option value=\"{0}\"{1}>{2}</option>";
        private const string DropDownEnd = "</select>";

        private string fieldValue;
        private bool required;
        private string fieldTitle;
        private int textBoxSize;

        /// <summary>
        /// Comes from the "items" setting and is enumerated twice by Render, so it must allow
        /// repeated enumeration.
        /// </summary>
        private IEnumerable<ListItem> items;
        private bool treatEmptyAsNull;
        private bool validateItems;

        public BXListFieldEditor(bool treatEmptyAsNull, bool validateItems)
        {
            this.treatEmptyAsNull = treatEmptyAsNull;
            this.validateItems = validateItems;
        }//BXListFieldEditor

        public void Load(string value, BXParamsBag<object> settings)
        {
            this.required = settings.ContainsKey("required") ? (bool)settings["required"] : true;
            this.fieldTitle = settings.ContainsKey("fieldTitle") ? (string)settings["fieldTitle"] : string.Empty;
            // textBoxSize defaults to 0, which leaves the width unstyled.
            this.textBoxSize = settings.ContainsKey("textBoxSize") ? (int)settings["textBoxSize"] : 0;

            this.items = settings.Get<IEnumerable<ListItem>>("items");

            // A null value becomes "", so it can match an option whose value is empty.
            if (this.treatEmptyAsNull && string.IsNullOrEmpty(value))
            {
                value = string.Empty;
            }//end if

            this.fieldValue = value;
        }//Load

        public string Render(string formFieldName, string uniqueID)
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                using (HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWriter))
                {
                    this.Render(formFieldName, uniqueID, htmlWriter);
                    return stringWriter.ToString();
                }
            }
        }//Render

        public void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
        {
            // The width is 7 pixels per textBoxSize unit, so 30 gives 210px. The size is always 1.
            writer.Write(DropDownStart,
                HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(uniqueID), this.textBoxSize != 0 ? string.Format(" style=\"width: {0}px\"",this.textBoxSize*7) : "", 1, null);
            if (this.items != null)
            {
                ListItem found = null;

                // Picks the last item whose Value equals fieldValue, which overrides any item
                // marked Selected. If nothing matches, the first Selected item is used instead.
                // When neither exists, nothing is marked selected.
                foreach (ListItem item in this.items)
                {
                    if (item.Value == this.fieldValue)
                    {
                        found = item;
                    }
                    else if (item.Selected && found == null)
                    {
                        found = item;
                    }
                }
                foreach (ListItem item in this.items)
                {
                    writer.Write(
                        DropDownOption,
                        HttpUtility.HtmlEncode(item.Value), (item == found) ? " selected=\"selected\"" : string.Empty, HttpUtility.HtmlEncode(item.Text));
                }
            }

            writer.Write(DropDownEnd);
        }//Render

        public string Save(string formFieldName)
        {
            if (this.treatEmptyAsNull && string.IsNullOrEmpty(this.fieldValue))
            {
                return null;
            }//end if

            return this.fieldValue;

        }//Save

        public bool Validate(string formFieldName, ICollection<string> errors)
        {
            // Validate must run before Save, because only Validate updates fieldValue from the
            // request. A field missing from the post gives null.
            this.fieldValue = HttpContext.Current.Request.Form[formFieldName];

            if (this.validateItems)
            {
                // In this loop, true means that no item has matched yet. It stays true when items
                // is null, so validation then fails.
                bool found = true;
                if (this.items != null)
                {
                    foreach (ListItem item in this.items)
                    {
                        if (item.Value == this.fieldValue)
                        {
                            found = false;
                            break;
                        }
                    }
                }
                if (found)
                {
                    errors.Add(string.Format(BXMain.GetModuleMessage("UI", "ValueNotInList", true), HttpUtility.HtmlEncode(this.fieldTitle)));
                    return false;
                }//end if
            }//end if

            // The required check runs after the list check, so a value outside the list reports
            // ValueNotInList rather than EmptyFieldError.
            if (this.required && string.IsNullOrEmpty(this.fieldValue))
            {
                errors.Add(string.Format(BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(this.fieldTitle)));
                return false;
            }//end if

            return true;
        }//Validate
    }
}
