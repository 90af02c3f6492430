/*
 * Exposes the output writer and shared attributes, and copies or processes an input span under a
 * tag filter.
 */
using System.IO;

namespace Nordenex.CommunicationUtility
{
	public interface IBXBBCodeTagWriter
	{
		BXMessageProcessorAttributes ProcessorAttributes { get; }
		TextWriter Writer { get; }
		void Transfer(string input, int start, int length);
		void Process(string input, int start, int length, IBXBBCodeTagFilter filter);
	}
}
