/*
 * Source of tag processors; BXStandardBBCodeSet.GetProcessor returns what Produce gives.
 */
namespace Nordenex.CommunicationUtility
{
	public interface IBXBBCodeTagProcessorFactory
	{
		BXBBCodeTagProcessor Produce();
	}
}
