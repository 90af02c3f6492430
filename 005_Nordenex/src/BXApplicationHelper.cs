using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using Nordenex.Components;
using Nordenex.Components.Editor;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.UI;
using SiteUpdater;

namespace Nordenex
{
    /// <summary>
    /// This class is designed for helping with ASP.NET application.
    /// </summary>
    public static class BXApplicationHelper
    {
        /// <summary>
        /// A single static field shared by all requests, so it holds the last error from any
        /// request, not only the current one.
        /// </summary>
        private static Exception _lastError;

        #region Global.asax methods

        /// <summary>
        /// This method should be called from the Global.asax's Application_Start.
        /// </summary>
        public static void ApplicationStart(HttpApplication app)
        {
            // The updater is initialised and its pending update checked before any assemblies or
            // modules load.
            BXSiteUpdater c = BXSiteUpdater.GetUpdater();

            c.Initialize();

            c.CheckUpdateComplete();

            // Load assemblies from the "Bin" folder:
            string settingsFolder = BXPath.MapPath("~/bin");
            // Includes subfolders of Bin.
            string[] installedBins = Directory.GetFiles(settingsFolder, "*.dll", SearchOption.AllDirectories);

            foreach (string installedBin in installedBins)
            {
                try
                {
                    // A file that fails to load is ignored, so one bad DLL does not stop startup.
                    Assembly.LoadFrom(installedBin);
                }
                catch  { }
            }

            // Load modules
            BXEventManager.LoadEventHandlers();
            // Events go out in this order: listeners loaded, then mail event types registered,
            // then application start, all after handlers are loaded.
            BXSystemEvents.SendListenersLoaded();
            BXSystemEvents.SendRegisterMailEventTypes();
            BXSystemEvents.SendApplicationStart();
        }

        /// <summary>
        /// This method should be called form the Global.asax's Application_End.
        /// </summary>
        public static void ApplicationEnd(HttpApplication app)
        {
            // The updater is stopped before modules get the application end event.
            BXSiteUpdater.GetUpdater().StopUpdater();

            BXSystemEvents.SendApplicationEnd(); // Say to assemblies that the site is finished
        }

        /// <summary>
        /// This method should be called from the Global.asax's RoleManager_GetRoles.
        /// </summary>
        public static void RoleManagerGetRoles(RoleManagerEventArgs e)
        {
            // Roles are marked as populated without adding any here.
            e.RolesPopulated = true;
        }

        /// <summary>
        /// This method should be called from the Global.asax's Session_Start.
        /// </summary>
        public static void SessionStart()
        {
        }

        /// <summary>
        /// This method should be called from the Global.asax's Session_End.
        /// </summary>
        public static void SessionEnd()
        {
        }
        
        /// <summary>
        /// This method should be called from the Global.asax's Application_Error.
        /// </summary>
        public static void ApplicationError(HttpApplication app)
        {
            HttpContext context = app.Context;
            if (context == null)
            {
                return;
            }

            // Returns early when there is no context or no pending error.
            Exception ex = context.Server.GetLastError();
            if (ex == null)
            {
                return;
            }

            _lastError = ex;

            // Non-HTTP exceptions are logged with code 0.
            int code = 0;
            HttpException httpEx = ex as HttpException;
            if (httpEx != null)
            {
                code = httpEx.GetHttpCode();
            }
            BXLogMessage message = new BXLogMessage(ex, code, BXLogMessageType.Error, "global_asax.Application_Error");
            BXLogService.LogAll(message);
            // Throws if no provider named "BXErrorLog" is registered.
            BXLogService.Providers["BXErrorLog"].LogMessage(message);
        }

        /// <summary>
        /// Last error that occurred in the current Request.
        /// </summary>
        public static Exception LastError
        {
            get
            {
                return _lastError;
            }
        }

        #endregion


    }
}
