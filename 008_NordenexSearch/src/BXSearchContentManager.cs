using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// Stores indexed content: its row in b_Search_Content and the rows that hang on it by contentId, its
	/// sites (b_Search_ContentSites), stems (b_Search_ContentStemIndex), tags (b_Search_ContentTags) and
	/// file roles (b_Search_ContentFileRoles).
	/// </summary>
	internal static class BXSearchContentManager
	{
		/// <summary>
		/// The columns of b_Search_Content with their types; names compare without case.
		/// </summary>
		internal static readonly Dictionary<string, SqlDbType> schema = new Dictionary<string, SqlDbType>(StringComparer.OrdinalIgnoreCase)
		{
			{ "id", SqlDbType.Int },
			{ "contentDate", SqlDbType.DateTime },
			{ "moduleId", SqlDbType.VarChar },
			{ "itemGroup", SqlDbType.NVarChar },
			{ "itemId", SqlDbType.NVarChar },
			{ "title", SqlDbType.NVarChar },
			{ "body", SqlDbType.NVarChar },
			{ "searchableContent", SqlDbType.NVarChar },
			{ "dateFrom", SqlDbType.DateTime },
			{ "dateTo", SqlDbType.DateTime },
			{ "param1", SqlDbType.NVarChar },
			{ "param2", SqlDbType.NVarChar },
			{ "filePermission", SqlDbType.NVarChar },
			{ "operationLoweredName", SqlDbType.NVarChar },
			{ "operationModuleId", SqlDbType.VarChar },
			{ "operationExternalId", SqlDbType.NVarChar }
		};

		private static readonly string[] contentTables = new string[] { "b_Search_ContentSites", "b_Search_ContentStemIndex", "b_Search_ContentTags", "b_Search_ContentFileRoles" };

		/// <summary>
		/// The stored content of an item, or null when the item is not indexed.
		/// </summary>
		internal static BXSearchContent GetById(string moduleId, string itemGroup, string itemId)
		{
			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("moduleId", moduleId),
				new BXFormFilterItem("itemGroup", itemGroup),
				new BXFormFilterItem("itemId", itemId)
			);
			foreach (BXSearchContent content in Enumerate(filter, null, null, null))
				return content;
			return null;
		}

		/// <summary>
		/// New content of an item, not stored until Update; its id is 0 and it has no sites.
		/// </summary>
		internal static BXSearchContent Create(string moduleId, string itemGroup, string itemId)
		{
			BXSearchContent content = new BXSearchContent(0);
			content.ModuleId = moduleId;
			content.ItemGroup = itemGroup;
			content.ItemId = itemId;
			content.sites = new List<string>();
			return content;
		}

		internal static List<string> LoadSites(int contentId)
		{
			List<string> sites = new List<string>();
			using (BXSqlCommand command = new BXSqlCommand("SELECT siteId FROM b_Search_ContentSites WHERE contentId = @contentId"))
			{
				command.PushParam("@contentId", SqlDbType.Int, contentId);
				using (BXSqlDataReader reader = command.ExecuteReader())
					while (reader.Read())
						sites.Add(reader.GetStringRaw(0));
			}
			return sites;
		}

		/// <summary>
		/// Reads the content the filter selects. Only schema columns are read (all when fields is null) and
		/// ordered by; the rows are read whole before they are returned.
		/// </summary>
		internal static IEnumerable<BXSearchContent> Enumerate(BXFormFilter filter, BXFormOrderBy orderBy, string[] fields, BXPagingOptions paging)
		{
			List<BXSearchContent> list = new List<BXSearchContent>();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder();
				foreach (string field in fields ?? new List<string>(schema.Keys).ToArray())
					if (schema.ContainsKey(field))
						sql.Append(sql.Length == 0 ? "SELECT " : ", ").Append("content.").Append(field);
				sql.Append(" FROM b_Search_Content content");
				AppendWhere(sql, filter, command.Parameters);
				if (orderBy != null)
				{
					string separator = " ORDER BY ";
					foreach (KeyValuePair<string, string> order in orderBy)
					{
						if (!schema.ContainsKey(order.Key))
							continue;
						sql.Append(separator).Append("content.").Append(order.Key);
						sql.Append(string.Equals(order.Value, "desc", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC");
						separator = ", ";
					}
				}
				command.CommandText = sql.ToString();

				int row = 0;
				using (BXSqlDataReader reader = command.ExecuteReader())
					while (reader.Read())
					{
						if (paging != null && row++ < paging.startRowIndex)
							continue;
						if (paging != null && paging.maximumRows > 0 && list.Count >= paging.maximumRows)
							break;
						list.Add(new BXSearchContent(reader));
					}
			}
			return list;
		}

		internal static void Update(BXSearchContent content)
		{
			Update(content, null);
		}

		/// <summary>
		/// Inserts or updates the row, then rewrites the sites (when loaded or set), the tags and file roles
		/// (when changed) and the stems of the searchable content for the language of each site.
		/// </summary>
		internal static void Update(BXSearchContent content, BXSqlTransaction tran)
		{
			using (BXSqlTransactionHelper th = new BXSqlTransactionHelper(tran))
			{
				SaveRow(content, th);
				if (content.sites != null)
				{
					Execute(th, "DELETE FROM b_Search_ContentSites WHERE contentId = @contentId", content.Id);
					foreach (string site in content.sites)
						using (BXSqlCommand command = th.CreateCommand("INSERT INTO b_Search_ContentSites (contentId, siteId) VALUES (@contentId, @siteId)"))
						{
							command.PushParam("@contentId", SqlDbType.Int, content.Id);
							command.PushParam("@siteId", SqlDbType.VarChar, site);
							command.ExecuteNonQuery();
						}
				}
				if (content.tagsDirty)
					SaveTags(content, th);
				if (content.filePermissonDirty)
					SaveFileRoles(content, th);
				// Content read with only some columns keeps its stems.
				if (content.fields.ContainsKey("searchableContent"))
					SaveStems(content, th);
				th.Commit();
			}
			content.tagsDirty = false;
			content.filePermissonDirty = false;
		}

		/// <summary>
		/// Deletes the selected content with its sites, stems, tags and file roles; returns the number of
		/// content rows deleted. An empty filter deletes all.
		/// </summary>
		internal static int Delete(BXFormFilter filter, BXSqlTransaction tran)
		{
			int count;
			using (BXSqlTransactionHelper th = new BXSqlTransactionHelper(tran))
			{
				foreach (string table in contentTables)
					DeleteSelected(th, "DELETE FROM " + table + " WHERE contentId", filter);
				count = DeleteSelected(th, "DELETE FROM b_Search_Content WHERE id", filter);
				th.Commit();
			}
			return count;
		}

		internal static void DeleteAll(BXSqlTransaction tran)
		{
			Delete(null, tran);
		}

		private static int DeleteSelected(BXSqlTransactionHelper th, string delete, BXFormFilter filter)
		{
			using (BXSqlCommand command = th.CreateCommand(null))
			{
				StringBuilder sql = new StringBuilder(delete).Append(" IN (SELECT content.id FROM b_Search_Content content");
				AppendWhere(sql, filter, command.Parameters);
				command.CommandText = sql.Append(')').ToString();
				return command.ExecuteNonQuery();
			}
		}

		private static void AppendWhere(StringBuilder sql, BXFormFilter filter, SqlParameterCollection parameters)
		{
			BXSearchContentFilter where = (BXSearchContentFilter)filter;
			if (where.CheckEmpty())
				return;
			sql.Append(" WHERE ");
			where.MakeWhere(sql, parameters);
		}

		private static void Execute(BXSqlTransactionHelper th, string sql, int contentId)
		{
			using (BXSqlCommand command = th.CreateCommand(sql))
			{
				command.PushParam("@contentId", SqlDbType.Int, contentId);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Writes the schema columns the content holds; a new row (id 0) gets its identity as id.
		/// </summary>
		private static void SaveRow(BXSearchContent content, BXSqlTransactionHelper th)
		{
			bool isNew = content.Id == 0;
			StringBuilder names = new StringBuilder();
			StringBuilder values = new StringBuilder();
			using (BXSqlCommand command = th.CreateCommand(null))
			{
				foreach (KeyValuePair<string, object> field in content.fields)
				{
					if (!schema.ContainsKey(field.Key) || string.Equals(field.Key, "id", StringComparison.OrdinalIgnoreCase))
						continue;
					if (names.Length > 0)
					{
						names.Append(", ");
						values.Append(", ");
					}
					names.Append(field.Key);
					if (isNew)
						values.Append("@").Append(field.Key);
					else
						names.Append(" = @").Append(field.Key);
					command.PushParam("@" + field.Key, schema[field.Key], field.Value);
				}
				if (isNew)
					command.CommandText = "INSERT INTO b_Search_Content (" + names + ") VALUES (" + values + ")";
				else
				{
					command.CommandText = "UPDATE b_Search_Content SET " + names + " WHERE id = @id";
					command.PushParam("@id", SqlDbType.Int, content.Id);
				}
				command.ExecuteNonQuery();
			}
			if (isNew)
				using (BXSqlCommand command = th.CreateCommand("SELECT @@IDENTITY"))
					content.fields["id"] = Convert.ToInt32(command.ExecuteScalar());
		}

		/// <summary>
		/// Links the content to its tags; Search_CreateTag gives the id of a tag of that name, creating it
		/// with status Unknown when there is none.
		/// </summary>
		private static void SaveTags(BXSearchContent content, BXSqlTransactionHelper th)
		{
			Execute(th, "DELETE FROM b_Search_ContentTags WHERE contentId = @contentId", content.Id);
			foreach (string name in content.Tags)
			{
				BXContentTag tag = new BXContentTag();
				tag.Name = name;
				tag.Create(th.Connection, th.Transaction);
				using (BXSqlCommand command = th.CreateCommand("INSERT INTO b_Search_ContentTags (contentId, tagId) VALUES (@contentId, @tagId)"))
				{
					command.PushParam("@contentId", SqlDbType.Int, content.Id);
					command.PushParam("@tagId", SqlDbType.Int, tag.Id);
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// The roles that may read the file of the content, as the full rebuild on
		/// Nordenex.Security.FileAuthorizationStateChanged finds them: the rules of the folders above the
		/// file, in path order, grant or withdraw the read right of its file type.
		/// </summary>
		private static void SaveFileRoles(BXSearchContent content, BXSqlTransactionHelper th)
		{
			Execute(th, "DELETE FROM b_Search_ContentFileRoles WHERE contentId = @contentId", content.Id);
			string filePermission = content.FilePermission;
			if (filePermission == null)
				return;
			string roleKey = (BXFileInfo.GetFileType(filePermission) & BXFileType.Executable) != 0 ? "ReadExecutable" : "ReadNonExecutable";
			List<int> roles = new List<int>();
			foreach (KeyValuePair<string, BXParamsBag<Dictionary<int, bool>>> pair in BXFileAuthorizationManager.BuildAuthorizationState(filePermission))
			{
				Dictionary<int, bool> rules;
				if (!BXPathComparer.IsSubDir(pair.Key, filePermission) || !pair.Value.TryGetValue(roleKey, out rules))
					continue;
				foreach (KeyValuePair<int, bool> rule in rules)
				{
					if (!rule.Value)
						roles.Remove(rule.Key);
					else if (!roles.Contains(rule.Key))
						roles.Add(rule.Key);
				}
			}
			foreach (int roleId in roles)
				using (BXSqlCommand command = th.CreateCommand("INSERT INTO b_Search_ContentFileRoles SELECT @contentId, id FROM b_Roles WHERE id = @roleId"))
				{
					command.PushParam("@contentId", SqlDbType.Int, content.Id);
					command.PushParam("@roleId", SqlDbType.Int, roleId);
					command.ExecuteNonQuery();
				}
		}

		/// <summary>
		/// Rebuilds the stem index: for the language of each site the words of the searchable content,
		/// without stop words, stemmed; each stem once, weighted by how often its words occur. During a
		/// full reindex the stems of words come from the indexer's cache.
		/// </summary>
		private static void SaveStems(BXSearchContent content, BXSqlTransactionHelper th)
		{
			Execute(th, "DELETE FROM b_Search_ContentStemIndex WHERE contentId = @contentId", content.Id);
			string text = content.SearchableContent;
			if (string.IsNullOrEmpty(text))
				return;
			List<string> languages = new List<string>();
			foreach (string siteId in content.Sites)
			{
				BXSite site = BXSite.GetById(siteId, BXTextEncoder.EmptyTextEncoder);
				if (site != null && !languages.Contains(site.LanguageId))
					languages.Add(site.LanguageId);
			}
			Dictionary<string, BXParamsBag<string>> stemCache = BXSearchContentIndexer.TryGetStemCache();
			foreach (string lang in languages)
			{
				BXParamsBag<string> cache = null;
				if (stemCache != null && !stemCache.TryGetValue(lang, out cache))
					stemCache.Add(lang, cache = new BXParamsBag<string>());
				Dictionary<string, int> stems = new Dictionary<string, int>();
				foreach (KeyValuePair<string, List<int>> word in BXSearchLanguages.ScanWords(lang, text))
				{
					if (BXSearchLanguages.IsStopWord(lang, word.Key))
						continue;
					string stem;
					if (cache == null || !cache.TryGetValue(word.Key, out stem))
					{
						stem = BXSearchLanguages.StemWord(lang, word.Key);
						if (cache != null)
							cache.Add(word.Key, stem);
					}
					int weight;
					stems.TryGetValue(stem, out weight);
					stems[stem] = weight + word.Value.Count;
				}
				foreach (KeyValuePair<string, int> stem in stems)
					using (BXSqlCommand command = th.CreateCommand("INSERT INTO b_Search_ContentStemIndex (contentId, languageId, stem, weight) VALUES (@contentId, @languageId, @stem, @weight)"))
					{
						command.PushParam("@contentId", SqlDbType.Int, content.Id);
						command.PushParam("@languageId", SqlDbType.VarChar, lang);
						command.PushParam("@stem", SqlDbType.NVarChar, stem.Key);
						command.PushParam("@weight", SqlDbType.Int, stem.Value);
						command.ExecuteNonQuery();
					}
			}
		}
	}
}
