/*
 * Replaces responses for missing pages with a site's 404.aspx page by hooking HttpApplication
 * pipeline events. EnsureEventHandlers attaches handlers once per process. GetProcessor decides
 * which processor attaches them: an integrated-pipeline processor that transfers the request, or a
 * classic-mode processor that swaps in or executes a Page handler. Both use Validate404Condition,
 * which picks the site-folder 404.aspx before the root one and declines system paths and the 404
 * page itself. A per-request Is404Fired flag in HttpContext.Items is checked by every handler,
 * which also returns early when Options.Handle404 is off.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Configuration;
using System.Web.Compilation;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Reflection;

using Nordenex;
using Nordenex.IO;
using Nordenex.Services.Text;
using Nordenex.Configuration;

namespace Nordenex.Services
{
	/// <summary>
	/// Handles 404 error for current application.
	/// </summary>
	public static class BXError404Manager
	{
		/// <summary>
		/// Query-string name that carries the original request path when classic mode redirects to
		/// the 404 page because the request has no session.
		/// </summary>
		private const string ErrorPageKey = "aspxerrorpath";
		/// <summary>
		/// Process-wide flag, read once outside the lock and again inside it, so concurrent callers
		/// attach handlers at most once.
		/// </summary>
		private static bool handlersAttached = false;

		/// <summary>
		/// Key into HttpContext.Items, so the flag lasts only for the current request; reading or
		/// writing it needs a non-null HttpContext.Current.
		/// </summary>
		private static readonly object Is404FiredKey = new object();
		/// <summary>
		/// Gets a value indicating whether 404 error was handled.
		/// </summary>
		private static bool Is404Fired
		{
			get
			{
				if (!HttpContext.Current.Items.Contains(Is404FiredKey))
					return false;

				return (bool)HttpContext.Current.Items[Is404FiredKey];
			}
			set
			{
				HttpContext.Current.Items[Is404FiredKey] = value;
			}
		}

		private static readonly object IsHandlerExecutingKey = new object();

		private static readonly object Sync = new object();

		/// <summary>
		/// Chosen by GetProcessor on the first attach and kept for the life of the process.
		/// </summary>
		private static Error404Processor processor;
		/// <summary>
		/// Cached on the first call to Set404Status and reused afterwards.
		/// </summary>
		private static Error404StatusSetter statusSetter;

		/// <summary>
		/// Sets 404 status for current response.
		/// </summary>
		/// <param name="response"></param>
		public static void Set404Status(HttpResponse response)
		{
			if (response == null)
				throw new ArgumentNullException("response");

			// The setter is chosen by reflection: if HttpResponse has a TrySkipIisCustomErrors
			// property, the response also asks IIS to keep its own body instead of an IIS error
			// page. Any reflection failure falls back to setting only the status code.
			if (statusSetter == null)
			{
				try
				{
					if (typeof(HttpResponse).GetProperty("TrySkipIisCustomErrors") != null)
						statusSetter = Set404SkipErrors;
				}
				catch
				{
				}
				if (statusSetter == null)
					statusSetter = Set404;
			}

			statusSetter(response);
		}

		private static void Set404SkipErrors(HttpResponse response)
		{
			response.StatusCode = 404;
			response.TrySkipIisCustomErrors = true;
		}

		private static void Set404(HttpResponse response)
		{
			response.StatusCode = 404;
		}

		private delegate void Error404StatusSetter(HttpResponse response);

		/// <summary>
		/// Called from the Options.Handle404 setter when 404 handling is switched on. Exceptions
		/// from attaching are swallowed, which leaves handlersAttached false, so a later call can
		/// try again.
		/// </summary>
		internal static void EnsureEventHandlers(HttpApplication context)
		{
			if (handlersAttached)
				return;

			lock (Sync)
			{
				if (!handlersAttached)
				{
					try
					{
						AttachEventHandlersNoSync(context);
					}
					catch
					{ }
				}
			}
		}

		internal static void AttachEventHandlersNoSync(HttpApplication context)
		{
			GetProcessor(context).AttachHandlers(context);
			handlersAttached = true;
		}

		/// <summary>
		/// Uses HttpRuntime.UsingIntegratedPipeline when that property can be read. Otherwise it
		/// probes by calling Server.TransferRequest(null, false). A PlatformNotSupportedException
		/// wrapped in TargetInvocationException means classic mode, and so does a missing method.
		/// Any other outcome, including other exceptions, counts as integrated.
		/// </summary>
		private static bool IsIntegratedMode(HttpApplication context)
		{
			try
			{
				PropertyInfo prop = typeof(HttpRuntime).GetProperty("UsingIntegratedPipeline");
				return (bool)prop.GetValue(null, null);
			}
			catch
			{
			}
			MethodInfo met;
			try
			{
				 met = typeof(HttpServerUtility).GetMethod("TransferRequest", new Type[] { typeof(string), typeof(bool) });
				 if (met == null)
					 return false;
			}
			catch
			{
				 return false;
			}
			try
			{
				met.Invoke(context.Server, new object[] { null, false });
			}
			catch (TargetInvocationException ex)
			{
				if (ex.InnerException is PlatformNotSupportedException)
					return false;
			}
			catch
			{
				return true;
			}

			return true;
		}

		private static Error404Processor GetProcessor(HttpApplication context)
		{
			if (processor == null)
			{
				if (IsIntegratedMode(context))
					processor = new IntegratedModeProcessor();
				else
					processor = new ClassicModeProcessor();
			}

			return processor;
		}

		private static string Get404Aspx(HttpContext context)
		{
			// A null site directory is treated as empty. If the site's file does not exist,
			// "~/404.aspx" is tried, and the result is null when neither file is on disk.
			string path = BXPath.Combine("~", BXPath.Trim(BXSite.Current.Directory ?? String.Empty), "404.aspx");
			if (File.Exists(BXPath.MapPath(path)))
				return path;

			path = "~/404.aspx";
			if (File.Exists(BXPath.MapPath(path)))
				return path;

			return null;
		}

		private static string Validate404Condition(HttpContext context)
		{
			string path = context.Request.AppRelativeCurrentExecutionFilePath;
			// Requests for system paths under "~/nordenex/" never get the custom 404 page.
			if (path == null || path.StartsWith(BXConfigurationUtility.Constants.RootPath, StringComparison.OrdinalIgnoreCase))
				return null;

			string aspx = Get404Aspx(context);
			// Declining when the request is already for the chosen 404 page keeps that page from
			// being served as its own replacement over and over.
			if (aspx == null || String.Equals(aspx, path, StringComparison.InvariantCultureIgnoreCase))
				return null;

			return aspx;
		}


		/// <summary>
		/// Each pipeline mode subscribes its own set of application events through AttachHandlers.
		/// </summary>
		private abstract class Error404Processor
		{
			public abstract void AttachHandlers(HttpApplication context);
		}

		private sealed class ClassicModeProcessor : Error404Processor
		{
			/// <summary>
			/// Runs the 404 page in place of the missing resource. IRequiresSessionState makes the
			/// runtime supply session state when this page is set as the request handler.
			/// </summary>
			private sealed class Error404Handler : Page, IRequiresSessionState
			{
				private string path;

				public Error404Handler(string path)
				{
					this.path = path;
					this.AppRelativeVirtualPath = path;
				}

				public override void ProcessRequest(HttpContext context)
				{
					// Builds the 404 page from its virtual path and rewrites the request path to
					// it. It then executes the page with form and query values preserved.
					context.Handler = (Page)BuildManager.CreateInstanceFromVirtualPath(path, typeof(Page));
					context.RewritePath(path, true);
					context.Server.Execute(context.Handler, null, true);
				}
			}

			/// <summary>
			/// True only between PreRequestHandlerExecute and PostRequestHandlerExecute. Fire404
			/// reads it to choose between replacing the handler and executing the 404 page inside
			/// the handler that is running.
			/// </summary>
			private static bool IsHandlerExecuting
			{
				get
				{
					if (!HttpContext.Current.Items.Contains(IsHandlerExecutingKey))
						return false;

					return (bool)HttpContext.Current.Items[IsHandlerExecutingKey];
				}
				set
				{
					HttpContext.Current.Items[IsHandlerExecutingKey] = value;
				}
			}

			private static void HandlePostMapRequestHandler(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				HttpContext context = ((HttpApplication)source).Context;
				// A null handler or the DefaultHttpHandler, combined with no file on disk, means
				// nothing real will serve the request, so the 404 page is fired before any handler
				// runs.
				if ((context.CurrentHandler == null) || (context.CurrentHandler is DefaultHttpHandler))
				{
					if (!File.Exists(context.Server.MapPath(context.Request.AppRelativeCurrentExecutionFilePath)))
						Fire404(context, Validate404Condition(context));
				}
			}

			private static void HandleError(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				HttpContext context = ((HttpApplication)source).Context;
				HttpException exception = context.Server.GetLastError() as HttpException;
				// Only an HttpException with code 404 is taken over; any other error is left to
				// normal error handling.
				if (exception != null && exception.GetHttpCode() == 404)
				{
					string path = Validate404Condition(context);
					if (path != null)
					{
						context.Server.ClearError();
						Fire404(context, path);
						// The error has ended the request's pipeline, so a handler put in place
						// before any handler ran is run here.
						if (!IsHandlerExecuting)
							context.Handler.ProcessRequest(context);
					}
				}
			}

			private static void HandlePreRequestHandlerExecute(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				IsHandlerExecuting = true;
			}

			private static void HandlePostRequestHandlerExecute(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				IsHandlerExecuting = false;
			}

			/// <summary>
			/// Is404Fired is set even when path is null, so later events in the same request stop
			/// trying. Without a session the response is a redirect, for example to
			/// "/404.aspx?aspxerrorpath=%2fmissing.aspx".
			/// </summary>
			private static void Fire404(HttpContext context, string path)
			{
				Is404Fired = true;
				if (path == null)
					return;

				if (IsHandlerExecuting)
				{
					if (context.Session == null)
					{
						// response when session is not available for the request
						context.Response.Redirect(VirtualPathUtility.ToAbsolute(path) + "?" + ErrorPageKey + "=" + HttpUtility.UrlEncode(context.Request.Path));
					}
					else
					{
						Error404Handler handler = new Error404Handler(path);
						context.Server.Execute(handler, null, true);
					}
				}
				else
				{
					context.Handler = new Error404Handler(path);
				}
			}

			public override void AttachHandlers(HttpApplication context)
			{
				context.PostMapRequestHandler += new EventHandler(HandlePostMapRequestHandler);
				context.Error += new EventHandler(HandleError);
				context.PreRequestHandlerExecute += new EventHandler(HandlePreRequestHandlerExecute);
				context.PostRequestHandlerExecute += new EventHandler(HandlePostRequestHandlerExecute);
			}
		}

		private sealed class IntegratedModeProcessor : Error404Processor
		{
			private static void HandlePostMapRequestHandler(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				HttpContext context = ((HttpApplication)source).Context;
				// Same check as in classic mode, but firing here transfers the request instead of
				// swapping the handler.
				if ((context.CurrentHandler == null) || (context.CurrentHandler is DefaultHttpHandler))
				{
					if (!File.Exists(context.Server.MapPath(context.Request.AppRelativeCurrentExecutionFilePath)))
						Fire404(context, Validate404Condition(context));
				}
			}

			private static void HandleError(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				HttpContext context = ((HttpApplication)source).Context;
				HttpException exception = context.Server.GetLastError() as HttpException;
				if (exception != null && exception.GetHttpCode() == 404)
				{
					string path = Validate404Condition(context);
					if (path != null)
					{
						context.Server.ClearError();
						Fire404(context, path);
					}
				}
			}

			/// <summary>
			/// Catches a 404 status on a request that has no current handler, just before headers
			/// are sent. By then the other events have not fired the 404 page.
			/// </summary>
			private static void HandlePreSendRequestHeaders(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				HttpContext context = ((HttpApplication)source).Context;
				if (context.CurrentHandler != null || context.Response.StatusCode != 404)
					return;

				Fire404(context, Validate404Condition(context));
			}

			private static void Fire404(HttpContext context, string path)
			{
				Is404Fired = true;
				if (path == null)
					return;

				// Hands the request to the 404 page, keeping posted form values.
				context.Server.TransferRequest(path, true);
			}

			public override void AttachHandlers(HttpApplication context)
			{
				context.PostMapRequestHandler += new EventHandler(HandlePostMapRequestHandler);
				context.Error += new EventHandler(HandleError);
				context.PreSendRequestHeaders += new EventHandler(HandlePreSendRequestHeaders);
			}
		}

		private sealed class LegacyProcessor : Error404Processor
		{
			/// <summary>
			/// Leaves the request alone when the file exists, when a folder path has Default.aspx,
			/// or when the extension is not empty and not aspx; a path ending in captchaimage.aspx
			/// is also left alone. Otherwise the path is rewritten to the 404 page.
			/// </summary>
			private static void HandleBeginRequest(object source, EventArgs e)
			{
				if (!BXConfigurationUtility.Options.Handle404 || Is404Fired)
					return;

				HttpContext context = ((HttpApplication)source).Context;
				if (BXSecureIO.FileExists(context.Request.CurrentExecutionFilePath))
					return;
				if (BXSecureIO.FileExists(BXPath.Combine(context.Request.CurrentExecutionFilePath, "Default.aspx")))
					return;
				if (!context.Request.Url.AbsolutePath.EndsWith("/"))
				{
					string ext = BXPath.GetExtension(context.Request.CurrentExecutionFilePath);
					if (ext != null && !string.Equals(ext, "", StringComparison.InvariantCultureIgnoreCase) && (!string.Equals(ext, "aspx", StringComparison.InvariantCultureIgnoreCase) || context.Request.Url.AbsolutePath.ToLowerInvariant().EndsWith("captchaimage.aspx")))
						return;
				}
				// try find 404.aspx
				string path = "~/404.aspx";
				string sitePath = BXPath.Combine("~", BXPath.Trim(BXSite.Current.Directory ?? String.Empty), "404.aspx");
				if (BXSecureIO.FileExists(sitePath))
					path = sitePath;

				string templatePath = BXPath.MapPath(path);
				if (!System.IO.File.Exists(templatePath))
					return;

				Is404Fired = true;
				// The query is passed without its leading "?", so "?id=5" is passed on as "id=5".
				context.RewritePath(path, string.Empty, string.IsNullOrEmpty(context.Request.Url.Query) ? string.Empty : context.Request.Url.Query.Substring(1), false);
			}

			public override void AttachHandlers(HttpApplication context)
			{
				context.BeginRequest += new EventHandler(HandleBeginRequest);
			}
		}
	}
}
