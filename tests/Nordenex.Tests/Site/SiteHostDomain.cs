/*
 * Runs inside the hosted site's application domain and turns each test request into an in-memory
 * ASP.NET request. Process builds a SiteWorkerRequest and hands it to HttpRuntime.ProcessRequest.
 * It then waits on the request's Done event before reading the captured status, headers, cookies
 * and body. The worker request serves path, query, verb, cookies, user agent and a fully preloaded
 * body, and records what the runtime sends back into its SiteResponse. Run executes a delegate in
 * this domain, RunWithoutRestart first sets the application factory's shutdown flag, End invokes
 * the factory's Dispose, and Stop unloads the domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Nordenex.Tests.Site
{
	/// <summary>
	/// Lives in the hosted site's application domain and passes requests to its HttpRuntime.
	/// </summary>
	public sealed class SiteHostDomain : MarshalByRefObject
	{
		public SiteResponse Process(string method, string path, string form, string cookies, string userAgent)
		{
			// A form string is sent as UTF-8 with the URL-encoded form content type; a null form
			// means no body and no content type.
			return Process(method, path, form == null ? null : Encoding.UTF8.GetBytes(form), form == null ? null : "application/x-www-form-urlencoded", cookies, userAgent);
		}

		public SiteResponse Process(string method, string path, byte[] body, string contentType, string cookies, string userAgent)
		{
			// The path is split at the first '?': '/login.aspx?ReturnUrl=x' gives page
			// 'login.aspx', with leading slashes dropped, and query 'ReturnUrl=x'; without a '?'
			// the query is empty.
			int query = path.IndexOf('?');
			string page = (query < 0 ? path : path.Substring(0, query)).TrimStart('/');
			StringWriter output = new StringWriter();
			SiteWorkerRequest request = new SiteWorkerRequest(page, query < 0 ? string.Empty : path.Substring(query + 1), output, method, body, contentType, cookies, userAgent);
			HttpRuntime.ProcessRequest(request);
			// The body is read only after a final flush or the end of the request sets Done; after
			// two minutes it is read anyway, whatever has been written by then.
			request.Done.WaitOne(TimeSpan.FromMinutes(2));
			request.Response.Body = output.ToString();
			return request.Response;
		}

		public string Run(Func<string, string> code, string argument)
		{
			return code(argument);
		}

		/// <summary>
		/// Runs code that changes the application's files without the application unloading under
		/// it: Mono's HttpApplicationFactory ignores file changes once it is shutting down.
		/// </summary>
		public string RunWithoutRestart(Func<string, string> code, string argument)
		{
			// Sets the runtime factory's non-public static app_shutdown field through reflection;
			// if no such field exists, GetField returns null and this line throws.
			Factory.GetField("app_shutdown", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
			return code(argument);
		}

		/// <summary>
		/// Ends the application as a restart does before its domain unloads (Application_End).
		/// </summary>
		public AppDomain End()
		{
			// Invokes the factory's static Dispose, whether public or not, and then returns the
			// current domain to the caller.
			Factory.GetMethod("Dispose", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
			return AppDomain.CurrentDomain;
		}

		/// <summary>
		/// The type is internal to System.Web and is looked up by name on every use;
		/// Assembly.GetType returns null if it is not there.
		/// </summary>
		private static Type Factory
		{
			get { return typeof(HttpRuntime).Assembly.GetType("System.Web.HttpApplicationFactory"); }
		}

		public void Stop()
		{
			HttpRuntime.UnloadAppDomain();
		}

		/// <summary>
		/// A null lease keeps this remote object alive for as long as its domain, so a reference
		/// held from another domain does not expire between calls.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Answers the runtime's questions about one request and captures its response; an instance
		/// serves a single request, since Done is never reset.
		/// </summary>
		private sealed class SiteWorkerRequest : SimpleWorkerRequest
		{
			public readonly SiteResponse Response = new SiteResponse();
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
			private readonly string path;
			private readonly string query;
			private readonly string method;
			private readonly byte[] body;
			private readonly string contentType;
			private readonly string cookies;
			private readonly string userAgent;

			public SiteWorkerRequest(string page, string query, TextWriter output, string method, byte[] body, string contentType, string cookies, string userAgent)
				: base(page, query, output)
			{
				// The URI, file-path and raw-URL overrides use this form with a leading slash,
				// while the base class receives the bare page.
				this.path = "/" + page;
				this.query = query;
				this.method = method;
				this.body = body;
				this.contentType = contentType;
				this.cookies = cookies;
				this.userAgent = userAgent;
				// Status starts at 200 and changes only if the runtime sends a status line.
				Response.Status = 200;
			}

			public override string GetUriPath()
			{
				return path;
			}

			public override string GetFilePath()
			{
				return path;
			}

			public override string GetRawUrl()
			{
				return query.Length == 0 ? path : path + "?" + query;
			}

			public override string GetHttpVerbName()
			{
				return method;
			}

			/// <summary>
			/// Content type and length are reported only when there is a body; every other header
			/// falls back to the base class.
			/// </summary>
			public override string GetKnownRequestHeader(int index)
			{
				if (index == HeaderCookie)
					return cookies;
				if (index == HeaderUserAgent)
					return userAgent;
				if (body != null && index == HeaderContentType)
					return contentType;
				if (body != null && index == HeaderContentLength)
					return body.Length.ToString();
				return base.GetKnownRequestHeader(index);
			}

			public override byte[] GetPreloadedEntityBody()
			{
				return body;
			}

			public override int GetPreloadedEntityBodyLength()
			{
				return body == null ? 0 : body.Length;
			}

			public override bool IsEntireEntityBodyIsPreloaded()
			{
				// The whole body is given up front, so the runtime has nothing more to read from
				// this request.
				return true;
			}

			public override void SendStatus(int statusCode, string statusDescription)
			{
				Response.Status = statusCode;
			}

			public override void SendKnownResponseHeader(int index, string value)
			{
				// Known headers are turned into their names and stored like unknown ones, so
				// Set-Cookie is collected whichever way it arrives.
				SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				// Every Set-Cookie is kept in order, since one response can set several; any other
				// header keeps only its last value.
				if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
					Response.Cookies.Add(value);
				else
					Response.Headers[name] = value;
			}

			public override void FlushResponse(bool finalFlush)
			{
				base.FlushResponse(finalFlush);
				// Either a final flush or the end of the request releases the waiting Process;
				// setting Done a second time has no further effect.
				if (finalFlush)
					Done.Set();
			}

			public override void EndOfRequest()
			{
				base.EndOfRequest();
				Done.Set();
			}
		}
	}
}
