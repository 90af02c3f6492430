/*
 * Strongly typed collection of BXUser entities over the shared entity collection base.
 */
using Nordenex.DataLayer;

namespace Nordenex.Security
{
	public class BXUserCollection : BXEntityCollection<BXUser, BXUserCollection, BXUser.Scheme>
	{
	}
}
