namespace Nordenex.UI
{
    /// <summary>
    /// How an InlineScript is emitted during an async postback.
    /// </summary>
    public enum BXInlineScriptAsyncMode
    {
        /// <summary>Registered as a startup script.</summary>
        Startup,
        /// <summary>Registered as a client script block.</summary>
        ScriptBlock,
        /// <summary>Not emitted.</summary>
        None
    }
}
