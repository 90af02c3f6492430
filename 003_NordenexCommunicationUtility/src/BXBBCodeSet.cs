/*
 * Abstract BBCode tag set: AcceptsTag lets every non-null filter in Filters veto a lowercase tag
 * name first, and only then asks the subclass's CheckTag; subclasses also supply processors and
 * the list of tag names.
 */
using System.Collections.Generic;

namespace Nordenex.CommunicationUtility
{
	public abstract class BXBBCodeSet
	{
		private List<IBXBBCodeTagFilter> filters = new List<IBXBBCodeTagFilter>();

		public ICollection<IBXBBCodeTagFilter> Filters { get { return filters; } }
		
		public bool AcceptsTag(string tagNameLowerCase)
		{
			if (filters.Count != 0)
				foreach (IBXBBCodeTagFilter filter in filters)
					if (filter != null && !filter.CheckTag(tagNameLowerCase))
						return false;
			return CheckTag(tagNameLowerCase);
		}

		protected abstract bool CheckTag(string tagNameLowerCase);
		public abstract BXBBCodeTagProcessor GetProcessor(string tagNameLowerCase);

		public abstract string[] GetTagNames();
	}
}
