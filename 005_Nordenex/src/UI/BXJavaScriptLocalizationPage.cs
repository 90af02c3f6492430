/*
 * Serves a page's localized strings as a JavaScript object literal, optionally assigned to a named
 * variable. The strings come from a .lang resource file found from the requested language and this
 * page's own path. The default locale's file is used when the requested one gives nothing.
 */
using System;
using System.Web.UI;
using Nordenex.Services;
using Nordenex.Services.Js;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Nordenex.UI {
	public class BXJavaScriptLocalizationPage : Page {
		/// <summary>
		/// Letters only, so a language id cannot carry slashes or dots into the file path built
		/// from it.
		/// </summary>
		private readonly static Regex langValidation = new Regex("^[a-z]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private string javaScriptVariable;

		public string JavaScriptVariable {
			get { return javaScriptVariable; }
			set { javaScriptVariable = value; }
		}

		private string languageId;

		public string LanguageId {
			get { return languageId; }
			set { languageId = value; }
		}

		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			this.Response.ContentType = "text/javascript";
			// View state is off because Render writes nothing but the script text.
			this.EnableViewState = false;
		}

		protected override void Render(HtmlTextWriter writer) {
			BXResourceFile lang = null;
			String langId = this.LanguageId;
			if (!string.IsNullOrEmpty(langId)) {
				langId = langId.Trim();
				if (langValidation.IsMatch(langId)) {
					// The file path mirrors this page's path under ~/nordenex, e.g. language "en"
					// on ~/nordenex/x/y.aspx reads ~/nordenex/lang/en/x/y.aspx.lang.
					lang = new BXResourceFile(MapPath(string.Format("~/nordenex/lang/{0}{1}.lang", langId, AppRelativeVirtualPath.Replace("~/nordenex", ""))));
				}
			}
			// Also taken when no valid language was given or its file has no entries. For example,
			// a language xx with an empty file falls back to BXLoc.DefaultLocale.
			if (lang == null || lang.Count == 0) {
				lang = new BXResourceFile(MapPath(string.Format("~/nordenex/lang/{0}{1}.lang", BXLoc.DefaultLocale, AppRelativeVirtualPath.Replace("~/nordenex", ""))));
			}

			if (!String.IsNullOrEmpty(JavaScriptVariable)) {
				writer.Write(JavaScriptVariable);
				writer.WriteLine(" = ");
			}
			// With variable L and keys a and b, the output is L = on one line, then {, then one
			// quoted pair per line separated by commas, then };. Without a variable only the
			// braces and pairs are written, with no semicolon.
			bool first = true;
			writer.WriteLine("{");
			foreach (KeyValuePair<string, string> pair in lang) {
				if (!first) {
					writer.WriteLine(",");
				} else {
					first = false;
				}
				// Both key and value go through BXJSUtility.Encode because each sits inside a
				// single-quoted literal.
				writer.Write("\t'{0}': '{1}'", BXJSUtility.Encode(pair.Key), BXJSUtility.Encode(pair.Value));
			}
			writer.WriteLine();
			writer.Write("}");
			if (!String.IsNullOrEmpty(JavaScriptVariable)) {
				writer.Write(";");
			}
		}

	}

}
