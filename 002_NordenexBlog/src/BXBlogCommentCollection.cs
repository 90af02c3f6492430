/*
 * Typed collection of blog comments for the generic entity layer, with no added members.
 */
namespace Nordenex.Blog
{
	public class BXBlogCommentCollection : Nordenex.DataLayer.BXEntityCollection<BXBlogComment, BXBlogCommentCollection, BXBlogComment.Scheme>
	{
	}
}
