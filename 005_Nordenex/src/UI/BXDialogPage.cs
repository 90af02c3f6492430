using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using Nordenex;
using Nordenex.Main;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
    /// <summary>
    /// Base class for pages, intended to be active controls in dialog boxes.
    /// Implements all communication protocol between page and host page.
    /// 
    /// Notes:
    /// The page form must contain a BXPageAsDialogBehaviour control.
    /// You may not show another dialogs when postback event is raised.
    /// All page must be valid to XHTML standards otherwise dialog body will be crashed.
    /// You must not write something to the stream explicitly, otherwise dialog body will be crashed.
    /// </summary>
    public class BXDialogPage : BXPage
    {
        #region Constants

        /// <summary>
        /// Used by the Close, Refresh and Redirect overloads that take no timeout. The unit is
        /// whatever BXDialogGoodbyeWindow expects.
        /// </summary>
        private const int GoodbyeMessageTimeout = 1800;

        #endregion

        #region Fields

        List<string> descriptionParagraphs;
        List<string> errorParagraphs;
        string descriptionIconClass = null;
        string descriptionIconImageUrl = String.Empty;
        int errorCount = 0;

        /// <summary>
        /// Found in OnInit, which throws if it is missing, so Render and behaviour_Load may assume
        /// it is set.
        /// </summary>
        BXPageAsDialogBehaviour behaviour;

        #endregion

        #region Properties

        public IList<string> DescriptionParagraphs
        {
            get
            {
                if (descriptionParagraphs == null)
                {
                    descriptionParagraphs = new List<string>();
                }
                return descriptionParagraphs;
            }
        }

        public string DescriptionIconClass
        {
            get { return descriptionIconClass; }
            set { descriptionIconClass = value; }
        }

        public string DescriptionIconImageUrl
        {
            get { return descriptionIconImageUrl; }
            set { descriptionIconImageUrl = value; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Save event forms save button protocol for the dialog window and may be handled within page
        /// processing logic.
        /// </summary>
        public event EventHandler Save;

        /// <summary>
        /// Cancel event forms cancel button protocol for the dialog window and may be handled within page
        /// processing logic.
        /// </summary>
        public event EventHandler Cancel;

        #endregion

        #region Behaviour forwarding

        /// <summary>
        /// forwards save event to the page logic.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void behaviour_Save(Object sender, EventArgs e)
        {
            if (Save != null)
            {
                Save(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// forwards cancel event to the page logic.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void behaviour_Cancel(Object sender, EventArgs e)
        {
            if (Cancel != null)
            {
                Cancel(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Dialog behaviour implemenatation

        private void behaviour_OnPopulateData(BXPageAsDialogBaseAdapter sender, BXPageAsDialogBaseAdapter.PopulateDataEventArgs args)
        {
            //Dialog title
            BXDialogSectionData section = args.Data.CreateSection(BXDialogSectionType.Title);
            
            string title = Title;
            if (string.IsNullOrEmpty(title))
            {
                title = BXMain.GetModuleMessage("NoTitle");
            }
            section.CreateItemFromString(title);

            // Error paragraphs come after the description paragraphs, and the description section
            // is added only when the combined list is non-empty.
            List<string> paragraphs = GetParagraphs();
            if (paragraphs != null && paragraphs.Count != 0)
            {
                // Dialog description
                section = args.Data.CreateSection(BXDialogSectionType.Description);
                section.CreateItemFromControl(new BXDialogStandardDescription(
                    descriptionIconClass, descriptionIconImageUrl,
                    paragraphs.ToArray()));
            }

            // Content
            section = args.Data.CreateSection(BXDialogSectionType.Content);
            section.CreateItemFromControl(this);
        }

        /// <summary>
        /// Gets collection of paragraph for construction dialog description.
        /// </summary>
        /// <returns>Collection of paragraphs.</returns>
        private List<string> GetParagraphs()
        {
            // Without errors this is the field itself, which can be null. The caller checks for
            // null.
            List<string> paragraphs = descriptionParagraphs;
            if (errorCount > 0)
            {
                // No description paragraphs: the error list is returned directly, without a copy.
                if (descriptionParagraphs == null || descriptionParagraphs.Count == 0)
                {
                    return this.errorParagraphs;
                }
                else
                {
                    // The copy keeps error text out of the DescriptionParagraphs list, so a later
                    // call does not add the errors twice.
                    paragraphs = new List<string>(descriptionParagraphs);
                    paragraphs.AddRange(errorParagraphs);
                }
            }
            return paragraphs;
        }

        #endregion

        protected override void OnPreRender(EventArgs e)
        {
            // Dialog content is never cached, so reopening the dialog always asks the server
            // again.
            Response.Expires = 0;
            Response.Cache.SetNoStore();
            Response.AppendHeader("Pragma", "no-cache");
            base.OnPreRender(e);
        }

        /// <summary>
        /// Overrides ASP.NET life cycle rendering to perform correct behaviour.
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            // The first Render call hands output to the behaviour control. When that control
            // renders this page as the content item, rendering has started, and the normal page
            // output is written.
            if (!behaviour.IsRenderingStarted)
            {
                behaviour.RenderControl(writer);
            }
            else
            {
                base.Render(writer);
            }
        }

        /// <summary>
        /// Overrides ASP.NET life cycle initialization to find out behaviour control.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            HtmlForm form = Page.Form;
            if (form == null)
            {
                throw new InvalidOperationException("Page must contain server form!!");
            }
            // Only direct children of the form are searched. A behaviour control nested deeper is
            // not found.
            foreach (Control control in form.Controls)
            {
                BXPageAsDialogBehaviour behaviour;
                if ((behaviour = control as BXPageAsDialogBehaviour) != null)
                {
                    this.behaviour = behaviour;
                    behaviour.EnableSaveButton = true;
                    behaviour.EnableCancelButton = true;
                    behaviour.OnPopulateData += new BXPageAsDialogBaseAdapter.PopulateDataEventHandler(behaviour_OnPopulateData);
                    behaviour.Enabled = true;
                    // Save and Cancel forwarding is hooked up in the behaviour's Load, which runs
                    // after this page's OnLoad. Handlers added by derived pages before that point
                    // are therefore seen.
                    behaviour.Load += new EventHandler(behaviour_Load);
                    return;
                }
            }

            throw new InvalidOperationException("Form must contain BXPAgeAsDialogBehaviour");
        }

        /// <summary>
        /// Overrides ASP.NET life cycle loading with checking for authentification and 
        /// authorization.
        /// 
        /// You may override CheckUserAuthorization method to perform your authorization control.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // If the user is anonymous or fails the extra check, the page saves its parameters
                // in the session and switches the dialog to the login page, which returns to this
                // URL.
                if (!BXIdentity.Current.IsAuthenticated || !CheckUserAuthorization())
                {
                    HttpSessionState session = Session;
                    if (session != null)
                    {
                        string paramBagName = GetParametersBagName();
                        if (!string.IsNullOrEmpty(paramBagName))
                        {
                            BXParamsBag<string> bag = new BXParamsBag<string>();
                            ExternalizeParameters(bag);
                            // Saved only when a derived class gives a bag name. It is read back
                            // and removed on the first authorized load.
                            session[paramBagName] = bag;
                        }
                    }
                    SwitchToDialog(
                        String.Format("{0}?ReturnURL={1}", VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/Login.aspx"), HttpUtility.UrlEncode(Request.RawUrl)),
                        null,
                        HttpUtility.HtmlEncode(Services.BXLoc.GetModuleMessage("main", "BXDialogPage.UserIsNotAuthorized")),
                        BXDialogGoodbyeWindow.LayoutType.Error, 1000);
                }
                else
                {
                    HttpSessionState session = Session;
                    if (session != null)
                    {
                        string paramsBagName = GetParametersBagName();
                        if (!string.IsNullOrEmpty(paramsBagName))
                        {
                            BXParamsBag<string> bag = session[paramsBagName] as BXParamsBag<string>;
                            if (bag != null)
                            {
                                try
                                {
                                    // A value that cannot be parsed is ignored, and the remaining
                                    // restore is skipped.
                                    InternalizeParameters(bag);
                                }
                                catch (FormatException)
                                {
                                }
                                catch (OverflowException)
                                {
                                }
                                // Removed even when restoring failed, so a bad bag is not retried
                                // on every load.
                                session.Remove(paramsBagName);
                            }
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Must be ignored.
            }
            catch (Exception ex)
            {
                // Any other failure closes the dialog and shows the message as an error, with a
                // timeout of -1.
                Close(ex.Message, BXDialogGoodbyeWindow.LayoutType.Error, -1);
            }
        }

        /// <summary>
        /// Overroides in derived class for performing additional authorization check.
        /// </summary>
        protected virtual bool CheckUserAuthorization()
        {
            return true;
        }

        /// <summary>
        /// Overrides in derived class for performing additional lookup logic when user is not
        /// authenticated or not authorized for current action. Return name of the dictionary in
        /// Session collection for storing required parameters after login script executed.
        /// </summary>
        protected virtual string GetParametersBagName()
        {
            return null;
        }

        /// <summary>
        /// Overrides in derived class for saving some parameters before going to dialog login page.
        /// </summary>
        /// <param name="paramsBag">Type - dictionary to store parameters(items).</param>
        protected virtual void ExternalizeParameters(BXParamsBag<string> paramsBag)
        {
        }

        /// <summary>
        /// Overrides in derived class for restoring some parameters from Session after login success.
        /// </summary>
        /// <param name="paramsBag">Type - dictionary of loaded parameters from Session.</param>
        protected virtual void InternalizeParameters(BXParamsBag<string> paramsBag)
        {
        }

        /// <summary>
        /// Event handler for behaviour controll.
        /// 
        /// Registers forwarding Save and Cancel events.
        /// </summary>
        /// <param name="sender">Behaviour control.</param>
        /// <param name="e">Empty event args.</param>
        void behaviour_Load(object sender, EventArgs e)
        {
            // Forwarding is registered only if the page already has subscribers at this point.
            // Handlers added later are never called.
            if (Save != null)
            {
                this.behaviour.Save += new EventHandler(behaviour_Save);
            }
            if (Cancel != null)
            {
                this.behaviour.Cancel += new EventHandler(behaviour_Cancel);
            }
        }

        #region Protocol destioning helpers

        public void Refresh(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout)
        {
            Refresh(goodByeMessage, layout, GoodbyeMessageTimeout);
        }

        public void Refresh(string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
        {
            // Each of these helpers replaces the page output with a client script stub and ends
            // the request. Code after the call does not run.
            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(BXPageAsDialogHelper.GetClientRefreshDocumentStub(
                new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(
                goodByeMessage), timeout, layout)));
            HttpContext.Current.Response.End();
        }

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
            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            // On postback the open dialog is closed. On the first GET the stub stops the dialog
            // from being shown at all.
            HttpContext.Current.Response.Write(IsPostBack ?
                BXPageAsDialogBehaviour.GetClientCloseDialogDocumentStub(new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(
                goodByeMessage), timeout, layout)) :
                BXPageAsDialogBehaviour.GetClientSuppressShowDocumentStub(new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(
                goodByeMessage), timeout, layout)));
            HttpContext.Current.Response.End();
        }

        public void Redirect(string url)
        {
            Redirect(url, null);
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
            HttpContext.Current.Response.StatusCode = 200;
            HttpContext.Current.Response.ContentType = "text/html";
            HttpContext.Current.Response.Write(
                BXPageAsDialogHelper.GetClientRedirectDocumentStub(url, new BXDialogGoodbyeWindow(HttpUtility.HtmlEncode(
                goodByeMessage), timeout, layout)));
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Adds error messaage to the end of description.
        /// </summary>
        /// <param name="errorText">text of the error</param>
        public void ShowError(string errorText)
        {
            if (errorParagraphs == null)
            {
                errorParagraphs = new List<string>();
            }
            // The error text is encoded before it is wrapped in markup, so it is shown as plain
            // text.
            errorParagraphs.Add(String.Format("<font class=\"errortext\">{0}</font>", Encode(errorText)));
            // errorCount drives GetParagraphs, and ErrorsCount reads the list size. Both grow only
            // here.
            errorCount++;
        }

        #region Utility properties

        /// <summary>
        /// returns number of errors.
        /// </summary>
        public int ErrorsCount
        {
            get
            {
                if (errorParagraphs == null)
                {
                    return 0;
                }
                return errorParagraphs.Count;
            }
        }

        #endregion

        /// <summary>
        /// Change current dialog to another dialog.
        /// </summary>
        /// <param name="url">Destination URL.</param>
        /// <param name="settings">Settings for destination dialog.</param>
        /// <param name="goodByeMessage">Goodbye message html.</param>
        /// <param name="layout">Layout of goodbye message.</param>
        /// <param name="timeout">Timeout before dismissing the goodbye message window.</param>
        public void SwitchToDialog(string url, BXDialogSettings settings, string goodByeMessage, BXDialogGoodbyeWindow.LayoutType layout, int timeout)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.StatusCode = 200;
            response.ContentType = "text/html";
            response.Write(BXPageAsDialogHelper.GetClientSwitchDialogDocumentStub(
                url, 
                new BXDialogGoodbyeWindow(goodByeMessage, timeout, layout), 
                settings));
            // Response.End throws ThreadAbortException, which OnLoad ignores on purpose.
            response.End();
        }

        #endregion
    }
}
