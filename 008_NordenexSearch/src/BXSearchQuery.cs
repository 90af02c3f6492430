using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// A search of the indexed content in one language by a query expression (words, "phrases", AND, OR, NOT,
	/// parentheses): the content that the current user may read now, ordered by relevance or by fields, with
	/// highlights, previews and tags.
	/// </summary>
	public class BXSearchQuery
	{
		private string languageId;
		private string expression;
		private string siteId;
		private BXSearchContentFilter filter;
		private BXSearchQuerySelectTagsMode selectTags = BXSearchQuerySelectTagsMode.None;
		private List<KeyValuePair<BXSearchField, BXOrderByDirection>> orderBy = new List<KeyValuePair<BXSearchField, BXOrderByDirection>>();
		private int maxChars = 200;
		private int highlightRadius = 50;

		/// <param name="languageId">Language of the stems and stop words, e.g. "en".</param>
		/// <param name="expression">The query as a visitor types it.</param>
		public BXSearchQuery(string languageId, string expression)
		{
			if (string.IsNullOrEmpty(languageId))
				throw new ArgumentNullException("languageId");
			this.languageId = languageId;
			this.expression = expression ?? string.Empty;
		}

		public string LanguageId
		{
			get { return languageId; }
		}

		public string Expression
		{
			get { return expression; }
		}

		/// <summary>
		/// Only content of this site; null for content of any site.
		/// </summary>
		public string SiteId
		{
			get { return siteId; }
			set { siteId = value; }
		}

		/// <summary>
		/// A further condition, e.g. a scope of <see cref="BXSearchContentFilter.GetFilters()"/>.
		/// </summary>
		public BXSearchContentFilter Filter
		{
			get { return filter; }
			set { filter = value; }
		}

		/// <summary>
		/// Which tags each result carries.
		/// </summary>
		public BXSearchQuerySelectTagsMode SelectTags
		{
			get { return selectTags; }
			set { selectTags = value; }
		}

		/// <summary>
		/// The order of the results; when empty, the most relevant come first.
		/// </summary>
		public List<KeyValuePair<BXSearchField, BXOrderByDirection>> OrderBy
		{
			get { return orderBy; }
		}

		/// <summary>
		/// The longest preview of a result's body.
		/// </summary>
		public int MaxChars
		{
			get { return maxChars; }
			set { maxChars = value; }
		}

		/// <summary>
		/// How many characters around a found word a preview shows.
		/// </summary>
		public int HighlightRadius
		{
			get { return highlightRadius; }
			set { highlightRadius = value; }
		}

		/// <summary>
		/// Runs the query. A row is found when it matches the expression (an expression of stop words only
		/// matches every row) and the filter, belongs to the site, its date window holds the present, and the
		/// current user may do its operation and read its file.
		/// </summary>
		public List<BXSearchResult> Execute(BXPagingOptions paging)
		{
			BXPrincipal user = BXPrincipal.Current;
			List<BXSearchResult> results = new List<BXSearchResult>();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				Dictionary<string, BXPair<string, bool>> words = new Dictionary<string, BXPair<string, bool>>();
				int counter = 0;
				string where = new BXSearchExpression(languageId, expression).BuildWhere("content.searchableContent", "content.id", ref counter, command.Parameters, words);
				command.PushParam("@languageId", SqlDbType.VarChar, languageId);

				StringBuilder sql = new StringBuilder("SELECT ");
				foreach (string column in BXSearchContentManager.schema.Keys)
					sql.Append("content.").Append(column).Append(", ");
				StringBuilder stems = new StringBuilder();
				foreach (KeyValuePair<string, BXPair<string, bool>> word in words)
					if (!word.Value.B)
						stems.Append(stems.Length == 0 ? "" : ", ").Append(word.Key);
				if (stems.Length == 0)
					sql.Append("CAST(0 AS float) AS relevance");
				else
					sql.Append("CAST(ISNULL((SELECT SUM(si.weight) FROM b_Search_ContentStemIndex si WHERE si.contentId = content.id AND si.languageId = @languageId AND si.stem IN (").Append(stems).Append(")), 0) AS float) AS relevance");
				if (selectTags != BXSearchQuerySelectTagsMode.None)
				{
					sql.Append(", (SELECT tt.nameLower AS t FROM b_Search_ContentTags ct INNER JOIN b_Search_Tags tt ON tt.id = ct.tagId WHERE ct.contentId = content.id");
					if (selectTags != BXSearchQuerySelectTagsMode.All)
					{
						sql.Append(" AND tt.status >= @tagStatus");
						command.PushParam("@tagStatus", SqlDbType.Int, selectTags == BXSearchQuerySelectTagsMode.Approved ? BXContentTagStatus.Approved : BXContentTagStatus.Unknown);
					}
					sql.Append(" ORDER BY tt.nameLower FOR XML PATH(''), ROOT('tags')) AS tags");
				}
				sql.Append(" FROM b_Search_Content content WHERE (content.dateFrom IS NULL OR content.dateFrom <= @now) AND (content.dateTo IS NULL OR content.dateTo >= @now)");
				command.PushParam("@now", SqlDbType.DateTime, DateTime.Now);
				if (!string.IsNullOrEmpty(where))
					sql.Append(" AND ").Append(where);
				if (filter != null && !filter.CheckEmpty())
				{
					sql.Append(" AND ");
					filter.MakeWhere(sql, command.Parameters);
				}
				if (siteId != null)
				{
					sql.Append(" AND EXISTS (SELECT * FROM b_Search_ContentSites cs WHERE cs.contentId = content.id AND cs.siteId = @siteId)");
					command.PushParam("@siteId", SqlDbType.VarChar, siteId);
				}
				// Content of a file is found by the roles that may read it (b_Search_ContentFileRoles).
				sql.Append(" AND (content.filePermission IS NULL OR EXISTS (SELECT * FROM b_Search_ContentFileRoles fr INNER JOIN b_Roles r ON r.ID = fr.roleId WHERE fr.contentId = content.id AND r.LoweredRoleName IN (");
				string[] roles = user.GetAllRoles();
				for (int i = 0; i < roles.Length; i++)
				{
					sql.Append(i == 0 ? "@role" : ", @role").Append(i);
					command.PushParam("@role" + i, SqlDbType.NVarChar, roles[i].ToLowerInvariant());
				}
				sql.Append(roles.Length == 0 ? "NULL)))" : ")))");

				sql.Append(" ORDER BY ");
				foreach (KeyValuePair<BXSearchField, BXOrderByDirection> order in orderBy)
					sql.Append("content.").Append(order.Key).Append(order.Value == BXOrderByDirection.Descending ? " DESC, " : " ASC, ");
				if (orderBy.Count == 0)
					sql.Append("relevance DESC, ");
				sql.Append("content.id ASC");
				command.CommandText = sql.ToString();

				string escapedAlphabet = BXStringUtility.RegexEncode(new string(BXSearchLanguages.BuildAlphabet(languageId).ToArray())).Replace("-", @"\-");
				int row = 0;
				using (BXSqlDataReader reader = command.ExecuteReader())
					while (reader.Read())
					{
						BXSearchResult result = new BXSearchResult(reader, languageId, escapedAlphabet, words.Values, maxChars, highlightRadius);
						if (!CanOperate(user, result.Content.OperationPermission))
							continue;
						if (paging != null && row++ < paging.startRowIndex)
							continue;
						if (paging != null && paging.maximumRows > 0 && results.Count >= paging.maximumRows)
							break;
						results.Add(result);
					}
			}
			return results;
		}

		/// <summary>
		/// Content without an operation is open to all; otherwise the operation must be granted for
		/// everything, for the module or for the object of the module.
		/// </summary>
		private static bool CanOperate(BXPrincipal user, BXSearchContent.BXOperationPermission permission)
		{
			if (string.IsNullOrEmpty(permission.OperationName))
				return true;
			int externalId;
			int.TryParse(permission.ExternalId, out externalId);
			return user.IsCanOperate(permission.OperationName, permission.ModuleId, externalId);
		}
	}
}
