/*
 * An ASP.NET HTTP module that prepares every request. Init attaches BeginRequest handlers that run
 * in the order they are added. They record the start time, make sure the site updater is
 * initialized, tag the request with a random hit id and push the request URL onto
 * BXSefUrlManager.UrlStack. When an ACTUAL_PAGE_URL value is present, a handler rewrites the path
 * to it. Init then registers the SEF URL, localization, end-request and error handlers.
 */
namespace Nordenex.Main
{
    using Nordenex;
    using Nordenex.Services;
    using System;
    using System.Web;

    public class NordenexHttpModule : IHttpModule
    {
        /// <summary>
        /// Marked thread-static, so it holds the time of the latest BeginRequest on the current
        /// thread rather than a per-request value.
        /// </summary>
        [ThreadStatic]
        internal static DateTime startTime;
        private static readonly object Is404Redirect = new object();

        private void Application_EndRequest(object source, EventArgs e)
        {
            HttpApplication application = (HttpApplication)source;
            HttpContext context = application.Context;
        }

        private void Application_Error(object source, EventArgs e)
        {
            // All unhandled request errors are handed to BXApplicationHelper.
            BXApplicationHelper.ApplicationError((HttpApplication)source);
        }

        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            if (context != null)
            {
                context.BeginRequest += delegate
                {
                    startTime = DateTime.Now;
                };
                context.BeginRequest += delegate
                {
                    SiteUpdater.BXSiteUpdater updater = SiteUpdater.BXSiteUpdater.GetUpdater();
                    updater.CheckInitialize();
                };
                context.BeginRequest += delegate
                {
                    // Stores a random non-negative int under UniqueHitId in this request's items.
                    HttpContext.Current.Items["UniqueHitId"] = new Random().Next();
                };
                context.BeginRequest += delegate
                {
                    // Pushed before any rewrite below, so the stack holds the original URL first
                    // and the rewritten one after it.
                    BXSefUrlManager.UrlStack.Push(HttpContext.Current.Request.Url);
                };
                context.BeginRequest += delegate
                {
                    if (!string.IsNullOrEmpty(HttpContext.Current.Request["ACTUAL_PAGE_URL"]))
                    {
                        string path = HttpContext.Current.Request["ACTUAL_PAGE_URL"];
                        // A value made only of a query string is attached to the current path:
                        // "?id=5" on /news.aspx becomes "/news.aspx?id=5".
                        if (path.StartsWith("?"))
                        {
                            path = HttpContext.Current.Request.Path + path;
                        }
                        path = BXUri.ToVirtual(path);
                        // Splits at the first "?": "/news.aspx?id=5" gives path "/news.aspx" and
                        // query "id=5". A value without "?" gets an empty query.
                        string query = (path.IndexOf("?") >= 0) ? path.Substring(path.IndexOf("?") + 1) : string.Empty;
                        path = (path.IndexOf("?") >= 0) ? path.Substring(0, path.IndexOf("?")) : path;
                        // Rewrites with empty path info and rebases client paths, then pushes the
                        // rewritten URL so later code sees it on top of the stack.
                        HttpContext.Current.RewritePath(path, "", query, true);
                        BXSefUrlManager.UrlStack.Push(HttpContext.Current.Request.Url);
                    }
                };
                BXSefUrlManager.AttachEventHandlersNoSync(context);
                context.PostAcquireRequestState += new EventHandler(BXLoc.HandlePostAcquireRequestState);
                context.EndRequest += new EventHandler(Application_EndRequest);
                context.Error += new EventHandler(Application_Error);
            }
        }

        public string ModuleName
        {
            get
            {
                return "NordenexHttpModule";
            }
        }
    }
}
