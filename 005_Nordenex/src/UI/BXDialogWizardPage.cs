/*
 * Runs a page as a multistep dialog driven by a BXPageAsDialogWizardBehaviour found on the page.
 * OnInit binds that behaviour and hooks its populate event, which fills the Title and Description
 * sections. In OnLoad, a user who fails the check has page parameters saved to the session and is
 * switched to the login dialog. A later authorized request restores those parameters and drops
 * them. Close, Redirect and SwitchToDialog each write a client stub as the whole response and then
 * end it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
	/// <summary>
	/// Server representation of multistep dialog.
	/// </summary>
	public class BXDialogWizardPage : BXPage
	{
		#region Fields

		/// <summary>
		/// This is the default timeout for the goodbye window when a Close or Redirect overload
		/// takes none.
		/// </summary>
		const int KS_GoodbyeMessageTimeout = 1800;
		BXPageAsDialogWizardBehaviour _dialogWizard;
		List<string> _descriptionInfoParagraphs;		
		List<string> _descriptionErrorParagraphs;
		string _descriptionIconClass;

		#endregion


		#region Properties

		public int GoodbyeMessageTimeout { get { return KS_GoodbyeMessageTimeout; } }

		protected BXPageAsDialogWizardBehaviour DialogWizard
		{
			get { return _dialogWizard; }
			set { _dialogWizard = value; }
		}

		protected IList<string> DescriptionInfoParagraphs
		{
			get
			{
				if (_descriptionInfoParagraphs == null)
					_descriptionInfoParagraphs = new List<string>();
				return _descriptionInfoParagraphs;
			}
		}

		/// <summary>
		/// Info paragraphs come before error paragraphs, so two info and one error give a
		/// three-element array with the error last. The fields are read directly, which makes a
		/// list that was never created count as empty.
		/// </summary>
		protected string[] GetAllDescriptionParagraphs()
		{
			int infoParagraphsCount = _descriptionInfoParagraphs != null ? _descriptionInfoParagraphs.Count : 0;
			int errorParagraphsCount = _descriptionErrorParagraphs != null ? _descriptionErrorParagraphs.Count : 0;

			if (infoParagraphsCount == 0 && errorParagraphsCount == 0)
				return new string[0];

			if (errorParagraphsCount == 0)
				return _descriptionInfoParagraphs.ToArray();
			if (infoParagraphsCount == 0)
				return _descriptionErrorParagraphs.ToArray();

			string[] res = new string[infoParagraphsCount + errorParagraphsCount];
			for (int i = 0; i < infoParagraphsCount; i++)
				res[i] = _descriptionInfoParagraphs[i];
			for (int i = 0; i < errorParagraphsCount; i++)
				res[infoParagraphsCount + i] = _descriptionErrorParagraphs[i];
			return res;
		}

		protected string DescriptionIconClass { get { return _descriptionIconClass; } set { _descriptionIconClass = value; } }
		
		#endregion


		#region Methods

		#region Main

		protected override void OnInit(EventArgs e)
		{			
			// A page without a server form throws here, before the wizard behaviour is looked up
			// or enabled.
			HtmlForm frm = Form;
			if (frm == null)
				throw new InvalidOperationException("Could not find server form on page! Please define server form on this page.");

			EnsureDialogWizard();
			_dialogWizard.Enabled = true;
			_dialogWizard.OnPopulateData += DialogWizard_OnPopulateData;

			base.OnInit(e);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			try
			{
				// Either an unauthenticated user or a false CheckUserAuthorization override leads
				// to the login path.
				if (!Nordenex.Security.BXIdentity.Current.IsAuthenticated || !CheckUserAuthorization())
				{
					HttpSessionState session = Session;
					if (session != null)
					{
						// Parameters are saved only when a subclass returns a bag name; the
						// default null skips saving.
						string paramsBagName = GetParametersBagName();
						if (!String.IsNullOrEmpty(paramsBagName))
						{
							BXParamsBag<string> paramsBag = new BXParamsBag<string>();
							this.ExternalizeParameters(paramsBag);
							session[paramsBagName] = paramsBag;
						}
					}
					// ReturnURL is set to the URL-encoded raw URL of this request. The message is
					// HTML-encoded here because SwitchToDialog writes it as given.
					SwitchToDialog(String.Format("{0}?ReturnURL={1}", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/Login.aspx"), HttpUtility.UrlEncode(Request.RawUrl)), null, HttpUtility.HtmlEncode(Services.BXLoc.GetModuleMessage("main", "BXDialogPage.UserIsNotAuthorized")), BXDialogGoodbyeWindow.LayoutType.Error, 1000);
				}
				else
				{
					HttpSessionState session = Session;
					if (session != null)
					{
						string paramsBagName = GetParametersBagName();
						if (!String.IsNullOrEmpty(paramsBagName))
						{
							BXParamsBag<string> paramsBag = session[paramsBagName] as BXParamsBag<string>;
							if (paramsBag != null)
							{
								try
								{
									// Badly formatted or out-of-range values are ignored, and the
									// bag is still removed, so it is read only once.
									this.InternalizeParameters(paramsBag);
								}
								catch (FormatException) { }
								catch (OverflowException) { }
								session.Remove(paramsBagName);
							}
						}
					}
				}
			}
			catch (ThreadAbortException) { }
			catch (Exception ex)
			{
				this.Close(ex.Message, BXDialogGoodbyeWindow.LayoutType.Error, -1);
			}
		}

		protected virtual bool CheckUserAuthorization() { return true; }

		protected virtual string GetParametersBagName() { return null; }

		protected virtual void ExternalizeParameters(BXParamsBag<string> paramsBag) { }

		protected virtual void InternalizeParameters(BXParamsBag<string> paramsBag) { }

		#endregion


		#region Basic methods

		protected virtual void EnsureDialogWizard()
		{
			BXPageAsDialogWizardBehaviour dialogWizard = BXPageAsDialogWizardBehaviour.Find(this);
			if (dialogWizard == null)
				throw new InvalidOperationException("Could not find BXPageAsDialogWizardBehaviour on page! Please define BXPageAsDialogWizardBehaviour on this page.");

			_dialogWizard = dialogWizard;
		}

		void DialogWizard_OnPopulateData(BXPageAsDialogBaseAdapter sender, BXPageAsDialogBaseAdapter.PopulateDataEventArgs args)
		{
			BXDialogSectionData dataSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Title);
			dataSection.CreateItemFromString(Title);

			dataSection = args.Data.CreateSectionIfNeed(BXDialogSectionType.Description);
			// The description is built when the event is raised, so ShowError calls made before
			// then appear in it.
			dataSection.CreateItemFromControl(new BXDialogStandardDescription(this._descriptionIconClass, GetAllDescriptionParagraphs()));
		}

		protected override void OnPreRender(EventArgs e)
		{
			Response.Expires = 0;
			Response.Cache.SetNoStore();
			Response.AppendHeader("Pragma", "no-cache");

			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Until the wizard behaviour has started rendering, it renders in place of the page;
			// once it has, the page's own base rendering runs.
			if (!_dialogWizard.IsRenderingStarted)
			{
				_dialogWizard.RenderControl(writer);
			}
			else
				base.Render(writer);
		}

		#endregion


		#region Midle level methods

		public void Close()
		{
			Close(null);
		}

		public void Close(string goodByeMessage)
		{
			Close(goodByeMessage, BXDialogGoodbyeWindow.LayoutType.Success);
		}

		public void Close(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
		{
			Close(goodByeMessage, layout, GoodbyeMessageTimeout);
		}

		public void Close(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
		{
			HttpContext ctx = HttpContext.Current;
			// IsPostBack picks the close-dialog stub for a postback and the suppress-show stub for
			// a first request.
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "text/html";
			ctx.Response.Write(
					IsPostBack ? BXPageAsDialogHelper.GetClientCloseDialogDocumentStub(new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout))
					: BXPageAsDialogHelper.GetClientSuppressShowDocumentStub(new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout))
				);
			// Ending the response means no page code runs after a Close call.
			ctx.Response.End();
		}

		public void Redirect(string url, string goodByeMessage)
		{
			Redirect(url, goodByeMessage, BXDialogGoodbyeWindow.LayoutType.Success);
		}

		public void Redirect(string url, string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
		{
			Redirect(url, goodByeMessage, layout, GoodbyeMessageTimeout);
		}

		public void Redirect(string url, string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
		{
			HttpContext ctx = HttpContext.Current;
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "text/html";
			ctx.Response.Write(BXPageAsDialogHelper.GetClientRedirectDocumentStub(url, new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(goodByeMessage), timeout, layout)));
			ctx.Response.End();
		}

		public void SwitchToDialog(string url, BXDialogSettings settings, string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
		{
			HttpResponse response = HttpContext.Current.Response;
			response.StatusCode = 200;
			response.ContentType = "text/html";
			response.Write(BXPageAsDialogHelper.GetClientSwitchDialogDocumentStub(url, new BXDialogGoodbyeWindow(goodByeMessage, timeout, layout), settings));
			response.End();
		}

		public void ShowError(string errorText)
		{
			// Null or empty text throws. Each error is passed through Encode, wrapped in an
			// errortext font element and added after any earlier errors.
			if (String.IsNullOrEmpty(errorText))
				throw new ArgumentException("Is not defined!", "errorText");
			if (_descriptionErrorParagraphs == null)
				_descriptionErrorParagraphs = new List<string>();

			_descriptionErrorParagraphs.Add(String.Format("<font class=\"errortext\">{0}</font>", Encode(errorText)));
		}

		#endregion

		#endregion
	}
}
