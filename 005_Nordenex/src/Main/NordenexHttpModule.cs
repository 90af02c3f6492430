namespace Nordenex.Main
{
    using Nordenex;
    using Nordenex.Services;
    using System;
    using System.Web;

    public class NordenexHttpModule : IHttpModule
    {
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
                    HttpContext.Current.Items["UniqueHitId"] = new Random().Next();
                };
                context.BeginRequest += delegate
                {
                    BXSefUrlManager.UrlStack.Push(HttpContext.Current.Request.Url);
                };
                context.BeginRequest += delegate
                {
                    if (!string.IsNullOrEmpty(HttpContext.Current.Request["ACTUAL_PAGE_URL"]))
                    {
                        string str = HttpContext.Current.Request["ACTUAL_PAGE_URL"];
                        if (str.StartsWith("?"))
                        {
                            str = HttpContext.Current.Request.Path + str;
                        }
                        str = BXUri.ToVirtual(str);
                        string str2 = (str.IndexOf("?") >= 0) ? str.Substring(str.IndexOf("?") + 1) : string.Empty;
                        str = (str.IndexOf("?") >= 0) ? str.Substring(0, str.IndexOf("?")) : str;
                        HttpContext.Current.RewritePath(str, "", str2, true);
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
