/*
 * Hosts a browser-side HTML editor as an ASP.NET server control. During the page lifecycle it
 * works out which file is being edited, along with its site, template and page kind, and can read
 * that file and its master page. At render time it writes script includes, JavaScript
 * configuration objects and an HTML table skeleton whose element IDs all derive from the control
 * ID. OnInit adds the dialog collection as a child, OnLoad fills Path and the template list,
 * OnPreRender detects the content type and calls LoadContent, and Render then writes everything in
 * a fixed order. On postback, LoadPostData reads the text and mode switches back from the form,
 * and RaisePostBackEvent turns a "button=..." argument into the ButtonClick event. The render
 * helpers read fields filled by those earlier steps (_content, aspxContent, templateStyles,
 * TemplateId, ContentType), so they rely on the lifecycle having run in order.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Web.Compilation;
using System.Web.Script.Serialization;

using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Policy;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Resources;

using Nordenex;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI;
using Nordenex.Modules;

namespace Nordenex.UI {
	/// <summary>
	/// BXWebEditor.
	/// </summary>
	[ToolboxData("<{0}:BXWebEditor runat=server></{0}:BXWebEditor>")]
	public class BXWebEditor
		:
		WebControl,
		IPostBackDataHandler,
		IPostBackEventHandler
	{

		#region Local definitions

		/// <summary>
		/// Local options
		/// </summary>
		public static class Options
		{

			#region Properties

			/// <summary>
			/// Main placeholder ID
			/// </summary>
			/// <value>The main placeholder I.</value>
			public static string MainContentPlaceholder
			{
				// Reads and writes the shared configuration option directly, so every editor
				// instance sees the same value. It feeds the 'defaultCPH' config entry and decides
				// which placeholder LoadContent sorts first.
				set
				{
					BXConfigurationUtility.Options.MainContentPlaceholderID = value;
				}
				get
				{
					return BXConfigurationUtility.Options.MainContentPlaceholderID;
				}
			}
			#endregion
		}

		// local event arguments
		#region local event arguments

		/// <summary>
		/// Include WebEditor Script event arguments.
		/// </summary>
		public class IncludeWebEditorScriptArgs
			:
			EventArgs
		{
			#region Properties
			/// <summary>
			/// Assigned once by the internal constructor. Handlers write extra markup to this same
			/// writer, so their output lands after the standard script and style tags and before
			/// the editor skeleton.
			/// </summary>
			private HtmlTextWriter writer;

			/// <summary>
			/// HTML text writer
			/// </summary>
			public HtmlTextWriter Writer { get { return this.writer; } }
			#endregion


			// constructor
			// initializes an instance of the IncludeWebEditorScriptArgs class
			// @param HtmlTextWriter value o HTML text writer
			internal IncludeWebEditorScriptArgs (HtmlTextWriter writer)
			{
				this.writer = writer;
			}
		}
		#endregion

		/// <summary>
		/// Start mode modes enum
		/// </summary>
		public enum StartModeType
		{
			/// <summary>
			/// Start mode as HTML visual editor (WYSIWYG)
			/// </summary>
			HTMLVisual = 0,

			/// <summary>
			/// Start mode as Plain text.
			/// </summary>
			PlainText = 1
		}

		/// <summary>
		/// Visual editor mode
		/// </summary>
		public enum VEMode
		{
			/// <summary>
			/// Plain text
			/// </summary>
			Text = 0,

			/// <summary>
			/// ASPX page.
			/// </summary>
			AspxAlone = 1,

			/// <summary>
			/// Master page content placeholder
			/// </summary>
			MasterContent = 2,

			/// <summary>
			/// Master page
			/// </summary>
			MasterPage = 3,

			/// <summary>
			/// User control
			/// </summary>
			Control = 4
		}
		#endregion


		#region Fields
		private string _site;
		private string _templateId;
		private bool _bUseOnlyDefinedStyles;
		private bool _bWithoutCode;
		private string _postbackUrl;
		private bool _fullscreen;
		private string _path;
		private string _masterPath;
		private bool _limitCodeAccess;
		private Collection<BXWebEditorTemplate> _templates;
		private string _content;
		/// <summary>
		/// Created in OnInit only outside design mode. Render, RenderSkeleton and
		/// WriteDialogsInitializationScript all dereference it, so they rely on OnInit having run.
		/// </summary>
		private BXWebEditorDialogCollection dialogs;
		private bool autoCalcErrorTestingAA;
		/// <summary>
		/// Placeholder names parsed from the master page in LoadContent, with the main placeholder
		/// sorted first. It stays null until then, and GetConfigTemplateInfo emits the 'CPH' array
		/// only when it is non-null.
		/// </summary>
		private List<string> aspxContent;
		/// <summary>
		/// Set in OnPreRender when the .aspx path compiles to a BXPublicPage. LoadContent then
		/// ignores the page's own MasterPageFile directive and keeps the master path taken from the
		/// site template.
		/// </summary>
		private bool byPublicPage;
		#endregion


		#region Properties
		/// <summary>
		/// Filled from inner markup of the control tag. Their Name values become the
		/// 'arToolbars'/'arTaskbars' config arrays and, for taskbars, the ar_&lt;ID&gt;_taskbars
		/// flags.
		/// </summary>
		private Collection<BXWebEditorBar> _toolbars = new Collection<BXWebEditorBar>();
		private Collection<BXWebEditorBar> _taskbars = new Collection<BXWebEditorBar>();

		/// <summary>
		/// Templates collection
		/// </summary>
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
		[Browsable( false )]
		public Collection<BXWebEditorTemplate> Templates
		{
			get
			{
				// Lazily seeds the collection with a single ".default" entry named by a localized
				// message. LoadTemplatesDef clears this seed whenever the site returns at least
				// one template.
				if ( this._templates == null )
				{
					this._templates = new Collection<BXWebEditorTemplate>();
					this._templates.Add(
						new BXWebEditorTemplate(
							BXLoc.GetModuleMessage( "main", "WebEditor.TemplateName.General" ),
							".default" ) );
				}
				return this._templates;
			}
		}

		/// <summary>
		/// Besides the property setter, RenderIncludeScripts sets this to true when the request
		/// carries debug_mode=Y.
		/// </summary>
		private bool Debug_mode = false;

		/// <summary>
		/// Debug mode
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		[DefaultValue( false )]
		public bool DebugMode
		{
			set
			{
				this.Debug_mode = value;
			}
			get
			{ 
				return Debug_mode;
			}
		} // end-of-Property-Debug_mode

		/// <summary>
		/// When true, RenderSwitch wraps the Text/HTML radio pair in a hidden div, so only the
		/// visual-editor checkbox stays visible while the radios still post their value.
		/// </summary>
		private bool _OnlyOnOfSelector = false;

		/// <summary>
		/// Without text/html/usevisualeditor
		/// </summary>
		public bool OnlyOnOfSelector
		{
			set
			{
				this._OnlyOnOfSelector = value;
			}
			get
			{ 
				return this._OnlyOnOfSelector;
			}
		} // end-of-Property-OnlyOnOfSelector

		/// <summary>
		/// LimitCodeAccess
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public bool LimitCodeAccess
		{
			set
			{
				this._limitCodeAccess = value;
			}
			get
			{ 
				return this._limitCodeAccess;
			}
		} // end-of-Property-LimitCodeAccess

		/// <summary>
		/// FromTextArea
		/// </summary>
		public bool FromTextArea { get { return true; } }

		/// <summary>
		/// Path
		/// </summary>
		[ PersistenceMode( PersistenceMode.Attribute ) ]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Visible )]
		public string Path
		{
			// App-relative path of the file being edited. OnLoad fills it from the "path" request
			// parameter when it is empty. OnPreRender uses it for the site and template lookup,
			// for type detection by extension and, through LoadContent, as the file to read.
			set
			{
				this._path = value;
			}
			get
			{ 
				return this._path;
			}
		} // end-of-Property-Path

		/// <summary>
		/// Fullscreen
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public bool FullScreen
		{
			set
			{
				this._fullscreen = value;
			}
			get
			{
				return this._fullscreen;
			}
		} // end-of-Property-FullScreen

		/// <summary>
		/// Defaults to the visual editor. On every postback LoadPostData overwrites it from the
		/// posted radio value, falling back to PlainText when no "html" value arrives.
		/// </summary>
		protected StartModeType _startmode = StartModeType.HTMLVisual;

		/// <summary>
		/// StartMode
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public StartModeType StartMode
		{
			set
			{
				this._startmode = value;
			}
			get
			{ 
				return this._startmode;
			}
		} // end-of-Property-StartMode

		/// <summary>
		/// When false, no mode switch is rendered: content goes into a hidden input, and
		/// RenderSkeleton builds the editor object straight away.
		/// </summary>
		private bool _startModeSelector = false;

		/// <summary>
		/// StartModeSelector
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public bool StartModeSelector
		{
			set
			{
				this._startModeSelector = value;
			}
			get
			{ 
				return this._startModeSelector;
			}
		} // end-of-Property-StartModeSelector

		/// <summary>
		/// UseHTMLEditor
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public bool UseHTMLEditor
		{
			// LoadPostData sets this from whether the checkbox posted "on". An unchecked box posts
			// nothing, which turns it off.
			set
			{
				this._useHTMLEditor = value;
			}
			get
			{ 
				return this._useHTMLEditor;
			}
		} // end-of-Property-UseHTMLEditor

		/// <summary>
		/// PostbackUrl
		/// </summary>
		[ PersistenceMode( PersistenceMode.Attribute ) ]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Visible )]
		public string PostbackUrl
		{
			// Emitted without quoting changes as the 'sBackUrl' entry of the config object.
			set
			{
				this._postbackUrl = value;
			}
			get
			{ 
				return this._postbackUrl;
			}
		} // end-of-Property-PostbackUrl

		/// <summary>
		/// Panels collection
		/// </summary>
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		[PersistenceMode( PersistenceMode.InnerProperty )]
		public Collection<BXWebEditorBar> Taskbars
		{
			get
			{
				return this._taskbars;
			}
		}

		/// <summary>
		/// Toolbars
		/// </summary>
		[ PersistenceMode( PersistenceMode.InnerProperty ) ]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		public Collection<BXWebEditorBar> Toolbars
		{
			get
			{
				return this._toolbars;
			}
		}

		/// <summary>
		/// WithoutCode
		/// </summary>
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public bool WithoutCode
		{
			set
			{
				this._bWithoutCode = value;
			}
			get
			{ 
				return this._bWithoutCode;
			}
		} // end-of-Property-WithoutCode

		/// <summary>
		/// UseOnlyDefinedStyles
		/// </summary>
		[ PersistenceMode( PersistenceMode.Attribute ) ]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Visible )]
		public bool UseOnlyDefinedStyles
		{
			set
			{
				this._bUseOnlyDefinedStyles = value;
			}
			get
			{ 
				return this._bUseOnlyDefinedStyles;
			}
		} 

		/// <summary>
		/// TemplateID
		/// </summary>
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Visible )]
		[ PersistenceMode( PersistenceMode.Attribute ) ]
		public string TemplateId
		{
			// OnPreRender overwrites whatever was set here whenever Path is non-empty, using the
			// site template lookup.
			set
			{
				this._templateId = value;
			}
			get
			{
				// Normalizes null to an empty string and stores it, so GetConfigTemplateInfo's
				// comparison and the config formatting never see null.
				if ( this._templateId == null )
					this._templateId = "";
				return this._templateId;
			}
		} // end-of-Property-Template

		/// <summary>
		/// Site
		/// </summary>
		[ PersistenceMode( PersistenceMode.Attribute ) ]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Visible )]
		public string Site
		{
			set
			{
				this._site = value;
			}
			get
			{
				// A null or empty value is replaced by "default" and stored back, so after the
				// first read the field keeps "default" until it is set again. OnPreRender
				// overwrites it when a site matches Path.
				if ( string.IsNullOrEmpty( this._site ) )
					this._site = "default";
				return this._site;
			}
		} // end-of-Property-Site

		private bool _useHTMLEditor = true;

		/// <summary>
		/// Current locale
		/// </summary>
		public string Lang
		{
			// Current locale from BXLoc, written as the page-level BXLang variable and as the lang
			// query parameter of the editor script URL.
			get
			{
				return Nordenex.Services.BXLoc.CurrentLocale;
			}
		}
		#endregion


		#region Events
		/// <summary>
		/// Private backing delegates for the public events below. Their explicit add/remove
		/// accessors just forward to these.
		/// </summary>
		event EventHandler _PostbackContentLoaded;
		event CommandEventHandler _ButtonClick;

		/// <summary>
		/// PostbackContentLoaded
		/// </summary>
		public event EventHandler PostbackContentLoaded
		{
			add { this._PostbackContentLoaded += value; }
			remove { this._PostbackContentLoaded -= value; }
		}

		/// <summary>
		/// ButtonClick
		/// </summary>
		public event CommandEventHandler ButtonClick
		{
			add { this._ButtonClick += value; }
			remove { this._ButtonClick -= value; }
		}

		/// <summary>
		/// Raised once per request from RenderIncludeScripts, after the standard script and style
		/// tags and before RunStartCommand. Editors rendered later in the same request skip the
		/// include block entirely and never raise it.
		/// </summary>
		private event EventHandler<IncludeWebEditorScriptArgs> _IncludeWebEditorScript;

		/// <summary>
		/// OnIncludeWebEditorScript event is raised before Editor is rendered and after
		/// all standard scripts are included.
		/// </summary>
		/// <remarks>
		///		<p>You can implemet and attach own logic by including additional scripts via proposed <code>HtmlTextWriter</code> writer instance.</p>
		/// </remarks>
		public event EventHandler<IncludeWebEditorScriptArgs> IncludeWebEditorScript
		{
			add { this._IncludeWebEditorScript += value; }
			remove { this._IncludeWebEditorScript -= value; }
		}
		#endregion


		#region Public Properties
		/// <summary>
		/// HTML content
		/// </summary>
		public string Content
		{
			get { return this._content; }
			set { this._content = value; }
		}

		/// <summary>
		/// When true, LoadContent reads the file at Path. LoadPostData switches it off once the
		/// form posts content, so the posted text is not replaced by the file on disk.
		/// </summary>
		private bool autoLoadContent = true;

		/// <summary>
		/// Auto load content
		/// </summary>
		public bool AutoLoadContent
		{
			set
			{
				this.autoLoadContent = value;
			}
			get
			{
				return this.autoLoadContent;
			}
		}

		/// <summary>
		/// Gates both the extension-based type detection in OnPreRender and the two
		/// AspxAlone-to-MasterContent checks in LoadContent.
		/// </summary>
		private bool autoCalculateContent = true;

		/// <summary>
		/// AutoDetectContent
		/// </summary>
		[DefaultValue( true )]
		[Category( "Behavior" )]
		public bool AutoDetectContent
		{
			set
			{
				this.autoCalculateContent = value;
			}
			get
			{ 
				return this.autoCalculateContent;
			}
		} // end-of-Property-AutoDetectContent
		#endregion


		#region Internal protepries
		/// <summary>
		/// AutoDetectContent
		/// </summary>
		public bool AutoDetectCalcErrorTestingAA
		{
			// Returns the same flag as AutoDetectContent. LoadContent reads it to decide whether
			// an AspxAlone page is parsed for content placeholders.
			get
			{
				return this.autoCalculateContent;
			}
		}

		/// <summary>
		/// Defaults to MasterContent and keeps that value for paths whose extension the detection
		/// in OnPreRender does not recognize. Its enum name is written verbatim as BXContentType,
		/// so renaming a member changes the client value.
		/// </summary>
		private VEMode _contentType = VEMode.MasterContent;

		/// <summary>
		/// Content
		/// </summary>
		public VEMode ContentType
		{
			set { this._contentType = value; }
			get { return this._contentType; }
		}
		#endregion


		#region IDs
		/// @group NAME constants
		protected string ID_DT0 = string.Empty;
		/// @brief ID constant
		protected string ID_DT1 = string.Empty;
		/// @brief ID constant
		protected string NAME_DT0 = string.Empty;
		/// @brief ID constant
		protected string NAME_DT1 = string.Empty;
		/// @brief ID constant
		protected string ID_IHE = string.Empty;
		/// @brief ID constant
		protected string _unemulateAPPRVP = string.Empty;

		/// <summary>
		/// When false, RenderJSSettings writes an empty taskbar settings object and does not read
		/// the stored taskbar settings at all.
		/// </summary>
		private bool _enableTaskBars = true;

		/// <summary>
		/// Flag indicating whether the taskbars are in use
		/// </summary>
		public bool EnableTaskBars
		{
			set { this._enableTaskBars = value; }
			get { return this._enableTaskBars; }
		}
		#endregion

		#region Descendant support Members
		/// <summary>
		/// GetTemplatesJSON method
		/// </summary>
		/// @return string
		protected virtual string GetTemplatesJSON ()
		{
			// Each entry is prefixed with ", " and the first character is then dropped. Two
			// templates give "[ {'value': '.default', 'name': 'General'}, {...}]". Substring(1)
			// needs at least one entry, which the Templates seed provides.
			StringBuilder sb = new StringBuilder();
			foreach (BXWebEditorTemplate Template in Templates)
				sb.AppendFormat(", {{'value': '{0}', 'name': '{1}'}}", Template.Value, Template.Name);
			return "[" + sb.ToString().Substring(1) + "]";
		}

		/// @brief protected
		/// RenderDesignStub method
		/// @param writer HTML text writer
		protected virtual void RenderDesignStub (HtmlTextWriter writer)
		{
			// Fixed placeholder box drawn instead of the editor when the control is rendered in a
			// designer.
			writer.Write("<div align=\"center\" style=\"border:1px solid red;width:750px;height:500px;\" >");
			writer.WriteLine("<b>" + "nordenex visual editor" + "</b>");
			writer.WriteEndTag("div");
		}

		/// @brief protected
		/// RenderIncludeScripts method
		/// @param writer HTML text writer
		protected virtual void RenderIncludeScripts (HtmlTextWriter writer)
		{
			// Only the first editor rendered in a request writes the shared globals, includes,
			// IncludeWebEditorScript handlers and start command. Later editors, and any render
			// without an HttpContext, skip this whole method.
			if (this.Context == null || this.Context.Items.Contains("BXWebEditor-scripts-loaded"))
				return;
			this.Context.Items.Add("BXWebEditor-scripts-loaded", "true");

			// Check scripts
			string scriptPath = "~/nordenex/controls/Main/editor/js/";
			// Script tags are written in this array order, each file resolved under scriptPath.
			String[] arScripts = new String[] { "common.js", "editor.js", "editor_aspx.js", "xml.js", 
		"parser.js", "bars.js", "bars_ex.js", "controls.js", "table_operations.js", "toolbarbuttons.js", "parser_aspx.js"};
			String[] arStyles = new String[] { "editor.css" };

			writer.WriteLine("<script>");
			// These are page-level globals written once, so when a page holds several editors only
			// the first one's templates, Site, Lang and ContentType reach the client.
			writer.WriteLine("var arBXTemplates = " + GetTemplatesJSON() + ";");
			writer.WriteLine("var BXSite = '" + this.Site + "';");
			writer.WriteLine("var BXLang = '" + this.Lang + "';");
			writer.WriteLine("var styleList_render_style = true;");
			writer.WriteLine("var BXContentType = '" + this.ContentType.ToString() + "';");
			writer.WriteLine("var limit_php_access = false;");
			// Client light mode mirrors RunningUnderModalDialog.
			writer.WriteLine("window.lightMode = {0};", RunningUnderModalDialog ? "true" : "false");
			try
			{
				// Trailing slashes are stripped so GetAPPPath can prepend the result to a rooted
				// path. For example, "/" becomes "" and "/app/" becomes "/app", so
				// GetAPPPath("/x") yields "/x" or "/app/x". Any exception here skips only the
				// APPPath line.
				string APPPath = this.Page.Request.ApplicationPath.Trim();
				while( APPPath.EndsWith( "/" ) )
					APPPath = APPPath.Substring( 0, APPPath.Length - 1 );
				writer.WriteLine( "var APPPath = '" + BXJSUtility.Encode( APPPath ) + "';" );
			} catch {}
			writer.WriteLine( "function GetAPPPath(x) { return APPPath + x; }" );
			writer.WriteLine("</script>");
			try // Try to check scripts and styles
			{
				// If either file is missing, the throw jumps to the empty catch. That drops both
				// tags below and the debug handling, while the per-script loop further down still
				// runs.
				if (!File.Exists(this.Page.MapPath("~/nordenex/controls/Main/editor/BXWebEditor_js.aspx"))
					||
					!File.Exists(this.Page.MapPath("~/nordenex/js/main/BXPopupMenu.js")))
				{
					throw new InvalidOperationException("File does not exists ~/nordenex/js/main/BXPopupMenu.js");
				}
				// The v= query value is the file timestamp, so the URL changes, and browsers fetch
				// again, whenever the file changes on disk.
				writer.WriteLine("<script type=\"text/javascript\" src=\"" + VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor/BXWebEditor_js.aspx")
					+ "?lang=" + BXLoc.CurrentLocale + "&v=" + BXFile.GetFileTimestamp(this.Page.MapPath("~/nordenex/controls/Main/editor/BXWebEditor_js.aspx")) + "\"></script>");
				writer.WriteLine("<script type=\"text/javascript\" src=\"" + VirtualPathUtility.ToAbsolute("~/nordenex/js/main/BXPopupMenu.js")
					+ "?v=" + BXFile.GetFileTimestamp(this.Page.MapPath("~/nordenex/js/main/BXPopupMenu.js")) + "\"></script>");
				// The request parameter permanently turns on DebugMode for this instance. Because
				// it sits inside the same try, a missing file above means the parameter is not
				// checked.
				if (this.Page.Request.Params["debug_mode"] == "Y")
					this.Debug_mode = true;
				if (this.DebugMode)
				{
					writer.WriteLine("<b>[Page='" + this.Page.AppRelativeVirtualPath + "': <br />BXWebControl ID='" + this.ClientID + "']:<br/> debug_mode=true *** DEBUG MODE ***</b>");
					writer.WriteLine("<script>var debug_mode = true;</script>");
				}
			}
			catch
			{
				// Do nothing...
			}
			// Each script has its own try, so a file whose timestamp lookup fails loses only its
			// own tag.
			for (int i = 0; i < arScripts.Length; i++)	// Include scripts
				try
				{
					string fileVirtual = VirtualPathUtility.ToAbsolute(scriptPath + arScripts[i]);
					writer.WriteLine("<script type=\"text/javascript\" src=\"" + fileVirtual
						+ "?v=" + BXFile.GetFileTimestamp(this.Page.MapPath(fileVirtual)) + "\"></script>");
				}
				catch {}
			// Written outside any try and without a version query.
			writer.WriteLine("<script type=\"text/javascript\" src=\"" + VirtualPathUtility.ToAbsolute("~/nordenex/js/main/popup_menu_net.js") + "\"></script>");
			for (int i = 0; i < arStyles.Length; i++)	// Include styles
				try
				{
					string fileVirtual = VirtualPathUtility.ToAbsolute (scriptPath + arStyles[i]);
					writer.WriteLine("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + fileVirtual
						+ "?v=" + BXFile.GetFileTimestamp(this.Page.MapPath(fileVirtual)) + "\"/>");
				}
				catch {}
			// Handlers get the same writer, so they can append their own script tags after the
			// standard ones.
			if (this._IncludeWebEditorScript != null)
				this._IncludeWebEditorScript(this, new IncludeWebEditorScriptArgs(writer));

			// Intialization script
			this.RunStartCommand();
		}

		/// @brief protected
		/// RenderScriptAfterScriptsIncluded method
		/// @param writer HTML text writer
		protected virtual void RenderScriptAfterScriptsIncluded (HtmlTextWriter writer)
		{
			// Derives relPath as the folder of Path. "~/docs/page.aspx" becomes "/docs/page.aspx"
			// and then "/docs". An empty Path becomes "/", which the folder regex leaves as is
			// because it needs a character after the slash.
			string _path = this.Path;

			if (String.IsNullOrEmpty(_path))
				_path = "/";
			else
				_path = Regex.Replace(_path, "^~/", "/");

			// Strips the last segment. "/index.aspx" ends up as an empty string.
			_path = Regex.Replace(_path, "/[^/]+$", "");

			writer.WriteLine("<script>");
			writer.WriteLine(String.Format("var relPath='{0}';", BXJSUtility.Encode(_path)));
			// Unlike the include block, this runs for every editor: it writes a per-ID array keyed
			// by taskbar name, with each configured taskbar flagged true.
			writer.WriteLine(String.Format("var ar_{0}_taskbars = [];", this.ID));
			foreach (BXWebEditorBar taskbar in Taskbars)
				writer.Write(String.Format("ar_{0}_taskbars[\"{1}\"] = true;", this.ID, taskbar.Name));
			writer.WriteLine();
			writer.WriteLine("</script>");
		}

		/// <summary>
		/// GetConfigContent method
		/// </summary>
		/// @return string
		protected virtual string GetConfigContent ()
		{
			// Builds a JavaScript object literal from ", 'key': value" pieces and then drops the
			// leading comma, giving "{ 'site': 'default', ...}". RenderSkeleton uses the result
			// twice: HTML-encoded in the hidden <ID>_config input, and raw as ar_<ID>_config.
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(", 'site': '{0}'", this.Site);
			sb.AppendFormat(", 'templateID': '{0}'", this.TemplateId);

			string temStr = this.GetConfigTemplateInfo();
			// The TEMPLATE entry appears only when some template's Value equals TemplateId.
			// Otherwise GetConfigTemplateInfo returns an empty string and the key is left out.
			if (!String.IsNullOrEmpty(temStr))
				sb.AppendFormat(", 'TEMPLATE': {0}", temStr);

			sb.AppendFormat(", 'bUseOnlyDefinedStyles': {0}", this.UseOnlyDefinedStyles ? "true" : "false");
			sb.AppendFormat(", 'bWithoutPHP': {0}", "false" );

			// The customToolbars flag is added only when toolbars were declared. Its absence is
			// the default case.
			if (this.Toolbars.Count > 0)
				sb.Append(", 'customToolbars': true");

			sb.AppendFormat(", 'arToolbars': {0}", this.GetConfigContentToolbars());
			sb.AppendFormat(", 'arTaskbars': {0}", this.GetConfigContentTaskbars());
			sb.AppendFormat(", 'sBackUrl': '{0}'", this.PostbackUrl);
			sb.AppendFormat(", 'path': '{0}'", BXJSUtility.Encode(this.Path ?? string.Empty));
			sb.AppendFormat(", 'limit_php_access': {0}", "false");
			sb.AppendFormat(", 'use_advanced_php_parser': '{0}'", "N");
			sb.AppendFormat(", 'ar_entities': '{0}'", "umlya,greek,other");
			sb.AppendFormat(", 'spellCheckFirstClient': '{0}'", "Y");
			sb.AppendFormat(", 'usePspell': '{0}'", "N");
			sb.AppendFormat(", 'useCustomSpell': '{0}'", "N");
			// The boolean option is lowercased to the JavaScript literals true or false.
			sb.AppendFormat(", 'renderComponents': {0}", BXConfigurationUtility.Options.RenderComponents.ToString().ToLower());

			// Unit.ToString gives values such as "600px" or "100%". An empty unit leaves the key
			// out.
			if (!this.Width.IsEmpty)
				sb.AppendFormat(", 'width': '{0}'", this.Width.ToString());
			if (!this.Height.IsEmpty)
				sb.AppendFormat(", 'height': '{0}'", this.Height.ToString());

			sb.AppendFormat(", 'defaultCPH': '{0}'", BXJSUtility.Encode( BXWebEditor.Options.MainContentPlaceholder ) );
			return "{" + sb.ToString().Substring(1) + "}";
		}

		/// <summary>
		/// GetConfigContentToolbars method
		/// </summary>
		/// @return string
		protected virtual string GetConfigContentToolbars ()
		{
			// An empty collection returns "[]" directly because the Substring below needs at least
			// one entry. Toolbars "standard" and "style" give "[ 'standard', 'style']".
			if (Toolbars.Count == 0)
				return "[]";
			StringBuilder sb = new StringBuilder();
			foreach (BXWebEditorBar Toolbar in this.Toolbars)
				sb.AppendFormat(", '{0}'", Toolbar.Name);
			return "[" + sb.ToString().Substring(1) + "]";
		}

		/// <summary>
		/// GetConfigContentTaskbars method
		/// </summary>
		/// @return string
		protected virtual string GetConfigContentTaskbars ()
		{
			// Same shape as the toolbar array. An empty collection gives "[]".
			if (Taskbars.Count == 0)
				return "[]";
			StringBuilder sb = new StringBuilder();
			foreach (BXWebEditorBar Taskbar in this.Taskbars)
				sb.AppendFormat(", '{0}'", Taskbar.Name);
			return "[" + sb.ToString().Substring(1) + "]";
		}

		/// <summary>
		/// CSS text collected by LoadContent from the master template's stylesheet.
		/// </summary>
		private List<string> templateStyles = new List<string>();

		/// <summary>
		/// GetConfigTemplateStyles method
		/// </summary>
		/// @return string
		protected virtual string GetConfigTemplateStyles ()
		{
			// Returns an empty string when nothing was collected, so GetConfigTemplateInfo leaves
			// out the STYLES key. Several entries are joined with no separator.
			if ( templateStyles == null || templateStyles.Count <= 0 )
				return string.Empty;
			return string.Concat( templateStyles.ToArray() );
		} 

		/// <summary>
		/// GetConfigTemplateInfo method
		/// </summary>
		/// @return string
		protected virtual string GetConfigTemplateInfo ()
		{
			// Linear search with exact, case-sensitive string equality, taking the first match.
			// With no match the method returns an empty string rather than an empty object.
			StringBuilder sb = new StringBuilder();
			BXWebEditorTemplate tmpl = null;
			foreach (BXWebEditorTemplate Template in this.Templates)
				if (Template.Value == TemplateId)
				{
					tmpl = Template;
					break;
				}

			if (tmpl != null)
			{
				sb.Append("{");
				sb.AppendFormat(" 'ID': '{0}'", tmpl.Value);
				sb.AppendFormat(", 'NAME': '{0}'", tmpl.Name);

				// Add template's style info
				string stl = this.GetConfigTemplateStyles();
				// The stylesheet text goes through BXJSUtility.Encode before it is placed inside
				// single quotes.
				if (!String.IsNullOrEmpty(stl))
					sb.AppendFormat(", 'STYLES': '{0}'", BXJSUtility.Encode(stl));

				// ADD aspx CPH
				if (this.aspxContent != null)
				{
					// The counter puts separators only between items. Placeholders ["Main",
					// "Side"] give "'CPH': [ 'Main', 'Side']", with the main placeholder first
					// because of the sort in LoadContent.
					sb.Append(", 'CPH': [ ");
					int cnt = 0;
					foreach (string s in aspxContent)
					{
						if (cnt > 0)
							sb.Append(", ");
						sb.AppendFormat("'{0}'", s);
						cnt++;
					}
					sb.Append("]");
				}

				sb.Append("}");
			}
			return sb.ToString();
		}

		/// <summary>
		/// InitSwitchNames method
		/// </summary>
		protected virtual void InitSwitchNames ()
		{
			// Rendering uses the control ID. LoadPostData calls the overload with the post data
			// key so the names it looks up match what was rendered.
			this.InitSwitchNames(this.ID);
		}

		/// <summary>
		/// InitSwitchNames method
		/// </summary>
		/// @param iid string value
		protected virtual void InitSwitchNames (string iid)
		{
			// For ID "ed1" this yields "ed1_TYPE_0", "ed1_TYPE_1", "ed1_TYPE" for both radio
			// names, and "ed1usehtmledit". The shared name makes the two radios one group that
			// posts a single value, "text" or "html".
			this.ID_DT0 = string.Format("{0}_TYPE_0", iid);
			this.ID_DT1 = string.Format("{0}_TYPE_1", iid);
			this.NAME_DT0 = string.Format("{0}_TYPE", iid);
			this.NAME_DT1 = string.Format("{0}_TYPE", iid);
			this.ID_IHE = string.Format("{0}usehtmledit", iid);
		}

		/// <summary>
		/// RenderToolbarsInit method
		/// </summary>
		/// @param writer HTML text writer
		protected virtual void RenderToolbarsInit (HtmlTextWriter writer)
		{
		}

		/// <summary>
		/// RenderSwitch method
		/// </summary>
		/// @param writer HTML text writer
		protected virtual void RenderSwitch (HtmlTextWriter writer)
		{
			// Renders the Text/HTML radios, the visual-editor checkbox and a script function that
			// shows or hides the editor. This happens only when StartModeSelector is on.
			if (this.StartModeSelector)
			{
				string textChecked = (StartMode == StartModeType.PlainText) ? "checked=\"true\"" : "";
				string htmlChecked = (StartMode == StartModeType.HTMLVisual) ? "checked=\"true\"" : "";
				string checkUHE = (UseHTMLEditor) ? "checked=\"true\"" : "";
				// Per-control toggle function name; ID "ed1" gives "cled1".
				string funcNm = string.Format("cl{0}", this.ID);

				writer.WriteLine("<font class=\"tablefieldtext\">");
				if (this._OnlyOnOfSelector)
					writer.WriteLine("<div style=\"display: none\">");
				writer.WriteLine("<input id=\"{0}\" type=\"radio\" {1} value=\"text\" name=\"{2}\" onclick=\"{3}(this)\"/>",
					ID_DT0, textChecked, NAME_DT0, funcNm);
				writer.WriteLine("<label for=\"{0}\">Text</label>", ID_DT0);
				writer.WriteLine("<input id=\"{0}\" type=\"radio\" {1}  value=\"html\" name=\"{2}\" onclick=\"{3}(this)\"/>",
					ID_DT1, htmlChecked, NAME_DT1, funcNm);
				writer.WriteLine("<label for=\"{0}\">HTML</label>", ID_DT1);
				if (this._OnlyOnOfSelector)
					writer.WriteLine("</div>");
				// The checkbox's name equals its ID, which is what LoadPostData reads back as
				// "on". Clicking it also stores the choice in an "htmled" cookie.
				writer.WriteLine("<input id=\"{0}\" type=\"checkbox\" {1} onclick=\"{2}(this);document.cookie='htmled='+(this.checked?'Y':'N')"
					+ "+'; expires=Fri, 31 Dec 2019 23:59:59 GMT;';\" name=\"{0}\"/>", ID_IHE, checkUHE, funcNm);
				// The label text is a localized message and is HTML-encoded.
				writer.WriteLine("<label for=\"{0}\">{1}</label>", ID_IHE, HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "WebEditor.UseVisualEditor")));
				writer.WriteLine("</font>");

				writer.WriteLine("<script>");
				// The generated function computes bEd as true when the radio pair exists, Text is
				// unchecked and the checkbox is checked, and bEd_2 as true when there is no radio
				// pair but the checkbox is checked. It then shows or hides the editor only when
				// the textarea's display state disagrees with that result, so repeated clicks are
				// no-ops.
				writer.WriteLine("function {0}(ob)", funcNm);
				writer.WriteLine("{");
				writer.WriteLine("var el = document.getElementById('{0}');", this.ID);
				writer.WriteLine("var r1 = document.getElementById('{0}');", ID_DT0);
				writer.WriteLine("var bEd = (r1 && !r1.checked && document.getElementById('{0}').checked);", ID_IHE);
				writer.WriteLine("var bEd_2 = document.getElementById('{0}').checked && (r1==null);", ID_IHE);
				writer.WriteLine();
				writer.WriteLine("if((bEd || bEd_2) && el.style.display != 'none')");
				writer.WriteLine("{");
				// Showing hides the textarea, then either constructs BXHTMLEditor with this start
				// callback or calls it on the existing object, so the textarea's current value is
				// loaded each time.
				writer.WriteLine("_start_ = function(pMainObj)");
				writer.WriteLine("{");
				writer.WriteLine("pMainObj.OnEvent('ClearResourcesBeforeChangeView');");
				writer.WriteLine("var sContent = pMainObj.PreparseHeaders(el.value);");
				writer.WriteLine("pMainObj.SetContent(sContent);");
				writer.WriteLine("pMainObj.Show(true);");
				writer.WriteLine("pMainObj.LoadContent();");
				writer.WriteLine("}");
				writer.WriteLine();
				writer.WriteLine("el.style.display = 'none';");
				writer.WriteLine("if(!el.pMainObj)");
				writer.WriteLine("el.pMainObj = new BXHTMLEditor('{0}', _start_)", this.ID);
				writer.WriteLine("else");
				writer.WriteLine("_start_(el.pMainObj);");
				writer.WriteLine();
				writer.WriteLine("}");

				// Hiding runs the reverse path: the editor is hidden, saves its content, and the
				// textarea is shown again.
				writer.WriteLine("else if(!(bEd || bEd_2) && el.style.display=='none')");
				writer.WriteLine("{");
				writer.WriteLine("el.pMainObj.Show(false);");
				writer.WriteLine("el.pMainObj.SaveContent(true); ");
				writer.WriteLine("el.pMainObj.OnEvent('ClearResourcesBeforeChangeView');");
				writer.WriteLine("el.style.display = 'inline';");
				writer.WriteLine("}");
				writer.WriteLine("}");

				// Call function initially after 50ms
				writer.WriteLine("setTimeout({0}, 50);", funcNm);

				writer.WriteLine("</script>");
			}
		}

		/// <summary>
		/// RenderJSSettings method
		/// </summary>
		/// @param writer HTML text writer
		protected virtual void RenderJSSettings (HtmlTextWriter writer)
		{
			// Option values are looked up with the control ID both as module and as key suffix, so
			// each editor ID has its own stored settings. For tooltips and effects only "N" gives
			// false; for RS_toolbars only "Y" gives true.
			writer.WriteLine("<script>");
			string iid = this.ID;	// ID without additions
			String val = BXOptionManager.GetOptionString(iid, "show_tooltips" + iid, "Y");
			writer.WriteLine("window.__show_tooltips = " + ((val == "N") ? "false" : "true") + ";");
			val = BXOptionManager.GetOptionString(iid, "visual_effects" + iid, "Y");
			writer.WriteLine("window.__visual_effects = " + ((val == "N") ? "false" : "true") + ";");

			//-- resource settings
			writer.WriteLine("window.RS_toolbars = {0};", BXOptionManager.GetOptionString(iid, "rs_toolbar_" + iid, "Y") == "Y" ? "true" : "false");
			// Stored format is entries joined by "||", each "name:show,docked,rest".
			// "standard:true,false,0" becomes arToolbarSettings["standard"] = {show: true, docked:
			// false, position: 0}. Everything after the second comma is kept whole as the
			// position.
			String sett = BXOptionManager.GetOptionString(iid, "toolbar_settings_" + iid, "");
			if (!String.IsNullOrEmpty(sett))
			{
				writer.WriteLine("window.arToolbarSettings = {};");
				string[] arSett = sett.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
				if (null != arSett)
				{
					foreach (string tool in arSett)
					{
						string t = tool;
						int index = t.IndexOf(":");
						// Entries missing the colon or either comma are skipped, as are entries
						// with any empty part.
						if (index == -1)
							continue;
						string toolname = t.Substring(0, index);
						t = t.Substring(index + 1);

						index = t.IndexOf(",");
						if (index == -1)
							continue;
						string toolshow = t.Substring(0, index);
						t = t.Substring(index + 1);

						index = t.IndexOf(",");
						if (index == -1)
							continue;
						string tooldocked = t.Substring(0, index);
						t = t.Substring(index + 1);

						if (!string.IsNullOrEmpty(toolname) &&
							!string.IsNullOrEmpty(toolshow) &&
							!string.IsNullOrEmpty(tooldocked) &&
							!string.IsNullOrEmpty(t))
						{
							writer.WriteLine(string.Format("window.arToolbarSettings[\"{0}\"] = {{show: {1}, docked: {2}, position: {3}}};",
								toolname, toolshow, tooldocked, t));
						}
					}
				}
			}
			else
			{
				// With no stored settings the client gets false instead of an object.
				writer.WriteLine("window.arToolbarSettings = false;");
			}

			writer.WriteLine("window.RS_taskbars = {0};", BXOptionManager.GetOptionString(iid, "rs_taskbar_" + iid, "Y") == "Y" ? "true" : "false");
			// With taskbars disabled, stored taskbar settings are not read and an empty object is
			// written.
			if (!EnableTaskBars)
			{
				writer.WriteLine("window.arTaskbarSettings = {};");
			}
			else
			{
				sett = BXOptionManager.GetOptionString(iid, "taskbar_settings_" + iid, "");
				if (!string.IsNullOrEmpty(sett))
				{
					writer.WriteLine("window.arTaskbarSettings = {};");
					string[] arSett = sett.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
					if (null != arSett)
					{
						foreach (string taskbar in arSett)
						{
							string t = taskbar;
							int index = t.IndexOf(":");
							if (index == -1)
								continue;
							string taskbarname = t.Substring(0, index);
							t = t.Substring(index + 1);

							index = t.IndexOf(",");
							if (index == -1)
								continue;
							string taskbarshow = t.Substring(0, index);
							t = t.Substring(index + 1);

							index = t.IndexOf(",");
							if (index == -1)
								continue;
							string taskbardocked = t.Substring(0, index);
							t = t.Substring(index + 1);

							// Whatever show value is stored for this taskbar, it is written as
							// shown.
							if (string.Equals(taskbarname, "ASPXComponentsTaskbar", StringComparison.InvariantCulture)) // Always show this taskbar
								taskbarshow = "true";

							if (!string.IsNullOrEmpty(taskbarname) &&
								!string.IsNullOrEmpty(taskbarshow) &&
								!string.IsNullOrEmpty(taskbardocked) &&
								!string.IsNullOrEmpty(t))
							{
								writer.WriteLine("window.arTaskbarSettings['{0}'] = {{show: {1}, docked: {2}, position: {3}}};",
								taskbarname, string.IsNullOrEmpty(taskbarshow) ? "false" : taskbarshow,
								string.IsNullOrEmpty(taskbardocked) ? "false" : taskbardocked, t);
							}
						}
					}
				}
				else
				{
					writer.WriteLine("window.arTaskbarSettings = false;");
				}
			}

			// Taskbar-set entries use "name:show,width,height". Width and height are quoted, and
			// an empty show becomes false. Unlike the loops above, entries are written even when
			// width or height are empty.
			sett = BXOptionManager.GetOptionString(iid, "taskbarset_settings_" + iid, "");
			if (!string.IsNullOrEmpty(sett))
			{
				writer.WriteLine("window.arTBSetsSettings = {};");
				string[] arSett = sett.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
				if (null != arSett)
				{
					foreach (string taskbarset in arSett)
					{
						string t = taskbarset;
						int index = t.IndexOf(":");
						if (index == -1)
							continue;
						string taskbarsetname = t.Substring(0, index);
						t = t.Substring(index + 1);

						index = t.IndexOf(",");
						if (index == -1)
							continue;
						string taskbarsetshow = t.Substring(0, index);
						t = t.Substring(index + 1);

						index = t.IndexOf(",");
						if (index == -1)
							continue;
						string taskbarsetwidth = t.Substring(0, index);
						t = t.Substring(index + 1);
						writer.WriteLine("window.arTBSetsSettings['{0}'] = {{show: {1}, width: '{2}', height: '{3}'}};",
							taskbarsetname, string.IsNullOrEmpty(taskbarsetshow) ? "false" : taskbarsetshow, taskbarsetwidth, t);
					}
				}
			}
			else
			{
				writer.WriteLine("window.arTBSetsSettings = false;");
			}

			writer.WriteLine("</script>");
		}

		/// <summary>
		/// 
		/// RenderStartModeInitializer is method
		/// This method makes editor to start with current settings.
		/// Method does not work on text type (we don't have start initializer for text mode)
		/// </summary>
		/// <param name="writer">HtmlTextWriter</param>
		protected virtual void RenderStartModeInitializer (HtmlTextWriter writer)
		{
			// Hides the <ID>_object container unless the radio pair exists, Text is unchecked and
			// the checkbox is checked. With no radio element the && yields null, which the next
			// line turns into true.
			if (this.StartModeSelector)
			{
				writer.WriteLine("<script>");
				writer.WriteLine(string.Format("var el = document.getElementById(\"{0}\");", this.ID));
				writer.WriteLine(string.Format("var r1 = document.getElementById(\"{0}\");", this.ID_DT0));
				writer.WriteLine(string.Format("var bEd = (r1 && !r1.checked && document.getElementById(\"{0}usehtmledit\").checked);", this.ID));
				writer.WriteLine("bEd = (bEd==null) ? true : bEd;");
				writer.WriteLine("if (!bEd)");
				writer.WriteLine(string.Format("document.getElementById(\"{0}_object\").style.display = \"none\";", this.ID));
				writer.WriteLine("</script>");
			}
		}

		/// <summary>
		/// RenderSkeleton method
		/// </summary>
		/// @param writer HTML text writer
		protected virtual void RenderSkeleton (HtmlTextWriter writer)
		{
			// Builds the editor frame: <ID>_toolBarSet0 to 3 sit above, left, right and below, and
			// <ID>_taskBarSet0 to 3 do the same around the <ID>_cEditor cell in an inner table.
			// Every side row or cell starts with display:none, and all IDs derive from the control
			// ID.
			StringBuilder sb = new StringBuilder();

			sb.AppendFormat("<table id=\"{0}_object_ev\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" width=\"100%\" height=\"100%\" ><tr><td style=\"vertical-align:top; height:100%;\">", this.ID).AppendLine();
			sb.AppendFormat("<div id=\"{0}_object\" style=\"overflow-x:hidden; overflow-y:hidden;\" >\n", this.ID).AppendLine();
			// The config literal is HTML-encoded so its quotes survive inside the value attribute.
			sb.AppendFormat("<input type=\"hidden\" id=\"{0}_config\" value=\"{1}\">", this.ID, HttpUtility.HtmlEncode(this.GetConfigContent())).AppendLine();
			sb.AppendFormat("<table id=\"{0}_pFrame\" class=\"bxedmainframe\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" height=\"100%\" >", this.ID).AppendLine();
			sb.AppendFormat("<tr style=\"height:0%; display:none;\">", /* ID*/ "");
			sb.AppendFormat("<td id=\"{0}_toolBarSet0\" colspan=\"3\"></td>", this.ID);
			sb.AppendFormat("</tr>", /* ID*/ "").AppendLine();

			sb.AppendFormat("<tr style=\"height:100%\">").AppendLine();
			sb.AppendFormat("<td id=\"{0}_toolBarSet1\" style=\"width:0%; display:none;\">", this.ID);
			sb.AppendFormat("</td>").AppendLine();

			sb.AppendFormat("<td class=\"bxeditorareacontainer\" style=\"width:100%\">", /* ID*/ "").AppendLine();
			sb.AppendFormat("<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"width:100%; height:100%\">", /* ID*/ "").AppendLine();
			sb.AppendFormat("<tr style=\"height:0%; display:none;\">", /* ID*/ "").AppendLine();
			sb.AppendFormat("<td id=\"{0}_taskBarSet0\" colspan=\"3\">", this.ID);
			sb.AppendFormat("</td>", /* ID*/ "").AppendLine();
			sb.AppendFormat("</tr>", /* ID*/ "").AppendLine();

			sb.AppendFormat("<tr style=\"height:100%\">").AppendLine();
			sb.AppendFormat("<td id=\"{0}_taskBarSet1\" style=\"width:0%; display:none;\"></td>", this.ID);
			sb.AppendFormat("<td id=\"{0}_cEditor\" style=\"width:100%\"></td>", this.ID);
			sb.AppendFormat("<td id=\"{0}_taskBarSet2\" style=\"width:0%; display:none;\"></td>", this.ID);
			sb.AppendFormat("</tr>", /* ID*/ "").AppendLine();

			sb.AppendFormat("<tr style=\"height:0%; display:none;\">", /* ID*/ "").AppendLine();
			sb.AppendFormat("<td id=\"{0}_taskBarSet3\" colspan=\"3\"></td>", this.ID);
			sb.AppendFormat("</tr>", /* ID*/ "").AppendLine();
			sb.AppendFormat("</table>", /* ID*/ "").AppendLine();
			sb.AppendFormat("</td>", /* ID*/ "").AppendLine();

			sb.AppendFormat("<td id=\"{0}_toolBarSet2\" style=\"width:0%; display:none;\"></td>", this.ID);
			sb.AppendFormat("</tr>", /* ID*/ "").AppendLine();

			sb.AppendFormat("<tr style=\"display:none;\">", /* ID*/ "").AppendLine();
			sb.AppendFormat("<td id=\"{0}_toolBarSet3\" colspan=\"3\"></td>", this.ID);
			sb.AppendFormat("</tr>", /* ID*/ "").AppendLine();
			sb.AppendFormat("<tr style=\"height:0%\"><td colspan=\"3\"></td></tr>", /* ID*/ "").AppendLine();

			sb.AppendFormat("</table>", /* ID*/ "").AppendLine();

			sb.AppendFormat("</div>", /* ID*/ "").AppendLine();
			sb.AppendFormat("</td></tr></table>", /* ID*/ "").AppendLine();

			writer.WriteLine(sb.ToString());

			// Runs right after the skeleton so the container exists. The switch inputs it reads
			// were already written by RenderSwitch.
			RenderStartModeInitializer(writer);	// Write script initializer

			// Content container
			if (this.FromTextArea)
			{
				// The textarea starts hidden when the visual editor is enabled and starts in HTML
				// mode. In every other mode the text stays visible.
				string displaySetting = UseHTMLEditor && (StartMode == StartModeType.HTMLVisual) ? "display:none;" : "";
				string style = string.Empty;

				// Set style properties
				if (!this.Width.IsEmpty)
					style += "width:" + this.Width.ToString() + ";";
				if (!this.Height.IsEmpty)
					style += "height:" + this.Height.ToString() + ";";

				// With a selector the content goes into a visible textarea named by the ID;
				// without one it goes into a hidden input. In both cases Render has already
				// HTML-encoded _content, so file markup cannot close the element early.
				if (this.StartModeSelector)
					writer.WriteLine("<textarea id=\"{0}\" class=\"typearea\" wrap=\"virtual\" name=\"{0}\" style=\"{1}{3}\">{2}</textarea>",
					this.ID, style, this.Content, displaySetting);
				else
					writer.WriteLine(string.Format("<input type=\"hidden\" name=\"{0}\" id=\"{0}\" value=\"{1}\">", this.ID, this.Content));
			}
			// The per-ID forwarding functions are written before the editor object is constructed
			// below.
			this.SetEditorEventHandlers(writer);

			// JS Part for init
			writer.WriteLine("<script>");
			writer.WriteLine("window.bDotNet = true;");
			writer.WriteLine("window.ar_{0}_toolbars = false;", this.ID);
			// The object literal is wrapped in parentheses so it is parsed as an expression.
			writer.WriteLine("var ar_{0}_config = ({1});", this.ID, this.GetConfigContent());
			WriteDialogsInitializationScript(writer);
			// Expects the dialog collection to hold an entry under "file". Its script names are
			// passed to the client as window._fileDialog.
			writer.WriteLine("window._fileDialog = {JSName:'" + dialogs["file"].JSName + "', ExtraJSName:'" + dialogs["file"].ExtraJSName + "'};" );
			writer.WriteLine("</script>");

			this.RenderJSSettings(writer);

			// The editor object is built immediately only without a selector or when starting in
			// visual mode. Otherwise construction is left to the toggle function written by
			// RenderSwitch.
			if (this.Visible)
			{
				// Wait window
				if (!StartModeSelector || (UseHTMLEditor && (StartMode == StartModeType.HTMLVisual)))
				{
					writer.WriteLine("<DIV id=\"editor_wait_window_{0}\" class = \"waitwindow\"; style=\"position: absolute; left: 45%; top: 40%; z-index: 3000;\">", this.ID);
					writer.WriteLine(HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main","Loading") ?? string.Empty) + "</DIV>");
					// Build object
					writer.WriteLine("<script>");
					writer.WriteLine("if(!document.getElementById)");
					writer.WriteLine("alert(\"NL\");");
					writer.WriteLine("else");
					writer.WriteLine("document.getElementById(\"{0}\").pMainObj = new BXHTMLEditor(\"{0}\");", this.ID);
					writer.WriteLine("</script>");
				}
			}			
		}

		/// <summary>
		/// Emits one if/else-if chain on BXHTMLEditor.prototype, so the last editor rendered on a
		/// page defines ProcessDialogCommand for all of them. Types "file" and "image" give "if
		/// (command == 'file') {...}else if (command == 'image') {...}".
		/// </summary>
		private void WriteDialogsInitializationScript( HtmlTextWriter writer )
		{
			if ( this.DesignMode )
				return;

			writer.WriteLine( "BXHTMLEditor.prototype.ProcessDialogCommand = function(command, obj)", this.ID );
			writer.WriteLine( "{" );
			writer.Indent += 1;

			bool isFirst = true;

			foreach ( string d in dialogs.DialogTypes )
			{
				if ( !isFirst )
					writer.Write( "else " );
				else
					isFirst = false;

				writer.WriteLine ( "if (command == '{0}') {{{1}}}", d, dialogs.CallDialogScript ( d ) );
			}

			writer.WriteLine("};");
		}

		/// <summary>
		/// SetEditorEventHandlers method
		/// </summary>
		/// @param writer HTML text	writer
		protected virtual void SetEditorEventHandlers(HtmlTextWriter writer)
		{
			// Writes per-ID global functions that forward browser events to GLOBAL_pMainObj[ID].
			// OnSubmit swallows errors so a form can still submit when the editor object is
			// missing.
			writer.WriteLine("<script>");
			writer.WriteLine(string.Format("function onContextMenu_{0}(e){{GLOBAL_pMainObj['{0}'].OnContextMenu(e);}}", this.ID));
			writer.WriteLine(string.Format("function onClick_{0}(e){{GLOBAL_pMainObj['{0}'].OnClick(e);}}", this.ID));
			writer.WriteLine(string.Format("function onDblClick_{0}(e){{GLOBAL_pMainObj['{0}'].OnDblClick(e);}}", this.ID));
			writer.WriteLine(string.Format("function onMouseUp_{0}(e){{GLOBAL_pMainObj['{0}'].OnMouseUp(e);}}", this.ID));
			writer.WriteLine(string.Format("function onDragDrop_{0}(e){{GLOBAL_pMainObj['{0}'].OnDragDrop(e);}}", this.ID));
			writer.WriteLine(string.Format("function onKeyPress_{0}(e){{GLOBAL_pMainObj['{0}'].OnKeyPress(e);}}", this.ID));
			writer.WriteLine(string.Format("function onKeyDown_{0}(e){{GLOBAL_pMainObj['{0}'].OnKeyDown(e);}}", this.ID));
			writer.WriteLine(string.Format("function onPaste_{0}(e){{GLOBAL_pMainObj['{0}'].OnPaste(e);}}", this.ID));
			writer.WriteLine(string.Format("function OnSubmit_{0}(e){{try{{GLOBAL_pMainObj['{0}'].onSubmit(e);}}catch(e){{}}}}", this.ID));
			writer.WriteLine(string.Format("function OnDispatcherEvent_pDocument_{0}(e){{pBXEventDispatcher.OnEvent(GLOBAL_pMainObj['{0}'].pDocument, e);}}", this.ID));
			writer.WriteLine(string.Format("function OnDispatcherEvent_pEditorDocument_{0}(e){{pBXEventDispatcher.OnEvent(GLOBAL_pMainObj['{0}'].pEditorDocument, e);}}", this.ID));
			writer.WriteLine("</script>");
		}

		/// <summary>
		/// OnInit method
		/// </summary>
		/// @param e event argument
		protected override void OnInit(EventArgs e)
		{
			// The dialog collection is added as a child control so it takes part in the page
			// lifecycle. It receives the modal-dialog flags here, so those must already be set, as
			// declarative attributes are.
			base.OnInit(e);
			if (!this.DesignMode)
			{
				dialogs = new BXWebEditorDialogCollection();
				dialogs = new BXWebEditorDialogCollection(mRunningUnderModalDialog, mEnableChildDialogsSelfdestrurctionOnModalDialogClose);
				dialogs.ID = "dialogs";
				this.Controls.Add( this.dialogs );
			}
		}

		/// <summary>
		/// OnLoad method
		/// </summary>
		/// @param e event argument
		protected override void OnLoad (EventArgs e)
		{
			// Path comes from the "path" request parameter only when markup or code has not set
			// it.
			base.OnLoad (e);

			// Only standart VS.NET control renderization
			if (this.DesignMode)
				return;

			if ( String.IsNullOrEmpty( this.Path ) && !String.IsNullOrEmpty( this.Page.Request.Params[ "path" ] ) )
				this.Path = this.Page.Request.Params[ "path" ];

			this.LoadTemplatesDef();
		}

		/// <summary>
		/// Read in OnInit for the dialog collection and in RenderIncludeScripts for the client's
		/// lightMode flag.
		/// </summary>
		protected bool mRunningUnderModalDialog = false;

		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Visible ) ]
		[PersistenceMode( PersistenceMode.Attribute )]
		public bool RunningUnderModalDialog
		{
			set
			{
				this.mRunningUnderModalDialog = value;
			}
			get
			{ 
				return this.mRunningUnderModalDialog;
			}
		} // end-of-Property-RunningUnderModalDialog

		/// <summary>
		/// Handed to the dialog collection in OnInit, so changing it later has no effect on the
		/// dialogs.
		/// </summary>
		protected bool mEnableChildDialogsSelfdestrurctionOnModalDialogClose = false;

		/// <summary>
		/// EnableChildDialogsSelfdestrurctionOnModalDialogClose
		/// </summary>
		[ PersistenceMode( PersistenceMode.Attribute ) ]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Visible )]
		public bool EnableChildDialogsSelfdestrurctionOnModalDialogClose
		{
			set
			{
				this.mEnableChildDialogsSelfdestrurctionOnModalDialogClose = value;
			}
			get
			{ 
				return this.mEnableChildDialogsSelfdestrurctionOnModalDialogClose;
			}
		} // end-of-Property-EnableChildDialogsSelfdestrurctionOnModalDialogClose

		/// <summary>
		/// InstallExecutionContent method
		/// </summary>
		protected virtual void InstallExecutionContext ()
		{
			// Saves the page's virtual path in _unemulateAPPRVP and swaps in Path.
			// UninstallExecutionContext restores it, so the two calls must be paired. With an
			// empty Path nothing is saved, and the later restore does nothing.
			if ( !string.IsNullOrEmpty( Path ) )
			{
				// Install execution context - Try
				try {
					// For get path
					this._unemulateAPPRVP = Page.AppRelativeVirtualPath;
					Page.AppRelativeVirtualPath = this.Path;
				} catch {}
			}
		}
		
		/// <summary>
		/// UninstallExecutionContent method
		/// </summary>
		protected virtual void UninstallExecutionContext ()
		{
			// Restore execution context - Try
			if ( !string.IsNullOrEmpty( this._unemulateAPPRVP ) )
			{
				// For get path
				try {
					// Clearing the saved value makes a second restore a no-op.
					Page.AppRelativeVirtualPath = _unemulateAPPRVP;
					this._unemulateAPPRVP = string.Empty;
				} catch {}
			}
		}

		/// <summary>
		/// LoadContent method
		/// </summary>
		protected virtual void LoadContent()
		{
			// Any exception is logged and ends processing at that point, so ContentType may
			// already have changed while later steps, such as master parsing, did not run.
			try
			{
				if (AutoLoadContent)
				{
					// A null ContentEncoding falls back to the configured default encoding.
					_content = BXSecureIO.FileReadAllText(Path, this._encoding != null ? this._encoding : BXConfigurationUtility.DefaultEncoding);
				}

				// Autodetection page type
				if ( _content != null && this.ContentType == VEMode.AspxAlone && this.AutoDetectContent && _content != null && _content.Substring( 0, Math.Min( 512, _content.Length ) ).IndexOf( "MasterPageFile=" ) > -1 )
					this.ContentType = VEMode.MasterContent;

				// with HTML content it could happen that something with VE breaks, treat it as aspx if error is generated when parsing
				Dictionary<string, string> ccp;
				// Together with the preceding check, which looks for "MasterPageFile=" in the
				// first 512 characters, this promotes an AspxAlone page to MasterContent whenever
				// placeholder IDs are found in it.
				if ( this.ContentType == VEMode.AspxAlone && this.AutoDetectCalcErrorTestingAA )
				{
					ccp = BXParser.ParseContentPlaceHoldersID( this._content );
					if ( ccp != null && ccp.Count > 0 )
						this.ContentType = VEMode.MasterContent;
				}

				// Get master page for the content
				string masterPath = null;
				string masterContent = null;

				// The Page directive attributes are parsed even when they are not needed; only
				// MasterPageFile is used below.
				Dictionary<string, string> pageParams = BXParser.ParseSpecifiedHeader("Page", _content);

				if (ContentType == VEMode.MasterContent)
				{
					// An empty TemplateId becomes ".default" before the site template path is
					// resolved.
					if (String.IsNullOrEmpty(this.TemplateId))
						TemplateId = ".default";

					masterPath = BXSite.GetTemplatePath(TemplateId);

					// The page's own MasterPageFile overrides the template master unless the page
					// was recognized as a BXPublicPage.
					if (!this.byPublicPage && pageParams.ContainsKey("MasterPageFile"))
						masterPath = pageParams["MasterPageFile"];

					if (!String.IsNullOrEmpty(masterPath))
					{
						masterContent = BXSecureIO.FileReadAllText(masterPath);
						string mainPlaceholder = BXWebEditor.Options.MainContentPlaceholder;
						// Sorting puts the main placeholder first and orders the rest
						// case-insensitively. With main "Main", the list ["Side", "main",
						// "Footer"] becomes ["main", "Footer", "Side"].
						this.aspxContent = BXParser.ParseContentPlaceHolders(masterContent);

						// Sorting content's cph
						this.aspxContent.Sort(delegate(string a, string b)
						{
							if (String.Equals(a, mainPlaceholder, StringComparison.InvariantCultureIgnoreCase))
								return -1;
							if (String.Equals(b, mainPlaceholder, StringComparison.InvariantCultureIgnoreCase))
								return 1;
							return String.Compare(a, b, true);
						});

						// Process css for template page
						string mtCSSPath = BXSiteTemplateApi.GetTemplateStyle(masterPath);
						if (!String.IsNullOrEmpty(mtCSSPath))
						{
							string mtCSS = BXSecureIO.FileReadAllText(mtCSSPath);
							if (!String.IsNullOrEmpty(mtCSS))
								this.templateStyles.Add(mtCSS);
						}
					}
				}

				this._masterPath = masterPath;
			} catch (Exception ex) {
				BXLogService.Error("VE: failed Load Content processing.\r\n" + BXLogService.ExceptionResponseText(ex));
			}
		}

		private bool isMasterPage
		{
			get
			{
				return ContentType == VEMode.MasterPage;
			}
		}

		/// <summary>
		/// LoadTemplatesDef method
		/// </summary>
		protected virtual void LoadTemplatesDef()
		{
			// A non-empty site list replaces the default seed; a null or empty list leaves it in
			// place. Each site template is added once, using the ID as both name and value, and
			// IDs that differ only in case are treated as duplicates.
			string[] templates = BXSite.GetTemplateList();
			if (templates != null && templates.Length > 0)
				Templates.Clear();

			if (templates != null)
			{
				for (int i = 0; i < templates.Length; i++)
				{
					int j = 0;
					for ( ; j < Templates.Count; j++)
						if (Templates[j].Value.Equals(templates[i], StringComparison.OrdinalIgnoreCase))
							break;
					// j reaches Count only when the inner loop found no case-insensitive match.
					if (j >= Templates.Count || !Templates[j].Value.Equals(templates[i], StringComparison.OrdinalIgnoreCase))
						Templates.Add(new BXWebEditorTemplate(templates[i], templates[i]));
				}
			}
		}

		/// <summary>
		/// RunStartCommand method
		/// </summary>
		/// @return BXCommand
		protected virtual BXCommand RunStartCommand()
		{
			// Builds a BXCommand named "OnIncludeHTMLEditorScript", adds the page as its "Page"
			// parameter and sends it with this control as sender. Only the first editor in a
			// request reaches this call.
			return new BXCommand("OnIncludeHTMLEditorScript").AddP("Page", this.Page).Send( this );
		}

		/// <summary>
		/// OnPreRender method
		/// </summary>
		/// @param e event argument
		protected override void OnPreRender (EventArgs e)
		{
			base.OnPreRender (e);

			// Only standart VS.NET control renderization
			if (this.DesignMode)
				return;

			// Registering guarantees that LoadPostData runs on the next postback even though the
			// posted field is named by ID rather than UniqueID.
			if (this.Page != null)
				this.Page.RegisterRequiresPostBack(this);

			// Init switch names
			this.InitSwitchNames();

			if (!String.IsNullOrEmpty(this.Path))
			{
				// The site is matched by Path and request host. Site is replaced only on a match,
				// while TemplateId is looked up either way.
				BXSite site = BXSite.GetCurrentSite( this.Path, this.Page.Request.Url.Host );
				if ( site != null )
					Site = site.Id;
				TemplateId = ( site != null ? BXSite.GetTemplate( Path, site, HttpContext.Current ) : BXSite.GetTemplate( Path, this.Page.Request.Url.Host, HttpContext.Current ) );

				// Detection by extension: .master becomes MasterPage, .aspx becomes AspxAlone, and
				// .ascx becomes Control. Any other extension keeps the current ContentType.
				if ( AutoDetectContent )
				{
					// Determine page type by AppRelativeVirtualPath
					if ( Path.EndsWith( ".master", StringComparison.InvariantCultureIgnoreCase ) )
					{
						// Template/master page content
						ContentType = VEMode.MasterPage;
					}
					else if ( Path.EndsWith( ".aspx", StringComparison.InvariantCultureIgnoreCase ) )
					{
						ContentType = VEMode.AspxAlone;
						// Special for aspx page
						try
						{
							// Compiles and instantiates the page. If it is a BXPublicPage, it is
							// treated as master content and disposed at once. A compile failure or
							// cast failure lands in the catch and leaves AspxAlone.
							BXPublicPage pg = ( BXPublicPage ) BuildManager.CreateInstanceFromVirtualPath( Path, typeof( BXPublicPage ) );
							if ( pg != null )
							{
								ContentType = VEMode.MasterContent;
								byPublicPage = true;
								pg.Dispose();
							}
							pg = null;
						}
						catch
						{
							autoCalcErrorTestingAA = true;
						}
					}
					else if ( Path.EndsWith( ".ascx", StringComparison.InvariantCultureIgnoreCase ) )
					{
						ContentType = VEMode.Control;
					}
				}
				// Content is read and master data parsed only when Path is set. Without a Path,
				// _content comes only from the Content property or the postback.
				this.LoadContent();
			}

			// Adds a form submit statement that calls the generated OnSubmit_<ID> function,
			// wrapped in try/catch.
			if (this.Page != null)
				ScriptManager.RegisterOnSubmitStatement(this, GetType (), string.Format("OnSubmit_{0}", this.ID), string.Format("try{{ OnSubmit_{0}(null); }}catch(e){{}}", this.ID));
		}

		/// <summary>
		/// Render method
		/// </summary>
		/// @param writer HTML text writer
		protected override void Render (HtmlTextWriter writer)
		{
			if (this.DesignMode)
			{
				this.RenderDesignStub(writer);
				return;
			}

			// Dialog markup is written before any editor script.
			dialogs.RenderControl( writer );

			// Encodes _content in place, so after Render the Content property returns the
			// HTML-encoded text.
			if (!String.IsNullOrEmpty(_content))
				_content = HttpUtility.HtmlEncode(_content);

			// Order matters: includes and globals come first, then relPath and taskbar flags, then
			// the switch, whose inputs the skeleton's scripts read.
			this.RenderIncludeScripts(writer);

			this.RenderScriptAfterScriptsIncluded(writer);

			this.RenderToolbarsInit(writer);

			this.RenderSwitch(writer);

			this.RenderSkeleton(writer);
		}
		#endregion


		#region Implementation of IPostBackDataHandler and IPostBackEventHandler
		/// <summary>
		/// Null means LoadContent uses the configured default encoding.
		/// </summary>
		private Encoding _encoding = null;

		/// <summary>
		/// ContentEncoding
		/// </summary>
		public Encoding ContentEncoding
		{
			set
			{
				this._encoding = value;
			}
			get
			{ 
				return this._encoding;
			}
		} // end-of-Property-ContentEncoding

		/// <summary>
		/// OnPostbackContentLoaded
		/// @param value o event argument
		/// </summary>
		protected virtual void OnPostbackContentLoaded(EventArgs e)
		{
			// Check if attached any delegate
			if (this._PostbackContentLoaded != null )
				this._PostbackContentLoaded (this, e);
		}

		/// <summary>
		/// LoadPostData method
		/// Tries to get content from client's request and assigns them to 
		/// corresponding properties
		/// </summary>
		/// @param postDataKey string value
		/// @param postCollection NameValueCollection value
		/// @return bool
		public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			// The key is replaced by the control ID because the textarea or hidden input is named
			// by ID. The switch names are rebuilt from the same key.
			if ( !String.IsNullOrEmpty( this.ID ) )
				postDataKey = this.ID;

			// Init switch names
			this.InitSwitchNames(postDataKey);

			string sUsehtmledit = string.Empty;	// check if html editing is switched on
			string sUsehtml = string.Empty;		// check if html is checked (plain text if not)
			// An unchecked checkbox or absent radio posts nothing. A postback without switch
			// fields therefore sets UseHTMLEditor to false and StartMode to PlainText.
			if (postCollection[this.ID_IHE] != null)
				sUsehtmledit = postCollection[this.ID_IHE].ToLowerInvariant ();
			if (postCollection[this.NAME_DT0] != null)
				sUsehtml = postCollection[this.NAME_DT0].ToLowerInvariant ();

			// note 'on' !
			this.UseHTMLEditor	= (sUsehtmledit=="on");
			this.StartMode		= (sUsehtml=="html") ? StartModeType.HTMLVisual : StartModeType.PlainText;
			
			// Posted content replaces _content and turns off AutoLoadContent, so OnPreRender's
			// LoadContent keeps the posted text. Returning true on every call means
			// RaisePostDataChangedEvent runs on every postback.
			if (postCollection[postDataKey]!= null)
			{
				this._content = postCollection[postDataKey];
				this.AutoLoadContent = false;
			}
			
			return true;
		}

		/// <summary>
		/// RaisePostDataChangedEvent method
		/// </summary>
		public virtual void RaisePostDataChangedEvent()
		{
			// Because LoadPostData always returns true, PostbackContentLoaded fires on each
			// postback, whether or not the content changed.
			this.OnPostbackContentLoaded(EventArgs.Empty);
		}

		/// <summary>
		/// RaisePostBackEvent method
		/// </summary>
		/// @param eventArgument string value
		public virtual void RaisePostBackEvent(string eventArgument)
		{
			// Parses "button=save&anurl=/a/b" into {button: save, anurl: /a/b}. An "&" is appended
			// so the last pair is also cut off by IndexOf. Pairs without exactly one "=" are
			// dropped, and keys are lowercased in this branch.
			Dictionary<string, string> ej = new Dictionary<string, string>();

			//eventArgument - button=testcommand&button=test&anurl=/xxx/mmm/index.php
			if (eventArgument.IndexOf("&") != -1)
			{
				eventArgument += "&";
				int ind;
				while ((ind = eventArgument.IndexOf("&")) > -1)
				{
					string ev = eventArgument.Substring(0, ind);
					string[] evv = ev.Split(new char[] { '=' });
					if (evv != null && evv.Length == 2)
						if (!ej.ContainsKey(evv[0]))
							ej.Add(evv[0].ToLowerInvariant(), evv[1]);
					eventArgument = eventArgument.Substring(ind + 1);
				}
			}
			else
			{
				// A single pair is stored as written, so its key keeps its case.
				string[] evv = eventArgument.Split(new char[] { '=' });
				if (evv != null && evv.Length == 2)
					ej.Add(evv[0], evv[1]);
			}

			HandleEvent(ej);
		}

		/// <summary>
		/// HandleEvent method
		/// Raises Click
		/// </summary>
		/// @param start Dictionary value
		public virtual void HandleEvent(Dictionary<string, string> start)
		{
			// Fires ButtonClick only when the "button" value is non-empty and handlers are
			// attached. The whole dictionary travels as the command argument.
			string commandName = string.Empty;

			if (start.ContainsKey("button"))
				commandName = start["button"];

			// Raise Click Event
			if (!string.IsNullOrEmpty(commandName) && this._ButtonClick != null )
			{
				CommandEventArgs _ce = new CommandEventArgs(commandName, start);
				this._ButtonClick( this, _ce );
			}
		}

		#region Explicit interface implementation of Methods
		/// <summary>
		/// LoadPostData method
		/// Explicit interface implementation of LoadPostData method.
		/// </summary>
		/// @param postDataKey string value
		/// @param postCollection NameValueCollection value
		/// <returns>bool</returns>
		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			// The explicit interface members forward to the public virtual methods, so subclasses
			// override those instead.
			return LoadPostData(postDataKey, postCollection);
		}

		/// <summary>
		/// RaisePostDataChangedEvent method
		/// Explicit interface implementation of RaisePostDataChangedEvent method.
		/// </summary>
		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
			RaisePostDataChangedEvent();
		}

		/// <summary>
		/// RaisePostBackEvent method
		/// Explicit interface implementation of RaisePostBackEvent method.
		/// </summary>
		/// @param eventArgument string value
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			RaisePostBackEvent(eventArgument);
		}
		#endregion
		#endregion
	}
}
