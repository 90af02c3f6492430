/*
 * Internal BXMessageProcessor subclass whose DoProcess override throws a general Exception on
 * every call instead of writing output.
 */
using System;
using System.IO;
using Nordenex;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	internal class BXEmoticonProcessor : BXMessageProcessor
	{
		protected override void DoProcess(string input, int start, int length, TextWriter writer, BXMessageProcessorAttributes attributes)
		{
			throw new Exception("The method or operation is not implemented.");
		}
	}
}
