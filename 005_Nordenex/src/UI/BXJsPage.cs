/*
 * Page base whose helpers look up localized messages for this page by key, returning them
 * JS-encoded for script or raw, and encode arbitrary text for HTML or JS. GetMessageFormat fills
 * in the arguments before encoding, so they are encoded too.
 */
using Nordenex.Services.Js;
using System.Web;

namespace Nordenex.UI
{
	public class BXJsPage : System.Web.UI.Page
	{
		public string GetMessage(string key)
		{
			return Nordenex.Services.Js.BXJSUtility.Encode(Nordenex.Services.BXLoc.GetMessage(this, key));
		}

		public string GetMessageFormat(string key, params object[] args)
		{
			return Nordenex.Services.Js.BXJSUtility.Encode(string.Format(Nordenex.Services.BXLoc.GetMessage(this, key), args));
		}

		public string GetMessageRaw(string key)
		{
			return Nordenex.Services.BXLoc.GetMessage(this, key);
		}

		public string HtmlEncode(string text)
		{
			return System.Web.HttpUtility.HtmlEncode(text);
		}

		public string JSEncode(string text)
		{
			return Nordenex.Services.Js.BXJSUtility.Encode(text);
		}
	}
}
