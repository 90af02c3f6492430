/*
 * Registers the iblock module as a listener for platform events and answers each one in
 * ReceiveMessage. That method compares the command's Action with each event name in turn and adds
 * results to the command rather than returning them. The handlers return the module name and the
 * options control path. They rebuild the search index in resumable pages and report progress
 * through the command callback. They also publish search filters for indexed blocks and block
 * types, run cleanup after a user is deleted, and build admin menu items. GetAdminMenu builds the
 * top-level menu, and the OnBuildAdminSubMenu branch expands one node whose ID encodes block, type
 * and section path, so both must keep the same ID format.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Each attribute subscribes the module to one named event under the "iblock" key, and
	/// ReceiveMessage must check for the same action strings.
	/// </summary>
	[
	BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "iblock"),
	BXModuleAsEventListener("Nordenex.Modules.BXPublicPanel.FillUserOptions", "iblock"),
	BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "iblock"),
	BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "iblock"),
	BXModuleAsEventListener("Nordenex.Search.IndexAll", "iblock"),
	BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", "iblock"), 
	BXModuleAsEventListener("Nordenex.Search.ProvideFilter", "iblock"),
	BXModuleAsEventListener("Nordenex.Security.OnDeleteUser", "iblock"),
	BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "iblock")
	]
	public class BXIBlockModule : BXModule
	{
		/// <summary>
		/// Set as the ModuleId of the generated menu items and compared with the requested moduleId
		/// when a submenu is built.
		/// </summary>
		public override string ModuleId
		{
			get { return BXIBlockModuleConfiguration.ModuleId; }
		}

		/// <summary>
		/// Key under which indexing progress is read from the recovery state and reported through
		/// command.Callback.
		/// </summary>
		private const string IndexerId = "BXIBlockModule";

		/// <summary>
		/// Prefix of the menu item IDs that the submenu regex parses. GetAdminMenu writes the same
		/// prefix as the literal "menu_iblock", so the two must stay in step.
		/// </summary>
		private static string BlockMenuItemId
		{
			get { return "menu_iblock"; }
		}

		#region Module Info

		public override string Name
		{
			get { return BXIBlockModuleConfiguration.Name; }
		}

		/// <summary>
		/// Localized through GetMessage, so a missing message shows the key "Module.Description"
		/// itself.
		/// </summary>
		public override string Description
		{
			get { return GetMessage("Module.Description"); }
		}
        #endregion

		/// <summary>
		/// The action checks are separate ifs, not else-ifs, and a match adds results to the
		/// command. The return statements in the indexing and filter branches leave the whole
		/// method early.
		/// </summary>
		public override void ReceiveMessage(BXCommand command)
		{
			if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
			{
				string[] openSections;
				// Open sections default to an empty array when the caller passes none, so
				// GetAdminMenu can always copy them into a list.
				if (command.Parameters.ContainsKey("OpenSections"))
					openSections = (string[])command.Parameters["OpenSections"];
				else
					openSections = new string[] { };
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, GetAdminMenu(openSections)));
			}

			if (string.Equals(command.Action, "Nordenex.Modules.BXPublicPanel.FillUserOptions", StringComparison.InvariantCultureIgnoreCase))
			{
				// Returns an empty option list, so the public panel gets a success result with no
				// iblock options.
				List<BXPublicPanelUserOption> result = new List<BXPublicPanelUserOption>();
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, result));
			}

			if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsSubscribe", StringComparison.InvariantCultureIgnoreCase))
			{
				// Answers with the module name so the global options list can show an entry for
				// this module.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, Name));
			}

			if (string.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsEdit", StringComparison.InvariantCultureIgnoreCase))
			{
				// Points the global options editor at the module's options control by its virtual
				// path.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, "~\\nordenex\\modules\\iblock\\Options.ascx"));
			}

			if (string.Equals(command.Action, "Nordenex.Search.IndexAll", StringComparison.InvariantCultureIgnoreCase))
			{
				// A fresh run starts at ID 1. The value also records how far indexing got when the
				// catch below reports progress.
				int startId = 1;
				try
				{
					//<process state recovery>
					Dictionary<string, BXPair<string, bool>> recoveryState
						 = (Dictionary<string, BXPair<string, bool>>)command.Parameters["recoveryState"];
					// A stored entry whose B flag is true means this indexer already finished in
					// the interrupted run, so nothing is reindexed.
					if (recoveryState.ContainsKey(IndexerId) && recoveryState[IndexerId].B)
						return;
					bool isRecovery = recoveryState.ContainsKey(IndexerId);
					if (isRecovery)
					{
						int tempStartId;
						// A stored value that does not parse as an integer leaves startId at 1, so
						// the run starts over instead of failing.
						if (Int32.TryParse(recoveryState[IndexerId].A, out tempStartId))
							startId = tempStartId;
					}
					//</process state recovery>

					int listCount;
					// Elements are read in pages of 100 ordered by ascending ID, with the filter
					// "ID >= startId". The loop stops after the first page that returns fewer than
					// 100 rows, so an exact multiple of 100 costs one extra empty query. When
					// resuming, indexing starts with the element whose ID equals startId.
					do
					{
						//<process state recovery>
						if (startId > 1)
							command.Callback(IndexerId, startId.ToString(), false);
						//</process state recovery>

						BXIBlockElementCollection elements = BXIBlockElement.GetList(
							new BXFilter(
								new BXFilterItem(BXIBlockElement.Fields.ID, BXSqlFilterOperators.GreaterOrEqual, startId),
								new BXFilterItem(BXIBlockElement.Fields.IBlock.IndexContent, BXSqlFilterOperators.EqualThan, "Y")),
							new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)),
							null,
							new BXQueryParams(new BXPagingOptions(0, 100)));
						// Read before the page is processed. A count of exactly 100 keeps the loop
						// going.
						listCount = elements.Count;

						// One cache instance is shared by the elements of a page, and a new one is
						// created for each following page.
						BXIBlockElementIndexingCache cache = new BXIBlockElementIndexingCache();
						foreach (BXIBlockElement el in elements)
						{
							BXCommandResult searchResult = BXIBlockElement.IndexContent(el, cache);
							// Results are keyed by the dictionary's current count. This gives
							// sequential string keys "0", "1" and so on across every page, after
							// any results already present.
							command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), searchResult);
						}
						// The next page starts after the last ID read, because pages are sorted
						// ascending. For example, a page ending at ID 457 sets startId to 458, and
						// that is the value the callback stores before the next page is read.
						if (listCount > 0)
							startId = elements[elements.Count - 1].Id + 1;
					} while (listCount >= 100);

					//<process state recovery>
					command.Callback(IndexerId, string.Empty, true);
					//</process state recovery>
				}
				catch (Exception ex)
				{
					// Stores the start of the page that failed, flagged as not finished, so a
					// recovery run resumes with that page and indexes all of its elements again.
					command.Callback(IndexerId, startId.ToString(), false);
					BXLogService.LogAll(ex, BXLogMessageType.Error, "Search Reindex (BXIBlockModule) at " + startId);
				}
			}

			//<search>
			if (string.Equals(command.Action, "Nordenex.Search.ProvideFilter", StringComparison.InvariantCultureIgnoreCase))
			{
				// Read once and compared with each type translation's language ID to choose the
				// display name.
				string locale = BXLoc.CurrentLocale;
				List<int> iBlockTypeIds = new List<int>();

				// Only blocks marked for content indexing get a filter, and only four fields are
				// selected for them.
				foreach (BXIBlock iblock in BXIBlock.GetList(
					new BXFilter(new BXFilterItem(BXIBlock.Fields.IndexContent, BXSqlFilterOperators.EqualThan, "Y")),
					null,
					new BXSelect(BXIBlock.Fields.ID, BXIBlock.Fields.Code, BXIBlock.Fields.Name, BXIBlock.Fields.Type.ID), 
					null, 
					BXTextEncoder.EmptyTextEncoder))
				{
					// The list is kept sorted so that BinarySearch works. The bitwise complement
					// of a negative result is the insertion point, which keeps the list sorted and
					// free of duplicates. For example, searching [2, 5] for 3 returns ~1, so 3 is
					// inserted at index 1.
					int index = iBlockTypeIds.BinarySearch(iblock.TypeId);
					if (index < 0)
						iBlockTypeIds.Insert(~index, iblock.TypeId);

					BXParamsBag<string> filter = new BXParamsBag<string>();
					BXCommandResult result = new BXCommandResult(BXCommandResultType.Success, filter);
					// The filter ID uses the block's code and falls back to the numeric ID when
					// the code is empty, giving for example "iblock_news" or "iblock_12".
					filter.Add("id", "iblock_" + (String.IsNullOrEmpty(iblock.Code) ? iblock.Id.ToString() : iblock.Code));
					filter.Add("name", iblock.Name);
					filter.Add("systemName", String.Format(GetMessage("Filter.IBlock", false), iblock.Name));
					filter.Add("moduleId", "iblock");
					// itemGroup always carries the numeric block ID, even when the filter ID uses
					// the code.
					filter.Add("itemGroup", iblock.Id.ToString());
					command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
				}

				// With no indexed blocks there are no types to report. The return also skips the
				// handlers below, but they check other actions, so none of them would run for this
				// command.
				if (iBlockTypeIds.Count == 0)
					return;

				// Loads only the types collected above, with their translations, in a single query
				// using the Contained operator.
				foreach (BXIBlockType iBlockType in BXIBlockType.GetList(
					new BXFilter(new BXFilterItem(BXIBlockType.Fields.ID, BXSqlFilterOperators.Contained, iBlockTypeIds)), 
					null, 
					new BXSelect(BXIBlockType.Fields.ID, BXIBlockType.Fields.Translations.LanguageId, BXIBlockType.Fields.Translations.Name), 
					null, 
					BXTextEncoder.EmptyTextEncoder))
				{
					BXParamsBag<string> filter = new BXParamsBag<string>();
					BXCommandResult result = new BXCommandResult(BXCommandResultType.Success, filter);

					filter.Add("id", "iblockt_" + iBlockType.Id);
					// Stays null when no translation's language matches the current locale,
					// compared case-insensitively.
					string iBlockTypeName = null;
					foreach (BXIBlockType.BXInfoBlockTypeLang lang in iBlockType.Translations)
					{
						if (string.Equals(lang.LanguageId, locale, StringComparison.InvariantCultureIgnoreCase))
						{
							iBlockTypeName = lang.Name;
							break;
						}
					}
					// Without a translation, the name falls back to the Filter.IBlockType message
					// formatted with the type ID. systemName uses the same message with the
					// translated name, or with the ID.
					filter.Add("name", iBlockTypeName ?? String.Format(GetMessage("Filter.IBlockType", false), iBlockType.Id));
					filter.Add("systemName", String.Format(GetMessage("Filter.IBlockType", false), iBlockTypeName ?? iBlockType.Id.ToString()));
					filter.Add("moduleId", "iblock");
					// Type filters carry the type ID in param1, while the block filters above use
					// itemGroup.
					filter.Add("param1", iBlockType.Id.ToString());
					command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
				}

			}
			//</search>

			//<users>
			if (string.Equals(command.Action, "Nordenex.Security.OnDeleteUser", StringComparison.InvariantCultureIgnoreCase))
			{
				// Stays 0 when the parameter is absent, and a value that is not positive is
				// reported as the "Empty user Id" error.
				int userId = 0;

				if (command.Parameters.ContainsKey("UserId"))
					userId = (int)command.Parameters["UserId"];

				if (userId > 0)
				{
					try
					{
						// An exception from the cleanup becomes an Error result carrying the
						// exception message instead of reaching the caller.
						BXInfoBlockElementManagerOld.OnDeleteUser(userId);
						command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success));
					}
					catch (Exception ex)
					{
						command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Error, ex.Message));
					}
				}
				else
				{
					command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Error, "Empty user Id"));
				}
			}
			//</users>

			#region BXAdminMenuManager.OnBuildAdminSubMenu
			if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", StringComparison.OrdinalIgnoreCase))
			{
				// A missing moduleId yields null, which compares unequal to this module's ID, so
				// requests for other modules get no result from this module.
				string moduleId = command.Parameters.ContainsKey("moduleId") ? (string)command.Parameters["moduleId"] : null;

				if (string.CompareOrdinal(moduleId, this.ModuleId) == 0)
				{
					string itemId = command.Parameters.ContainsKey("itemId") ? (string)command.Parameters["itemId"] : null;

					if (string.IsNullOrEmpty(itemId))
						command.AddCommandResult("Item ID is not specified!", BXCommandResultType.Error);
					else
					{
						// The repeated group collects every section along the path, in order. For
						// example, "menu_iblock_12_3_40_41" gives blockId 12, typeId 3 and section
						// captures 40 and 41. Block comes before type here, as in the IDs
						// GetAdminMenu builds.
						Regex regex = new Regex(String.Format("^{0}_(?<blockId>\\d+)_(?<typeId>\\d+)(_(?<sectionId>\\d+))*$", BlockMenuItemId), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
						Match m = regex.Match(itemId);

						if (!m.Success)
							command.AddCommandResult("Item ID format is unrecognized!", BXCommandResultType.Error);
						else
						{
							// The combined_list_mode option defaults to Y and picks the list page
							// used in links. Any value other than Y, in any case, selects the
							// section list.
							string page = "Y".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase) ? "IBlockListAdmin.aspx" : "IBlockSectionList.aspx";

							BXAdminMenuItemCollection items = new BXAdminMenuItemCollection();

							string typeId = m.Groups["typeId"].Value;
							string blockId = m.Groups["blockId"].Value;

							CaptureCollection sections = m.Groups["sectionId"].Captures;

							// No section part means the block node itself is being expanded, so
							// only sections at depth level 1 are read.
							if (sections.Count == 0)
							{
								BXInfoBlockSectionCollectionOld subSections = BXInfoBlockSectionManagerOld.GetList(new BXFormFilter(
									new BXFormFilterItem("iblockid", blockId, BXSqlFilterOperators.EqualThan),
									new BXFormFilterItem("depthlevel", 1, BXSqlFilterOperators.EqualThan)),
									new BXOrderBy_old("Sort", "Asc", "Name", "Asc"));

								foreach (BXInfoBlockSectionOld subSection in subSections)
								{
									BXInfoBlockSectionOld sSec = subSection;

									// The new ID appends the section ID to the block node's ID,
									// and the block node is given as parent. When this item is
									// expanded later, the request arrives with one section
									// capture.
									BXAdminMenuItem item = new BXAdminMenuItem(
										String.Format("{0}_{1}_{2}_{3}", BlockMenuItemId, blockId, typeId, sSec.SectionId),
										sSec.Name,
										String.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", page, typeId, blockId, sSec.SectionId),
										String.Format("{0}_{1}_{2}", BlockMenuItemId, blockId, typeId),
										String.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, sSec.SectionId),
										String.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", page, typeId, blockId, sSec.SectionId),
										String.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, sSec.SectionId));
									item.Icon = "iblock_menu_icon_sections";
									item.PageIcon = "iblock_page_icon_sections";
									item.Sorting = sSec.Sort;
									item.ModuleId = this.ModuleId;
									item.Dynamic = true;
									// Set from the subsection count, so only sections that have
									// subsections are flagged as having children.
									item.RegardAsHasChildren = sSec.SectionsCount > 0;
									items.Add(item);
								}
							}
							else
							{
								// The last capture is the node being expanded, and sections are
								// read with the sectionid filter set to that ID.
								string parentSection = sections[sections.Count - 1].Value;

								BXInfoBlockSectionCollectionOld subSections = BXInfoBlockSectionManagerOld.GetList(new BXFormFilter(
									new BXFormFilterItem("sectionid", parentSection, BXSqlFilterOperators.EqualThan)),
									new BXOrderBy_old("Sort", "Asc", "Name", "Asc"));

								// Rebuilds the section path from every capture, joined with
								// underscores; captures 40 and 41 give "40_41". New item IDs
								// append their own section ID to this path, and the path alone
								// forms their parent ID.
								StringBuilder path = new StringBuilder();

								foreach (Capture capture in sections)
									path.AppendFormat(path.Length > 0 ? "_{0}" : "{0}", capture.Value);

								string pathStr = path.ToString();

								foreach (BXInfoBlockSectionOld subSection in subSections)
								{
									BXInfoBlockSectionOld sSec = subSection;
									BXAdminMenuItem item = new BXAdminMenuItem(
										String.Format("{0}_{1}_{2}_{3}_{4}", BlockMenuItemId, blockId, typeId, pathStr, sSec.SectionId),
										sSec.Name,
										String.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", page, typeId, blockId, sSec.SectionId),
										String.Format("{0}_{1}_{2}_{3}", BlockMenuItemId, blockId, typeId, pathStr),
										String.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, sSec.SectionId),
										String.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", page, typeId, blockId, sSec.SectionId),
										String.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", typeId, blockId, sSec.SectionId));
									item.Icon = "iblock_menu_icon_sections";
									item.PageIcon = "iblock_page_icon_sections";
									item.Sorting = sSec.Sort;
									item.ModuleId = this.ModuleId;
									item.Dynamic = true;
									item.RegardAsHasChildren = sSec.SectionsCount > 0;
									items.Add(item);
								}
							}

							// The collection is sorted with BXAdminMenuItemsComparer and then
							// returned as a single success result.
							items.Sort(new BXAdminMenuItemsComparer());

							command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, items));
						}
					}
				}
			}
			#endregion
		}

		#region BXAdminMenuManager.OnBuildAdminMenu
		/// <summary>
		/// Builds a flat collection in which each item names its parent by ID. Type nodes sit under
		/// global_menu_content, blocks under their type node, and sections under their block or
		/// parent section. Blocks listed in arOpenSections, plus the block currently shown on a
		/// list page, get their section tree loaded now. The other block nodes are marked dynamic
		/// so that OnBuildAdminSubMenu can expand them.
		/// </summary>
		private BXAdminMenuItemCollection GetAdminMenu(string[] arOpenSections)
		{
			BXAdminMenuItemCollection result = new BXAdminMenuItemCollection();

			string locale = BXLoc.CurrentLocale;
			// In combined mode this variable and elementListPage both name the combined page.
			// Otherwise sections and elements have separate list pages.
			string listPage = "Y".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase) ? "IBlockListAdmin.aspx" : "IBlockSectionList.aspx";
			string elementListPage = "Y".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase) ? "IBlockListAdmin.aspx" : "IBlockElementList.aspx";

			List<string> menuItemsToOpen = new List<string>(arOpenSections);

			// Always open current IBlock type in the menu
			HttpContext httpContext = HttpContext.Current;
			// Outside a request there is no current page to check, so only the caller's open
			// sections are used.
			if (httpContext != null && httpContext.Request != null)
			{
				HttpRequest httpRequest = httpContext.Request;
				string currentExecutionFilePath = httpRequest.CurrentExecutionFilePath;
				// When the current page is one of the list pages and its request names both a
				// block and a type, that block's node ID is added so its tree is expanded.
				if (currentExecutionFilePath.Contains(listPage) || currentExecutionFilePath.Contains(elementListPage))
				{
					string blockId = httpRequest.Params["iblock_id"];
					string typeId = httpRequest.Params["type_id"];
					if (!string.IsNullOrEmpty(blockId) && !string.IsNullOrEmpty(typeId))
						menuItemsToOpen.Add(string.Format("menu_iblock_{0}_{1}", blockId, typeId));
				}
			}

			BXInfoBlockTypeCollectionOld arType = BXInfoBlockTypeManagerOld.GetList(null, new BXOrderBy_old("Sort", "Asc"));

			// Counts every type processed, including types left out of the menu, to build the 200
			// + n value passed to each type node.
			int nCount = 0;
			foreach (BXInfoBlockTypeOld arInfoBlockType in arType)
			{
				nCount++;
				BXAdminMenuItemCollection blockTypes = new BXAdminMenuItemCollection();
				// Lists only this type's blocks that pass the IBlockView permission check, ordered
				// by Sort and then Name.
				BXInfoBlockCollectionOld arInfo = BXInfoBlockManagerOld.GetList(
					new BXFormFilter(
						new BXFormFilterItem("TypeId", arInfoBlockType.TypeId, BXSqlFilterOperators.EqualThan),
						new BXFormFilterItem("CheckPermissions", new string[] { "IBlockView" }, BXSqlFilterOperators.Contained)),
					new BXOrderBy_old("Sort", "Asc", "Name", "Asc"));
				foreach (BXInfoBlockOld blockOld in arInfo)
				{
					// A block without its own element label takes the type's element name for the
					// current locale, or the localized Module.Element text if there is none.
					if (string.IsNullOrEmpty(blockOld.ElementsName))
						blockOld.ElementsName = arInfoBlockType.TypeLang.ContainsKey(locale) && !string.IsNullOrEmpty(arInfoBlockType.TypeLang[locale].ElementName)
													? arInfoBlockType.TypeLang[locale].ElementName
													: GetMessage("Module.Element");
					BXAdminMenuItem item;
					// Types with sections get dynamic block nodes whose subtrees can be expanded.
					// Types without sections get a plain link to the element list.
					if (arInfoBlockType.HaveSections)
					{
						BXAdminMenuItemCollection children = new BXAdminMenuItemCollection();
						// The open check uses the same format the item ID is built with,
						// menu_iblock_{blockId}_{typeId}.
						bool bOpen = menuItemsToOpen.Contains("menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId);
						item = new BXAdminMenuItem("menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId,
							blockOld.Name,
							String.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId, 0),
							"menu_iblock_type_" + arInfoBlockType.TypeId,
							string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}", arInfoBlockType.TypeId, blockOld.IBlockId),
							String.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}", arInfoBlockType.TypeId, blockOld.IBlockId),
							String.Format("{0}?type_id={1}&iblock_id={2}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId),
							String.Format("IBlockEdit.aspx?id={0}&type_id={1}", blockOld.IBlockId, arInfoBlockType.TypeId));
						item.Icon = "iblock_menu_icon_iblocks";
						item.PageIcon = "iblock_page_icon_iblocks";
						item.Dynamic = true;
						item.ModuleId = this.ModuleId;
						item.Sorting = blockOld.Sort;
						item.RegardAsHasChildren = blockOld.SectionsCount > 0;
						blockTypes.Add(item);

						if (bOpen)
						{
							// With separate list pages, an elements entry is added directly under
							// the block node.
							if ("N".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase))
							{
								item = new BXAdminMenuItem("menu_iblock_el_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId,
									blockOld.ElementsName,
									string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId),
									"menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId,
									string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}", arInfoBlockType.TypeId, blockOld.IBlockId),
									string.Format("{0}?type_id={1}&iblock_id={2}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId));
								item.Icon = "iblock_menu_icon_elements";
								item.PageIcon = "iblock_page_icon_elements";
								item.Sorting = blockOld.Sort;
								item.ModuleId = this.ModuleId;
								children.Add(item);
							}

							// The stack holds the IDs of the current section's ancestors. Entries
							// are popped until the top is its parent, or until the stack is empty
							// for a top-level section. Paths come out right as long as each
							// section follows its parent in the tree order. The depth option
							// defaults to 0.
							Stack<int> parents = new Stack<int>();
							BXInfoBlockSectionCollectionOld tree =
								blockOld.GetTree(BXOptionManager.GetOptionInt("iblock", "iblock_menu_max_depth", 0));
							foreach (BXInfoBlockSectionOld sec in tree)
							{
								while (parents.Count > 0 && parents.Peek() != sec.ParentSectionId)
									parents.Pop();

								string id = "";
								// Enumerating a Stack yields the top first, and prepending each ID
								// puts the root first. For ancestors 40 then 41, the stack yields
								// 41 and then 40, and id becomes "_40_41".
								foreach (int i in parents)
									id = "_" + i + id;
								item = new BXAdminMenuItem("menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId + id + "_" + sec.SectionId,
									sec.Name,
									String.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", listPage, arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId),
									"menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId + id,
									string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId),
									String.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", listPage, arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId),
									string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId));
								item.Icon = "iblock_menu_icon_sections";
								item.PageIcon = "iblock_page_icon_sections";
								item.Sorting = sec.Sort;
								item.ModuleId = this.ModuleId;
								children.Add(item);
								// Pushed after the item is added, so this section becomes the
								// parent for following sections that name it as parent.
								parents.Push(sec.SectionId);

								if ("N".Equals(BXOptionManager.GetOptionString("iblock", "combined_list_mode", "Y"), StringComparison.InvariantCultureIgnoreCase))
								{
									// Built after the push, so the path already ends with this
									// section's ID. For a block b, type t and path _40_41_42, the
									// parent is "menu_iblock_b_t_40_41_42", which is the section
									// item's ID. The entry's own ID repeats 42 at the end.
									string pathStr = "";
									foreach (int i in parents)
										pathStr = "_" + i + pathStr;
									item = new BXAdminMenuItem("menu_iblock_el_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId + pathStr + "_" + sec.SectionId,
										blockOld.ElementsName,
										string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}&filter_sectionid={3}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId),
										"menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId + pathStr,
										string.Format("IBlockSectionEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId),
										String.Format("{0}?type_id={1}&iblock_id={2}&section_id={3}", listPage, arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId),
										string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}&section_id={2}", arInfoBlockType.TypeId, blockOld.IBlockId, sec.SectionId));
									item.Icon = "iblock_menu_icon_elements";
									item.PageIcon = "iblock_page_icon_elements";
									item.Sorting = sec.Sort;
									item.ModuleId = this.ModuleId;
									children.Add(item);
								}
							}
						}
						// Section and elements items are added after the block node, inside the
						// same type's collection.
						blockTypes.AddRange(children);
					}
					else
					{
						item = new BXAdminMenuItem("menu_iblock_" + blockOld.IBlockId + "_" + arInfoBlockType.TypeId,
							blockOld.Name,
							string.Format("/nordenex/admin/{0}?type_id={1}&iblock_id={2}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId),
							"menu_iblock_type_" + arInfoBlockType.TypeId,
							string.Format("IBlockElementEdit.aspx?type_id={0}&iblock_id={1}", arInfoBlockType.TypeId, blockOld.IBlockId),
							string.Format("{0}?type_id={1}&iblock_id={2}", elementListPage, arInfoBlockType.TypeId, blockOld.IBlockId));
						item.Icon = "iblock_menu_icon_iblocks";
						item.PageIcon = "iblock_page_icon_iblocks";
						item.ModuleId = this.ModuleId;
						blockTypes.Add(item);
					}
				}
				// A type node is added when the user can operate IBlockAdmin or at least one block
				// was listed. Its block items are added to the result just before it.
				if ((HttpContext.Current.User as BXPrincipal).IsCanOperate("IBlockAdmin") || blockTypes.Count > 0)
				{
					result.AddRange(blockTypes);
					// Uses the type's translation for the current locale when there is one, and
					// the type's own name otherwise.
					BXAdminMenuItem menuItem = new BXAdminMenuItem(
						"menu_iblock_type_" + arInfoBlockType.TypeId,
						arInfoBlockType.TypeLang.ContainsKey(locale) ? arInfoBlockType.TypeLang[locale].Name : arInfoBlockType.Name,
						string.Format("/nordenex/admin/IBlockAdmin.aspx?type_id={0}", arInfoBlockType.TypeId),
						"global_menu_content",
						new[]
							{
								"/nordenex/admin/IBlockEdit.aspx?type_id=" + arInfoBlockType.TypeId,
								"IBlockSectionEdit.aspx?type_id=" + arInfoBlockType.TypeId,
								listPage + "?type_id=" + arInfoBlockType.TypeId,
								"IBlockElementEdit.aspx?type_id=" + arInfoBlockType.TypeId,
								elementListPage + "?type_id=" + arInfoBlockType.TypeId,
								"IBlockAdmin.aspx?type_id=" + arInfoBlockType.TypeId
							},
						200 + nCount)
					{
						Icon = "iblock_menu_icon_types",
						PageIcon = "iblock_page_icon_types"
					};
					result.Add(menuItem);
				}
			}

			// The module's root node and its type list entry require IBlockView, and both get the
			// value 300.
			if ((HttpContext.Current.User as BXPrincipal).IsCanOperate("IBlockView"))
			{
				BXAdminMenuItem menuItem;
				// Localized titles are HTML-encoded before being placed in the menu.
				menuItem = new BXAdminMenuItem(
					"menu_iblock",
					HttpContext.Current.Server.HtmlEncode(GetMessage("Module.InfBlocks")),
					"/nordenex/admin/IBlockIndex.aspx",
					"global_menu_content",
					new string[] { },
					300)
					{
						Icon = "iblock_menu_icon_settings",
						PageIcon = "iblock_page_icon_settings",
						ModuleId = this.ModuleId
					};

				result.Add(menuItem);

				menuItem = new BXAdminMenuItem(
					"menu_iblock_tl",
					HttpContext.Current.Server.HtmlEncode(GetMessage("Module.ITypes")),
					"/nordenex/admin/IBlockTypeList.aspx",
					"menu_iblock",
					new string[] { "/nordenex/admin/IBlockTypeEdit.aspx" },
					300)
					{
						ModuleId = this.ModuleId
					};

				result.Add(menuItem);
			}

			return result;
		}
		#endregion

		#region Misc
		public static string GetMessage(string key)
		{
			return GetMessage(key, false);
		}
		/// <summary>
		/// A null or empty key throws. A missing or empty message returns the key itself, so
		/// callers always get text. With encode set, the result is HTML-encoded, including the
		/// fallback key.
		/// </summary>
		public static string GetMessage(string key, bool encode)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			string result = BXLoc.GetModuleMessage("iblock", key);

			if (string.IsNullOrEmpty(result))
				result = key;

			if (encode)
				result = HttpUtility.HtmlEncode(result);

			return result;
		}
		#endregion

		/// <summary>
		/// True only when use_visual_editor is Y in any case. The option defaults to N.
		/// </summary>
		public static bool UseVisualEditor()
		{
			return "Y".Equals(BXOptionManager.GetOptionString("iblock", "use_visual_editor", "N"), StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
