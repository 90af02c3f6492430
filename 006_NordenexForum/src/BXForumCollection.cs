/*
 * Typed collection of forums; all its behaviour comes from the generic entity collection base.
 */
namespace Nordenex.Forum
{
	using Nordenex;
	using Nordenex.Security;
	using Nordenex.DataLayer;
	using Nordenex.Services.Text;

	public class BXForumCollection: BXEntityCollection<BXForum, BXForumCollection, BXForum.Scheme>
	{
	}
}
