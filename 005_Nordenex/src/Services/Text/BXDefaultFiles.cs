/*
 * Produces source text for new ASP.NET files: pages with or without a master page, their
 * code-behind class, a default master page and a user control. Each builder appends lines to a
 * StringBuilder and returns the string. Most of them add a Language attribute only when the
 * configured programming language is non-empty. BuildAspx ties the pieces together: it resolves a
 * template, compiles its master page to collect placeholder IDs, and passes them to
 * BuildTemplatedAspx so that the new page has one Content block per placeholder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Nordenex.Configuration;
using System.Web.Compilation;
using Nordenex.UI;

namespace Nordenex.Services.Text
{
    public static class BXDefaultFiles
    {
        /// <summary>
        /// Генерирует исходный текст aspx-файла для страницы без шаблона.
        /// </summary>
        /// <param name="className">Класс</param>
        /// <param name="codeFile">Файл с кодом</param>
        /// <param name="title">Заголовок страницы</param>
        /// <returns>Содержимое aspx-файла</returns>
        public static string BuildNonTemplatedAspx(string className, string codeFile, string title)
        {
            StringBuilder result = new StringBuilder();

            result.AppendFormat("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" ");
            result.AppendFormat("\"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">{0}", Environment.NewLine);

            // When no language is configured, the Page directive has no Language attribute.
            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            // Parameter order differs from position: {3} is the optional Language attribute, {2}
            // the optional CodeFile attribute and {1} the class. Each optional attribute carries
            // its own trailing space.
            result.AppendFormat("<%@ Page {3}AutoEventWireup=\"true\" {2}Inherits=\"{1}\" %>{0}",
                Environment.NewLine, className, string.IsNullOrEmpty(codeFile) ? string.Empty : "CodeFile=\"" + codeFile + "\" ",
                string.IsNullOrEmpty(language) ? string.Empty : "Language=\"" + language + "\" ");
            result.AppendLine();
            result.AppendFormat("<html xmlns=\"http://www.w3.org/1999/xhtml\" >{0}", Environment.NewLine);
            result.AppendFormat("<head runat=\"server\">{0}", Environment.NewLine);
            // The title goes into the markup exactly as given.
            result.AppendFormat("    <title>{1}</title>{0}", Environment.NewLine, title);
            result.AppendFormat("</head>{0}", Environment.NewLine);
            result.AppendFormat("<body>{0}", Environment.NewLine);
            result.AppendFormat("    <form id=\"form1\" runat=\"server\">{0}", Environment.NewLine);
            result.AppendFormat("    <div>{0}", Environment.NewLine);
            result.AppendFormat("    {0}", Environment.NewLine);
            result.AppendFormat("    </div>{0}", Environment.NewLine);
            result.AppendFormat("    </form>{0}", Environment.NewLine);
            result.AppendFormat("</body>{0}", Environment.NewLine);
            result.AppendFormat("</html>{0}", Environment.NewLine);

            return result.ToString();
        }

        /// <summary>
        /// Генерирует исходный текст aspx-файла на основе шаблона.
        /// </summary>
        /// <param name="className">Класс</param>
        /// <param name="codeFile">Файл с кодом</param>
        /// <param name="title">Заголовок</param>
        /// <param name="master">Путь к мастер-файлу</param>
        /// <param name="placeholders">Плейсхолдеры</param>
        /// <returns>Содержимое aspx-файла</returns>
        public static string BuildTemplatedAspx(string className, string codeFile, string title, string master, string[] placeholders)
        {
            StringBuilder result = new StringBuilder();

            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            // This call and the next build a single Page directive. The optional MasterPageFile
            // and Language attributes each end with a space, so they can be empty without leaving
            // double spaces.
            result.AppendFormat("<%@ Page {1}{0}AutoEventWireup=\"true\" ",
                (string.IsNullOrEmpty(master) ? string.Empty : "MasterPageFile=\"" + HttpUtility.HtmlAttributeEncode(master) + "\" "),
                (string.IsNullOrEmpty(language) ? string.Empty : "Language=\"" + language + "\" "));

            // Title and class name are attribute-encoded, and a null for either becomes an empty
            // attribute value.
            result.AppendFormat("{2}Inherits=\"{1}\" Title=\"{0}\" %>",
                HttpUtility.HtmlAttributeEncode(title == null ? String.Empty : title),
                HttpUtility.HtmlAttributeEncode(className == null ? String.Empty: className),
                (string.IsNullOrEmpty(codeFile) ? string.Empty : "CodeFile=\"" + HttpUtility.HtmlAttributeEncode(codeFile) + "\" "));

            // placeholders must not be null, because its Length is read. For {"Main", "Side"} the
            // loop produces Content1 bound to Main and Content2 bound to Side, each with one blank
            // line inside.
            for (int i = 0; i < placeholders.Length; i++)
            {
                result.AppendFormat("{0}<asp:Content ID=\"Content{1}\" ContentPlaceHolderID=\"{2}\" runat=\"server\">{0}{0}", Environment.NewLine, i + 1, placeholders[i]);
                result.AppendFormat("</asp:Content>", Environment.NewLine);
            }

            return result.ToString();
        }

        public static string BuildSimpleTemplatedAspx(string className, string codeFile, string title, string master, string[] placeholders)
        {
            StringBuilder result = new StringBuilder();

            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            // Unlike BuildTemplatedAspx, this directive never carries MasterPageFile, and a line
            // break follows it.
            result.AppendFormat("<%@ Page {0}AutoEventWireup=\"true\" ",
                (string.IsNullOrEmpty(language) ? string.Empty : "Language=\"" + language + "\" "));

            result.AppendFormat("{3}Inherits=\"{2}\" Title=\"{1}\" %>{0}",
                Environment.NewLine,
                HttpUtility.HtmlAttributeEncode(title == null ? String.Empty : title),
                HttpUtility.HtmlAttributeEncode(className == null ? String.Empty : className),
                (string.IsNullOrEmpty(codeFile) ? string.Empty : "CodeFile=\"" + HttpUtility.HtmlAttributeEncode(codeFile) + "\" "));

            // The counter starts at 1 so it can be used directly as the Content ID suffix. The
            // array is read at i - 1, and each block is followed by a blank line.
            for (int i = 1; i <= placeholders.Length; i++)
            {
                result.AppendFormat("<asp:Content ID=\"Content{1}\" ContentPlaceHolderID=\"{2}\" runat=\"server\">{0}",
                    Environment.NewLine, i, placeholders[i - 1]);
                result.AppendFormat("</asp:Content>{0}{0}", Environment.NewLine);
            }

            return result.ToString();
        }

        /// <summary>
        /// The class is emitted as given, unencoded, derives from BXPublicPage and contains only an
        /// empty Page_Load.
        /// </summary>
        public static string BuildAspxCs(string className)
        {
            StringBuilder result = new StringBuilder();

            result.AppendFormat("using System;{0}", Environment.NewLine);
            result.AppendFormat("using System.Data;{0}", Environment.NewLine);
            result.AppendFormat("using System.Configuration;{0}", Environment.NewLine);
            result.AppendFormat("using System.Collections;{0}", Environment.NewLine);
            result.AppendFormat("using System.Web;{0}", Environment.NewLine);
            result.AppendFormat("using System.Web.Security;{0}", Environment.NewLine);
            result.AppendFormat("using System.Web.UI;{0}", Environment.NewLine);
            result.AppendFormat("using System.Web.UI.WebControls;{0}", Environment.NewLine);
            result.AppendFormat("using System.Web.UI.WebControls.WebParts;{0}", Environment.NewLine);
            result.AppendFormat("using System.Web.UI.HtmlControls;{0}", Environment.NewLine);
            result.AppendFormat("{0}", Environment.NewLine);
            result.AppendFormat("using Nordenex.UI;{0}", Environment.NewLine);
            result.AppendFormat("{0}", Environment.NewLine);
            result.AppendFormat("public partial class {1} : BXPublicPage{0}", Environment.NewLine, className);
            // Doubled braces in a format string produce a single literal brace.
            result.AppendFormat("{{{0}", Environment.NewLine);
            result.AppendFormat("{0}protected void Page_Load(object sender, EventArgs e){1}", "\t", Environment.NewLine);
            result.AppendFormat("{0}{{{1}", "\t", Environment.NewLine);
            result.AppendFormat("{0}", Environment.NewLine);
            result.AppendFormat("{0}}}{1}", "\t", Environment.NewLine);
            result.AppendFormat("}}{0}", Environment.NewLine);

            return result.ToString();
        }

        /// <summary>
        /// Генерирует имя класса для файла, ссылающегося на данный шаблон.
        /// </summary>
        /// <param name="path">Путь к файлу</param>
        /// <param name="pageName">Имя страницы</param>
        /// <returns>Имя класса</returns>
        public static string BuildDefaultClassName(string path, string pageName)
        {
            // Every character outside ASCII letters, digits and underscore becomes an underscore.
            // For example, path "/about/index.aspx" with pageName "Main" gives
            // "_about_index_aspx_Main".
            string result = System.Text.RegularExpressions.Regex.Replace(path, "[^a-zA-Z0-9_]", "_");
            result = result + "_" + pageName;
            // The appended "_" + pageName guarantees at least one character, so result[0] is
            // always readable. A leading digit gets an underscore prefix: "9lives.aspx" with "P"
            // becomes "_9lives_aspx_P".
            if ("0123456789".IndexOf(result[0]) >= 0)
            {
                result = "_" + result;
            }
            return result;
        }

        /// <summary>
        /// When pageTemplate is empty, the template is looked up for the page's virtual path and
        /// the current request host. This needs a live HttpContext.
        /// </summary>
        public static string BuildAspx(string title, string path, string pageTemplate)
        {
            List<string> placeHolders = new List<string>();
            string template = string.IsNullOrEmpty(pageTemplate) ?
                BXSite.GetTemplate(Nordenex.IO.BXPath.ToVirtualRelativePath(path), System.Web.HttpContext.Current.Request.Url.Host, System.Web.HttpContext.Current) : pageTemplate;

            if (!string.IsNullOrEmpty(template))
            {
                try
                {
                    // The template's master page is compiled and instantiated only to ask it for
                    // its placeholder IDs. Any failure is swallowed, leaving the list empty, so
                    // the page is built with just its directive.
                    BXMasterPage tpl = (BXMasterPage)BuildManager.CreateInstanceFromVirtualPath(BXSite.GetTemplatePath(template), typeof(BXMasterPage));
                    placeHolders.AddRange(tpl.GetContentPlaceholders());
                }
                catch
                {
                }
            }
            // The configured page base class becomes Inherits. No CodeFile or MasterPageFile is
            // written, so the page relies on the template resolved at run time.
            return BuildTemplatedAspx(BXConfigurationUtility.Options.PageBaseClass, null, title, null, placeHolders.ToArray());
        }

        public static string BuildMaster()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            // The master always inherits BXMasterPage, and only the Language value here is
            // attribute-encoded.
            builder.AppendLine(string.Format("<%@ Master {0}Inherits=\"Nordenex.UI.BXMasterPage\"%>",
                (string.IsNullOrEmpty(language) ? string.Empty : "Language=\"" + HttpUtility.HtmlAttributeEncode(language) + "\" ")));
            builder.AppendLine("<html>");
            builder.AppendLine("<head runat=\"server\"></head>");
            builder.AppendLine("<body>");
            builder.AppendLine("  <form id=\"form1\" runat=\"server\">");
            builder.AppendLine("    <bx:TemplateRequisite runat=\"server\" ID=\"Requisite\"/>");
            builder.AppendLine("    <div id=\"container\">");
            // When no main placeholder ID is configured, the container div is left empty.
            string mainContentPh = BXConfigurationUtility.Options.MainContentPlaceholderID;
            if (!string.IsNullOrEmpty(mainContentPh))
            {
                builder.AppendLine(string.Format("       <asp:ContentPlaceHolder ID=\"{0}\" runat=\"server\">", mainContentPh));
                builder.AppendLine("       </asp:ContentPlaceHolder>");
            }
            builder.AppendLine("    </div>");
            builder.AppendLine("  </form>");
            builder.AppendLine("</body>");
            builder.AppendLine("</html>");
            return builder.ToString();
        }

        /// <summary>
        /// attrs may be null. Each key is looked up separately, and Language and Inherits fall back
        /// to the configured language and BXControl.
        /// </summary>
        public static string BuildAscx(IDictionary<string, string> attrs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<%@ Control");

            string lang = BXConfigurationUtility.Options.ProgrammingLanguage;
            // A Language entry in attrs overrides the configured language, even if its value is
            // empty.
            if (attrs != null && attrs.ContainsKey("Language"))
            {
                lang = attrs["Language"];
            }
            sb.Append(" Language=\"");
            sb.Append(HttpUtility.HtmlAttributeEncode(lang));
            sb.Append("\"");

            // ClassName is written only when attrs supplies it.
            if (attrs != null && attrs.ContainsKey("ClassName"))
            {
                sb.Append(" ClassName=\"");
                sb.Append(HttpUtility.HtmlAttributeEncode(attrs["ClassName"]));
                sb.Append("\"");
            }

            // Inherits defaults to Nordenex.UI.BXControl unless attrs supplies one; attrs may be
            // null.
            string inherits = "Nordenex.UI.BXControl";
            if (attrs != null && attrs.ContainsKey("Inherits"))
            {
                inherits = attrs["Inherits"];
            }
            sb.Append(" Inherits=\"");
            sb.Append(HttpUtility.HtmlAttributeEncode(inherits));
            sb.Append("\"");

            sb.Append(" %>");
            sb.AppendLine();

            // An empty server script block ends the control, without a trailing line break.
            sb.Append("<script runat=\"server\"></script>");

            return sb.ToString();
        }
    }
}
