using System;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.Web;

namespace Nordenex.UI {
	/// <summary>
	/// Utility methods for making code with ASP data-binding and localization expression.
	/// </summary>
	public static class BXDynamicExpressionHelper {
		/// <summary>
		/// Matches a whole single-line expression "&lt;%$ prefix : expression %&gt;"; the prefix is
		/// word characters only and the expression is trimmed lazily before "%&gt;".
		/// </summary>
		private static readonly Regex _rxAspDynamicExpressionFull = new Regex(@"^<%\s*\$\s*(?<prefix>\w+)\s*\:\s*(?<expression>[^\r\n]+?)\s*%>$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// Returns a new dynamic expression text.
		/// Prefix and <paramref name="expressionText"/> will not be encoded or decoded.
		/// </summary>
		/// <param name="prefixText"></param>
		/// <param name="expressionText"></param>
		/// <param name="encode">
		/// Indicates if arguments must be encoded for usage as ASP parameters. 
		/// Values used in expressions should be encoded: 
		/// to allow inclusion of the characters <c>%&gt;</c> ("greater than") in expression:
		/// <example>&quot;I can&apos;t count &lt;%= 5 %&gt;&quot;. Multiply by 100%-x &lt;%= 5*(100*(100-x) div 100) %&gt;</example>
		/// </param>
		/// This will not encode or decode spaces, new lines, HTML content, localization formatter and so on.
		/// <returns>Dynamic expression text.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="prefixText"/> or <paramref name="expressionText"/> is <c>null</c> or empty.</exception>
		public static String GetExpressionText(String prefixText, String expressionText, bool encode) {
			if (String.IsNullOrEmpty(prefixText)) {
				throw new ArgumentNullException("prefixText");
			}
			if (String.IsNullOrEmpty(expressionText)) {
				throw new ArgumentNullException("expressionText");
			}
			// Both arguments were already checked above, so this branch is never reached.
			if (String.IsNullOrEmpty(prefixText) || String.IsNullOrEmpty(expressionText)) {
				return String.Empty;
			}

			// Encoding lets an expression contain "%>" without ending the tag early;
			// ParseExpressionText with decode set reverses it.
			return String.Format(@"<%$ {0}:{1} %>", encode ? HttpUtility.HtmlEncode(prefixText) : prefixText, encode ? HttpUtility.HtmlEncode(expressionText) : expressionText);

		}

		public static Boolean IsExpression(String text) {
			String tmp = !String.IsNullOrEmpty(text) ? text.Trim() : String.Empty;
			// The cheap prefix and suffix checks reject most text before the regex runs; leading
			// and trailing whitespace is ignored.
			if (String.IsNullOrEmpty(tmp) || !tmp.StartsWith(@"<%$") || !tmp.EndsWith(@"%>")) {
				return false;
			}

			Match m = _rxAspDynamicExpressionFull.Match(tmp);
			return m.Success;
		}

		/// <summary>
		/// Parses dynamic expression text <c>&lt;%$PREFIX:EXPRESSION</c> and returns prefix and expression text.
		/// </summary>
		/// <param name="text">Text to parse.</param>
		/// <param name="prefixText">Prefix text.</param>
		/// <param name="expressionText">Expression text.</param>
		/// <returns>
		/// <c>true</c> if the expression is found and validated;
		/// <c>false</c> - other way.
		/// </returns>
		public static Boolean ParseExpressionText(String text, bool decode, out String prefixText, out String expressionText) {
			// On failure both out values are empty strings, not null.
			String tmp = !String.IsNullOrEmpty(text) ? text.Trim() : String.Empty;
			if (String.IsNullOrEmpty(tmp) || !tmp.StartsWith(@"<%$") || !tmp.EndsWith(@"%>")) {
				prefixText = String.Empty;
				expressionText = String.Empty;
				return false;
			}

			Match m = _rxAspDynamicExpressionFull.Match(tmp);
			if (!m.Success) {
				prefixText = String.Empty;
				expressionText = String.Empty;
				return false;
			}

			prefixText = m.Groups["prefix"].Value;
			expressionText = m.Groups["expression"].Value;
			if (decode) {
				prefixText = HttpUtility.HtmlDecode(prefixText);
				expressionText = HttpUtility.HtmlDecode(expressionText);
			}

			return true;
		}
	}
}
