// Part of the stand-in for the page parser regular expressions that Mono's System.Web.RegularExpressions.dll lacks (see the project file).
using System.Text.RegularExpressions;

namespace System.Web.RegularExpressions
{
	/// <summary>
	/// Literal text up to the next "&lt;", from the start position.
	/// </summary>
	public class TextRegex : Regex
	{
		public TextRegex()
			: base(@"\G[^<]+", RegexOptions.Multiline | RegexOptions.Singleline)
		{
		}
	}
}
