namespace Nordenex.UI
{
    /// <summary>
    /// How an InlineScript is emitted on a normal request.
    /// </summary>
    public enum BXInlineScriptSyncMode
    {
        /// <summary>Rendered in place.</summary>
        Inline,
        /// <summary>Registered as a startup script.</summary>
        Startup,
        /// <summary>Registered as a client script block.</summary>
        ScriptBlock,
        /// <summary>Not emitted.</summary>
        None
    }
}
