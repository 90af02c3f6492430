/*
 * Emits its child content, normally a script, in one of three ways: written inline, registered as
 * a startup script, or registered as a client script block through ScriptManager. During an async
 * postback AsyncMode decides which; otherwise SyncMode does. Script-block registration happens in
 * OnPreRender, which then sets rendered so that Render does not output the content again. The
 * inline and startup cases are handled in Render.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.Web;
using System.IO;

namespace Nordenex.UI
{
    public class InlineScript : Control
    {
        private BXInlineScriptAsyncMode asyncMode;
        [DefaultValue(BXInlineScriptAsyncMode.Startup)]
        public BXInlineScriptAsyncMode AsyncMode
        {
            get { return asyncMode; }
            set { asyncMode = value; }
        }

        private BXInlineScriptSyncMode syncMode;
        [DefaultValue(BXInlineScriptSyncMode.Inline)]
        public BXInlineScriptSyncMode SyncMode
        {
            get { return syncMode; }
            set { syncMode = value; }
        }

        private bool rendered = false;
        protected override void Render(HtmlTextWriter writer)
        {
            if (rendered)
                return;

            if (DesignMode)
                return;

            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            // During an async postback only Startup emits anything here; any other mode writes
            // nothing.
            if (scriptManager != null && scriptManager.IsInAsyncPostBack)
            {
                if (asyncMode == BXInlineScriptAsyncMode.Startup)
                {
                    using (StringWriter scriptWriter = new StringWriter())
                    {
                        using (HtmlTextWriter toScript = new HtmlTextWriter(scriptWriter))
                        {
                            // Children are rendered into a string instead of the page. The string
                            // is registered under this type and UniqueID, so each instance has its
                            // own entry. The false argument means no script tags are added, so the
                            // content must carry its own.
                            base.Render(toScript);
                        }

                        ScriptManager.RegisterStartupScript(this, typeof(InlineScript), this.UniqueID, scriptWriter.ToString(), false);
                    }
                }
                
                return;
            }

            if (syncMode == BXInlineScriptSyncMode.Startup)
            {
                using (StringWriter scriptWriter = new StringWriter())
                {
                    using (HtmlTextWriter toScript = new HtmlTextWriter(scriptWriter))
                    {
                        base.Render(toScript);
                    }

                    ScriptManager.RegisterStartupScript(this, typeof(InlineScript), this.UniqueID, scriptWriter.ToString(), false);
                }
            }
            else if (syncMode == BXInlineScriptSyncMode.Inline)
            {
                // Only the Inline mode writes to the page's own output.
                base.Render(writer);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Nothing is registered at design time.
            if (DesignMode)
                return;

            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            if (scriptManager != null && scriptManager.IsInAsyncPostBack)
            {
                if (asyncMode == BXInlineScriptAsyncMode.ScriptBlock)
                {
                    using (StringWriter scriptWriter = new StringWriter())
                    {
                        using (HtmlTextWriter toScript = new HtmlTextWriter(scriptWriter))
                        {
                            base.Render(toScript);
                        }

                        ScriptManager.RegisterClientScriptBlock(this, typeof(InlineScript), this.UniqueID, scriptWriter.ToString(), false);
                    }
                    // Marks the content as emitted so the later Render call returns at once.
                    rendered = true;
                }

                return;
            }

            if (syncMode == BXInlineScriptSyncMode.ScriptBlock)
            {
                using (StringWriter scriptWriter = new StringWriter())
                {
                    using (HtmlTextWriter toScript = new HtmlTextWriter(scriptWriter))
                    {
                        base.Render(toScript);
                    }

                    ScriptManager.RegisterClientScriptBlock(this, typeof(InlineScript), this.UniqueID, scriptWriter.ToString(), false);
                }
                rendered = true;
            }
        }
    }
}
