/*
 * Filter that passes every tag name except those exactly matching, case-sensitively, a name given
 * to the constructor.
 */
using System;

namespace Nordenex.CommunicationUtility
{
	public sealed class BXBBCodeTagDenyFilter : IBXBBCodeTagFilter
	{
		private readonly string[] tags;

		public BXBBCodeTagDenyFilter(params string[] lowerCaseTagNames)
		{
			this.tags = lowerCaseTagNames;
		}

		public bool CheckTag(string tagNameLowerCase)
		{
			return (Array.IndexOf<string>(tags, tagNameLowerCase) == -1);
		}
	}
}
