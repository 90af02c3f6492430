using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	/// <summary>
	/// Represents the collection of <see cref="Nordenex.Blog.BXBlogPost"/> objects.
	/// </summary>
	public class BXBlogPostCollection : BXEntityCollection<BXBlogPost, BXBlogPostCollection, BXBlogPost.Scheme>
	{ }
}
