/*
 * Filter that passes a tag name only when it exactly matches, case-sensitively, one of the names
 * given to the constructor.
 */
using System;

namespace Nordenex.CommunicationUtility
{
	public sealed class BXBBCodeTagAllowFilter : IBXBBCodeTagFilter
	{
		private readonly string[] tags;

		public BXBBCodeTagAllowFilter(params string[] lowerCaseTagNames)
		{
			this.tags = lowerCaseTagNames;
		}

		public bool CheckTag(string tagNameLowerCase)
		{
			return (Array.IndexOf<string>(tags, tagNameLowerCase) != -1);
		}
	}
}
