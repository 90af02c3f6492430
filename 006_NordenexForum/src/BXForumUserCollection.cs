/*
 * Typed collection of forum user profiles; all its behaviour comes from the generic entity
 * collection base.
 */
namespace Nordenex.Forum
{
	using Nordenex;
	using Nordenex.Security;
	using Nordenex.DataLayer;
	using Nordenex.Services.Text;

	public class BXForumUserCollection : BXEntityCollection<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>
	{
	}
}
