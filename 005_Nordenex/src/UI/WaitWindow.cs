/*
 * A server control that renders a div with class waitwindow holding the main module's localized
 * Loading message, HTML-encoded.
 */
using System.Web.UI;
using Nordenex.Services;

namespace Nordenex.UI
{
    public class WaitWindow : Control
    {
        #region Rendering methods

        protected override void Render(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Class, "waitwindow");
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            w.WriteEncodedText(BXLoc.GetModuleMessage("main", "Loading"));
            w.RenderEndTag();
        }

        #endregion
    }
}
