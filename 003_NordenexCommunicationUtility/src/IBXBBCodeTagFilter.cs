/*
 * Tag-name predicate; any false result makes BXBBCodeSet.AcceptsTag reject the tag.
 */
namespace Nordenex.CommunicationUtility
{
	public interface IBXBBCodeTagFilter
	{
		bool CheckTag(string tagNameLowerCase);
	}
}
