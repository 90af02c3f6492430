/*
 * Edits a string as a single-line input or, when "multiLine" is set, a textarea. Load takes the
 * settings and value, Validate replaces the value with the posted text and enforces required, and
 * Save returns whatever Validate left. The string and writer Render overloads produce the same
 * markup.
 */
using System.Security;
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

namespace Nordenex.UI
{
    public sealed class BXTextFieldEditor : IBXFieldEditor<string>
    {
        private string fieldValue;
        private bool required;
        private string fieldTitle;
        private int textBoxSize;
        private bool multiLine;
        private int rowCount;

        public void Load(string value, BXParamsBag<object> settings)
        {
            // Defaults are required true, textBoxSize 30, single-line, and 10 rows.
            this.required = settings.ContainsKey("required") ? (bool)settings["required"] : true;
            this.fieldTitle = settings.ContainsKey("fieldTitle") ? (string)settings["fieldTitle"] : string.Empty;
            this.textBoxSize = settings.ContainsKey("textBoxSize") ? (int)settings["textBoxSize"] : 30;
            this.multiLine = settings.GetBool("multiLine");
            this.rowCount = settings.GetInt("rowCount" , 10);
            this.fieldValue = value;
        }

        public string Render(string formFieldName, string uniqueID)
        {
            // Both templates share one argument list. The textarea uses {3} as cols and {4} as
            // rows and puts the value in its body, while the input ignores {4}. The 255 maxlength
            // applies only in the browser.
            return string.Format(multiLine ? "<textarea name=\"{0}\" id=\"{2}\" cols=\"{3}\" rows=\"{4}\">{1}</textarea>" : "<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" maxlength=\"255\" />",
                HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(this.fieldValue), HttpUtility.HtmlEncode(uniqueID), this.textBoxSize, this.rowCount);
        }//Render

        public void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
        {
            writer.Write(multiLine ? "<textarea name=\"{0}\" id=\"{2}\" cols=\"{3}\" rows=\"{4}\">{1}</textarea>" : "<input name=\"{0}\" value=\"{1}\" id=\"{2}\" size=\"{3}\" maxlength=\"255\" />",
                HttpUtility.HtmlEncode(formFieldName), HttpUtility.HtmlEncode(this.fieldValue), HttpUtility.HtmlEncode(uniqueID), this.textBoxSize, this.rowCount);
        }//Render

        public string Save(string formFieldName)
        {
            return this.fieldValue;
        }//Save

        public bool Validate(string formFieldName, ICollection<string> errors)
        {
            // A field missing from the post gives null, and Save then returns null.
            this.fieldValue = HttpContext.Current.Request.Form[formFieldName];
            // Whitespace-only text counts as empty for a required field.
            if (this.required && BXStringUtility.IsNullOrTrimEmpty(this.fieldValue))
            {
                errors.Add(string.Format(Main.BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(this.fieldTitle)));
                return false;
            }
            return true;
        }//Validate
    }
}
