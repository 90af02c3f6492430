/*
 * Feeds sample texts through the forum post and signature chains and compares the exact HTML, so a
 * change in any filter's markup or in the order of the chain's steps breaks these checks.
 */
using Nordenex.Forum;
using Xunit;

namespace Nordenex.Tests.Core
{
	/// <summary>
	/// The message chains of the forum, built on the CommunicationUtility module: BBCode, links,
	/// word breaking, HTML encoding and line breaking, in that order.
	/// </summary>
	public class CommunicationUtilityTests
	{
		[Fact]
		public void ForumPostChainTurnsBBCodeIntoEncodedHtml()
		{
			BXForumPostChain chain = new BXForumPostChain();

			Assert.Equal("<b>bold</b> &lt;script&gt;<br />\n<a href=\"http://example.org/a?b=1\" rel=\"nofollow\">http://example.org/a?b=1</a>",
				chain.Process("[b]bold[/b] <script>\nhttp://example.org/a?b=1"));
			Assert.Equal("<ul><li>one</li><li>two</li></ul><img src=\"http://x.org/a.png\" alt=\"\" style=\"border: none;\"/>",
				chain.Process("[list][*]one[*]two[/list][img]http://x.org/a.png[/img]"));
			Assert.Equal("<span style=\"color: Red\">r</span> <a href=\"http://x.org/\"  rel=\"nofollow\">x site</a>",
				chain.Process("[color=red]r[/color] [url=http://x.org/]x site[/url]"));
		}

		[Fact]
		public void CodeKeepsItsContentRawAndLongWordsAreBroken()
		{
			BXForumPostChain chain = new BXForumPostChain();

			// Inside code the text is HTML-encoded, but its BBCode is left as written.
			Assert.Equal("<div class=\"forum-code-box\"><pre>a &lt; b [b]no[/b]</pre></div>", chain.Process("[code]a < b [b]no[/b][/code]"));
			// A run of 25 letters gets a break after the 20th, marked by a wbr tag and a soft
			// hyphen, with the last five letters after it.
			Assert.Equal("aaaaaaaaaaaaaaaaaaaa<wbr/>&shy;aaaaa", chain.Process(new string('a', 25)));
		}

		[Fact]
		public void DenyFiltersLeaveTheirTagsAsTextAndStrippingDropsAllTags()
		{
			BXForumPostChain chain = new BXForumPostChain();
			chain.EnableImages = false;

			// With images off the img tags stay as text, while the link step still turns the
			// address between them into a link.
			Assert.Equal("[img]<a href=\"http://x.org/a.png\" rel=\"nofollow\">http://x.org/a.png</a>[/img]", chain.Process("[img]http://x.org/a.png[/img]"));
			Assert.Equal("[quote]q[/quote]<b>b</b>", new BXForumSignatureChain().Process("[quote]q[/quote][b]b[/b]"));
			Assert.Equal("x hi", chain.StripBBCode("[b]x[/b] [quote=Ann]hi[/quote]"));
		}
	}
}
