/*
 * Typed entity collection for BXContentTag that adds no members of its own.
 */
namespace Nordenex.Search
{
	public class BXContentTagCollection : Nordenex.DataLayer.BXEntityCollection<BXContentTag, BXContentTagCollection, BXContentTag.Scheme>
	{
	}
}
