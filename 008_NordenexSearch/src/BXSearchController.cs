/*
 * Handles search-related bus messages by lowercasing each action name and routing it to a static
 * handler. Indexing, parameter updates, existence checks, deletion and tag checks read their
 * inputs from the command's parameter bag and pass any "sqlTransaction" entry to the data layer.
 * These handlers register a BXCommandResult under this class's full name. IndexContent,
 * UpdateContentParameters and HasContent register a Failure result first and upgrade it only on
 * success, so any exception leaves a failure with a message. Page saves rebuild
 * "Nordenex.Search.ProvideURL" listeners, file authorization changes rebuild the content-to-role
 * table in one transaction, and reindex start and stop are handed to BXSearchContentIndexer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Nordenex.Components;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Text;
using System.Collections;

namespace Nordenex.Search
{
	/// <summary>
	/// Each message listed here has a matching case in ReceiveMessage; a message added here without
	/// a case there reaches the receiver and is ignored.
	/// </summary>
	[BXEventListener("Nordenex.Search.StopReindex")]
	[BXEventListener("Nordenex.Search.HasContent")]
	[BXEventListener("Nordenex.Main.OnAfterSavePage")]
	[BXEventListener("Nordenex.Security.FileAuthorizationStateChanged")]
	[BXEventListener("Nordenex.Search.DeleteContent")]
	[BXEventListener("Nordenex.Search.IndexContent")]
	[BXEventListener("Nordenex.Search.FullReindex")]
	[BXEventListener("Nordenex.Search.UpdateContentParameters")]
	[BXEventListener("Nordenex.Search.GetInvalidTags")]
	class BXSearchController: IBXMessageReceiver
	{
		/// <summary>
		/// Creates or updates the one record keyed by moduleId, itemGroup and itemId, provided the
		/// incoming contentDate is not older than the stored one.
		/// </summary>
		static void IndexContent(BXCommand cmd)
		{
			BXParamsBag<object> parameters = new BXParamsBag<object>();
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Failure);
			result.Result = parameters;
			// The result is registered before any work, so a caller still finds a Failure entry if
			// a later step returns early or throws.
			cmd.CommandResultDictionary.Add(typeof(BXSearchController).FullName, result);
			BXParamsBag<object> p = cmd.Parameters;
			string search = null;
			try{
				DateTime contentDate; 
				string module, group, item;
				// These catches map missing keys, null arguments and a non-DateTime contentDate to
				// specific messages; any other error reaches the outer catch as "Unknown error".
				try{
					contentDate = (DateTime)p["contentDate"];
					module = p["moduleId"].ToString();
					group = p["itemGroup"].ToString();
					item = p["itemId"].ToString();
				} catch(KeyNotFoundException x) {
					result.Exception = x;
					result.ExceptionMessage = "Parameters: (contentDate, moduleId, itemGroup, itemId) must be provided";
					return;
				} catch(ArgumentNullException x) {
					result.Exception = x;
					result.ExceptionMessage = "Parameters: (contentDate, moduleId, itemGroup, itemId) couldn't be null";
					return;
				} catch(InvalidCastException x) {
					result.Exception = x;
					result.ExceptionMessage = "Invalid parameter 'contentDate'";
					return;
				}

				string title = p.GetString("title") ?? "";
				string body = p.GetString("body") ?? "";
				object obj;
				// Collects param1..paramN. The array is then trimmed to the highest index found,
				// so gaps stay null: with only param1 and param3 given, the array is [v1, null,
				// v3].
				string[] parameters2 = new string[BXSearchContent.CustomParamCount];
				int paramCount = 0;
				for (int i = 0; i < BXSearchContent.CustomParamCount; ++i)
					if (p.TryGetValue("param" + (i + 1), out obj))
					{
						parameters2[i] = obj == null ? null : obj.ToString();
						paramCount = i + 1;
					}
				Array.Resize(ref parameters2, paramCount);

				// Reuses the stored record if one exists, otherwise starts a new one with the same
				// key.
				BXSearchContent content = BXSearchContentManager.GetById(module, group, item)
					?? BXSearchContentManager.Create(module, group, item);

				//update only if actual version
				if (content.ContentDate > contentDate)
				{
					// A stored date newer than the incoming one yields Warning and saves nothing;
					// equal dates are processed as an update.
					result.CommandResult = BXCommandResultType.Warning;
					return;
				}
				// An explicit searchableContent wins; otherwise title, body and additionalContent
				// are joined with spaces, and whitespace-only text becomes null.
				search = p.GetString("searchableContent");
				if (search == null)
					search = title + " " + body + " " + p.GetString("additionalContent");
				if (BXStringUtility.IsNullOrTrimEmpty(search)) search = null;

				//Set search data
				content.ContentDate = contentDate;
				content.Title = title;
				content.Body = body;
				content.SetSearchableContent(search);

				//Set permissions
				content.DateFrom = DateTime.MinValue;
				// Without a DateTime value the window is unbounded (MinValue to MaxValue); values
				// of any other type are ignored.
				if (p.ContainsKey("dateFrom") && p["dateFrom"] is DateTime)
					content.DateFrom = (DateTime)p["dateFrom"];
				content.DateTo = DateTime.MaxValue;
				if (p.ContainsKey("dateTo") && p["dateTo"] is DateTime)
					content.DateTo = (DateTime)p["dateTo"];

				// The site list is replaced on every call, so a site omitted from "sites" is
				// removed; duplicates in the input are added once.
				content.Sites.Clear();
				IEnumerable<string> sites = null;
				if (p.ContainsKey("sites")) sites = p["sites"] as IEnumerable<string>;
				if (sites != null)
					foreach (string site in sites)
					{
						if (!content.Sites.Contains(site))
							content.Sites.Add(site);
					}

				//set Params
				if (parameters2.Length > 0) content.Param1 = parameters2[0];
				if (parameters2.Length > 1) content.Param2 = parameters2[1];

				//setOperation Permission
				IDictionary<string, object> perm = p.Get<IDictionary<string, object>>("operationPermission");
				// Without an operation name the permission fields are cleared, so an update
				// removes a permission saved earlier.
				if (perm != null && perm["operationName"] != null)
				{
					content.OperationPermission.OperationName = (string)perm["operationName"];
					content.OperationPermission.ModuleId = perm["moduleId"].ToString();
					content.OperationPermission.ExternalId = perm["externalId"].ToString();
				}
				else
				{
					content.OperationPermission.OperationName = null;
					content.OperationPermission.ModuleId = string.Empty;
					content.OperationPermission.ExternalId = string.Empty;
				}

				//set permission files
				string filePerm = p.Get<string>("filePermission");
				if (filePerm != null)
				{
					// Stored as a lower-case virtual relative path; RebuildContentFileRoles
					// compares this value with authorization paths. Leaving "filePermission" out
					// keeps the record's existing value.
					content.FilePermission = BXPath.ToVirtualRelativePath(filePerm).ToLowerInvariant();
				}

				//process tags
				if (p.TryGetValue("tags", out obj))
					content.SetTags(obj as IEnumerable<string>);
					
				// Saves inside the caller's transaction when one was passed.
				BXSearchContentManager.Update(content, p.Get<BXSqlTransaction>("sqlTransaction"));
				result.CommandResult = BXCommandResultType.Success;

			}catch(Exception x)
			{
				result.Exception = x;
				result.ExceptionMessage = "Unknown error";
			}			
		}

		static void UpdateContentParameters(BXCommand cmd)
		{
			BXParamsBag<object> parameters = new BXParamsBag<object>();
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Failure);
			result.Result = parameters;
			cmd.CommandResultDictionary.Add(typeof(BXSearchController).FullName, result);
			BXParamsBag<object> p = cmd.Parameters;

			try
			{
				using (BXSqlCommand command = new BXSqlCommand().InTransaction(
					p.Get<BXSqlTransaction>("sqlTransaction"))
					)
				{
					StringBuilder fields = new StringBuilder();
					CheckSet("newItemGroup", "itemGroup", SqlDbType.NVarChar, p, command, fields);
					CheckSet("newItemId", "itemId", SqlDbType.NVarChar, p, command, fields);
					CheckSet("newDateFrom", "dateFrom", SqlDbType.DateTime, p, command, fields);
					CheckSet("newDateTo", "dateTo", SqlDbType.DateTime, p, command, fields);
					for (int i = 0; i < BXSearchContent.CustomParamCount; ++i)
						CheckSet("newParam" + (i + 1), "param" + (i + 1), SqlDbType.NVarChar, p, command, fields);
					// With no non-null new values the method returns before marking success, so
					// the result stays Failure.
					if (fields.Length == 0) return;
					StringBuilder where = new StringBuilder();
					// WHERE parameters use the "@where_" prefix so a column such as itemId can
					// appear in both SET and WHERE without a name clash. With no WHERE keys the
					// UPDATE applies to every row.
					CheckWhere("moduleId", SqlDbType.VarChar, p, command, where);
					CheckWhere("itemGroup", SqlDbType.NVarChar, p, command, where);
					CheckWhere("itemId", SqlDbType.NVarChar, p, command, where);
					for (int i = 0; i < BXSearchContent.CustomParamCount; ++i)
						CheckWhere("param" + (i + 1), SqlDbType.NVarChar, p, command, where);
					command.CommandText = "UPDATE b_Search_Content SET " + fields + (where.Length > 0 ? " WHERE " + where : "");
					command.ExecuteNonQuery();
				}
				result.CommandResult = BXCommandResultType.Success;
			}
			catch (Exception x)
			{
				result.Exception = x;
				result.ExceptionMessage = "Unknown error";
			}
		}

		/// <summary>
		/// Reports through result.Result whether any record matches, replacing the empty bag with a
		/// bool.
		/// </summary>
		static void HasContent(BXCommand cmd)
		{
			BXParamsBag<object> parameters = new BXParamsBag<object>();
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Failure);
			result.Result = parameters;
			cmd.CommandResultDictionary.Add(typeof(BXSearchController).FullName, result);
			BXParamsBag<object> p = cmd.Parameters;
			
			try{
				BXSearchContentGroupFilter filter = new BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic.And);
				BXFormFilter formFilter = p.Get<BXFormFilter>("filter");
				if (formFilter != null) filter.Add((BXSearchContentFilter)formFilter);
				// Each schema key present in the parameters adds an equality condition,
				// AND-combined with the optional form filter.
				foreach (string key in BXSearchContentManager.schema.Keys)
				{
					object obj;
					if(p.TryGetValue(key, out obj))
					{
						filter.Add(new BXSearchContentFilterItem(key, BXSqlFilterOperators.Equal, obj));
					}
				}
				
				using(BXSqlCommand command = new BXSqlCommand()
				.InTransaction(p.Get<BXSqlTransaction>("sqlTransaction"))
				)
				{
					StringBuilder sql = new StringBuilder("SELECT TOP(1) 1 FROM b_Search_Content content");
					// An empty filter omits WHERE, so the answer is true whenever the table has
					// any row.
					if(!filter.CheckEmpty())
					{
						sql.Append(" WHERE ");
						filter.MakeWhere(sql, command.Parameters);
					}
					command.CommandText = sql.ToString();
					object val = command.ExecuteScalar();
					result.Result = val != null && !Convert.IsDBNull(val);
				}
				result.CommandResult = BXCommandResultType.Success;
			}
			catch(Exception x)
			{
				result.Exception = x;
				result.ExceptionMessage = "Unknown error";
			}
		}

		private static void CheckSet(string key, string field, SqlDbType type, BXParamsBag<object> p, BXSqlCommand cmd, StringBuilder set)
		{
			object val;
			if (!p.TryGetValue(key, out val)) return;
			if (val == null) return;
			if (set.Length != 0) set.Append(", ");
			set.Append(field);
			set.Append(" = @");
			set.Append(field);
			cmd.AddParameter("@" + field, type, val);
		}

		private static void CheckWhere(string key, SqlDbType type, BXParamsBag<object> p, BXSqlCommand cmd, StringBuilder where)
		{
			object val;
			if (!p.TryGetValue(key, out val)) return;
			if (val == null) return;
			if (where.Length != 0) where.Append(" AND ");
			where.Append(key);
			where.Append(" = @where_");
			where.Append(key);
			cmd.AddParameter("@where_" + key, type, val);
		}

		/// <summary>
		/// Updates the listeners of event "Nordenex.Search.ProvideURL" for the saved page
		/// </summary>
		static void OnAfterPageSave(BXCommand cmd)
		{
			// Removes this page's listeners and re-adds one for each component flagged
			// DisplaySearchResults, so a page without such a component ends up with no listeners.
			string path = BXPath.NormalizePath((string)cmd.Parameters["path"]);
			BXSite site = (BXSite)cmd.Parameters["site"];
			BXPageProxy page = (BXPageProxy)cmd.Parameters["page"];
			

			//remove old search URLs
			BXComponentEvent evt = BXComponentEventManager.GetByMessage("Nordenex.Search.ProvideURL");
			
			// Matching on site id and path ignores case.
			evt.Listeners.RemoveAll(match => match.SiteId.Equals(site.Id, StringComparison.InvariantCultureIgnoreCase) && match.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase));
			// create new if search results are displayed - on this page
			foreach (BXComponentProxy component in page.Components.Values)
			{
				// but only search.result is displayed
				if (component.Attributes.ContainsKey("DisplaySearchResults") && component.Attributes.Get<bool>("DisplaySearchResults"))
				{					
					// Each listener copies every attribute of its component as a parameter.
					BXComponentEventListener listener = new BXComponentEventListener(site.Id, path, component.Attributes["ComponentName"]);
					foreach (KeyValuePair<string, string> pair in component.Attributes)
						listener.Parameters.Add(pair.Key, pair.Value);
					evt.Listeners.Add(listener);
				}
			}
			// Persists the changed listener list.
			evt.Update();
		}

		private static void FileAuthorizationStateChanged(BXCommand command)
		{
			// Maps each path to a bag keyed "ReadExecutable" or "ReadNonExecutable", holding role
			// id to allow (true) or deny (false).
			SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>> state = BXFileAuthorizationManager.BuildAuthorizationState();
			RebuildContentFileRoles(state);
		}

		/// <summary>
		/// Rebuild roles
		/// </summary>
		private static void RebuildContentFileRoles(SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>> state)
		{
			// hList holds the allowed role ids for the current content, kept sorted so
			// BinarySearch can both find and place entries.
			List<int> hList = new List<int>();
			StringBuilder joinedStr = new StringBuilder();
			using (BXSqlTransaction tran = new BXSqlTransaction())
			{
				// All rows are deleted first, so the table is fully rebuilt inside one
				// transaction.
				using (BXSqlCommand command = new BXSqlCommand("DELETE FROM b_Search_ContentFileRoles")
					.InTransaction(tran))
					command.ExecuteNonQuery();
				BXFormFilter filter = new BXFormFilter(
					new BXFormFilterItem("filePermission", null, BXSqlFilterOperators.NotEqual)
				);
				// Only records with a file permission are loaded, and only their id and
				// filePermission columns.
				foreach (BXSearchContent content in BXSearchContentManager.Enumerate(filter, null, new string[] { "id", "filePermission" }, null))
				{
					string filePermission = content.FilePermission;
					// Executable files read the "ReadExecutable" entry; all other files read
					// "ReadNonExecutable".
					string contentRoleKey = (BXFileInfo.GetFileType(filePermission) & BXFileType.Executable) != 0 ? "ReadExecutable" : "ReadNonExecutable";

					// State paths are visited in sorted key order, and a later matching path
					// overrides an earlier one: {3: true, 5: true} followed by {5: false} leaves
					// hList as [3].
					foreach (KeyValuePair<string, BXParamsBag<Dictionary<int, bool>>> pair in state)
						if (BXPathComparer.IsSubDir(pair.Key, filePermission))
						{
							Dictionary<int, bool> contentRoles;
							if (!pair.Value.TryGetValue(contentRoleKey, out contentRoles)) continue;
							foreach (KeyValuePair<int, bool> pair2 in contentRoles)
							{
								int index = hList.BinarySearch(pair2.Key);
								if (pair2.Value)
								{
									// ~index is the insertion point BinarySearch returns for a
									// missing id, which keeps the list sorted.
									if (index < 0) hList.Insert(~index, pair2.Key);
								}
								else
								{
									if (index >= 0) hList.RemoveAt(index);
								}
							}
						}
					// A record with no allowed role gets no rows.
					if (hList.Count == 0) continue;
					foreach (int h in hList)
					{
						if (joinedStr.Length != 0) joinedStr.Append(',');
						joinedStr.Append(h);
					}
					// The IN list holds only int ids joined by commas; ids missing from b_Roles
					// produce no row.
					using (BXSqlCommand command = new BXSqlCommand(
						string.Format("INSERT INTO b_Search_ContentFileRoles SELECT @contentId, id FROM b_Roles WHERE ID IN ({0})", joinedStr)
					).InTransaction(tran))
					{
						command.PushParam("@contentId", SqlDbType.Int, content.Id);
						command.ExecuteNonQuery();
					}
					
					// Both buffers are reset so the next record starts empty.
					hList.Clear();
					joinedStr.Length = 0;
				}

				// Commit is reached only after every record is written; an exception skips it.
				tran.Commit();
			}
		}

		private static void FullReindex(BXCommand command)
		{
			// reindexFromStart defaults to false when absent.
			BXSearchContentIndexer.Start(command.Parameters.Get<bool>("reindexFromStart", false));
		}

		private static void StopReindex(BXCommand command)
		{
			BXSearchContentIndexer.Stop();
		}

		//get Nordenex.Search.DeleteContent
		private static void DeleteContent(BXCommand command)
		{
			BXParamsBag<object> p = command.Parameters;
			BXFormFilter filter = new BXFormFilter();
			if (p.ContainsKey("moduleId")) filter.Add(new BXFormFilterItem("moduleId", p.Get<string>("moduleId"), BXSqlFilterOperators.Equal));
			if (p.ContainsKey("itemGroup")) filter.Add(new BXFormFilterItem("itemGroup", p.Get<string>("itemGroup"), BXSqlFilterOperators.Equal));
			if (p.ContainsKey("itemId")) filter.Add(new BXFormFilterItem("itemId", p.Get<string>("itemId"), BXSqlFilterOperators.Equal));
			object obj;
			// As in IndexContent, parameters up to the highest one given are used; a gap becomes a
			// condition with a null value, so giving only param2 also adds a param1 condition.
			string[] parameters2 = new string[BXSearchContent.CustomParamCount];
			int paramCount = 0;
			for (int i = 0; i < BXSearchContent.CustomParamCount; ++i)
				if (p.TryGetValue("param" + (i + 1), out obj))
				{
					parameters2[i] = obj == null ? null : obj.ToString();
					paramCount = i + 1;
				}
			for (int i = 0; i < paramCount; ++i)
				filter.Add(new BXFormFilterItem("param" + (i + 1), parameters2[i], BXSqlFilterOperators.Equal));

			// The result carries whatever Delete returns.
			command.AddCommandResult(typeof(BXSearchController).FullName, new BXCommandResult(BXCommandResultType.Success,
				BXSearchContentManager.Delete(filter, p.Get<BXSqlTransaction>("sqlTransaction"))
			));
		}

		/// <summary>
		/// Returns the tags, in their original spelling, whose normalized form is reported as
		/// invalid.
		/// </summary>
		private static void GetInvalidTags(BXCommand command)
		{
			BXParamsBag<object> p = command.Parameters;
			IEnumerable<string> tags = p.Get<IEnumerable<string>>("tags");
			if (tags == null)
			{
				// A missing tag list yields Warning with no data, unlike the Success results
				// below.
				command.AddCommandResult(typeof(BXSearchController).FullName, new BXCommandResult(BXCommandResultType.Warning, null));
				return;
			}
			List<string> tagList = new List<string>(tags);
			List<string> processedTags = new List<string>();
			BXSearchContent.ProcessTags(tagList, processedTags);
			if (processedTags.Count == 0)
			{
				command.AddCommandResult(typeof(BXSearchController).FullName, new BXCommandResult(BXCommandResultType.Success, null));
				return;
			}
			BXContentTagCollection invalidTags = BXContentTag.GetInvalidTags(processedTags,
				BXContentTagStatus.Unknown,
				BXTextEncoder.EmptyTextEncoder,
				p.Get<BXSqlTransaction>("sqlTransaction")
			);
			if (invalidTags.Count == 0)
			{
				command.AddCommandResult(typeof(BXSearchController).FullName, new BXCommandResult(BXCommandResultType.Success, null));
				return;
			}
			List<string> resultTags = new List<string>();
			foreach (string t in tagList)
				if (invalidTags.Exists(input => input.Name == BXContentTag.NormalizeTag(t))) resultTags.Add(t);
			command.AddCommandResult(typeof(BXSearchController).FullName, new BXCommandResult(BXCommandResultType.Success, resultTags));
		}

		#region IBXMessageReceiver Members

		void IBXMessageReceiver.ReceiveMessage(BXCommand command)
		{
			// Lowercasing makes matching case-insensitive; an action without a case is ignored.
			switch (command.Action.ToLowerInvariant())
			{
				case "nordenex.search.indexcontent": IndexContent(command); break;
				case "nordenex.main.onaftersavepage": OnAfterPageSave(command); break;
				case "nordenex.security.fileauthorizationstatechanged": FileAuthorizationStateChanged(command); break;
				case "nordenex.search.fullreindex": FullReindex(command); break;
				case "nordenex.search.stopreindex": StopReindex(command); break;
				case "nordenex.search.deletecontent": DeleteContent(command); break;
				case "nordenex.search.updatecontentparameters": UpdateContentParameters(command); break;
				case "nordenex.search.getinvalidtags": GetInvalidTags(command); break;
				case "nordenex.search.hascontent": HasContent(command); break;
			}
		}

		#endregion
	}
}
