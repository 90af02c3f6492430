using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Nordenex.Configuration;

namespace Nordenex.Services
{
	/// <summary>
	/// Request-time handling of friendly (SEF) URLs: keeps the URL as the visitor sent it and
	/// rewrites the request to the page named by the first matching rule of the current site
	/// (<see cref="BXSefUrlRuleManager"/>).
	/// </summary>
	public static class BXSefUrlManager
	{
		private static readonly object UrlStackKey = new object();

		/// <summary>
		/// The URLs of the current request, pushed at the start of the request and again when the
		/// page's own URL is given (ACTUAL_PAGE_URL); null outside a request.
		/// </summary>
		public static Stack<Uri> UrlStack
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null)
					return null;

				Stack<Uri> stack = context.Items[UrlStackKey] as Stack<Uri>;
				if (stack == null)
					context.Items[UrlStackKey] = stack = new Stack<Uri>();
				return stack;
			}
		}

		/// <summary>
		/// The URL the visitor sees: the last one pushed on <see cref="UrlStack"/>, or the request's
		/// URL when none was pushed. A rewrite by a rule does not change it.
		/// </summary>
		public static Uri CurrentUrl
		{
			get
			{
				Stack<Uri> stack = UrlStack;
				if (stack != null && stack.Count > 0)
					return stack.Peek();
				return HttpContext.Current.Request.Url;
			}
		}

		/// <summary>
		/// The application-relative path of <see cref="CurrentUrl"/> without its query, e.g.
		/// "~/news/" or "~/news/index.aspx"; menu items compare their links with it.
		/// </summary>
		public static string CurrentMenuUrl
		{
			get
			{
				return VirtualPathUtility.ToAppRelative(HttpUtility.UrlDecode(CurrentUrl.AbsolutePath));
			}
		}

		/// <summary>
		/// Attaches the rewriting of SEF URLs, and the 404 handling, to an application instance;
		/// called from the module's Init, which needs no synchronization.
		/// </summary>
		public static void AttachEventHandlersNoSync(HttpApplication application)
		{
			application.BeginRequest += new EventHandler(HandleBeginRequest);
			BXError404Manager.AttachEventHandlersNoSync(application);
		}

		private static void HandleBeginRequest(object sender, EventArgs e)
		{
			HttpContext context = ((HttpApplication)sender).Context;
			if (BXConfigurationUtility.IsInstallMode)
				return;

			BXSite site = BXSite.Current;
			if (site == null)
				return;

			string path = context.Request.AppRelativeCurrentExecutionFilePath;
			// The standard exceptions: the system folder and the ASP.NET resource handlers are
			// never rewritten.
			if (BXConfigurationUtility.Options.HandleStandardSefExceptions
				&& (path.StartsWith(BXConfigurationUtility.Constants.RootPath, StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".axd", StringComparison.OrdinalIgnoreCase)))
				return;

			string url = path.Substring(1);
			bool fileExists = File.Exists(context.Request.PhysicalPath);
			foreach (BXSefUrlRule rule in BXSefUrlRuleManager.GetRulesForSite(site.Id))
			{
				// A rule marked Ignore is not applied to an ordinary page that exists.
				if (rule.Ignore && fileExists)
					continue;

				Match match = rule.MatchRegex.Match(url);
				if (!match.Success)
					continue;

				Rewrite(context, match.Result(rule.ReplaceExpression));
				break;
			}
		}

		/// <summary>
		/// Rewrites the request to the target ("/page.aspx?a=1", or "~/page.aspx?a=1"); the query
		/// of the target comes before the request's own.
		/// </summary>
		private static void Rewrite(HttpContext context, string target)
		{
			string query = string.Empty;
			int index = target.IndexOf('?');
			if (index >= 0)
			{
				query = target.Substring(index + 1);
				target = target.Substring(0, index);
			}

			string requestQuery = context.Request.Url.Query;
			if (requestQuery.Length > 1)
				query = query.Length > 0 ? query + "&" + requestQuery.Substring(1) : requestQuery.Substring(1);

			if (target.StartsWith("/", StringComparison.Ordinal))
				target = "~" + target;

			context.RewritePath(target, string.Empty, query, false);
		}
	}
}
