using System;
using System.Security.Permissions;
using System.Web;

using Nordenex.Configuration;

namespace Nordenex.Security
{
	/// <summary>
	/// Applies the folder rights of the authorization.config files to every request: a request
	/// whose user may not View the requested file is answered with 401, which forms
	/// authentication turns into the login page. Nothing is checked while the site is being
	/// installed.
	/// </summary>
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXAuthorizationModule : IHttpModule
	{
		#region public methods
		public void Dispose()
		{
		}

		public void Init(HttpApplication context)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			context.AuthorizeRequest += OnEnter;
		}
		#endregion

		#region private methods
		void OnEnter(object source, EventArgs eventArgs)
		{
			HttpApplication application = (HttpApplication)source;
			HttpContext context = application.Context;

			if (BXConfigurationUtility.IsInstallMode)
			{
				return;
			}

			if (!BXFileAuthorizationManager.IsUserCanOperateFile(context.Request.AppRelativeCurrentExecutionFilePath, context.User, context.Request.HttpMethod, BXFileOperation.View))
			{
				BXAuthentication.AuthenticationRequired();
			}
		}
		#endregion
	}
}
