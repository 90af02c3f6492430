/*
 * Renders page content as a popup dialog driven by the client-side jsPopup script. ConstructData
 * fills a BXDialogData: subclasses and OnPopulateData subscribers add sections, and then the
 * button set is put in the ButtonPanel section. Render points any forms in the Content section at
 * a hidden iframe, hands the data to the renderer (a BXDialogRendererJson unless _renderer is
 * already set), and then writes a script that sets popup size and style options. Button clicks
 * come back as postbacks: RaisePostBackEvent maps the argument to a button entry and raises
 * ButtonClick. When Render wraps a plain writer, the writer's events go to OnHeaderReady,
 * OnFormAttributeWriting and OnRawScriptWriting, which add the theme script and rewrite the form
 * id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Configuration;

namespace Nordenex.UI
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.Design;
	using System.ComponentModel.Design;
	using Nordenex.Services.Js;
	using Nordenex.Configuration;

	public class BXPageAsDialogBaseAdapter : Control, IPostBackEventHandler
	{
		/// <summary>
		/// Matches an opening form tag in raw markup and captures the text between "form" and
		/// "&gt;" as the attrs group. It is used both to detect form literals and to rewrite them
		/// with a target.
		/// </summary>
		protected static readonly Regex srFormLiteralRx = new Regex(@"\<\s*form\s*(?<attrs>[^>]*)\s*\>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

		public delegate void PopulateDataEventHandler(BXPageAsDialogBaseAdapter sender, BXPageAsDialogBaseAdapter.PopulateDataEventArgs args);

		#region Public EventArgs
		/// <summary>
		/// Carries the dialog data being filled to OnPopulateData subscribers. The constructor
		/// rejects null, so handlers can read Data without checking it.
		/// </summary>
		public class PopulateDataEventArgs : EventArgs
		{
			private BXDialogData mData;

			public PopulateDataEventArgs(BXDialogData data)
			{
				if (data == null)
					throw new ArgumentNullException("data");

				this.mData = data;
			}
			
			public BXDialogData Data { get { return this.mData; } }
		}
		#endregion

		#region Fields
		private PopulateDataEventHandler _populateData;
		protected BXPageAsDialogButtonSet mButtonSet;
		protected bool mUseStandardStyles;
		/// <summary>
		/// Nullable, so an unset value can be told apart from false. Enabled reports false until it
		/// is set, so by default Render outputs nothing.
		/// </summary>
		protected bool? mEnabled = null;
		protected string mValidationGroup = string.Empty;
		protected BXDialogSettings mSettings = new BXDialogSettings();
		protected string mContentWrapperCssClass = string.Empty;
		private EventHandler<BXPageAsDialogButtonClickEventArgs> _buttonClick;
		/// <summary>
		/// Set while Render runs, so a repeated or nested Render call during the same pass returns
		/// without output.
		/// </summary>
		protected bool mIsRenderingStarted = false;
		protected BXDialogRendererBase _renderer;
		protected BXPageHeadItemsCollection headItems = null;
		#endregion

		protected BXPageAsDialogBaseAdapter() : base()
		{ }

		#region Properties
		public virtual bool Enabled
		{
			get { return this.mEnabled == null ? false : this.mEnabled.GetValueOrDefault(); }
			set { this.mEnabled = value; }
		}

		public string ValidationGroup
		{
			get { return this.mValidationGroup; }
			set { this.mValidationGroup = value; }
		}
		#endregion

		#region Events
		public event PopulateDataEventHandler OnPopulateData
		{
			// Synchronized accessors lock on the instance while handlers are combined or removed.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this._populateData += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this._populateData -= value; }
		}
		#endregion

		#region Button Behavior
		/// <summary>
		/// Created on first access with the SaveCancel layout. The layout, button text and
		/// disabled-state members all work on this one instance.
		/// </summary>
		protected BXPageAsDialogButtonSet ButtonSet
		{
			get
			{
				if (this.mButtonSet == null)
				{
					this.mButtonSet = new BXPageAsDialogButtonSet(this, BXPageAsDialogButtonSetLayout.SaveCancel);
				}

				return this.mButtonSet;
			}
		}

		/// <summary>
		/// Assigning the current layout does nothing. A layout rejected by
		/// IsButtonSetLayoutSupported throws NotSupportedException before anything changes.
		/// OnButtonSetLayoutChange runs only after an actual change.
		/// </summary>
		public BXPageAsDialogButtonSetLayout ButonSetLayout
		{
			get { return this.ButtonSet.Layout;}
			set
			{
				if (this.ButtonSet.Layout == value)
					return;
				if (!this.IsButtonSetLayoutSupported(value))
					throw new NotSupportedException(string.Format("'{0}' is not supported in current context!", Enum.GetName(typeof(BXPageAsDialogButtonSetLayout), value)));

				this.ButtonSet.Layout = value;
				this.OnButtonSetLayoutChange();
			}
		}

		public void SetAllButtonsDisabled(bool disabled)
		{
			this.ButtonSet.SetAllButtonsDisabled(disabled);
		}

		public void SetButtonDisabled(BXPageAsDialogButtonEntry type, bool disabled)
		{
			this.ButtonSet.SetButtonDisabled(type, disabled);
		}

		public string GetButtonText(BXPageAsDialogButtonEntry entry)
		{
			return this.ButtonSet.GetButtonText(entry);
		}

		public void SetButtonText(BXPageAsDialogButtonEntry entry, string text)
		{
			this.ButtonSet.SetButtonText(entry, text);
		}

		/// <summary>
		/// The base accepts every layout; subclasses can override this to restrict ButonSetLayout.
		/// </summary>
		protected virtual bool IsButtonSetLayoutSupported(BXPageAsDialogButtonSetLayout layout)
		{
			return true;
		}

		protected virtual void OnButtonSetLayoutChange()
		{ }

		/// <summary>
		/// Occurs when user click button to close dialog window.
		/// </summary>
		public event EventHandler<BXPageAsDialogButtonClickEventArgs> ButtonClick
		{
			add { this._buttonClick += value; }
			remove { this._buttonClick -= value; }
		}

		/// <summary>
		/// The base ignores the entry and checks only whether any ButtonClick handler is attached;
		/// subclasses may decide per button.
		/// </summary>
		protected virtual bool IsButtonClickHandlerDefined(BXPageAsDialogButtonEntry buttonEntry)
		{
			return this._buttonClick != null;
		}

		/// <summary>
		/// With no handler, the button script just closes the dialog. Otherwise it is a postback to
		/// this control whose argument is the entry name, which RaisePostBackEvent parses.
		/// </summary>
		public string GetClientScript(BXPageAsDialogButtonEntry buttonEntry)
		{
			if (!this.IsButtonClickHandlerDefined(buttonEntry))
				return BXPageAsDialogHelper.ClientScriptCloseDialog;

			ClientScriptManager csm = this.Page != null ? this.Page.ClientScript : null;
			if (csm == null)
				throw new InvalidOperationException("Could not found ClientScriptManager!");

			// The argument is the enum name, e.g. "Save". Passing true registers the postback for
			// event validation.
			string code = csm.GetPostBackEventReference(this, Enum.GetName(typeof(BXPageAsDialogButtonEntry), buttonEntry), true);
			string beforeCode = string.Empty;
			// Only Save, Yes and Continue validate first. With ValidationGroup "g1", a Save button
			// gets the Page_ClientValidate("g1") check before the postback call and returns false
			// without posting if validation fails. The typeof guard skips validation when no
			// validator script is on the page.
			if (!string.IsNullOrEmpty(this.mValidationGroup))
			{
				switch (buttonEntry)
				{
					case BXPageAsDialogButtonEntry.Save:
					case BXPageAsDialogButtonEntry.Yes:
					case BXPageAsDialogButtonEntry.Continue:
						{
							beforeCode
								= string.Format(@"if(typeof(Page_ClientValidate)==""function""){{ if(!Page_ClientValidate(""{0}"")){{return false;}} }}",
								this.mValidationGroup);
						}
						break;
				}
			}

			return string.IsNullOrEmpty(beforeCode) ? code : string.Format("{0} {1}", beforeCode, code);
		}

		/// <summary>
		/// Compares the argument case-insensitively with each entry name, so "save" and "Save" both
		/// map to Save. An empty argument is ignored; any other unrecognised value throws
		/// InvalidOperationException.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{

			if (string.IsNullOrEmpty(eventArgument))
				return;

			BXPageAsDialogButtonEntry? type = null;

			if (string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Save), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				type = BXPageAsDialogButtonEntry.Save;
			}
			else if (string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Cancel), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				type = BXPageAsDialogButtonEntry.Cancel;
			}
			else if (string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Yes), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				type = BXPageAsDialogButtonEntry.Yes;
			}
			else if (string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.No), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				type = BXPageAsDialogButtonEntry.No;
			}
			else if (string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Done), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				type = BXPageAsDialogButtonEntry.Done;
			}
			else if (string.Compare(Enum.GetName(typeof(BXPageAsDialogButtonEntry), BXPageAsDialogButtonEntry.Continue), eventArgument, StringComparison.OrdinalIgnoreCase) == 0)
			{
				type = BXPageAsDialogButtonEntry.Continue;
			}

			if (type == null)
				throw new InvalidOperationException(string.Format("'{0}' is unknown command ", eventArgument));

			this.RaiseButtonClickEvent(type.Value);


		}

		/// <summary>
		/// Raises ButtonClick only when a handler is attached. Subclasses can override this to
		/// handle entries themselves.
		/// </summary>
		protected virtual void RaiseButtonClickEvent(BXPageAsDialogButtonEntry buttonEntry)
		{
			if (this._buttonClick != null)
			{
				this._buttonClick(this, new BXPageAsDialogButtonClickEventArgs(buttonEntry));
			}
		}
		#endregion

		#region Rendering

		public BXDialogSettings Settings { get { return this.mSettings; } }
		public bool IsRenderingStarted { get { return this.mIsRenderingStarted; } }
		/// <summary>
		/// Subclasses can assign _renderer before first use to replace the default JSON renderer.
		/// </summary>
		protected BXDialogRendererBase Renderer
		{
			get
			{
				if (this._renderer == null)
				{
					this._renderer = new BXDialogRendererJson(this);
				}

				return this._renderer;
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Requesting these references makes the page register its postback script; the
			// returned strings are discarded.
			this.Page.ClientScript.GetPostBackEventReference(this, "save");
			this.Page.ClientScript.GetPostBackEventReference(this, "cancel");
		}

		/// <summary>
		/// Output happens only outside design mode, when Enabled is true, when no render is already
		/// under way, and when ConstructData yields at least one section. A writer that is not
		/// already a BXTextWriter is wrapped through CreateWriter so that its header,
		/// form-attribute and script events fire.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (this.DesignMode)
				return;

			if (!this.Enabled)
				return;
			if (this.mIsRenderingStarted)
				return;

			// Set before ConstructData, so populate handlers that call Render again see a render
			// already in progress.
			this.mIsRenderingStarted = true;
			BXDialogData data = this.ConstructData();
			if (!data.HasSections)
				return;

			if (writer == null)
				throw new ArgumentNullException("writer");

			bool isWriterObgectCreated = false;
			BXTextWriter bxtw = writer as BXTextWriter;
			if (bxtw == null)
			{
				bxtw = this.CreateWriter(writer) as BXTextWriter;
				isWriterObgectCreated = true;
			}
			

			try
			{
				this.OnBeforeRender(bxtw);

				// Handle forms in content section
				BXDialogSectionData contentSection = data.GetSection(BXDialogSectionType.Content);
				if (contentSection != null)
				{
					// Forms in the content are pointed at a hidden iframe so that a submit does
					// not navigate the page hosting the dialog. The iframe goes into the Frames
					// section, and its onload tells jsPopup that the post finished.
					Control[] forms = FindFormsInSection(contentSection);
					int formsCount = forms == null ? 0 : forms.Length;
					if (formsCount > 0)
					{
						string targetFrameIdName = "bx_dialog_form_target";
						HtmlGenericControl dummi = new HtmlGenericControl("iframe");
						dummi.Attributes.Add("id", targetFrameIdName);
						dummi.Attributes.Add("name", targetFrameIdName);
						dummi.Attributes.Add("style", "display:none; width:0px; height:0px;");
						dummi.Attributes.Add("src", string.Format("{0}", VirtualPathUtility.ToAbsolute("~/nordenex/reconnect.aspx")));
						dummi.Attributes.Add("onload", "if(typeof(window['jsPopup']) != 'undefined') jsPopup.HandlePostCompletion();");
						data.CreateSectionIfNeed(BXDialogSectionType.Frames).CreateItemFromControl(dummi);

						HtmlForm frm = null;
						LiteralControl lc = null;
						Control c = null;
						for (int i = 0; i < formsCount; i++)
						{
							c = forms[i];
							// An HtmlForm keeps any target it already has; only an empty target is
							// set to the iframe name.
							if ((frm = c as HtmlForm) != null)
							{
								if (string.IsNullOrEmpty(frm.Target))
									frm.Target = targetFrameIdName;
							}
							else if ((lc = c as LiteralControl) != null)
							{
								// An opening form tag whose attribute text contains "target"
								// anywhere is kept as is; any other tag is rebuilt with the iframe
								// name appended. For example, "<form method=post>" gives attrs
								// "method=post", and the last character is not a space, so a space
								// is added and the result is "<form method=post
								// target=bx_dialog_form_target>".
								lc.Text = srFormLiteralRx.Replace(lc.Text, delegate(Match match)
								{
									string rawOldAttrs = match.Groups["attrs"].Value;
									if (rawOldAttrs.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0)
										return match.Value; // original value

									// ... or build new tag
									StringBuilder sb = new StringBuilder("<form ");
									sb.Append(rawOldAttrs);

									if (sb.Length > 0)
									{
										if (sb[sb.Length - 1] != ' ')
											sb.Append(' ');

										sb.AppendFormat("target={0}", targetFrameIdName);
									}

									sb.Append(">");

									return sb.ToString();
								});
							}
							else
							{
								// FindFormsInContainer adds only HtmlForm and LiteralControl
								// items, so any other type here throws.
								throw new InvalidOperationException(string.Format("Unknown control for form presentation: '{0}'!", c.ToString()));
							}

						}
					}
				}

				#region Rendering data
				// The renderer writes the populated sections, including the Frames iframe and the
				// button panel, before the settings script below.
				BXDialogRendererBase renderer = this.Renderer;
				renderer.Data = data;
				renderer.Render(bxtw);
				#endregion

				#region System calls
				HttpContext context = HttpContext.Current;
				if (context == null)
					throw new InvalidOperationException("Could not find current HttpContext!");
				
				// Stored sizes are read from the "jsPopup" profile option under a key built from
				// the request file path, so each page has its own entry. Merge combines that entry
				// with Settings to give the values written below.
				string key = context.Request.FilePath;

				BXProfileValue size = BXProfileManager<BXProfileValue>.GetOption("jsPopup", string.Format("size_{0}", key), null);
				BXDialogSettings initialSettings = this.mSettings.Merge(size);

				// The script, marked bxrunfirst, acts only when jsPopup and its arParams object
				// exist. Each size is written only when it is set and non-negative, and resize
				// defaults to true when unset.
				bxtw.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
				bxtw.AddAttribute("language", "javascript");
				bxtw.AddAttribute("bxrunfirst", "true");
				bxtw.RenderBeginTag(HtmlTextWriterTag.Script);

				bxtw.WriteLine("if(typeof(window['jsPopup']) == 'object' && typeof(jsPopup.arParams) == 'object'){");
				if (initialSettings.MinWidth.HasValue && initialSettings.MinWidth.Value >= 0)
					bxtw.WriteLine(string.Format("\tjsPopup.arParams['min_width']={0};", initialSettings.MinWidth.Value));
				if (initialSettings.MinHeight.HasValue &&initialSettings.MinHeight.Value >= 0)
					bxtw.WriteLine(string.Format("\tjsPopup.arParams['min_height']={0};", initialSettings.MinHeight.Value));

				if (initialSettings.Width.HasValue && initialSettings.Width.Value >=0)
					bxtw.WriteLine(string.Format("\tjsPopup.arParams['width']={0};", initialSettings.Width.Value));
				if (initialSettings.Height.HasValue && initialSettings.Height.Value >=0)
					bxtw.WriteLine(string.Format("\tjsPopup.arParams['height']={0};", initialSettings.Height.Value));

					bxtw.WriteLine(string.Format("\tjsPopup.arParams['resize']={0};", ( initialSettings.Resizeable ?? true).ToString().ToLowerInvariant()));
				// UseStandardStyles is always written as true or false; the custom wrapper class
				// is passed only when it is non-empty.
				bxtw.WriteLine(string.Format("jsPopup.UseStandardStyles({0});", this.UseStandardStyles.ToString().ToLowerInvariant()));
				if (!string.IsNullOrEmpty(this.mContentWrapperCssClass))
					bxtw.WriteLine(string.Format("jsPopup.UseCustomContentWrapperStyle(\"{0}\");", this.mContentWrapperCssClass));
				bxtw.WriteLine(@"};");
				bxtw.RenderEndTag();
				#endregion
				
				this.OnAfterRender(bxtw);

			}
			finally
			{
				// Only a wrapper created above is closed; a BXTextWriter passed in by the caller
				// stays open.
				if (isWriterObgectCreated)
					bxtw.Close();
			}

			// Cleared only after a completed render, so the control can render again later.
			this.mIsRenderingStarted = false;
		}

		protected virtual void OnBeforeRender(BXTextWriter writer)
		{ }

		protected virtual void OnAfterRender(BXTextWriter writer)
		{ }

		/// <summary>
		/// Wraps the writer in a BXTextWriter and routes its HeaderReady, FormAttributeWriting and
		/// RawScriptWriting events to this control's handlers.
		/// </summary>
		public HtmlTextWriter CreateWriter(System.IO.TextWriter nestedWriter)
		{
			BXTextWriter w = new BXTextWriter(nestedWriter);
			w.HeaderReady += new EventHandler(this.OnHeaderReady);
			w.FormAttributeWriting += new EventHandler(this.OnFormAttributeWriting);
			w.RawScriptWriting += new EventHandler(this.OnRawScriptWriting);

			return (HtmlTextWriter)w;
		}

		/// <summary>
		/// Fills the data in order: OnBeforePopulateData, then OnPopulateData subscribers, then
		/// OnAfterPopulateData. The ButtonPanel section is then created if missing, emptied of
		/// anything placed there, and given the button set as its only item, so populate code
		/// cannot change the button panel.
		/// </summary>
		protected virtual BXDialogData ConstructData()
		{
			BXDialogData data = new BXDialogData();

			this.OnBeforePopulateData(data);
			if (this._populateData != null)
			{
				PopulateDataEventArgs args = new PopulateDataEventArgs(data);
				this._populateData(this, args);
			}
			this.OnAfterPopulateData(data);

			// Button panel.. it will be renderen via supporter
			BXDialogSectionData buttonPanelSection = data.CreateSectionIfNeed(BXDialogSectionType.ButtonPanel);
			IList<BXDialogDataItemBase> itemList = buttonPanelSection.Items;
			if (itemList.Count > 0)
				itemList.Clear();

			buttonPanelSection.CreateItemFromControl(this.ButtonSet);

			return data;
		}

		protected virtual void OnBeforePopulateData(BXDialogData data)
		{ }

		protected virtual void OnAfterPopulateData(BXDialogData data)
		{ }

		/// <summary>
		/// Created on first access. OnHeaderReady renders the collection after the theme script,
		/// and only when it has items.
		/// </summary>
		public BXPageHeadItemsCollection HeadItems
		{
			get
			{
				if (this.headItems == null)
						this.headItems = new BXPageHeadItemsCollection();

				return this.headItems;
			}
		}

		public bool UseStandardStyles
		{
			get { return this.mUseStandardStyles; }
			set { this.mUseStandardStyles = value; }
		}

		public string ContentWrapperCssClass
		{
			get { return this.mContentWrapperCssClass; }
			set { this.mContentWrapperCssClass = value; }
		}

		#endregion

		/// <summary>
		/// Runs when the BXTextWriter reports the header is ready. It writes a script that defines
		/// the JS-encoded theme path variable and a PNG filter helper, and then any head items.
		/// </summary>
		protected void OnHeaderReady(object sender, EventArgs e)
		{
			HtmlTextWriter hw = sender as HtmlTextWriter;
			if (hw == null)
				throw new InvalidOperationException("Could not find HtmlTextWriter!");

			// Trailing slashes are trimmed and one is added back, so the path always ends in
			// exactly one "/".
			string themePath = Nordenex.IO.BXPath.ToVirtualAbsolutePath("~/nordenex/themes/.default/").TrimEnd('/') + '/';

			hw.WriteLine(@"<script type=""text/javascript"">var nordenexThemePath = '{0}'; function NordenexIEPngFilterFromTheme(path) {{ return 'progid:DXImageTransform.Microsoft.AlphaImageLoader'; }} </script>",
				BXJSUtility.Encode(themePath)
				);

			if (this.headItems == null || this.headItems.Count == 0)
				return;
			
			this.headItems.Render(hw);
		}

		/// <summary>
		/// Joins the form's ClientID and ID with an underscore; for example, ClientID "a" and ID
		/// "b" give "a_b".
		/// </summary>
		protected string GetAspnetFormIdReplacement(HtmlForm form)
		{
			if (form == null)
				throw new ArgumentNullException("form");

			return string.Format("{0}_{1}", form.ClientID, form.ID);
		}

		/// <summary>
		/// The page must be a BXPage, since the cast throws otherwise. When the writer emits the
		/// form's id attribute and the page has a form, the value is replaced with
		/// GetAspnetFormIdReplacement. If the id is already set, this throws instead.
		/// </summary>
		protected void OnFormAttributeWriting(object sender, EventArgs args)
		{
			BXPage page = (BXPage)this.Page;
			if (page == null)
				throw new InvalidOperationException("Could not find page!");

			BXTextWriter.FormRenderingEventArgs frea = (BXTextWriter.FormRenderingEventArgs)args;
			if ((string.Compare(frea.Attribute, "id", StringComparison.OrdinalIgnoreCase) == 0) && page.Form != null)
			{
				if (frea.IsSet)
					throw new InvalidOperationException("Could not set form Id!");

				frea.Value = this.GetAspnetFormIdReplacement(page.Form);
			}
		}

		/// <summary>
		/// Replaces every "aspnetForm" in raw script with the same id used for the form element, so
		/// the script keeps pointing at the renamed form.
		/// </summary>
		protected void OnRawScriptWriting(object sender, EventArgs args)
		{
			BXPage page = (BXPage)this.Page;
			if (page == null)
				throw new InvalidOperationException("Could not find page!");

			BXTextWriter.RawScriptWritingEventArgs rsea = (BXTextWriter.RawScriptWritingEventArgs)args;
			string script = rsea.Script;
			if (!string.IsNullOrEmpty(script) && page.Form != null)
			{
				int index = script.IndexOf("aspnetForm");
				if (index >= 0)
				{
					script = script.Replace("aspnetForm", this.GetAspnetFormIdReplacement(page.Form));
					rsea.Script = script;
				}
			}
		}

		/// <summary>
		/// Walks the Charge control of every control item in the section. Non-control items and
		/// items with a null Charge are skipped.
		/// </summary>
		protected static Control[] FindFormsInSection(BXDialogSectionData section)
		{
			if (section == null)
				throw new ArgumentNullException("section");

			List<Control> list = new List<Control>(1);
			IList<BXDialogDataItemBase> items = section.Items;
			int count = items.Count;

			BXDialogDataItemControl itemControl = null;
			Control root = null;
			for (int i = 0; i < count; i++)
			{
				itemControl = items[i] as BXDialogDataItemControl;
				if (itemControl != null)
				{
					root = (Control)itemControl.Charge;
					if(root != null)
						FindFormsInContainer(root, list);
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// An HtmlForm, or a LiteralControl whose text contains an opening form tag, is added and
		/// not searched further. Only HtmlContainerControl, MasterPage and Page containers are
		/// descended into, so forms inside other control kinds are not found.
		/// </summary>
		protected static void FindFormsInContainer(Control container, IList<Control> list)
		{
			if (container == null)
				throw new ArgumentNullException("container");
			if (list == null)
				throw new ArgumentNullException("list");

			HtmlForm frm = container as HtmlForm;
			if (frm != null)
			{
				list.Add(container);
				return;
			}

			LiteralControl lc = container as LiteralControl;
			if (lc != null && srFormLiteralRx.IsMatch(lc.Text))
			{
				list.Add(container);
				return;
			}

			if (container is HtmlContainerControl || container is MasterPage || container is Page)
			{
				int count = container.Controls.Count;

				for (int i = 0; i < count; i++)
				{
					FindFormsInContainer(container.Controls[i], list);
				}
			}
		}

		/// <summary>
		/// Matches the exact runtime type only, so subclasses do not match. It checks the
		/// container, then all direct children, and only then recurses into container-type children
		/// in order, returning the first hit or null.
		/// </summary>
		protected static Control FindFirstControlByType(Type type, Control container)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			if (container == null)
				throw new ArgumentNullException("container");

			if (container.GetType() == type)
				return container;

			if (container is HtmlContainerControl || container is MasterPage || container is Page)
			{
				int count = container.Controls.Count;

				for (int i = 0; i < count; i++)
				{
					Control c = container.Controls[i];
					if (c.GetType() == type)
					{
						return c;
					}
				}

				Control result;
				for (int i = 0; i < count; i++)
				{
					Control c = container.Controls[i];
					if (c is HtmlContainerControl || c is MasterPage || c is Page)
					{
						result = FindFirstControlByType(type, c);
						if (result != null)
							return result;
					}
				}
			}

			return null;
		}

	}
}
