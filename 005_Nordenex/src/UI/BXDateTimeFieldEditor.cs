/*
 * Edits a date, and optionally a time, as a text input followed by calendar markup. Load reads the
 * settings, registers the calendar scripts and stores the value. Validate reads the posted text,
 * parses it and checks it against the SQL datetime range. Render echoes the raw posted text after
 * a failed parse or empty-required check, and otherwise formats the stored value. Save returns
 * whatever Validate last left in fieldValue. DateTime.MinValue is treated throughout as "no date"
 * and is rendered blank.
 */
using System;
using System.Security;
using System.Data.SqlTypes;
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
    public sealed class BXDateTimeFieldEditor : IBXFieldEditor<DateTime>
    {
        /// <summary>
        /// Set by Validate and shown again by Render when isValidated is false.
        /// </summary>
        private string postValue = null;
        private DateTime fieldValue = DateTime.MinValue;
        private bool isValidated = true;
        private bool validateForSql;
        private bool required;
        private string fieldTitle;
        private int textBoxSize;
        private bool showTime;

        public void Load(DateTime value, BXParamsBag<object> settings)
        {
            // Defaults are required true, textBoxSize 30 and showTime false. When validateForSql
            // is absent it keeps its current value, false on a new editor.
            this.required = settings.ContainsKey("required") ? (bool)settings["required"] : true;
            this.fieldTitle = settings.ContainsKey("fieldTitle") ? (string)settings["fieldTitle"] : string.Empty;
            this.textBoxSize = settings.ContainsKey("textBoxSize") ? (int)settings["textBoxSize"] : 30;
            this.validateForSql = settings.ContainsKey("validateForSql") ? (bool)settings["validateForSql"] : this.validateForSql;
            this.showTime = settings.ContainsKey("showTime") ? (bool)settings["showTime"] : false;

            BXCalendarHelper.RegisterScriptFiles();

            this.fieldValue = value;

        }//Load

        public string Render(string formFieldName, string uniqueID)
        {
            string formatValue;
            // After a failed parse or a missing required value, the user's own text is shown again
            // instead of an empty box.
            if (!isValidated && postValue != null)
            {
                formatValue = postValue;
            }
            else if (this.fieldValue == DateTime.MinValue)
            {
                formatValue = string.Empty;
            }
            else
            {
                // "G" gives the culture's general date with long time, and "d" gives the short
                // date only.
                formatValue = this.fieldValue.ToString(showTime ? "G" : "d");
            }

            // The calendar markup finds its input through "this.previousSibling", so nothing may
            // be written between the input and that markup.
            return string.Format("<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" />{4}",
                HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(formatValue), uniqueID, 20, BXCalendarHelper.GetMarkupByInputElement("this.previousSibling", showTime));
        }

        public void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
        {
            string formatValue;
            if (!isValidated && postValue != null)
            {
                formatValue = postValue;
            }
            else if (this.fieldValue == DateTime.MinValue)
            {
                formatValue = string.Empty;
            }
            else
            {
                formatValue = this.fieldValue.ToString(showTime ? "G" : "d");
            }

            writer.Write
                ("<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" />{4}",
                HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(formatValue), uniqueID, 20, BXCalendarHelper.GetMarkupByInputElement("this.previousSibling", showTime));
        }//Render
        public DateTime Save(string formFieldName)
        {
            return this.fieldValue;
        }//Save

        public bool Validate(string formFieldName, ICollection<string> errors)
        {
            this.isValidated = true;
            // Validate must run before Save, because only Validate updates fieldValue from the
            // request.
            this.postValue = HttpContext.Current.Request.Form[formFieldName];
            if (!BXStringUtility.IsNullOrTrimEmpty(this.postValue))
            {
                // If TryParse fails, fieldValue is set to DateTime.MinValue.
                if (!DateTime.TryParse(this.postValue, out this.fieldValue))
                {
                    errors.Add(string.Format(BXMain.GetModuleMessage("UI", "FieldValueMustBeDate", true), HttpUtility.HtmlEncode(this.fieldTitle)));
                    this.isValidated = false;
                }

                // Without showTime, any posted time of day is cut to midnight.
                this.fieldValue = showTime ? this.fieldValue : this.fieldValue.Date;

            }
            else
            {
                if (this.required)
                {
                    errors.Add(string.Format(BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(this.fieldTitle)));
                    this.isValidated = false;
                }
                else
                {
                    // An empty optional field is stored as MinValue, which Render shows as blank.
                    this.fieldValue = DateTime.MinValue;
                }
            }

            if (this.isValidated && this.fieldValue != DateTime.MinValue)
            {
                try
                {
                    // The SqlDateTime constructor throws for values outside the SQL Server
                    // datetime range, and the catch turns that into a range error. Because
                    // isValidated stays true here, Render shows the formatted value rather than
                    // the raw text.
                    SqlDateTime sqlDateTIme = new SqlDateTime(this.fieldValue);
                }
                catch
                {
                    errors.Add(string.Format(BXMain.GetModuleMessage("UI", "DateMustBeInRange", true), HttpUtility.HtmlEncode(SqlDateTime.MinValue.Value.ToString("g")), HttpUtility.HtmlEncode(SqlDateTime.MaxValue.Value.ToString("g"))));
                    return false;
                }
            }

            return this.isValidated;
        }//Validate
    }
}
