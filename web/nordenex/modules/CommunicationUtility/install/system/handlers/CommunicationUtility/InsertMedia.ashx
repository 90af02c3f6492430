<%@ WebHandler Language="C#" Class="BXInsertMediaHandler" %>

using System.Web;

/// <summary>
/// The player of the [video] and [audio] tags: a page with one HTML5 media element that plays
/// ?url= with the ?width= and ?height= given; with ?nofullscreen= it has no full-screen control.
/// </summary>
public class BXInsertMediaHandler : IHttpHandler
{
	public void ProcessRequest(HttpContext context)
	{
		HttpRequest request = context.Request;
		context.Response.ContentType = "text/html";
		context.Response.Write("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\" /></head><body style=\"margin: 0;\">"
			+ "<video controls" + Attribute("src", request.QueryString["url"]) + Attribute("width", request.QueryString["width"]) + Attribute("height", request.QueryString["height"])
			+ (request.QueryString["nofullscreen"] != null ? " controlslist=\"nofullscreen\"" : null)
			+ "></video></body></html>");
	}

	private static string Attribute(string name, string value)
	{
		return string.IsNullOrEmpty(value) ? null : " " + name + "=\"" + HttpUtility.HtmlAttributeEncode(value) + "\"";
	}

	public bool IsReusable
	{
		get { return true; }
	}
}
