<%@ WebHandler Language="C#" Class="BXAdvertisingDisplayHandler" %>

using System.Web;
using System.Web.SessionState;
using Nordenex.Advertising;

/// <summary>
/// Counts the shows of a page: ?code= is the code that BXAdvertisingManager.AddToWaitingForDisplayBatch
/// gave the page that showed the banners in this session; its first use counts them and keeps the
/// visitor's totals in the BXBANNERS cookie. An unknown or used code answers 404.
/// </summary>
public class BXAdvertisingDisplayHandler : IHttpHandler, IRequiresSessionState
{
	public void ProcessRequest(HttpContext context)
	{
		if (!BXAdvertisingManager.ProcessDisplayBatch(context.Request.QueryString["code"]))
			context.Response.StatusCode = 404;
	}

	public bool IsReusable
	{
		get { return true; }
	}
}
