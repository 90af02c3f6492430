/*
 * Wraps ASP.NET Forms authentication. Authenticate tries each membership provider in turn, reports
 * which one accepted the credentials and sends a sign-in event. GetAuthCookie and SetAuthCookie
 * build an encrypted forms ticket whose lifetime comes from the user's security policy, creating a
 * local user record first when a user of a non-default provider signs in for the first time.
 * SignOut clears the forms ticket and sends a sign-out event. AuthenticationRequired ends the
 * request with status 401. DumpIdentityData builds an HTML report of the thread, context, IIS and
 * process identities and the user's roles.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Nordenex.Security;
using Nordenex.Modules;
using Nordenex.Services;

namespace Nordenex.Security
{
    /// <summary>
    /// The LinkDemand requires callers of this class to hold at least Minimal ASP.NET hosting
    /// permission.
    /// </summary>
    [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public sealed class BXAuthentication
    {
        #region Constants
        /// <summary>
        /// Event names sent through BXCommand after a successful sign-in and after sign-out;
        /// listeners subscribe by these exact strings.
        /// </summary>
        public const string ConstantEventNameSignIn = "Nordenex.Security.BXAuthentication.SignIn";
        public const string ConstantEventNameSignOut = "Nordenex.Security.BXAuthentication.SignOut";
        #endregion

        #region Methods
        /// <summary>
        /// Providers are tried in the order of Membership.Providers and the first that validates
        /// wins. A BXSqlMembershipProvider is reported as "self", any other by its configured name.
        /// When none validates, the result is false and providerName is null.
        /// </summary>
        public static bool Authenticate(string name, string password, out string providerName)
        {
            bool first = false;
            providerName = null;
            foreach (MembershipProvider provider in Membership.Providers)
            {
                if (BXUserManager.ValidateUser(name, provider.Name, password))
                {
                    first = true;
                    if (provider is BXSqlMembershipProvider)
                    {
                        providerName = "self";
                        break;
                    }
                    providerName = provider.Name;
                    break;
                }
            }
            if (first)
            {
                // The sign-in event is sent only on success and carries no parameters.
                new BXCommand(BXAuthentication.ConstantEventNameSignIn).Send();
            }

            return first;
        }

        /// <summary>
        /// Uses the cookie path configured for Forms authentication.
        /// </summary>
        public static HttpCookie GetAuthCookie(string userName, string providerName, bool createPersistentCookie)
        {
            return GetAuthCookie(userName, providerName, createPersistentCookie, FormsAuthentication.FormsCookiePath);
        }

        /// <summary>
        /// Looks up the user for the provider. If none exists and the provider is not the default
        /// BXUserManager provider, a local user is created. A missing user of the default provider
        /// is an error.
        /// </summary>
        private static HttpCookie GetAuthCookie(string userName, string providerName, bool createPersistentCookie, string strCookiePath)
        {
            BXUser user = BXUserManager.GetByNameCached(userName, providerName, true);

            if (user == null)
            {
                if (!providerName.Equals(BXUserManager.Provider.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    MembershipCreateStatus status;
                    user = BXUserManager.Create(userName, providerName, out status);
                    // A failed creation throws with the status name as its message, so no ticket
                    // is issued for that user.
                    if (status != MembershipCreateStatus.Success)
                        throw new UnauthorizedAccessException(status.ToString());
                    if (user == null)
                        throw new UnauthorizedAccessException("Error");
                }
                else
                {
                    throw new HttpException(BXLoc.GetModuleMessage("main", "Authentication.Exception.UserIsNotFound"));
                }
            }

            // The policy's StoreTimeout is in minutes and sets both the ticket expiry and, for
            // persistent logins, the cookie expiry.
            BXSecurityPolicy securityPolicy = BXAuthorizationManager.GetCachedSecurityPolicy(userName, providerName);

            // Version 2 ticket whose user data holds the provider name. For example, a
            // StoreTimeout of 30 gives a ticket valid until 30 minutes after it is issued.
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(
                2, 
                userName,
                DateTime.Now, 
                DateTime.Now.AddMinutes(securityPolicy.StoreTimeout), 
                createPersistentCookie, 
                providerName,
                strCookiePath);

            // An empty encryption result is treated as a processing error rather than sent as an
            // empty cookie.
            string encryptedTicket = FormsAuthentication.Encrypt(ticket);
            if (string.IsNullOrEmpty(encryptedTicket))
            {
                throw new HttpException(BXLoc.GetModuleMessage("main", "Authentication.Exception.ProcessingError"));
            }
            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket);
            // HttpOnly keeps the cookie from client script. Secure follows the RequireSSL setting,
            // and the domain is set only when one is configured.
            cookie.HttpOnly = true;
            cookie.Path = FormsAuthentication.FormsCookiePath;
            cookie.Secure = FormsAuthentication.RequireSSL;
            if (!string.IsNullOrEmpty(FormsAuthentication.CookieDomain))
            {
                cookie.Domain = FormsAuthentication.CookieDomain;
            }
            // Only persistent logins get an Expires date. Otherwise it is a session cookie, while
            // the ticket inside still expires after StoreTimeout.
            if (ticket.IsPersistent)
            {
                cookie.Expires = DateTime.Now.AddMinutes(securityPolicy.StoreTimeout);
            }

            return cookie;
        }

        public static void SetAuthCookie(string userName, string providerName, bool createPersistentCookie)
        {
            SetAuthCookie(userName, providerName, createPersistentCookie, FormsAuthentication.FormsCookiePath);
        }

        public static void SetAuthCookie(string userName, string providerName, bool createPersistentCookie, string strCookiePath)
        {
            HttpContext context = HttpContext.Current;
            // Checked before the cookie is built, so a refused request never creates a local user
            // for an external provider.
            if (!context.Request.IsSecureConnection && FormsAuthentication.RequireSSL)
            {
                throw new HttpException(BXLoc.GetModuleMessage("main", "Authentication.Exception.CouldNotSetSecureCookieForNotSecureConnection"));
            }

            HttpCookie cookie = GetAuthCookie(userName, providerName, createPersistentCookie, strCookiePath);

            // The cookie is only added to the current response; the current request's User stays
            // unchanged until the next request.
            HttpContext.Current.Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// FormsAuthentication.SignOut removes the forms ticket cookie; the sign-out event is sent
        /// afterwards.
        /// </summary>
        public static void SignOut()
        {
            FormsAuthentication.SignOut();
            new BXCommand(BXAuthentication.ConstantEventNameSignOut).Send();
        }

        public static void AuthenticationRequired()
        {
            try
            {
                // Rewrites the request path to the decoded, app-relative form of the current
                // friendly URL. Any failure is ignored so the 401 below is still sent.
                HttpContext.Current.RewritePath(VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(BXSefUrlManager.CurrentUrl.AbsolutePath)));
            }
            catch
            { }
            // The 401 status marks the request as needing authentication. Response.End then stops
            // the current request, so code after a call to this method does not run.
            HttpContext.Current.Response.StatusCode = 401;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
            HttpContext.Current.Response.End();
        }
        #endregion

        /// <summary>Used to determine the current OS user account.</summary>
        /// <remarks>
        /// <para>This is useful for diagnosis and test verification that you're using the expected identity.</para>
        /// <para>Add lines such the following
        ///  (in an app that disables anonymous and uses Windows Authentication) to for such a diagnostic:
        ///  <example>
        /// <code>
        /// <asp:label id="Label1" style="Z-INDEX: 100; LEFT: 16px; POSITION: absolute; TOP: 24px"  Font-size="Smaller" runat="server">
        ///    Label
        /// </asp:label>
        /// </code>
        ///  </example>
        ///  </para>
        /// <para>And then get the data dumped to that label with code such as the following:
        ///  <example>
        /// <code>
        /// private void Page_Load(object sender, System.EventArgs e)
        /// {
        ///   Label1.Text = DumpIdentityData();
        /// }
        /// </code>
        ///  </example>
        ///</para>
        /// </remarks>
        public static string DumpIdentityData()
        {
            StringBuilder sb = new StringBuilder();

            // 1) dump the OS thread identity at the top of the stack
            sb.Append("<b>The OS thread identity (WindowsIdentity.GetCurrent):</b> ");
            // Passing true returns null when the thread is not impersonating, which is reported as
            // "not impersonating".
            WindowsIdentity id = WindowsIdentity.GetCurrent(true);
            if (id == null)
                sb.Append("not impersonating");
            else
                sb.Append(id.Name);
            sb.Append("<br/>");

            sb.Append("<br/> ");
            sb.Append("<b>Authenticated:</b> ");
            if (HttpContext.Current.User.Identity.IsAuthenticated)
            {
                sb.Append("Yes, Name=");
                sb.Append(HttpContext.Current.User.Identity.Name);
                sb.Append(", Type=");
                sb.Append(HttpContext.Current.User.Identity.AuthenticationType);
                // Only a BXIdentity carries a provider name, so other identity types omit it.
                if (HttpContext.Current.User.Identity is BXIdentity)
                {
                    sb.Append(", providerName=");
                    sb.Append(((BXIdentity)HttpContext.Current.User.Identity).ProviderName);
                }
                sb.Append("<br />");
            }
            else
            {
                sb.Append("No<br />");
            }

            sb.Append("<br />");

            // 2) Dump successive principal and identity objects from the Thread and HttpContext
            if (Thread.CurrentPrincipal != null)
            {
                // Each level is checked for null before use, so a missing principal or identity is
                // reported as text instead of throwing.
                if (Thread.CurrentPrincipal.Identity != null)
                {
                    sb.Append("<b>The managed thread identity (Thread.CurrentPrincipal.Identity):</b> ");
                    sb.Append(Thread.CurrentPrincipal.Identity.Name);
                    sb.Append("<br />");
                    sb.Append("<b>The managed thread identity authentication type (Thread.CurrentPrincipal.Identity.AuthenticationType):</b> ");
                    sb.Append(Thread.CurrentPrincipal.Identity.AuthenticationType);
                    sb.Append("<br />");
                    sb.Append("<b>The managed thread identity type (Thread.CurrentPrincipal.Identity.GetType()):</b> ");
                    sb.Append(Thread.CurrentPrincipal.Identity.GetType().FullName);
                    sb.Append("<br />");
                }
                else
                {
                    sb.Append("<b>The managed thread identity (Thread.CurrentPrincipal.Identity):</b> is null");
                }
                sb.Append("<b>The managed thread principal type (Thread.CurrentPrincipal.GetType()):</b> ");
                sb.Append(Thread.CurrentPrincipal.GetType().FullName);
                sb.Append("<br />");
            }
            else
            {
                sb.Append("<b>The managed thread principal (Thread.CurrentPrincipal):</b> is null");
                sb.Append("<br />");
            }

            sb.Append("<br/>");

            if (HttpContext.Current.User != null)
            {
                if (HttpContext.Current.User.Identity != null)
                {
                    sb.Append("<b>The context identity (Context.User.Identity):</b> ");
                    sb.Append(HttpContext.Current.User.Identity.Name);
                    sb.Append("<br />");
                    sb.Append("<b>The context identity authentication type (Context.User.Identity.AuthenticationType):</b> ");
                    sb.Append(HttpContext.Current.User.Identity.AuthenticationType);
                    sb.Append("<br />");
                    sb.Append("<b>The context identity type (Context.User.Identity.GetType()):</b> ");
                    sb.Append(HttpContext.Current.User.Identity.GetType().FullName);
                    sb.Append("<br />");
                }
                else
                {
                    sb.Append("<b>The context identity (Context.User.Identity):</b> is null");
                }

                sb.Append("<b>The context principal type (Context.User.GetType()):</b> ");
                sb.Append(HttpContext.Current.User.GetType().FullName);
                sb.Append("<br />");
            }
            else
            {
                sb.Append("<b>The context principal (Context.User):</b> is null");
                sb.Append("<br />");
            }

            sb.Append("<br/>");

            sb.Append("The user on the HttpContext and the thread principal point at the same object:");
            // Compares references, so "True" means the thread and the HTTP context hold the very
            // same principal object.
            if (Thread.CurrentPrincipal == HttpContext.Current.User)
            {
                sb.Append("True");
            }
            else
            {
                sb.Append("False");
            }
            sb.Append("<br/>");

            sb.Append("<br/>");
            sb.Append("<b>Original auth type:</b> ");
            // Appends whatever is stored in the request items under "qqq"; nothing is appended
            // when the entry is absent.
            sb.Append(HttpContext.Current.Items["qqq"]);
            sb.Append("<br/>");

            sb.Append("<br/>");
            sb.Append("<b>The impersonation token from IIS is:</b> ");
            sb.Append(HttpContext.Current.Request.LogonUserIdentity.Name);
            sb.Append("<br/>");

            sb.Append("<br/>");
            sb.Append("<b>The default anonymous identity is:</b> ");
            sb.Append(WindowsIdentity.GetAnonymous().Name);
            sb.Append("<br/>");

            sb.Append("<br/>");
            // A failure here skips only the rest of this entry, leaving its heading without a
            // value.
            try
            {
                sb.Append("<b>The authentication type negotiated in IIS was:</b> ");
                sb.Append(HttpContext.Current.User.Identity.AuthenticationType);
                sb.Append("<br/>");
                sb.Append("<br/>");
            }
            catch
            { }

            sb.Append("<b>The value of LOGON_USER is:</b> ");
            sb.Append(HttpContext.Current.Request.ServerVariables["LOGON_USER"]);
            sb.Append("<br/>");

            sb.Append("<br/>");

            // This reverts any impersonation on the current thread, so the process identity can be
            // shown below. The previous impersonation is restored right after.
            WindowsImpersonationContext impersonationContext = WindowsIdentity.Impersonate(IntPtr.Zero);
            try
            {
                sb.Append("<b>Process Identity:</b> ");
                sb.Append(WindowsIdentity.GetCurrent().Name);
                sb.Append("<br/>");
            }
            finally
            {
                // Restores the impersonation that was reverted to read the process identity, even
                // if appending threw.
                impersonationContext.Undo();
            }

            sb.Append("<br/>");
            sb.Append("<b>IIS Authentication Identity:</b> ");
            sb.Append(HttpContext.Current.Request.LogonUserIdentity.Name);
            sb.Append("<br/>");

            sb.Append("<br/>");
            sb.Append("<b>User roles:</b> ");
            // Roles are listed only when the current identity is a BXIdentity.
            BXIdentity bxIdentity = HttpContext.Current.User.Identity as BXIdentity;
            // The first query passes false and the second true as the last argument. Each role is
            // followed by ", ", including the last one.
            BXRoleCollection roles = bxIdentity == null ? null : BXRoleManager.GetRolesForUser(
                HttpContext.Current.User.Identity.Name,
                bxIdentity.ProviderName,
                false);
            if (roles != null)
            foreach (BXRole role in roles)
            {
                sb.Append(role.RoleName);
                sb.Append(", ");
            }
            sb.Append("<br/>");

            sb.Append("<br/>");
            sb.Append("<b>All user roles:</b> ");
            roles = bxIdentity == null ? null : BXRoleManager.GetRolesForUser(
                HttpContext.Current.User.Identity.Name,
                bxIdentity.ProviderName, true);
            if (roles != null)
            foreach (BXRole role in roles)
            {
                sb.Append(role.RoleName);
                sb.Append(", ");
            }
            sb.Append("<br/>");
            sb.Append("<br/>");

            // Returns an HTML fragment meant to be placed into a page, for example a label's Text.
            return sb.ToString();
        }
    }
}
