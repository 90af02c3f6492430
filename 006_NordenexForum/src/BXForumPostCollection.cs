/*
 * Typed collection of BXForumPost entities, bound to the post scheme through its base class.
 */
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex;

namespace Nordenex.Forum
{
	public class BXForumPostCollection : BXEntityCollection<BXForumPost, BXForumPostCollection, BXForumPost.Scheme>
	{


		public BXForumPostCollection()
			: base()
		{
		}
	}
}
