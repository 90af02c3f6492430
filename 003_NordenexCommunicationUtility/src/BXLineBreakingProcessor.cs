/*
 * Copies a span of text to the writer, writing a "<br />" tag followed by the writer's own newline
 * in place of each Environment.NewLine sequence.
 */
using System;
using System.IO;

namespace Nordenex.CommunicationUtility
{
	public class BXLineBreakingProcessor : BXMessageProcessor
	{
		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			int cur = start;
			int end = start + length;
			while (cur < end)
			{
				// The count limits the search so that only a newline lying wholly inside the span
				// is matched.
				int next = input.IndexOf(Environment.NewLine, cur, end - cur);
				if (next == -1)
					break;
				if (cur < next)
					Transfer(input, cur, next - cur, writer);
				writer.WriteLine("<br />");
				cur = next + Environment.NewLine.Length;
			}
			if (cur < end)
				Transfer(input, cur, end - cur, writer);
		}
	}
}
