// Part of the stand-in for the page parser regular expressions that Mono's System.Web.RegularExpressions.dll lacks (see the project file).
using System.Text.RegularExpressions;

namespace System.Web.RegularExpressions
{
	/// <summary>
	/// The runat="server" attribute (quoted or not, in any case) anywhere in a tag.
	/// </summary>
	public class RunatServerRegex : Regex
	{
		public RunatServerRegex()
			: base(@"\brunat\s*=\s*[""']?\s*server\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
		{
		}
	}
}
