// Part of the stand-in for the page parser regular expressions that Mono's System.Web.RegularExpressions.dll lacks (see the project file).
using System.Text.RegularExpressions;

namespace System.Web.RegularExpressions
{
	/// <summary>
	/// A server-side comment, &lt;%-- ... --%&gt;, at the start position.
	/// </summary>
	public class CommentRegex : Regex
	{
		public CommentRegex()
			: base(@"\G<%--.*?--%>", RegexOptions.Multiline | RegexOptions.Singleline)
		{
		}
	}
}
