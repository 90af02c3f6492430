// Part of the stand-in for the page parser regular expressions that Mono's System.Web.RegularExpressions.dll lacks (see the project file).
using System.Text.RegularExpressions;

namespace System.Web.RegularExpressions
{
	/// <summary>
	/// A code block, &lt;% ... %&gt; or &lt;%= ... %&gt; (not a directive), at the start position, its
	/// content as code.
	/// </summary>
	public class AspCodeRegex : Regex
	{
		public AspCodeRegex()
			: base(@"\G<%(?!@)(?<code>.*?)%>", RegexOptions.Multiline | RegexOptions.Singleline)
		{
		}
	}
}
