// Part of the stand-in for the page parser regular expressions that Mono's System.Web.RegularExpressions.dll lacks (see the project file).
using System.Text.RegularExpressions;

namespace System.Web.RegularExpressions
{
	/// <summary>
	/// An opening tag at the start position, e.g. &lt;bx:IncludeComponent runat="server" ID="c1" /&gt;:
	/// its name as tagname, each attribute as attrname with its attrval (a double- or single-quoted
	/// value, a data-binding expression, a bare value, or empty) and equal, and the closing "/" of an
	/// empty tag as empty.
	/// </summary>
	public class TagRegex : Regex
	{
		public TagRegex()
			: base(@"\G<(?<tagname>[\w:.]+)(?>\s+(?<attrname>\w[-\w:]*)(?![-\w:])(?:\s*(?<equal>=)\s*(?:""(?<attrval><%#.*?%>)""|'(?<attrval><%#.*?%>)'|""(?<attrval>[^""]*)""|'(?<attrval>[^']*)'|(?<attrval><%#.*?%>)|(?<attrval>[^\s=/>]*))|(?<equal>)(?<attrval>)))*\s*(?<empty>/)?>", RegexOptions.Multiline | RegexOptions.Singleline)
		{
		}
	}
}
