<%@ WebHandler Language="C#" Class="BXAdvertisingRedirectHandler" %>

using System.Web;
using System.Web.SessionState;
using Nordenex.Advertising;

/// <summary>
/// Leads a click on a banner to its URL: ?code= is the code that
/// BXAdvertisingManager.AddToWaitingForRedirection gave the page that showed the banner in this
/// session; the first use counts the click. An unknown code answers 404.
/// </summary>
public class BXAdvertisingRedirectHandler : IHttpHandler, IRequiresSessionState
{
	public void ProcessRequest(HttpContext context)
	{
		string url = BXAdvertisingManager.ProcessRedirection(context.Request.QueryString["code"]);
		if (string.IsNullOrEmpty(url))
		{
			context.Response.StatusCode = 404;
			return;
		}
		context.Response.Redirect(url, false);
	}

	public bool IsReusable
	{
		get { return true; }
	}
}
