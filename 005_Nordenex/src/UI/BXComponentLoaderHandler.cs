/*
 * Renders, in place of normal page output, a script block that assigns window.arASPXCompElements
 * an array describing the components and groups reported by BXParser. OnInit adds a placeholder to
 * the page's server form, OnLoad passes it to BXParser.GetAllComponentsSummary, and Render writes
 * the collected list. The page markup therefore needs a server form, and its own controls are not
 * rendered.
 */
namespace Nordenex.UI
{
	using System;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using Nordenex;
	using Nordenex.Components;
	using Nordenex.Services;
    using Nordenex.Services.Js;
    using System.Collections.Generic;

	public class BXComponentLoaderHandler : Page
	{
        List<ComponentSummary> compList;
        private PlaceHolder HosterPH;

        /// <summary>
        /// Null and empty both become an empty string, so every literal below stays a quoted
        /// JavaScript string.
        /// </summary>
        private static string JSEncode(string x)
		{
            return (string.IsNullOrEmpty(x) ? string.Empty : BXJSUtility.JSHEncode(x));
		}

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            HosterPH = new PlaceHolder();
            HosterPH.ID = "HosterPH";
            Form.Controls.Add(HosterPH);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            compList = BXParser.GetAllComponentsSummary(HosterPH);
        }

        protected override void Render(HtmlTextWriter writer)
        {
			writer.WriteLine("<script>");
			writer.WriteLine("window.arASPXCompElements = [");
            int cnt = 0;
            if (compList != null)
            {
                foreach (ComponentSummary el in compList)
                {
                    // A comma line goes before each element except the first, so no trailing comma
                    // follows the last one.
                    if (cnt > 0)
                        writer.WriteLine(",");

					string s = "{title:'"+JSEncode(el.Title)+"', fullname:'"+JSEncode(el.FullName)+"', desc:'" + JSEncode(el.Description) + "', icon:'" + JSEncode(el.IconPath) + "', complex:'" + (el.Complex ? "Y" : "N") + "', isGroup:" + (el.IsGroup ? "true" : "false") + ", ns:'" + JSEncode(el.Namespace) + "', path:'" + JSEncode(el.GroupPath) + "', ";

                    // Components are named namespace:name, while groups keep the bare name.
                    if (!el.IsGroup)
					{
                        s += "name:'" + JSEncode(el.Namespace) + ":" + JSEncode(el.Name) + "', ";
					}
					else
					{
                        s += "name:'" + JSEncode(el.Name) + "', ";
					}
					s += "params:[], thirdlevel:''}";
                    writer.WriteLine(s);
                    cnt++;
                }
            }
			writer.WriteLine("];");
			writer.WriteEndTag("script");
        }
	}
}
