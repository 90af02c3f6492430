/*
 * Memoizes forum lookups by id for indexing, loading each forum once together with its Sites list
 * and remembering misses as well.
 */
using System;
using System.Collections.Generic;
using Nordenex;
using Nordenex.DataLayer;

namespace Nordenex.Forum
{
	internal class BXForumIndexingCache
	{
		private Dictionary<int, BXForum> _forums;

		private Dictionary<int, BXForum> ForumsInternal
		{
			get
			{
				if (_forums == null)
					_forums = new Dictionary<int, BXForum>();
				return _forums;
			}
		}

		public BXForum GetForum(int id)
		{
			// Ids of zero or below throw ArgumentException, so the caller must already hold a real
			// forum id.
			if (id <= 0)
				throw new ArgumentException("Is not defined!", "id");

			BXForum forum;
			if (ForumsInternal.TryGetValue(id, out forum))
				return forum;

			BXFilter filter = new BXFilter(new BXFilterItem(BXForum.Fields.Id, BXSqlFilterOperators.Equal, id));
			BXForumCollection forums = BXForum.GetList(filter, null, new BXSelectAdd(BXForum.Fields.Sites), new BXQueryParams(new BXPagingOptions(0, 1)));

			// A missing forum is stored as null, so later calls for the same id return null
			// without another query.
			return ForumsInternal[id] = forums.Count > 0 ? forums[0] : null;
		}
	}
}
