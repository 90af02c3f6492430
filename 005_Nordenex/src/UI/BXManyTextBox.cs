/*
 * Lets a user edit a list of strings in the browser. All text inputs are rendered under the same
 * UniqueID name, so that one post key carries every value. Render writes the current values, one
 * blank input and a "+" button whose script adds another input with the same name. LoadPostData
 * rebuilds Values from every posted value under the key. ProcessEmptyValues decides whether blank
 * strings are kept on postback and whether they are rendered.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Nordenex.UI
{
	/// <summary>
	/// This control allows edit list of strings (with dynamically change number of items).
	/// </summary>
	public class BXManyTextBox : Control, IPostBackDataHandler
	{
        #region Fields

        /// <summary>
        /// The list is never replaced, so callers can hold the Values reference. LoadPostData
        /// clears it and refills it in place.
        /// </summary>
        List<string> values = new List<string>();
        bool processEmptyValues;

		#endregion

        #region Properties

        /// <summary>
        /// Get strings, entered to control and available for editing.
        /// </summary>
        public List<string> Values
        {
            get { return values; }
        }

        /// <summary>
        /// Gets or sets value wich indicates whether empty strings must be processed or ignored.
        /// </summary>
        [DefaultValue(false)]
        public bool ProcessEmptyValues
        {
            get { return processEmptyValues; }
            set { processEmptyValues = value; }
        }

		#endregion

        #region Control

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            writer.WriteLine("<div id=\"{0}\" {1}>", HttpUtility.HtmlAttributeEncode(ClientID), Visible ? string.Empty : "style=\"display:none;\"");
            writer.Indent++;
            for (int i = 0; i < values.Count; i++)
            {
                string value = values[i];
                // Non-empty values are always rendered. An empty value is rendered only if
                // ProcessEmptyValues is true and it is not the last item. A trailing empty string
                // would duplicate the blank input written below. For example, with
                // ProcessEmptyValues true, ["a","","b",""] renders a, an empty input and b,
                // followed by the blank one.
                if (! string.IsNullOrEmpty(value) ||
                    (i < values.Count - 1 && processEmptyValues))
                {
                    writer.WriteLine("<input type=\"text\" name=\"{0}\" value=\"{1}\" /><br/>", HttpUtility.HtmlAttributeEncode(UniqueID), HttpUtility.HtmlAttributeEncode(value ?? string.Empty));
                }
            }
            // This blank input is always present, so the user can add one value without the
            // button. When ProcessEmptyValues is true, it posts back as a trailing empty string,
            // which the skip rule above then hides.
            writer.Write("<input type=\"text\" name=\"{0}\" />", HttpUtility.HtmlAttributeEncode(UniqueID));
            // The UniqueID is escaped for a JavaScript string first and then attribute-encoded,
            // because the script sits inside an onclick attribute. Each click inserts a line break
            // and a new input before the button.
            writer.WriteLine("<input type=\"button\" value=\"+\" onclick=\"{0}\" />", HttpUtility.HtmlAttributeEncode(string.Format("var inp = window.document.createElement('input'); inp.type = 'text'; inp.name = '{0}';  this.parentNode.insertBefore(document.createElement('br'), this); this.parentNode.insertBefore(inp, this);", Nordenex.Services.Js.BXJSUtility.Encode(UniqueID))));
            writer.Indent--;
            writer.WriteLine("</div>");
        }

        #endregion

        #region IPostBackDataHandler Members

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            Values.Clear();
            // GetValues returns every input posted under the shared name, in form order. Empty
            // strings are dropped unless ProcessEmptyValues is true.
            foreach(string value in postCollection.GetValues(postDataKey))
            {
                if (processEmptyValues || ! string.IsNullOrEmpty(value))
                {
                    Values.Add(value);
                }
            }
            // Returning false means no change is reported, so RaisePostDataChangedEvent is not
            // triggered by this control.
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        #endregion
    }
}
