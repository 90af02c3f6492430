// Part of the stand-in for the page parser regular expressions that Mono's System.Web.RegularExpressions.dll lacks (see the project file).
using System.Text.RegularExpressions;

namespace System.Web.RegularExpressions
{
	/// <summary>
	/// A directive of a page, e.g. &lt;%@ Page Title="Home" %&gt;, at the start position: its name and
	/// then each attribute are captured as attrname, each with an attrval (empty for the name or an
	/// attribute without a value) and an equal (empty without "=").
	/// </summary>
	public class DirectiveRegex : Regex
	{
		public DirectiveRegex()
			: base(@"\G<%\s*@(?>\s*(?<attrname>\w[\w:.]*)(?![\w:.])(?:\s*(?<equal>=)\s*(?:""(?<attrval>[^""]*)""|'(?<attrval>[^']*)'|(?<attrval>[^\s""'%>]*))|(?<equal>)(?<attrval>)))*\s*%>", RegexOptions.Multiline | RegexOptions.Singleline)
		{
		}
	}
}
