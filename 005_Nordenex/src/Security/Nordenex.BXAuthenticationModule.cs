/*
 * Authenticates each ASP.NET request and installs a BXPrincipal wrapping the current user, then
 * enforces per-user security policy. OnEnter runs on AuthenticateRequest. It resolves the provider
 * name and loads the user. It checks the live-session record kept in BXDataCache, where the IP and
 * last-request time are stored under a per-user key. It either signs the user out with a 401 or
 * refreshes that record. OnPostAcquireRequestState runs later, once session state exists, and sets
 * the session timeout from the same cached policy. Subscribers to Authenticate receive the context
 * after the principal has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using System.Web.Security;
using System.Security.Principal;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Services;

namespace Nordenex.Security
{
	/// <summary>
	/// Составлено по MSDN: http://msdn2.microsoft.com/en-us/library/system.web.security.formsauthenticationmodule.aspx
	/// </summary>
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXAuthenticationModule : IHttpModule
	{
		#region events
		/// <summary>
		/// Raised at the end of OnEnter on every path, including after a 401 response, so handlers
		/// always see the BXPrincipal already in context.User.
		/// </summary>
		public event EventHandler<BXAuthenticationEventArgs> Authenticate;
		#endregion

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

			// AuthenticateRequest fires before PostAcquireRequestState, so
			// OnPostAcquireRequestState finds the BXPrincipal that OnEnter installed.
			context.AuthenticateRequest += OnEnter;
			context.PostAcquireRequestState += OnPostAcquireRequestState;
		}
		#endregion

		#region private methods

		/// <summary>
		/// Runs once session state is available and applies the policy's SessionTimeout to it;
		/// requests without a session or without a BXPrincipal/BXIdentity are left untouched.
		/// </summary>
		void OnPostAcquireRequestState(object sender, EventArgs e)
		{
			try
			{
				HttpApplication application = (HttpApplication)sender;
				HttpContext context = application.Context;

				if (context.Session == null)
				{
					return;
				}

				BXPrincipal principal = context.User as BXPrincipal;
				if (principal == null)
				{
					return;
				}
				BXIdentity identity = principal.Identity as BXIdentity;
				if (identity == null)
				{
					return;
				}

				BXSecurityPolicy policy = BXAuthorizationManager.GetCachedSecurityPolicy(identity.Name, identity.ProviderName);
				// The timeout is capped at 60*24*365 = 525600 minutes, one year.
				context.Session.Timeout = Math.Min(policy.SessionTimeout, 60 * 24 * 365);
			}
			catch { }
		}

		void OnEnter(object source, EventArgs eventArgs)
		{
			HttpApplication application = (HttpApplication)source;
			HttpContext context = application.Context;

			if(context.User != null && context.User.Identity != null)
			{
				BXUser user = null;
				string providerName = null;
	
				if (context.User.Identity.IsAuthenticated)
				{
					string authenticationType;
					// Forms authentication carries the provider name in the ticket's UserData;
					// other schemes use the identity's AuthenticationType, and an empty value
					// leaves providerName null.
					if (context.User.Identity is FormsIdentity)
					{
						authenticationType = ((FormsIdentity)context.User.Identity).Ticket.UserData;
					}
					else
					{
						authenticationType = context.User.Identity.AuthenticationType;
					}
					if (!string.IsNullOrEmpty(authenticationType))
						providerName = authenticationType;
					user = BXUserManager.SelectCachedOrCreate(context.User.Identity.Name, providerName);

					if (user == null)
					{
						// An authenticated name with no matching user is signed out and downgraded
						// to a BXIdentity built with the false flag, keeping name and provider.
						BXAuthentication.SignOut();
						context.User = new BXPrincipal(new BXIdentity(context.User.Identity.Name, false, providerName));
					}
					else
					{
						BXSecurityPolicy policy = BXAuthorizationManager.GetCachedSecurityPolicy(context.User.Identity.Name, providerName);
						// A null providerName concatenates as empty text, e.g.
						// "BXRuntimeData,,bob".
						string cacheKey = "BXRuntimeData," + providerName + "," + context.User.Identity.Name;
						bool drop = false;
						//Check ip-address lock
						//check session time interval
						object liveSessionInfo = BXDataCache.GetCache(cacheKey);
						// The record holds the address and time of the last accepted request; once
						// it expires after UserIsOnlineTimeWindow minutes, no IP or timeout check
						// happens and a fresh record is written.
						if (liveSessionInfo != null)
						{
							if ( ((System.Collections.Generic.Dictionary<string, object>)liveSessionInfo)["SESSION_IP"] != null && !string.IsNullOrEmpty(policy.SessionIPMask) )
							{
								uint ipMask = BXParamUtility.IPAddressToLong(policy.SessionIPMask);
								// Both addresses go through IPAddressToLong and are compared only
								// on the bits the policy mask keeps; any difference drops the
								// session.
								if ((ipMask & BXParamUtility.IPAddressToLong(((System.Collections.Generic.Dictionary<string, object>)liveSessionInfo)["SESSION_IP"].ToString())) != 
									(ipMask & BXParamUtility.IPAddressToLong(context.Request.UserHostAddress)))
								{
									drop = true;
								}
							}
							if (!drop && policy.SessionTimeout > 0 && ((System.Collections.Generic.Dictionary<string, object>)liveSessionInfo)["SESSION_TIME"] != null)
							{
								DateTime sessionTime = (DateTime)((System.Collections.Generic.Dictionary<string, object>)liveSessionInfo)["SESSION_TIME"];
								// Measures idle time since the last accepted request, e.g.
								// SessionTimeout 30, last request 10:00, now 10:31 gives 10:30 <
								// 10:31, so drop.
								if (sessionTime.AddMinutes(policy.SessionTimeout) < DateTime.Now)
								{
									drop = true;
								}
							}
						}

						BXIdentity identity = new BXIdentity(context.User.Identity, providerName);
						context.User = new BXPrincipal(identity, context.User);
						// Unapproved, locked-out or dropped users are signed out and their
						// live-session record removed. CompleteRequest skips the remaining
						// pipeline events, leaving the 401.
						if ((user != null && (!user.IsApproved || user.IsLockedOut)) || drop)
						{
							BXAuthentication.SignOut();
							Nordenex.Services.BXDataCache.RemoveCache(cacheKey);
							context.Response.StatusCode = 401;
							application.CompleteRequest();
						}
						else
						{
							// Rewriting the record on each accepted request resets the idle timer
							// and stores the current address for the next request's comparison.
							System.Collections.Generic.Dictionary<string, object> liveSession = new System.Collections.Generic.Dictionary<string, object>();
							liveSession.Add("SESSION_TIME", DateTime.Now);
							liveSession.Add("SESSION_IP", context.Request.UserHostAddress);

							Nordenex.Services.BXDataCache.SetCache(cacheKey, liveSession, DateTime.Now.AddMinutes(Membership.UserIsOnlineTimeWindow));
						}
					}
				}
				else
				{
					BXIdentity identity = new BXIdentity(context.User.Identity, providerName);
					context.User = new BXPrincipal(identity, context.User);
				}
			}
			else
			{
				// Requests without a user still get a BXPrincipal, with an empty-name identity, so
				// later code can always cast context.User.
				context.User = new BXPrincipal(new BXIdentity(""));
			}

			if (Authenticate != null)
			{
				BXAuthenticationEventArgs args = new BXAuthenticationEventArgs(context);
				Authenticate(this, args);
			}
		}
		#endregion
	}

	/// <summary>
	/// Hands Authenticate subscribers the request context so they can inspect or replace
	/// context.User.
	/// </summary>
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public sealed class BXAuthenticationEventArgs : EventArgs
	{
		#region private fields
		private HttpContext _context;
		#endregion

		#region constructors
		public BXAuthenticationEventArgs(HttpContext context)
		{
			_context = context;
		}
		#endregion

		#region public properties
		public HttpContext Context
		{
			get { return _context; }
		}
		#endregion
	}
}
