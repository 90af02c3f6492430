using System;
using System.Globalization;
using System.Text;
using System.Web;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Provides helper methods for working with the Calendar control
	/// </summary>
	public static class BXCalendarHelper
	{
		#region Methods

		/// <summary>
		/// Gets the markup for loading script files of localized calendar...
		/// </summary>
		/// <returns>JavaScript code for loading script files of localized calendar.</returns>
		public static string GetScriptForLoadingScriptFiles(bool addScriptTags)
		{
			StringBuilder sb = new StringBuilder();
			if (addScriptTags)
				sb.AppendLine("<script type=\"text/javascript\">");

			// Braces are doubled because AppendFormat treats single braces as placeholders.
			sb.AppendFormat(@"
                if(typeof(Nordenex) == ""undefined"")
	                var Nordenex = new Object();
                
                Nordenex.LoadBxCalendarScriptFiles = function(){{
                    var head = document.getElementsByTagName(""head"")[0];
                    var script1= document.createElement(""script"");
                    script1.type= ""text/javascript"";
                    script1.src= ""{0}"";
                    head.appendChild(script1);
                    var script2= document.createElement(""script"");
                    script2.type= ""text/javascript"";
                    script2.src= ""{1}?{2}&cultureName={3}"";
                    head.appendChild(script2);
                }}
                Nordenex.LoadBxCalendarScriptFiles();
                ",
				VirtualPathUtility.ToAbsolute("~/nordenex/js/Main/popup_menu_net.js"),
				VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/CalendarJS.aspx"),
				BXJSUtility.Encode(HttpUtility.UrlEncode(BXLoc.CurrentLocale)),
				BXJSUtility.Encode(HttpUtility.UrlEncode(CultureInfo.CurrentCulture.Name)));

			if (addScriptTags)
				sb.AppendLine("</script>");

			return sb.ToString();
		}

		/// <summary>
		/// Registers JavaScript file in HTML header.Регистрация JavaScript файлов в заголовке HTML.
		/// </summary>
		public static void RegisterScriptFiles()
		{
			BXPage.RegisterScriptInclude("~/nordenex/js/Main/popup_menu_net.js");
			BXPage.RegisterScriptInclude("~/nordenex/controls/Main/CalendarJS.aspx?" +
				HttpUtility.UrlEncode(BXLoc.CurrentLocale) + "&cultureName=" +
				HttpUtility.UrlEncode(CultureInfo.CurrentCulture.Name)) ;
		}

		/// <summary>
		/// Gets the markup of the calendar from the input element.
		/// </summary>
		/// <param name="inputElement">The channel of id entered element.</param>
		/// <param name="anchoringElement">The channel of id a binding element.</param>
		/// <param name="enableInputOfTime">[true], if it is necessary to allow an input of time.</param>
		/// <returns></returns>
		public static string GetScriptForShowByInputElement(string inputElement, string anchoringElement, bool enableInputOfTime)
		{
			if (String.IsNullOrEmpty(inputElement))
				throw new ArgumentException("Is not defined!", "inputElement");
			if (String.IsNullOrEmpty(anchoringElement))
				throw new ArgumentException("Is not defined!", "anchoringElement");

			string ui;
			DateTime d1 = DateTime.Now;
			DateTime d1utc = d1.ToUniversalTime();
			DateTime d1970 = new DateTime(1970, 1, 1);
			// Seconds since 1970 in UTC, for example 86400 one day after that date; the value
			// changes with each call and is passed as the last argument.
			var ms = (long)(d1utc - d1970.ToUniversalTime()).TotalSeconds;
			ui = ms.ToString();

			// Both element arguments go into the script as they are, so callers pass JavaScript
			// expressions such as "this" or an element reference, not quoted ids.
			return String.Format("jsCalendar.Show({0}, {1}, \"\", \"\", {2}, \"{3}\");",
				anchoringElement, inputElement, enableInputOfTime.ToString().ToLowerInvariant(), ui);
		}

		/// <summary>
		/// Gets the markup of the calendar from the input element.
		/// </summary>
		/// <param name="inputElement">The channel of id entered element.</param>
		/// <param name="anchoringElement">The channel of id a binding element.</param>
		/// <param name="format">The format to display the date.</param>
		/// <returns></returns>
		public static string GetScriptForShowByInputElement(string inputElement, string anchoringElement, string format)
		{
			if (String.IsNullOrEmpty(inputElement))
				throw new ArgumentException("Is not defined!", "inputElement");
			if (String.IsNullOrEmpty(anchoringElement))
				throw new ArgumentException("Is not defined!", "anchoringElement");

			string ui;
			DateTime d1 = DateTime.Now; 
			DateTime d1utc = d1.ToUniversalTime();
			DateTime d1970 = new DateTime(1970, 1, 1);
			var ms = (long)(d1utc - d1970.ToUniversalTime()).TotalSeconds;
			ui = ms.ToString();

			// Only the format string is escaped for JavaScript; the element arguments are not.
			return String.Format("jsCalendar.Show({0}, {1}, \"\", \"\", null, \"{2}\", \"{3}\");",
				anchoringElement, inputElement, ui, BXJSUtility.Encode(format));
		}

		/// <summary>
		/// Gets a ready markup of a plug.
		/// </summary>
		/// <param name="inputElement">The channel of id entered element.</param>
		/// <param name="enableInputOfTime">[true], if it is necessary to allow an input of time.</param>
		/// <returns>The markup of a plug of calendar.</returns>
		public static string GetMarkupByInputElement(string inputElement, bool enableInputOfTime)
		{
			if (String.IsNullOrEmpty(inputElement))
				throw new ArgumentException("Is not defined!", "inputElement");

			// "this" makes the calendar anchor on the clicked link.
			string script = GetScriptForShowByInputElement(inputElement, "this", enableInputOfTime);

			// The whole script is attribute-encoded, and "return false" stops the empty href from
			// navigating.
			return String.Format("<a href=\"\" onclick=\"{0} return false;\"><img onmouseout=\"this.className = this.className.replace(/\\s*calendar-icon-hover/ig, '');\" onmouseover=\"this.className+=' calendar-icon-hover';\" src=\"{1}\" class=\"calendar-icon\" /></a>",
				HttpUtility.HtmlAttributeEncode(script),
				HttpUtility.HtmlAttributeEncode(BXThemeHelper.AddAbsoluteThemePath("images/calendar/icon.gif")));
		}

		/// <summary>
		/// Gets a ready markup of the calendar...
		/// </summary>
		/// <param name="inputElement">The channel of id entered element.</param>
		/// <param name="format">The format.</param>
		/// <returns>The markup of a plug of calendar.</returns>
		public static string GetMarkupByInputElement(string inputElement, string format)
		{
			if (String.IsNullOrEmpty(inputElement))
				throw new ArgumentException("Is not defined!", "inputElement");

			string script = GetScriptForShowByInputElement(inputElement, "this", format);

			return String.Format("<a href=\"\" onclick=\"{0} return false;\"><img onmouseout=\"this.className = this.className.replace(/\\s*calendar-icon-hover/ig, '');\" onmouseover=\"this.className+=' calendar-icon-hover';\" src=\"{1}\" class=\"calendar-icon\" /></a>",
				HttpUtility.HtmlAttributeEncode(script),
				HttpUtility.HtmlAttributeEncode(BXThemeHelper.AddAbsoluteThemePath("images/calendar/icon.gif")));
		}

		#endregion
	}
}
