/*
 * Supports pages shown inside a client-side popup dialog. Wizard navigation commands describe the
 * buttons of a dialog wizard, and their collection keeps IDs and command types unique on Add.
 * BXPageAsDialogHelper builds tiny standalone HTML documents whose single script closes,
 * redirects, reloads, refreshes, suppresses or switches the dialog through the client jsPopup
 * object, and it can hand the follow-up action to a goodbye window. The two JavaScriptSerializer
 * converters only serialize. The data converter emits each present section wrapped in a
 * BXDialogSection, and the section converter renders such a section to HTML, optionally pulling
 * out scripts and stylesheet links into its own lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
    /// <summary>
    /// Describes one wizard navigation command: a command type that determines its client name,
    /// plus an ID, a target step ID and client script text, all defaulting to empty strings.
    /// </summary>
    public sealed class BXPageAsDialogWizardNavigationCommand
    {
        #region Fields

        private string _id = string.Empty;
        /// <summary>
        /// Defaults to Complete; since the CommandType setter refuses Cancel, no command built
        /// through the public members can hold Cancel.
        /// </summary>
        private BXPageAsDialogWizardCommandType _commandType = BXPageAsDialogWizardCommandType.Complete;
        private string _targetStepID = string.Empty;
        private string _onCallClientScript = string.Empty;

        #endregion

        #region .ctor

        public BXPageAsDialogWizardNavigationCommand()
        {
        }

        public BXPageAsDialogWizardNavigationCommand(string id)
        {
            this.ID = id;
        }

        /// <summary>
        /// Goes through the property setter, so passing Cancel throws NotSupportedException.
        /// </summary>
        public BXPageAsDialogWizardNavigationCommand(BXPageAsDialogWizardCommandType commandType)
        {
            this.CommandType = commandType;
        }

        public BXPageAsDialogWizardNavigationCommand(string id, BXPageAsDialogWizardCommandType commandType)
        {
            this.ID = id;
            this.CommandType = commandType;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Maps a command type to its client-side name: for example, GoToPrevious gives "prev" and
        /// Complete gives "finish". Cancel still has a name here although commands cannot hold it.
        /// A value outside the four cases throws; for an undefined number Enum.GetName returns
        /// null, so the message shows empty quotes.
        /// </summary>
        public static string GetNameByType(BXPageAsDialogWizardCommandType commandType)
        {
            switch (commandType)
            {
                case BXPageAsDialogWizardCommandType.GoToPrevious:
                    return "prev";
                case BXPageAsDialogWizardCommandType.GoToNext:
                    return "next";
                case BXPageAsDialogWizardCommandType.Complete:
                    return "finish";
                case BXPageAsDialogWizardCommandType.Cancel:
                    return "cancel";
                default:
                    throw new InvalidOperationException(string.Format(
                        "'{0}' is unknown value of {1} in current context!",
                        Enum.GetName(typeof(BXPageAsDialogWizardCommandType), commandType),
                        typeof(BXPageAsDialogWizardCommandType).ToString()));
            }
        }

        public static string GetHandlerNameByType(BXPageAsDialogWizardCommandType commandType)
        {
            // Prefixes the client name with "on", so GoToNext gives "onnext"; unknown types throw
            // from GetNameByType.
            return string.Format("on{0}", GetNameByType(commandType));
        }

        #endregion

        #region Properties

        public string ID
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public BXPageAsDialogWizardCommandType CommandType
        {
            get { return this._commandType; }
            set
            {
                // Setting the current value is a no-op and skips the Cancel check, which is
                // harmless because the field never holds Cancel.
                if (this._commandType == value)
                    return;

                if(value == BXPageAsDialogWizardCommandType.Cancel)
                    throw new NotSupportedException(
                        string.Format("'{0}' is not supported in current context!", 
                        Enum.GetName(typeof(BXPageAsDialogWizardCommandType), value)));

                this._commandType = value;
            }
        }

        public string TargetStepID
        {
            get { return this._targetStepID; }
            set { this._targetStepID = value; }
        }

        public string OnCallClientScript
        {
            get { return this._onCallClientScript; }
            set { this._onCallClientScript = value; }
        }

        #endregion
    }

    /// <summary>
    /// Holds wizard navigation commands. Only Add enforces uniqueness; Insert, Remove and the
    /// indexer setter go straight to List, where OnValidate checks just the item type.
    /// </summary>
    public sealed class BXPageAsDialogWizardNavigationCommandCollection
        : CollectionBase
    {
        #region Indexers

        public BXPageAsDialogWizardNavigationCommand this[int index]
        {
            get
            {
                return ((BXPageAsDialogWizardNavigationCommand)List[index]);
            }
            set
            {
                List[index] = value;
            }
        }

        #endregion

        #region Methods

        public int Add(BXPageAsDialogWizardNavigationCommand value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            
            // Search for items with the same id
            IList items = this.List;
            // Scans every existing command from last to first. IDs clash only when both are
            // non-empty and match ordinally and case-sensitively, so any number of commands may
            // have empty IDs, and "next" may sit beside "Next". Command types must always differ,
            // so among commands added this way each type appears at most once.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                BXPageAsDialogWizardNavigationCommand cur = (BXPageAsDialogWizardNavigationCommand)items[i];

                if (!string.IsNullOrEmpty(cur.ID) && !string.IsNullOrEmpty(value.ID)
                    && string.CompareOrdinal(cur.ID, value.ID) == 0)
                    throw new InvalidOperationException(string.Format("Item with ID = '{0}' already exists!", value.ID));

                if (cur.CommandType == value.CommandType)
                    throw new InvalidOperationException(string.Format("Item with CommandType = '{0}' already exists!",
                        Enum.GetName(typeof(BXPageAsDialogWizardCommandType), value.CommandType)));
            }

            // Returns the index where CollectionBase placed the new command, which is the end of
            // the list.
            return List.Add(value);
        }

        public int IndexOf(BXPageAsDialogWizardNavigationCommand value)
        {
            return List.IndexOf(value);
        }

        public void Insert(int index, BXPageAsDialogWizardNavigationCommand value)
        {
            List.Insert(index, value);
        }

        public void Remove(BXPageAsDialogWizardNavigationCommand value)
        {
            List.Remove(value);
        }

        public bool Contains(BXPageAsDialogWizardNavigationCommand value)
        {
            return List.Contains(value);
        }

        /// <summary>
        /// Returns the first position whose ID matches, by ordinal or ordinal-ignore-case
        /// comparison, or -1. A null or empty id throws ArgumentException rather than matching
        /// ID-less commands.
        /// </summary>
        public int FindIndexById(string id, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("Is not defined!", "id");

            for (int i = 0, ilen = this.List.Count; i < ilen; i++)
            {
                if (string.Compare(((BXPageAsDialogWizardNavigationCommand)this.List[i]).ID, id,
                    ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Linear search returning the first command of the given type, or -1.
        /// </summary>
        public int FindIndexByCommandType(BXPageAsDialogWizardCommandType commandType)
        {
            for (int i = 0, ilen = this.List.Count; i < ilen; i++)
            {
                if (((BXPageAsDialogWizardNavigationCommand)this.List[i]).CommandType == commandType)
                    return i;
            }

            return -1;
        }

        #endregion

        #region Events

        /// <summary>
        /// CollectionBase calls this before it inserts, replaces or removes through List; the test
        /// demands the exact type, not merely an assignable one.
        /// </summary>
        protected override void OnValidate(object value)
        {
            if (value.GetType() != typeof(BXPageAsDialogWizardNavigationCommand))
                throw new ArgumentException(string.Format("Value must be of type {0}!", typeof(BXPageAsDialogWizardNavigationCommand).ToString()), "value");
        }

        #endregion
    }

    /// <summary>
    /// Builds HTML documents that a dialog request can return in place of page markup. Each stub
    /// except the suppress and switch stubs first closes the dialog when window.jsPopup exists.
    /// When a goodbye window is given, its show script is appended after any script property the
    /// stub assigns on it, so the follow-up action runs through that window.
    /// </summary>
    public static class BXPageAsDialogHelper
    {
        #region Fields

        public static string ClientScriptCloseDialog
        {
            // Unlike the stubs below, this script does not test that jsPopup exists first.
            get { return "jsPopup.CloseDialog();"; }
        }

        #endregion

        /// <summary>
        /// Closes the dialog and, if a goodbye window is passed, appends its show script unchanged;
        /// the document runs non-deferred.
        /// </summary>
        public static string GetClientCloseDialogDocumentStub(BXDialogGoodbyeWindow goodbye)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");

            if (goodbye != null)
                sb.AppendLine(goodbye.GenerateClientScriptForShow(false));
            
            return GetSingleScriptDocument(sb.ToString(), null, false);
        }

        public static string GetClientRedirectDocumentStub(string url)
        {
            return GetClientRedirectDocumentStub(url, null);
        }

        /// <summary>
        /// Closes the dialog and navigates to url, or reassigns the current href when url is null
        /// or empty. With a goodbye window, the navigation goes into its OnHideClientScript only
        /// while that is still empty, so a script already set there is kept, and the passed window
        /// is modified in place. The URL is escaped with BXJSUtility.Encode and placed inside
        /// single quotes.
        /// </summary>
        public static string GetClientRedirectDocumentStub(string url, BXDialogGoodbyeWindow goodbye)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");
            
            if (goodbye != null)
            {
                if (string.IsNullOrEmpty(goodbye.OnHideClientScript))
                    goodbye.OnHideClientScript = !string.IsNullOrEmpty(url)
                        ? string.Format("window.location.href = '{0}';", BXJSUtility.Encode(url))
                        : "window.location.href = window.location.href";

                sb.AppendLine(goodbye.GenerateClientScriptForShow(false));
            }
            else
            {
                sb.AppendLine(!string.IsNullOrEmpty(url)
                        ? string.Format("window.location.href = '{0}';", BXJSUtility.Encode(url))
                        : "window.location.href = window.location.href");
            }

            return GetSingleScriptDocument(sb.ToString(), null, false);
        }

        public static string GetSingleScriptDocument(string script, string language)
        {
            return GetSingleScriptDocument(script, language, true);
        }

        /// <summary>
        /// Wraps script in a minimal HTML page holding one script element. For script "f();", a
        /// null language and deferred false, the tag becomes &lt;script language='javascript'
        /// type='text/javascript' bxrunfirst = true&gt;, followed by f(); and the closing tag.
        /// Deferred true leaves that attribute slot empty. Every stub in this class passes false,
        /// while the two-argument overload passes true. A null or empty script throws
        /// ArgumentException.
        /// </summary>
        public static string GetSingleScriptDocument(string script, string language, bool deferred)
        {
            if (string.IsNullOrEmpty(script))
                throw new ArgumentException("Is not defined!", "script");

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<html><head></head><body>");

            sb.AppendLine(string.Format("<script language='{0}' type='text/javascript' {1}>", !string.IsNullOrEmpty(language) ? language : "javascript", deferred ? string.Empty : "bxrunfirst = true"));
            // Append followed by AppendLine keeps the script text as given and ends it with a
            // newline before the closing tag.
            sb.Append(script);
            sb.AppendLine();
            sb.AppendLine("</script>");

            sb.AppendLine("</body></html>");

            return sb.ToString();
        }

        public static string GetClientReloadDocumentStub(bool retriveFromWebServer)
        {
            return GetClientReloadDocumentStub(retriveFromWebServer, null);
        }

        /// <summary>
        /// Closes the dialog, then reloads the page; the flag becomes the JavaScript literal true
        /// or false by lowercasing bool.ToString, so True becomes true. A goodbye window's
        /// OnHideClientScript is always overwritten with the reload, unlike the redirect stub,
        /// which keeps an existing one. Without a goodbye window the reload is delayed by 1000 ms.
        /// </summary>
        public static string GetClientReloadDocumentStub(bool retriveFromWebServer, BXDialogGoodbyeWindow goodbye)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");

            if (goodbye != null)
            {
                goodbye.OnHideClientScript = string.Format("window.location.reload({0});", retriveFromWebServer.ToString().ToLowerInvariant());
                sb.AppendLine(goodbye.GenerateClientScriptForShow(false));
            }
            else
            {
                sb.AppendLine(string.Format("window.setTimeout(function(){{window.location.reload({0});}}, 1000);", retriveFromWebServer.ToString().ToLowerInvariant()));
            }

            return GetSingleScriptDocument(sb.ToString(), null, false);
        }

        public static string GetClientRefreshDocumentStub()
        {
            return GetClientRefreshDocumentStub(null);
        }

        /// <summary>
        /// Follows the reload stub's pattern, but reassigns window.location.href instead of calling
        /// reload. The goodbye window's OnHideClientScript is overwritten, and the fallback waits
        /// 1000 ms.
        /// </summary>
        public static string GetClientRefreshDocumentStub(BXDialogGoodbyeWindow goodbye)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("if(typeof(window['jsPopup'])!='undefined') jsPopup.CloseDialog();");

            if (goodbye != null)
            {
                goodbye.OnHideClientScript = "window.location.href = window.location.href;";
                sb.AppendLine(goodbye.GenerateClientScriptForShow(false));
            }
            else
            {
                sb.AppendLine("window.setTimeout(function(){{ window.location.href = window.location.href; }}, 1000);");
            }

            return GetSingleScriptDocument(sb.ToString(), null, false);
        }

        /// <summary>
        /// Tells jsPopup to refuse showing the dialog, and emits no close call. With a goodbye
        /// window the call is placed in its OnShowClientScript, replacing whatever was there.
        /// </summary>
        public static string GetClientSuppressShowDocumentStub(BXDialogGoodbyeWindow goodbye)
        {
            StringBuilder sb = new StringBuilder();
            string script = "if(typeof(window['jsPopup'])!='undefined') jsPopup.DenyShowDialog();";


            if (goodbye != null)
            {
                goodbye.OnShowClientScript = script;
                sb.AppendLine(goodbye.GenerateClientScriptForShow(false));
            }
            else
            {
                sb.AppendLine(script);
            }

            return GetSingleScriptDocument(sb.ToString(), null, false);
        }

        public static string GetClientSwitchDialogDocumentStub(string url, BXDialogGoodbyeWindow goodbye, BXDialogSettings settings)
        {
            // The settings' ToString output is wrapped in braces as a JavaScript object literal,
            // and null settings give "{  }". The braces are doubled because string.Format treats
            // single ones as placeholders.
            string settingsString = string.Format("{{ {0} }}", settings != null ? settings.ToString() : string.Empty);

            StringBuilder sb = new StringBuilder();
            // Showing is blocked first, then the new dialog at the URL is opened 500 ms later; the
            // URL is inserted in single quotes as an escaped JavaScript string.
            string script = string.Format("if(typeof(window['jsPopup'])!='undefined'" +
                "){{ {0}; setTimeout(function(){{ jsPopup.ShowDialog('{1}', {2}); }}, 500); }}",
                "jsPopup.DenyShowDialog()", BXJSUtility.Encode(url), settingsString);

            // As in the suppress stub, the goodbye window's OnShowClientScript is replaced, here
            // by the switch script.
            if (goodbye != null)
            {
                goodbye.OnShowClientScript = script;
                sb.AppendLine(goodbye.GenerateClientScriptForShow(false));
            }
            else
            {
                sb.AppendLine(script);
            }

            return GetSingleScriptDocument(sb.ToString(), null, false);
        }
    }

    public class BXDialogDataJavaScriptConverter
        : JavaScriptConverter
    {
        #region Methods

        public override object Deserialize(IDictionary<string, object> dictionary, Type type,
            JavaScriptSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A null serializer throws, but an object that is not BXDialogData returns null. Sections
        /// are added in a fixed order, and any section the data lacks is left out, so a dialog with
        /// no sections yields an empty dictionary.
        /// </summary>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            if (serializer == null)
                throw new ArgumentNullException("serializer");

            BXDialogData dialogData = obj as BXDialogData;
            if (dialogData == null)
                return null;

            IDictionary<string, object> result = new Dictionary<string, object>();

            // Each value added is a new BXDialogSection, which the serializer in turn hands to a
            // converter for that type, such as BXDialogSectionJavaScriptConverter, if one is
            // registered.
            this.TrySerializeSection(dialogData, BXDialogSectionType.Frames, result);
            this.TrySerializeSection(dialogData, BXDialogSectionType.Title, result);
            this.TrySerializeSection(dialogData, BXDialogSectionType.Description, result);
            this.TrySerializeSection(dialogData, BXDialogSectionType.Content, result);
            this.TrySerializeSection(dialogData, BXDialogSectionType.ButtonPanel, result);

            return result;
        }

        /// <summary>
        /// Adds one section under its client key, such as Frames as "frame" and ButtonPanel as
        /// "buttonPanel", and returns false without adding anything when the data has no such
        /// section. A type outside the five cases throws NotSupportedException, and a key already
        /// present in destination makes the dictionary throw.
        /// </summary>
        protected bool TrySerializeSection(BXDialogData data, BXDialogSectionType type,
            IDictionary<string, object> destination)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (destination == null)
                throw new ArgumentNullException("destination");

            BXDialogSectionData sectionData = data.GetSection(type);
            if (sectionData == null)
                return false;

            string srcSectionName = null;
            switch (type)
            {
                case BXDialogSectionType.Frames:
                    srcSectionName = "frame";
                    break;
                case BXDialogSectionType.Title:
                    srcSectionName = "title";
                    break;
                case BXDialogSectionType.Description:
                    srcSectionName = "description";
                    break;
                case BXDialogSectionType.Content:
                    srcSectionName = "content";
                    break;
                case BXDialogSectionType.ButtonPanel:
                    srcSectionName = "buttonPanel";
                    break;
                default:
                    throw new NotSupportedException();
            }

            destination.Add(new KeyValuePair<string,object>(
                srcSectionName, new BXDialogSection(sectionData)));

            return true;
        }

        #endregion

        #region Properties

        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                // Tells JavaScriptSerializer to route only BXDialogData instances to this
                // converter; a fresh array is returned on each call.
                return new Type[] { typeof(BXDialogData) };
            }
        }

        #endregion
    }

    /// <summary>
    /// Renders a BXDialogSection to HTML and returns it under the single key innerHTML. Options can
    /// strip script elements and text/css link tags from that HTML and record them in document
    /// order.
    /// </summary>
    public class BXDialogSectionJavaScriptConverter
        : JavaScriptConverter
    {
        #region Fields
        
        /// <summary>
        /// Matches a whole script element, with the shortest possible body, across line breaks and
        /// in any letter case. It drives both the scan and the final removal.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex rxScriptAny = new
            System.Text.RegularExpressions.Regex(@"<\s*script[^>]*>.*?<\s*/script\s*>", 
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Captures the quoted src value of an opening script tag; either quote character may open
        /// or close it.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex rxScriptExternal = new
            System.Text.RegularExpressions.Regex(@"<\s*script[^>]*src\s*=\s*[\""\']{1}(?<url>.+?)[\""\']{1}[^>]*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Captures a script's body, skipping optional //&lt;![CDATA[ and &lt;!-- wrappers and the
        /// surrounding whitespace; the body must hold at least one character. For
        /// &lt;script&gt;//&lt;![CDATA[ foo(); //]]&gt;&lt;/script&gt; the text group is foo();.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex rxScriptInternal = new
            System.Text.RegularExpressions.Regex(@"<\s*script[^>]*>\s*(//<!\[CDATA\[)?(<!--)?\s*(?<text>.+?)\s*(//\]\]>)?(//\s*-->)?\s*<\s*/script\s*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Finds link tags whose type is text/css; only self-closing tags ending in /&gt; match.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex rxLinkTypeSlylesheet = new
            System.Text.RegularExpressions.Regex(@"<\s*link[^>]*type\s*=\s*[\'\""]{1}text/css[\'\""]{1}[^>]*/>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Captures a quoted href value; spaces may come before the equals sign but not between it
        /// and the quote.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex rxLinkUrl = new
            System.Text.RegularExpressions.Regex(@"href\s*=[\'\""]{1}(?<url>[^\'\""]+)[\'\""]{1}",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Supplies the HtmlTextWriter used to render each section.
        /// </summary>
        private BXDialogRendererJson _renderer;
        private bool _extractExternalStylesheets;
        private bool _extractNestedScripts;
        /// <summary>
        /// These lists are created on the first extracted item and never reset here, so one
        /// instance keeps results from every section it has serialized.
        /// </summary>
        private List<string> _extractedExternalStylesheets;
        private List<IDictionary<string, string>> _extractedScripts;

        #endregion

        #region .ctor

        public BXDialogSectionJavaScriptConverter(BXDialogRendererJson renderer)
        {
            if (renderer == null)
                throw new ArgumentNullException("renderer");

            this._renderer = renderer;
        }

        public BXDialogSectionJavaScriptConverter(BXDialogRendererJson renderer,
            bool extractNestedScripts, bool extractExternalStylesheets)
            : this(renderer)
        {
            this.ExtractNestedScripts = extractNestedScripts;
            this.ExtractExternalStylesheets = extractExternalStylesheets;
        }

        #endregion

        #region Properties

        public bool ExtractExternalStylesheets
        {
            get { return this._extractExternalStylesheets; }
            set { this._extractExternalStylesheets = value; }
        }

        public bool ExtractNestedScripts
        {
            get { return this._extractNestedScripts; }
            set { this._extractNestedScripts = value; }
        }

        /// <summary>
        /// Returns a copy as an array, or null rather than an empty array while no stylesheet has
        /// been extracted.
        /// </summary>
        public string[] ExtractedExternalStylesheets
        {
            get 
            {
                if (this._extractedExternalStylesheets == null)
                    return null;

                return this._extractedExternalStylesheets.ToArray();
            }
        }

        #endregion

        #region Methods

        public override object Deserialize(IDictionary<string, object> dictionary, Type type,
            JavaScriptSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each entry is a one-key dictionary: src for an external script or text for an inline
        /// one. Returns null until a script has been extracted.
        /// </summary>
        public IDictionary<string, string>[] ExtractedScripts
        {
            get 
            {
                if (this._extractedScripts == null)
                    return null;

                return this._extractedScripts.ToArray();
            }
        }

        /// <summary>
        /// A null serializer throws, and a non-section object returns null. Otherwise the section
        /// is rendered through the renderer's writer into a string. Scripts are extracted and
        /// removed before stylesheet links, so a link inside a script is removed along with it.
        /// </summary>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            if (serializer == null)
                throw new ArgumentNullException("serializer");

            BXDialogSection dialogSection = obj as BXDialogSection;
            if (dialogSection == null)
                return null;

            StringBuilder sb = new StringBuilder();

            using(System.IO.StringWriter sw = new System.IO.StringWriter(sb))
            {
                using (HtmlTextWriter writer = this._renderer.CreateWriter(sw))                
                {
                    dialogSection.Render(writer, false, false);
                    writer.Flush();
                }

                sw.Flush();
            }

            string sectionString = sb.ToString();

            if (this._extractNestedScripts)
            {
                // Extract scripts
                System.Text.RegularExpressions.Match matchScriptAny = this.rxScriptAny.Match(sectionString);
                System.Text.RegularExpressions.Match matchScriptAnyValue = null;

                if (matchScriptAny.Success)
                {
                    System.Text.RegularExpressions.Group gSrc;
                    System.Text.RegularExpressions.Group gText;

                    do
                    {
                        // The external form is tested first, so a script that has both a src and a
                        // body is recorded only as src. A script with neither a src nor a
                        // non-blank body, such as <script></script>, matches neither pattern and
                        // throws NotSupportedException.
                        if ((matchScriptAnyValue = this.rxScriptExternal.Match(matchScriptAny.Value)).Success)
                        {
                            gSrc = matchScriptAnyValue.Groups["url"];

                            if (!gSrc.Success || string.IsNullOrEmpty(gSrc.Value))
                                throw new InvalidOperationException("Could not get script src attirute!");

                            if (this._extractedScripts == null)
                                this._extractedScripts = new List<IDictionary<string, string>>();

                            IDictionary<string, string> scriptItem = new Dictionary<string, string>();
                            scriptItem.Add(new KeyValuePair<string, string>("src", gSrc.Value));
                            this._extractedScripts.Add(scriptItem);
                        }
                        else if ((matchScriptAnyValue = this.rxScriptInternal.Match(matchScriptAny.Value)).Success)
                        {
                            // An inline script is recorded as its body, without the wrappers and
                            // edge whitespace.
                            gText = matchScriptAnyValue.Groups["text"];

                            if (!gText.Success || string.IsNullOrEmpty(gText.Value))
                                throw new InvalidOperationException("Could not get script text!");

                            if (this._extractedScripts == null)
                                this._extractedScripts = new List<IDictionary<string, string>>();

                            IDictionary<string, string> scriptItem = new Dictionary<string, string>();
                            scriptItem.Add(new KeyValuePair<string, string>("text", gText.Value));
                            this._extractedScripts.Add(scriptItem);
                        }
                        else
                            throw new NotSupportedException(string.Format("Unknown script: {0}", matchScriptAny.Value));

                        matchScriptAny = matchScriptAny.NextMatch();

                    } while (matchScriptAny.Success);

                    // Removes every script element in one pass with the same pattern as the scan,
                    // so each removed element has been recorded.
                    sectionString = this.rxScriptAny.Replace(sectionString, string.Empty);
                }
            }

            if (this._extractExternalStylesheets)
            {
                System.Text.RegularExpressions.Match matchLink = this.rxLinkTypeSlylesheet.Match(sectionString);

                if (matchLink.Success)
                {
                    do
                    {
                        System.Text.RegularExpressions.Match matchUrl = null;

                        // A text/css link without a matching href is not recorded, yet the Replace
                        // below still strips it.
                        if((matchUrl = this.rxLinkUrl.Match(matchLink.Value)).Success)
                        {
                            System.Text.RegularExpressions.Group gUrl = matchUrl.Groups["url"];
                            if(!gUrl.Success || string.IsNullOrEmpty(gUrl.Value))
                                throw new InvalidOperationException("Could not stylesheet link href attribute!");

                            if (this._extractedExternalStylesheets == null)
                                this._extractedExternalStylesheets = new List<string>();

                            this._extractedExternalStylesheets.Add(gUrl.Value);
                        }
                        
                        matchLink = matchLink.NextMatch();
                    }
                    while(matchLink.Success);

                    sectionString = this.rxLinkTypeSlylesheet.Replace(sectionString, string.Empty);
                }
            }

            IDictionary<string, object> result = new Dictionary<string, object>();
            
            // innerHTML is the only key, holding the HTML left after any stripping.
            result.Add(new KeyValuePair<string, object>("innerHTML", sectionString));



            return result;
        }

        #endregion

        #region Properties

        public override IEnumerable<Type> SupportedTypes
        {
            get 
            {
                // Only BXDialogSection instances reach this converter.
                return new Type[] { typeof(BXDialogSection) };
            }
        }

        #endregion
    }
}
