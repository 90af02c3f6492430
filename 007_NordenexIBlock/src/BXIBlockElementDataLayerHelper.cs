/*
 * Builds SQL text fragments that narrow queries for info block elements and their counts.
 * BuildCustomConditionsForList and BuildCustomConditionsForCount take condition strings keyed by
 * table and wrap them in an "ID IN (SELECT elm_... FROM ... WHERE ...)" subquery over the
 * element-section link table. That FROM text comes either from BuildFrom, which chains the join
 * descriptors the filter recorded, or, when the filter holds the IncludeParentSections item, from
 * a hand-built FROM that joins the section table twice and compares nested-set margins.
 * BuildCheckPermissionsCondition turns the current user's allowed info blocks into a parameterized
 * IBlockId condition. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Nordenex.IBlock
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Data.SqlClient;
	using Nordenex;
	using Nordenex.IBlock;
	using Nordenex.DataLayer;
	using Nordenex.Services.Text;
	using Nordenex.Security;

	/// <summary>
	/// <para>Содержит функционал по созданию условий для указания фильтра при запросе списка элементов инфоблоков и их количества.</para>
	/// <para xml:lang="en">It creates the condition string for the «where» statement when performing a SELECT query to obtain info block element list and item count.</para>
	/// </summary>
	/// <clsguid>D2A86610-5DE4-43C5-A6DC-51756EEB1A00</clsguid>
	internal class BXIBlockElementDataLayerHelper
	{
		/// <summary>
		/// Returns " OR " when the filter's combining logic is Or and " AND " for every other
		/// value. The padding spaces let the result go straight between two conditions.
		/// </summary>
		private static string GetCombiningString(IBXFilter filter)
		{
			if(filter == null) throw new ArgumentNullException("filter");

			return filter.GetFilterExpressionCombiningLogic() == BXFilterExpressionCombiningLogic.Or ? " OR " : " AND ";
		}


		/// <summary>
		/// Builds FROM/JOIN text from the BXFrom join descriptors that the filter stores under key,
		/// emitting each join only after its source table alias is already in the text. When
		/// nothing is stored under key, it returns a plain FROM over the scheme's fields table.
		/// </summary>
		private static string BuildFrom(string key, BXSchemeBase scheme, IBXFilter filter)
		{
			if(string.IsNullOrEmpty(key)) throw new ArgumentException("Is not defined!", "key");
			if(scheme == null) throw new ArgumentNullException("scheme");
			if(filter == null) throw new ArgumentNullException("filter");

			// Duplicates are dropped through List.Contains, so two descriptors that compare equal
			// produce one join.
			List<BXFrom> results = new List<BXFrom>();

			if(filter.FilterTables.ContainsKey(key))
			{
				foreach(BXFrom f in filter.FilterTables[key])
				{
					if(!results.Contains(f)) results.Add(f);
				}
			}

			StringBuilder res = new StringBuilder();

			// No recorded joins, so the query reads only the scheme's own table with its alias,
			// ending in a newline.
			if(results.Count <= 0)
			{
				res.AppendLine(String.Format("FROM {0} {1}", scheme.FieldsTable, scheme.FieldsTableAlias));
				return res.ToString();
			}


			// Holds "table.alias" strings for tables already placed in the text; a descriptor is
			// joined only once its source pair appears here.
			List<string> names = new List<string>();

			if(string.IsNullOrEmpty(key))
			{
				foreach(BXFrom f in results)
				{
					if(f.TableFrom.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
					{
						res.AppendLine(String.Format("FROM {0} {1}", f.TableFrom, f.TableAliasFrom));
						names.Add(String.Format("{0}.{1}", f.TableFrom, f.TableAliasFrom));
						break;
					}

				}

			}
			else
			{
				// The starting table is the first descriptor whose target is the scheme's fields
				// table, placed under that descriptor's target alias. If no descriptor matches,
				// names stays empty, the loop below emits nothing, and the result is an empty
				// string.
				foreach(BXFrom f in results)
				{
					if(f.TableTo.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
					{
						res.AppendLine(String.Format("FROM {0} {1}", f.TableTo, f.TableAliasTo));
						names.Add(String.Format("{0}.{1}", f.TableTo, f.TableAliasTo));
						break;
					}

				}
			}

			// Each pass emits every pending descriptor whose source is known and carries the rest
			// into the next pass. Passes stop when one emits nothing or nothing is pending, so
			// descriptors whose source never becomes known are left out. For example, with A
			// placed and descriptors B->C, A->B in that order, pass one emits A->B and keeps B->C.
			// Pass two emits B->C, and pass three emits nothing and ends the loop.
			bool allJoined = false;

			while(!allJoined && results.Count > 0)
			{
				allJoined = true;

				List<BXFrom> pendings = new List<BXFrom>();
				foreach(BXFrom f in results)
				{
					if(names.Contains(String.Format("{0}.{1}", f.TableFrom, f.TableAliasFrom)))
					{
						allJoined = false;
						// Produces " {JoinType} TableTo aliasTo ON (aliasFrom.FieldFrom =
						// aliasTo.FieldTo)". For example, source alias e, field ID, target alias
						// s, field ElementId gives "... s ON (e.ID = s.ElementId)". The ON clause
						// refers to the source by alias, so that alias must already exist in the
						// text.
						res.AppendLine(String.Format(" {5} {0} {1} ON ({4}.{2} = {1}.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom, f.JoinType));
						// Added inside the foreach, so later descriptors in the same pass can
						// already chain off this table.
						names.Add(String.Format("{0}.{1}", f.TableTo, f.TableAliasTo));
					}
					else
					{
						pendings.Add(f);
					}
				}

				results = pendings;
			}

			return res.ToString();

		}

		/// <summary>
		/// Checks the composite link-plus-element key first and the element-table key second; the
		/// first key found decides the shape of the output. It returns an empty string when the
		/// dictionary is null or empty or when neither key is present. The result ends with a space
		/// so it can be concatenated into a larger WHERE clause.
		/// </summary>
		public static string BuildCustomConditionsForList(IBXFilter filter, IDictionary<string, string> customCoditions)
		{
			if(filter == null) throw new ArgumentNullException("filter");

			if(customCoditions == null || customCoditions.Count == 0) return string.Empty;

			StringBuilder res = new StringBuilder();

			string combiningString = GetCombiningString(filter);

			// The composite key is the link table name, a dot, then the element table name. It
			// must match both the condition dictionary key and the FilterTables key used below.
			var joinedTable = BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable + "." + BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable;

			if(customCoditions.ContainsKey(joinedTable))
			{
				// Only the presence of the IncludeParentSections item is tested, not its value.
				// The section table then appears twice: alias+"1" for the element's own section
				// and the plain alias for sections in the same info block. The margin test keeps
				// pairs where the first lies inside the second, so with ancestor margins 2..9 and
				// child 4..5, 4 >= 2 and 5 <= 9 match.
				if(filter.SearchItem(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.IncludeParentSections) != null)
				{
					StringBuilder from = new StringBuilder();
					bool add = true;
					string sectionTableAlias = "";
					// FilterTables is indexed without a key check, so the filter must hold
					// descriptors under the composite key whenever the dictionary does. Only
					// descriptors whose source is the link table take part, and the first one
					// alone writes the FROM line, guarded by add.
					foreach(var f in filter.FilterTables[joinedTable])
					{
						if(f.TableFrom.Equals(BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if(add)
								from.AppendLine(String.Format("FROM {0} {1}", BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, f.TableAliasFrom));

							if(f.TableTo.Equals(BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								// The descriptor that targets the section table yields two joins:
								// the direct join under alias+"1", then a join to every section
								// sharing that IBlockId under the plain alias.
								from.AppendLine(String.Format("	INNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom));
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)", f.TableTo, f.TableAliasTo));

								// This alias feeds both the margin test and the SectionId rewrite
								// below.
								sectionTableAlias = f.TableAliasTo;
							}
							else
							{
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom));
							}

							add = false;
						}

					}

					string customConditionForSections = customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable) ? customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable] : string.Empty;
					// String.Replace is ordinal and case-sensitive. With section alias s, a
					// condition such as "elm_ibeis.SectionId IN (...)" becomes "s.ID IN (...)", so
					// the section filter is tested against the containing section rather than the
					// direct one.
					customConditionForSections = customConditionForSections.Replace("elm_ibeis.SectionId", string.Format("{0}.ID", sectionTableAlias));

					// Each extra condition is prefixed with " AND " only when it is non-empty, so
					// an empty one leaves just the margin test after WHERE.
					res.Append(String.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}{5}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						from.ToString(),
						String.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", sectionTableAlias),
						!string.IsNullOrEmpty(customCoditions[joinedTable]) ? " AND " + customCoditions[joinedTable] : string.Empty,
						!string.IsNullOrEmpty(customConditionForSections) ? " AND " + customConditionForSections : string.Empty

						)
					);
				}
				else
				{
					// Without IncludeParentSections, BuildFrom supplies the FROM text from the
					// recorded joins, starting at the descriptor that targets the link table.
					var customConditionForSections = customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable)
						? customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable]
						: string.Empty;

					// The composite-key condition sits directly after WHERE without an emptiness
					// check, and the element-table condition, when present, is added after it with
					// " AND ".
					res.Append(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						BuildFrom(joinedTable, BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields, filter),
						customCoditions[joinedTable],
						!string.IsNullOrEmpty(customConditionForSections) ? " AND " + customConditionForSections : string.Empty
						)
					);
				}


				return res.ToString();
			}
			else if(customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable))
			{
				if(filter.SearchItem(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.IncludeParentSections) != null)
				{
					StringBuilder from = new StringBuilder();
					bool add = true;
					string sectionTableAlias = "";

					// Descriptors here are keyed by, and must start from, the element table. The
					// FROM line names the link table under the descriptor's target alias, which
					// must therefore be the link table's alias.
					foreach(var f in filter.FilterTables[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable])
					{
						if(f.TableFrom.Equals(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if(add)
								from.AppendLine(String.Format("FROM {0} {1}", BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, f.TableAliasTo));

							if(f.TableTo.Equals(BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								// Uses the section scheme's own alias and the fixed columns
								// SectionId and ID rather than descriptor values. With link alias
								// l and section alias s this gives "INNER JOIN <section table> s1
								// ON (l.SectionId = s1.ID)".
								from.AppendLine(String.Format("	INNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})", BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTable, BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTableAlias, "SectionId", "ID", f.TableAliasTo));
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)", BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTable, BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTableAlias));

								sectionTableAlias = BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTableAlias;
							}
							else
							{
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom));
							}

							add = false;
						}

					}


					// Inside this branch the element-table key is known to exist, so the
					// dictionary value is always taken.
					var customConditionForSections = customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable) ? customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable] : "";
					customConditionForSections = customConditionForSections.Replace("elm_ibeis.SectionId", string.Format("{0}.ID", sectionTableAlias));



					// Only one optional extra condition here, the rewritten element-table
					// condition, after the margin test.
					res.Append(String.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						from.ToString(),
						String.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", sectionTableAlias),
						!string.IsNullOrEmpty(customConditionForSections) ? " AND " + customConditionForSections : ""
						)
					);


				}
				else
				{
					// The element-table condition is the whole WHERE clause. BuildFrom gets the
					// element-table key with the link scheme, so it starts at the descriptor that
					// targets the link table.
					res.Append(String.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						BuildFrom(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable, BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields, filter),
						customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable])
					);
				}

				return res.ToString();
			}

			return res.ToString();
		}



		/// <summary>
		/// Same key precedence and branch structure as BuildCustomConditionsForList, but lines are
		/// written with AppendLine, so the output ends with a newline. Its composite-key branch
		/// with IncludeParentSections appends only the composite-key condition after the margin
		/// test.
		/// </summary>
		public static string BuildCustomConditionsForCount(IBXFilter filter, IDictionary<string, string> customCoditions)
		{
			if(filter == null) throw new ArgumentNullException("filter");

			if(customCoditions == null || customCoditions.Count == 0) return string.Empty;


			StringBuilder res = new StringBuilder();

			string combiningString = GetCombiningString(filter);

			// Must produce the same composite key as in the list variant so that the same
			// dictionaries and filters apply.
			var joinedTable = BXEntity<BXIBlockElement.BXInfoBlockElementSection
					, BXIBlockElement.BXInfoBlockElementSectionCollection
					, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable + "."
				+ BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable;

			if(customCoditions.ContainsKey(joinedTable))
			{
				if(filter.SearchItem(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.IncludeParentSections) != null)
				{
					StringBuilder from = new StringBuilder();
					bool add = true;
					string sectionTableAlias = "";
					foreach(var f in filter.FilterTables[joinedTable])
					{
						if(f.TableFrom.Equals(BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if(add)
								from.AppendLine(String.Format("FROM {0} {1}", BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, f.TableAliasFrom));

							if(f.TableTo.Equals(BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								from.AppendLine(String.Format("	INNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom));
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)", f.TableTo, f.TableAliasTo));

								sectionTableAlias = f.TableAliasTo;
							}
							else
							{
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom));
							}


							add = false;
						}
					}


					// Unlike the list variant, this composite-key branch never adds the
					// element-table condition or its SectionId rewrite.
					res.AppendLine(String.Format("{0} IN (SELECT elm_{1}	{2} WHERE {3}{4}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						from.ToString(),
						String.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", sectionTableAlias),
						!string.IsNullOrEmpty(customCoditions[joinedTable]) ? " AND " + customCoditions[joinedTable] : ""
						)
					);
				}
				else
				{
					var customConditionForSections = customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable)
						? customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable]
						: string.Empty;

					// The composite-key condition again follows WHERE directly; the element-table
					// condition joins with " AND " only when non-empty.
					res.AppendLine(String.Format("{0} IN (SELECT elm_{1} {2}	WHERE {3}{4}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						BuildFrom(joinedTable, BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields, filter),
						customCoditions[joinedTable],
						!string.IsNullOrEmpty(customConditionForSections) ? " AND " + customConditionForSections : string.Empty)
					);
				}


				return res.ToString();
			}

			// A plain if behaves like else-if here because the composite-key branch always returns
			// first.
			if(customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable))
			{
				if(filter.SearchItem(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.IncludeParentSections) != null)
				{
					StringBuilder from = new StringBuilder();
					bool add = true;
					string sectionTableAlias = "";
					// As in the list variant, FilterTables must hold descriptors under the
					// element-table key whenever this condition is present.
					foreach(var f in filter.FilterTables[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable])
					{
						if(f.TableFrom.Equals(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if(add)
								from.AppendLine(String.Format("FROM {0} {1}", BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, f.TableAliasTo));

							if(f.TableTo.Equals(BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								from.AppendLine(String.Format("	INNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})", BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTable, BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTableAlias, "SectionId", "ID", f.TableAliasTo));
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)", BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTable, BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTableAlias));

								sectionTableAlias = BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>.Fields.FieldsTableAlias;
							}
							else
							{
								from.AppendLine(String.Format("	INNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})", f.TableTo, f.TableAliasTo, f.FieldFrom, f.FieldTo, f.TableAliasFrom));
							}


							add = false;
						}
					}

					var customConditionForSections = customCoditions.ContainsKey(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable)
						? customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable]
						: string.Empty;

					// Same ordinal rewrite of elm_ibeis.SectionId to the containing section's ID
					// column as in the list variant.
					customConditionForSections = customConditionForSections.Replace("elm_ibeis.SectionId", string.Format("{0}.ID", sectionTableAlias));


					res.AppendLine(String.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						from.ToString(),
						String.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", sectionTableAlias),
						!string.IsNullOrEmpty(customConditionForSections) ? " AND " + customConditionForSections : string.Empty
						)
					);


				}
				else
				{
					// The element-table condition alone forms the WHERE clause over the FROM text
					// built by BuildFrom.
					res.AppendLine(String.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}) ",
						BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.ID.QueryName,
						BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields.ElementId.QueryName,
						BuildFrom(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable, BXEntity<BXIBlockElement.BXInfoBlockElementSection, BXIBlockElement.BXInfoBlockElementSectionCollection, BXIBlockElement.BXInfoBlockElementSection.Scheme>.Fields, filter),
						customCoditions[BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.FieldsTable])
					);
				}

				return res.ToString();
			}

			// Neither key present: an empty string, so the caller adds no restriction.
			return res.ToString();
		}

		/// <summary>
		/// <para>Создает условия запроса для ограничения списка возвращаемых элементов в соответствии с правами пользователя на просмотр элементов инфоблоков</para>
		/// </summary>
		/// <param name="operation">
		/// <para>Операция, применяемая при получении значений фильтра</para>
		/// </param>
		/// <param name="value">
		/// <para>Значение для фильтра</para>
		/// </param>
		/// <returns>
		/// <para>Условие, ограничивающее запрос</para>
		/// </returns>
		public static KeyValuePair<string, SqlParameter[]> BuildCheckPermissionsCondition(BXSqlFilterOperators operation, object value)
		{
			// Both stay null when the user may access every info block, and the caller gets a pair
			// with a null condition.
			string condition = null;
			SqlParameter[] parameterCondition = null;

			int userId = 0;
			// Anonymous users keep id 0. The current identity is cast with "as" and dereferenced,
			// so it must be a BXIdentity.
			if((HttpContext.Current.User.Identity as BXIdentity).IsAuthenticated) userId = (HttpContext.Current.User.Identity as BXIdentity).Id;

			string[] operations = new[] { "IBlockRead" };
			// A string array in value replaces the default operation list; any other value,
			// including null, keeps "IBlockRead".
			if(value != null && value is string[]) operations = (string[])value;

			bool all;
			// Returns the ids of the info blocks the user may use for these operations and sets
			// all when no restriction applies.
			int[] allowedIBlocks = BXIBlock.GetAllowedIBlocksList(userId, operations, out all);

			if(!all)
			{
				if(allowedIBlocks.Length > 0)
				{
					// Builds an IBlockId "contained in" filter over the allowed ids and reuses its
					// generated SQL (stored under the empty key) together with its parameters.
					BXFilterItem internalFilter = new BXFilterItem(BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>.Fields.IBlockId, BXSqlFilterOperators.Contained, allowedIBlocks);
					condition = internalFilter.FilterString[string.Empty];
					parameterCondition = internalFilter.FilterParameter;
				}
				else
				{
					// The comparison is always false, so the query returns no elements when the
					// user has no allowed info block; no parameters are needed.
					condition = "1 = 2";
				}
			}

			return new KeyValuePair<string, SqlParameter[]>(condition, parameterCondition);
		}

	}
}
