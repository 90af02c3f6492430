/*
 * Link button that writes its own href and onclick instead of LinkButton's. Render wraps the
 * writer in BXHtmlTextWriterAttributeFilter, and AddAttributesToRender depends on that wrapper,
 * since it casts the writer. It blocks href and onclick while the base class adds its attributes,
 * then writes one href and one combined onclick: OnClientClick, any onclick attribute, then the
 * container's postback call. Validation is always off and view state is disabled.
 */
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System;

namespace Nordenex.UI
{
    /// <summary>
    /// Кастомизованный линкбаттон из CMTDotNET.
    /// </summary>
    [ToolboxItem(false)]
    public class BXCmtLinkButton : LinkButton
    {
        /// <summary>
        /// Supplies the PostBackOptions; when it is null, no postback script is added.
        /// </summary>
        private IPostBackContainer _container;
        private object _associatedCommand;
        /// <summary>
        /// When true, onclick holds only the user's script, with no postback call.
        /// </summary>
        public Boolean UserScriptOnly;

        private bool mForceSimpleRenderingOfClientID;
        /// <summary>
        /// Рендерить только ID компонента.
        /// </summary>
        public bool ForceSimpleRenderingOfClientID
        {
            get { return mForceSimpleRenderingOfClientID; }
            set { mForceSimpleRenderingOfClientID = value; }
        }

        public override string ClientID
        {
            // When forced, the bare ID is rendered without the naming-container prefix.
            get { return mForceSimpleRenderingOfClientID ? ID : base.ClientID; }
        }

        private string href = string.Empty;
        /// <summary>
        /// Линк компонента.
        /// </summary>
        [DefaultValue("")]
        public string Href
        {
            get { return href; }
            set { href = value; }
        }

        public object AssociatedCommand
        {
            get { return _associatedCommand; }
            private set { _associatedCommand = value; }
        }

        public BXCmtLinkButton(IPostBackContainer container, object command)
        {
            this._container = container;
            this.AssociatedCommand = command;
            this.UserScriptOnly = false;
            this.EnableViewState = false;
        }

        public override bool CausesValidation
        {
            // Always false, so clicking never triggers page validation.
            get { return false; }
        }

        /// <summary>
        /// Обрезает пробелы в конце строки и, если нужно, добавляет ';' в конец.
        /// </summary>
        internal static string EnsureEndWithSemiColon(string value)
        {
            // Null and empty strings come back unchanged; "a()" becomes "a();" and "a();" stays as
            // it is.
            if (value != null)
            {
                var length = value.Length;
                if (length > 0 && value[length - 1] != ';')
                {
                    return value + ";";
                }
            }
            return value;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // The filter starts empty and lets everything through; it must wrap the writer here
            // because AddAttributesToRender casts the writer to this type.
            using (BXHtmlTextWriterAttributeFilter filter = new BXHtmlTextWriterAttributeFilter(writer, new HtmlTextWriterAttribute[0]))
            {
                base.Render(filter);
            }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (this.Page != null)
            {
                this.Page.VerifyRenderingInServerForm(this);
            }

            StringBuilder script = new StringBuilder();
            string text = this.OnClientClick;
            // OnClientClick is cleared so the base class does not emit its own onclick; its text
            // goes first into the combined script.
            this.OnClientClick = null;
            if (!string.IsNullOrEmpty(text))
            {
                script.Append(BXCmtLinkButton.EnsureEndWithSemiColon(text));
            }

            string onClick;
            if (this.HasAttributes)
            {
                onClick = this.Attributes["onclick"];
                if (onClick != null)
                {
                    script.Append(BXCmtLinkButton.EnsureEndWithSemiColon(onClick));
                    this.Attributes.Remove("onclick");
                }
            }

            // A non-empty Href property wins over an href attribute, and the attribute is removed
            // only in that case. With neither, "#" is written later.
            string link = !string.IsNullOrEmpty(href) ? href : null;
            if (this.HasAttributes)
            {
                string attribute = this.Attributes["href"];
                if (link != null)
                {
                    this.Attributes.Remove("href");
                }
                link = link ?? attribute;
            }

            bool isEnabled = this.IsEnabled;
            // The postback call is added only when the button is enabled, sits on a page, has a
            // container and UserScriptOnly is false. The appended "return false;" stops the
            // browser from following the href.
            if (isEnabled && this.Page != null && this._container != null && !this.UserScriptOnly)
            {
                PostBackOptions pbo = this._container.GetPostBackOptions(this);
                // Asks for a plain script reference, which suits an onclick handler, rather than a
                // javascript: URL.
                pbo.RequiresJavaScriptProtocol = false;
                string postBack = null;
                if (pbo != null)
                {
                    postBack = this.Page.ClientScript.GetPostBackEventReference(pbo, false);
                }
                if (!string.IsNullOrEmpty(postBack))
                {
                    script.Append(BXCmtLinkButton.EnsureEndWithSemiColon(postBack));
                    script.Append("return false;");
                }
            }

            // убираем аттрибуты, чтобы они не рендерились в base.AddAttributesToRender(writer);
            ((BXHtmlTextWriterAttributeFilter)(object)writer).SetFilter(new HtmlTextWriterAttribute[]
			        {
				        HtmlTextWriterAttribute.Href, HtmlTextWriterAttribute.Onclick
                    });

            // With href and onclick filtered out, the base class writes its other attributes; the
            // filter is emptied again right after.
            base.AddAttributesToRender(writer);

            ((BXHtmlTextWriterAttributeFilter)(object)writer).SetFilter(new HtmlTextWriterAttribute[0]);


            // An href is always written, using "#" when no link is known.
            writer.AddAttribute(HtmlTextWriterAttribute.Href, link ?? "#");
            if (script.Length > 0)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, script.ToString());
            }

            script.Length = 0;
        }
    }
}
