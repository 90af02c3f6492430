/*
 * Writes dialog data into a page as inline script blocks. The base class requires Data before
 * rendering and sets a started flag for the duration of Render, and its property setters refuse
 * changes while that flag is set. The JSON renderer serializes Data through custom converters into
 * a global JavaScript object with sections, scripts and externalStylesheets members. The script
 * and stylesheet members are filled from what the section converter collects while the sections
 * are serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.Script.Serialization;

namespace Nordenex.UI
{
    public abstract class BXDialogRendererBase
    {
        #region Fields

        protected BXPageAsDialogBaseAdapter _adapter;
        /// <summary>
        /// True only while Render is running RenderSections.
        /// </summary>
        protected bool _isStarted;
        protected BXDialogData _data;

        #endregion

        #region Constructor

        public BXDialogRendererBase(BXPageAsDialogBaseAdapter adapter)
        {
            if (adapter == null)
                throw new ArgumentNullException("adapter");
            _adapter = adapter;
        }

        #endregion

        #region Properties

        public bool IsStarted { get { return _isStarted; } }
        public BXDialogData Data
        {
            get { return _data; }
            set
            {
                EnsureIsStarted(false);
                _data = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Passing true requires rendering to be in progress; passing false requires it not to be.
        /// </summary>
        protected void EnsureIsStarted(bool isStarted)
        {
            if (isStarted && !_isStarted)
                throw new InvalidOperationException("Rendering process is not started yet!");
            if (!isStarted && _isStarted)
                throw new InvalidOperationException("Rendering process is already started!");
        }

        /// <summary>
        /// An exception from RenderSections leaves _isStarted set, and after that the Data setter
        /// and Render both throw InvalidOperationException.
        /// </summary>
        public void Render(HtmlTextWriter writer)
        {
            #region Entry assertion
            
            if (writer == null)
                throw new ArgumentNullException("writer");

            if (_data == null)
                throw new InvalidOperationException("Data is not assigned!");

            EnsureIsStarted(false);

            #endregion

            _isStarted = true;
            RenderSections(writer);
            _isStarted = false;
        }

        protected abstract void RenderSections(HtmlTextWriter writer);

        /// <summary>
        /// Delegates to the adapter, so the writer type matches the adapter's rendering.
        /// </summary>
        public HtmlTextWriter CreateWriter(TextWriter nestedWriter)
        {
            return _adapter.CreateWriter(nestedWriter);
        }

        #endregion
    }

    public sealed class BXDialogRendererJson : BXDialogRendererBase
    {
        #region Fields

        /// <summary>
        /// Default global variable name used when none is given.
        /// </summary>
        private string _name = "nordenexDialogData";

        #endregion

        #region Constructor

        public BXDialogRendererJson(BXPageAsDialogBaseAdapter adapter)
            : base(adapter) { }

        public BXDialogRendererJson(string name, BXPageAsDialogBaseAdapter adapter)
            : base(adapter)
        {
            Name = name;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The value becomes the variable name in the emitted script. It must be non-empty and can
        /// only be set while no render is running.
        /// </summary>
        public string Name
        {
            get { return _name; }

            set
            {
                EnsureIsStarted(false);
                if (string.IsNullOrEmpty(value))
                    throw new InvalidOperationException("Name must have not empty value!");
                _name = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The blocks are emitted in order: the object with null members, then its sections, then
        /// scripts only if the converter extracted any, then stylesheets only if there is at least
        /// one. Example with Name "dlg": the first block is var dlg = {"sections":null,
        /// "scripts":null, "externalStylesheets":null};.
        /// </summary>
        protected override void RenderSections(HtmlTextWriter writer)
        {
            #region Entry assertion
            if (writer == null)
                throw new ArgumentNullException("writer");
            #endregion

            BXDialogSectionJavaScriptConverter sectionConverter = new BXDialogSectionJavaScriptConverter(this, true, true);

            #region Create serializer
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(
                new JavaScriptConverter[]{
                    new BXDialogDataJavaScriptConverter(),
                    sectionConverter
                }
            );
            #endregion

            StringBuilder _text = new StringBuilder();
            serializer.Serialize(Data, _text);

            // Doubled braces are literal braces in string.Format.
            RenderScriptBlock(writer, string.Format("var {0} = {{\"sections\":null, \"scripts\":null, \"externalStylesheets\":null}};", _name));
            RenderScriptBlock(writer, string.Format("{0}.sections = {1};", _name, _text.ToString()));

            // This value is read only after Data has been serialized, because the converter
            // collects scripts during that call.
            IDictionary<string, string>[] scripts = sectionConverter.ExtractedScripts;
            if (scripts != null)
            {
                // Setting Length to zero clears the builder so it can be reused for the next
                // serialization.
                _text.Length = 0;
                serializer.Serialize(scripts, _text);

                RenderScriptBlock(writer, string.Format("{0}.scripts = {1};", _name, _text.ToString()));
            }
            string[] stylesheets = sectionConverter.ExtractedExternalStylesheets;
            if (stylesheets != null && stylesheets.Length > 0)
            {
                _text.Length = 0;
                serializer.Serialize(stylesheets, _text);

                RenderScriptBlock(writer, string.Format("{0}.externalStylesheets = {1};", _name, _text.ToString()));
            }
        }

        /// <summary>
        /// Each fragment is written in its own script element carrying bxrunfirst="true"; empty
        /// text produces an empty element.
        /// </summary>
        private void RenderScriptBlock(HtmlTextWriter writer, string text)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
            writer.AddAttribute("language", "javascript");
            writer.AddAttribute("bxrunfirst", "true");
            writer.RenderBeginTag(HtmlTextWriterTag.Script);

            if (!string.IsNullOrEmpty(text))
                writer.Write(text);

            writer.RenderEndTag(); //script
            writer.WriteLine();
        }

        #endregion
    }
}
