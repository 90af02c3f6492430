using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Base page of the product. Its static helpers let controls register script and style files
	/// on the page that handles the current request, each file once.
	/// </summary>
	public class BXPage : Page
	{
		private static readonly object RegisteredStylesKey = new object();

		/// <summary>
		/// Scripts that controls require.
		/// </summary>
		public static class Scripts
		{
			public static void RequireUtils()
			{
				RegisterScriptInclude("~/nordenex/js/Main/utils.js");
			}
		}

		private static Page CurrentPage
		{
			get { return HttpContext.Current != null ? HttpContext.Current.CurrentHandler as Page : null; }
		}

		/// <summary>
		/// Includes a script file in the current page; works during asynchronous postbacks too.
		/// </summary>
		public static void RegisterScriptInclude(string virtualPath)
		{
			Page page = CurrentPage;
			if (page == null)
				return;
			string url = page.ResolveUrl(virtualPath);
			ScriptManager.RegisterClientScriptInclude(page, typeof(BXPage), url, url);
		}

		/// <summary>
		/// Links a stylesheet to the current page, in its head when the page has a server-side one.
		/// </summary>
		public static void RegisterStyle(string virtualPath)
		{
			Page page = CurrentPage;
			if (page == null)
				return;
			string url = page.ResolveUrl(virtualPath);

			HashSet<string> registered = (HashSet<string>)HttpContext.Current.Items[RegisteredStylesKey];
			if (registered == null)
				HttpContext.Current.Items[RegisteredStylesKey] = registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (!registered.Add(url))
				return;

			string link = string.Format("<link href=\"{0}\" type=\"text/css\" rel=\"stylesheet\" />", HttpUtility.HtmlAttributeEncode(url));
			if (page.Header != null)
				page.Header.Controls.Add(new LiteralControl(link));
			else
				page.ClientScript.RegisterClientScriptBlock(typeof(BXPage), url, link, false);
		}

		/// <summary>
		/// Links a stylesheet of the current theme.
		/// </summary>
		public static void RegisterThemeStyle(string fileName)
		{
			RegisterStyle(BXThemeHelper.SimpleCombineWithCurrentThemePath(fileName));
		}

		public static ScriptManager CreateScriptManager()
		{
			ScriptManager scriptManager = new ScriptManager();
			scriptManager.ID = "ScriptManager";
			return scriptManager;
		}

		public string Encode(string text)
		{
			return (text == null) ? null : HttpUtility.HtmlEncode(text);
		}
	}
}
