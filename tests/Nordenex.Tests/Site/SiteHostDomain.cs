using System;
using System.Collections.Generic;
using System.IO;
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
		public SiteResponse Process(string method, string path, string form, string cookies)
		{
			return Process(method, path, form == null ? null : Encoding.UTF8.GetBytes(form), form == null ? null : "application/x-www-form-urlencoded", cookies);
		}

		public SiteResponse Process(string method, string path, byte[] body, string contentType, string cookies)
		{
			int query = path.IndexOf('?');
			string page = (query < 0 ? path : path.Substring(0, query)).TrimStart('/');
			StringWriter output = new StringWriter();
			SiteWorkerRequest request = new SiteWorkerRequest(page, query < 0 ? string.Empty : path.Substring(query + 1), output, method, body, contentType, cookies);
			HttpRuntime.ProcessRequest(request);
			request.Done.WaitOne(TimeSpan.FromMinutes(2));
			request.Response.Body = output.ToString();
			return request.Response;
		}

		public string Run(Func<string, string> code, string argument)
		{
			return code(argument);
		}

		public void Stop()
		{
			HttpRuntime.UnloadAppDomain();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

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

			public SiteWorkerRequest(string page, string query, TextWriter output, string method, byte[] body, string contentType, string cookies)
				: base(page, query, output)
			{
				this.path = "/" + page;
				this.query = query;
				this.method = method;
				this.body = body;
				this.contentType = contentType;
				this.cookies = cookies;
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

			public override string GetKnownRequestHeader(int index)
			{
				if (index == HeaderCookie)
					return cookies;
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
				return true;
			}

			public override void SendStatus(int statusCode, string statusDescription)
			{
				Response.Status = statusCode;
			}

			public override void SendKnownResponseHeader(int index, string value)
			{
				SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
					Response.Cookies.Add(value);
				else
					Response.Headers[name] = value;
			}

			public override void FlushResponse(bool finalFlush)
			{
				base.FlushResponse(finalFlush);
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
