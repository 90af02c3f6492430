/*
 * Typed collection of forum categories; all its behaviour comes from the generic entity collection
 * base.
 */
namespace Nordenex.Forum
{
	using Nordenex;
	using Nordenex.Security;
	using Nordenex.DataLayer;
	using Nordenex.Services.Text;

	public class BXForumCategoryCollection : BXEntityCollection<BXForumCategory, BXForumCategoryCollection, BXForumCategory.Scheme>
	{
	}
}
