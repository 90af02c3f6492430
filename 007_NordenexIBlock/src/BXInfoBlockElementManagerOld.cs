/*
 * Reads, counts, creates, updates and deletes infoblock elements with hand-built SQL against the
 * element, section-link, section and infoblock tables. GetList and Count both pass the caller's
 * filter through MakeFilter, which splits it into element, section and infoblock conditions plus a
 * few flags. MakeSql then assembles those pieces, together with optional custom-property SQL, into
 * a single command, and GetList turns each row into an element through FillElementFromReader.
 * Create, Update and Delete each do their table work in one transaction, and only after commit do
 * they send notification commands and refresh or remove search content. The static field map is
 * shared by all of these paths and turns filter and sort keys into aliased columns.
 */
namespace Nordenex.IBlock
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Web;
	using System.Web.Caching;
	using System.Web.Security;
	using System.Reflection;
	using Nordenex.Security;
	using Nordenex.Modules;
	using Nordenex.Services;
	using Nordenex.Services.Text;
	using Nordenex.DataLayer;
	using Nordenex.DataTypes;
	using Nordenex.UI;

	/// <summary>
	/// Класс-менеджер элементов инфоблока. Использовать устарело. Используйте BXIBlockElementManager
	/// </summary>
    [Obsolete("use BXIBlockElement instead")]
	public class BXInfoBlockElementManagerOld
	{
		/// <summary>
		/// Maps lowercase filter and sort keys to aliased SQL columns and their types. MakeFilter
		/// lowercases every filter name before the lookup, so new keys must be added in lowercase.
		/// The aliases e, s, b and bs are only valid because MakeSql introduces exactly these
		/// aliases in the main query and in its section and infoblock subqueries.
		/// </summary>
		static Dictionary<string, BXFieldDescription> fields =
			new Dictionary<string, BXFieldDescription>();

		/// <summary>
		/// Runs once per application domain and fills the shared map. Dictionary.Add throws on a
		/// repeated key, so a duplicated entry here would make the type fail to initialize and
		/// every member of the class unusable.
		/// </summary>
		static BXInfoBlockElementManagerOld()
		{
			fields.Add("id", new BXFieldDescription("e.ID", System.Data.SqlDbType.Int));
			fields.Add("updatedate", new BXFieldDescription("e.UpdateDate", System.Data.SqlDbType.DateTime));
			fields.Add("createdate", new BXFieldDescription("e.CreateDate", System.Data.SqlDbType.DateTime));
			fields.Add("modifiedby", new BXFieldDescription("e.ModifiedBy", System.Data.SqlDbType.Int));
			fields.Add("createdby", new BXFieldDescription("e.CreatedBy", System.Data.SqlDbType.Int));
			fields.Add("iblockid", new BXFieldDescription("e.IBlockId", System.Data.SqlDbType.Int));
			fields.Add("active", new BXFieldDescription("e.Active", System.Data.SqlDbType.Char));
			fields.Add("activefromdate", new BXFieldDescription("e.ActiveFromDate", System.Data.SqlDbType.DateTime));
			fields.Add("activetodate", new BXFieldDescription("e.ActiveToDate", System.Data.SqlDbType.DateTime));
			fields.Add("sort", new BXFieldDescription("e.Sort", System.Data.SqlDbType.Int));
			fields.Add("name", new BXFieldDescription("e.Name", System.Data.SqlDbType.NVarChar));
			fields.Add("previewimageid", new BXFieldDescription("e.PreviewImageId", System.Data.SqlDbType.Int));
			fields.Add("previewtext", new BXFieldDescription("e.PreviewText", System.Data.SqlDbType.NVarChar));
			fields.Add("previewtexttype", new BXFieldDescription("e.PreviewTextType", System.Data.SqlDbType.Char));
			fields.Add("detailimageid", new BXFieldDescription("e.DetailImageId", System.Data.SqlDbType.Int));
			fields.Add("detailtext", new BXFieldDescription("e.DetailText", System.Data.SqlDbType.NVarChar));
			fields.Add("detailtexttype", new BXFieldDescription("e.DetailTextType", System.Data.SqlDbType.Char));
			fields.Add("xmlid", new BXFieldDescription("e.XmlId", System.Data.SqlDbType.VarChar));
			fields.Add("code", new BXFieldDescription("e.Code", System.Data.SqlDbType.VarChar));

			// Keys with the "section." prefix are not applied to the main query. MakeFilter routes
			// them into the section subquery, where s is the section being matched. The
			// "section.id" key with a null or zero value is handled separately and means "elements
			// in no section".
			fields.Add("section.id", new BXFieldDescription("s.ID", System.Data.SqlDbType.Int));
			fields.Add("section.sort", new BXFieldDescription("s.Sort", System.Data.SqlDbType.Int));
			fields.Add("section.active", new BXFieldDescription("s.Active", System.Data.SqlDbType.Char));
			fields.Add("section.activeglobal", new BXFieldDescription("s.ActiveGlobal", System.Data.SqlDbType.Char));
			fields.Add("section.name", new BXFieldDescription("s.Name", System.Data.SqlDbType.NVarChar));
			fields.Add("section.code", new BXFieldDescription("s.Code", System.Data.SqlDbType.VarChar));
			fields.Add("section.xmlid", new BXFieldDescription("s.XmlId", System.Data.SqlDbType.VarChar));

			// Keys with the "iblock." prefix go into the infoblock subquery in MakeSql.
			// "iblock.siteid" reads from bs, the site link table that subquery joins to b_IBlock,
			// so one infoblock bound to several sites can match on any of them.
			fields.Add("iblock.id", new BXFieldDescription("b.ID", System.Data.SqlDbType.Int));
			fields.Add("iblock.typeid", new BXFieldDescription("b.TypeId", System.Data.SqlDbType.Int));
			fields.Add("iblock.code", new BXFieldDescription("b.Code", System.Data.SqlDbType.VarChar));
			fields.Add("iblock.name", new BXFieldDescription("b.Name", System.Data.SqlDbType.NVarChar));
			fields.Add("iblock.active", new BXFieldDescription("b.Active", System.Data.SqlDbType.Char));
			fields.Add("iblock.sort", new BXFieldDescription("b.Sort", System.Data.SqlDbType.Int));
			fields.Add("iblock.xmlid", new BXFieldDescription("b.XmlId", System.Data.SqlDbType.VarChar));
			fields.Add("iblock.siteid", new BXFieldDescription("bs.SiteId", System.Data.SqlDbType.VarChar));
		}

		/// <summary>
		/// Заполняет BXInfoBlockElement информацией для соответствующей строки таблицы
		/// </summary>
		/// <param name="reader">Reader</param>
		/// <param name="loadProperties">Загружать ли значения пользовательских свойств?</param>
		static BXInfoBlockElementOld FillElementFromReader(BXSqlDataReader reader, bool loadProperties)
		{
			// Ordinals 0 to 18 follow the column list that GetList puts into its SELECT, one for
			// one. Reordering or inserting a column there without changing these reads would shift
			// every later value into the wrong field.
			int elementId = reader.GetInt32(0);
			DateTime updateDate = reader.ValueRaw<DateTime>(1);
			DateTime createDate = reader.ValueRaw<DateTime>(2);
			int modifiedBy = reader.ValueRaw<int>(3);
			int createdBy = reader.ValueRaw<int>(4);
			int iblockId = reader.ValueRaw<int>(5);
			string activeString = reader.ValueRaw<string>(6);
			DateTime activeFromDate = reader.ValueRaw<DateTime>(7);
			DateTime activeToDate = reader.ValueRaw<DateTime>(8);
			// An end date read back as DateTime.MinValue becomes DateTime.MaxValue, meaning "no
			// end date". This is the same convention that Create and Update reverse when they
			// write a MaxValue end date as NULL.
			if (activeToDate == DateTime.MinValue) activeToDate = DateTime.MaxValue;
			int sort = reader.ValueRaw<int>(9);
			string name = reader.ValueRaw<string>(10);
			int previewImageId = reader.ValueRaw<int>(11);
			string previewText = reader.ValueRaw<string>(12);
			string previewTextTypeString = reader.ValueRaw<string>(13);
			int detailImageId = reader.ValueRaw<int>(14);
			string detailText = reader.ValueRaw<string>(15);
			string detailTextTypeString = reader.ValueRaw<string>(16);
			string xmlId = reader.ValueRaw<string>(17);
			string code = reader.ValueRaw<string>(18);
			BXInfoBlockElementOld element;
			// Custom properties are read only when GetList actually selected property columns.
			// Otherwise the reader has no such columns and the element is built without a property
			// collection.
			if (loadProperties)
			{
				// Property values come from the same row, after the 19 fixed columns. They are
				// looked up under the entity name "IBlock_" plus the infoblock id, e.g. "IBlock_5"
				// for infoblock 5. This must be the same name GetList used to build the property
				// query.
				BXCustomPropertyCollection properties = BXCustomEntityManager.GetProperties(
					String.Format("IBlock_{0}", iblockId),
					elementId,
					reader);
				// The flag strings are decoded case-insensitively. "Y" or "y" means active and
				// anything else means inactive. "T" means plain text, while "H", null or any other
				// value falls back to Html.
				element = new BXInfoBlockElementOld(elementId, updateDate, createDate, modifiedBy, createdBy,
					iblockId, "Y".Equals(activeString, StringComparison.InvariantCultureIgnoreCase),
					activeFromDate, activeToDate, sort, name, previewImageId, previewText,
					("T".Equals(previewTextTypeString, StringComparison.InvariantCultureIgnoreCase)) ? BXTextType.Text : BXTextType.Html,
					detailImageId, detailText, ("T".Equals(detailTextTypeString, StringComparison.InvariantCultureIgnoreCase)) ?
					BXTextType.Text : BXTextType.Html, xmlId, code, properties);
			}
			else
			{
				element = new BXInfoBlockElementOld(elementId, updateDate, createDate, modifiedBy, createdBy,
					iblockId, "Y".Equals(activeString, StringComparison.InvariantCultureIgnoreCase),
					activeFromDate, activeToDate, sort, name, previewImageId, previewText,
					("T".Equals(previewTextTypeString, StringComparison.InvariantCultureIgnoreCase)) ? BXTextType.Text : BXTextType.Html,
					detailImageId, detailText, ("T".Equals(detailTextTypeString, StringComparison.InvariantCultureIgnoreCase)) ?
					BXTextType.Text : BXTextType.Html, xmlId, code);
			}
			// The element holds only plain values read from the row. The reader may move on to the
			// next row as soon as this returns.
			return element;
		}
	
		/// <summary>
		/// Возвращает коллекцию объектов BXInfoBlockElement, подчиняющихся фильтру
		/// </summary>
		/// <param name="filter">filter</param>
		/// <param name="sortOrder">sortOrder</param>
		/// <returns>коллекция объектов BXInfoBlockElement, подчиняющихся фильтру</returns>
		public static BXInfoBlockElementCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			// Convenience overload with no field list and no query parameters, so paging stays off
			// and only properties implied by the filter and sort are considered.
			return GetList(filter, sortOrder, null);
		}

		/// <summary>
		/// Возвращает коллекцию объектов BXInfoBlockElement, подчиняющихся фильтру
		/// </summary>
		/// <param name="filter">filter</param>
		/// <param name="sortOrder">sortOrder</param>
		/// <param name="fields">fields</param>
		/// <returns>коллекция объектов BXInfoBlockElement, подчиняющихся фильтру</returns>
		public static BXInfoBlockElementCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, string[] fields)
		{
			// Passes null query parameters, which the full overload replaces with a default
			// BXQueryParams instance.
			return GetList(filter, sortOrder, fields, null);
		}

		/// <summary>
		/// Возвращает коллекцию объектов BXInfoBlockElement, подчиняющихся фильтру
		/// </summary>
		/// <param name="filter">filter</param>
		/// <param name="sortOrder">sortOrder</param>
		/// <param name="fields">загружаемые поля</param>
		/// <returns>коллекция объектов BXInfoBlockElement, подчиняющихся фильтру</returns>
		public static BXInfoBlockElementCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, string[] fields,
			BXQueryParams queryParams)
		{
			// A missing query-parameter object is replaced with a default one, so the paging
			// checks below never dereference null.
			queryParams = queryParams ?? new BXQueryParams();

			// Elements are collected in the order the database returns them, which is the ORDER BY
			// built below. The collection is empty when nothing matches.
			BXInfoBlockElementCollectionOld elements = new BXInfoBlockElementCollectionOld();

			// The column order here defines the ordinals read in FillElementFromReader. Property
			// columns, when present, are appended after the last column, Code.
			string commandTextSelect = "e.ID, e.UpdateDate, e.CreateDate, e.ModifiedBy, e.CreatedBy, " +
				"e.IBlockId, e.Active, e.ActiveFromDate, e.ActiveToDate, e.Sort, e.Name, e.PreviewImageId, " +
				"e.PreviewText, e.PreviewTextType, e.DetailImageId, e.DetailText, e.DetailTextType, e.XmlId, e.Code";
			// These locals start empty or null. MakeFilter reassigns all of its out parameters,
			// while the property pieces change only when a property query is produced.
			string commandTextSelectProperties = "";
			string commandTextFrom = "b_IBlockElement e";
			string commandTextFromSection = "";
			string commandTextFromIBlock = "";
			string commandTextFromProperties = "";
			string commandTextWhere = "";
			string commandTextWhereSection = "";
			string commandTextWhereIBlock = "";
			string commandTextWherePropertyValues = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereSectionParam = null;
			SqlParameter[] commandTextWhereIBlockParam = null;
			SqlParameter[] commandTextWherePropertyValuesParam = null;
			string commandTextOrderBy = "";
			string commandTextOrderByProperties = "";
			bool includeSubSections = false;
			bool inRootSection = false;
			int iblockId = 0;

			// Builds the FROM, WHERE and parameter pieces for the element, section and infoblock
			// parts. It also reports whether sub-sections are included, whether only section-less
			// elements are wanted, and which single infoblock the filter pins.
			MakeFilter(filter, out commandTextFromSection, out commandTextFromIBlock, out commandTextFrom,
				out commandTextWhereSection, out commandTextWhereIBlock, out commandTextWhere,
				out commandTextWhereSectionParam, out commandTextWhereIBlockParam, out commandTextWhereParam,
				out includeSubSections, out inRootSection, out iblockId);

			int? topValues = null;
			// Paging is done in two steps. The query fetches the first start+count rows with TOP,
			// and the read loop below discards the first start of them. For example, start 20 and
			// count 10 give TOP (30), and rows 21 to 30 are returned.
			if (queryParams.AllowPaging)
			{
				topValues = queryParams.PagingStartIndex + queryParams.PagingRecordCount;

				// An ID ascending sort is added whenever paging is on, so that rows with equal
				// sort values come out in the same order on every page. The caller's sortOrder
				// object itself receives this key. A new one is created only when the caller
				// passed null.
				if (sortOrder == null) sortOrder = new BXOrderBy_old();
				if (!sortOrder.ContainsKey("ID")) sortOrder.Add("ID", "ASC");
			}
			// Translates the sort keys through the shared field map into an ORDER BY list.
			// Property sorting is added separately below.
			commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, BXInfoBlockElementManagerOld.fields);

			// Custom-property SQL is built only when the filter fixes one infoblock by equality,
			// because the property set depends on that infoblock. Without it, property filters and
			// property sorts in the arguments are not applied.
			if (iblockId > 0)
			{
				// The property query gets the same filter, sort and field list, so it can add its
				// own select columns, join, conditions and ordering for the property keys among
				// them.
				BXCustomPropertyQuery propertyQuery = BXCustomEntityManager.GetQuery(
					String.Format("IBlock_{0}", iblockId), filter, sortOrder, fields);
				if (propertyQuery != null)
				{
					commandTextSelectProperties = propertyQuery.Select;
					// The property tables are joined to the element row by element id, using the e
					// alias from the main FROM clause.
					commandTextFromProperties = propertyQuery.Join("e.ID");
					commandTextWherePropertyValues = propertyQuery.Where;
					commandTextWherePropertyValuesParam = propertyQuery.SqlParameters;
					commandTextOrderByProperties = propertyQuery.Order;
				}
			}

			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				// Writes the final SQL text and adds all parameters to this command. The values in
				// the commandTextWhere…Param arrays are added in the same order as their
				// conditions.
				MakeSql(qcmd, commandTextSelect, commandTextOrderBy, commandTextFrom, commandTextWhere,
					commandTextWhereParam, commandTextFromSection, commandTextWhereSection,
					commandTextWhereSectionParam, commandTextFromIBlock, commandTextWhereIBlock,
					commandTextWhereIBlockParam, commandTextSelectProperties,
					commandTextFromProperties,
					commandTextWherePropertyValues,
					commandTextWherePropertyValuesParam,
					commandTextOrderByProperties,
					inRootSection, includeSubSections, topValues
				);
				// Property columns are read only if the property query actually added select
				// columns. This keeps FillElementFromReader from reading ordinals past the end of
				// the row.
				bool loadProperties = commandTextSelectProperties.Length > 0;

				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					// Counts every row read, including skipped ones. With paging on, rows 1 to
					// PagingStartIndex are dropped, and the TOP limit in the SQL stops the reader
					// after the requested page.
					int countSkipped = 0;
					while (reader.Read())
					{
						countSkipped++;
						if (queryParams.AllowPaging && countSkipped <= queryParams.PagingStartIndex)
							continue;

						// Each remaining row becomes an element, with or without properties
						// depending on whether they were selected.
						elements.Add(FillElementFromReader(reader, loadProperties));
					}
				}
			}

			return elements;
		}

		/// <summary>
		/// Turns a form filter into separate SQL fragments and parameters for the element table,
		/// the section subquery and the infoblock subquery, plus three flags. All out values are
		/// assigned first, so callers get empty strings, null arrays and false or zero whenever the
		/// filter is null or matches nothing.
		/// </summary>
		private static void MakeFilter(BXFormFilter filter,
			out string commandTextFromSection, out string commandTextFromIBlock, out string commandTextFrom,
			out string commandTextWhereSection, out string commandTextWhereIBlock, out string commandTextWhere,
			out SqlParameter[] commandTextWhereSectionParam, out SqlParameter[] commandTextWhereIBlockParam,
			out SqlParameter[] commandTextWhereParam, out bool includeSubSections,
			out bool inRootSection, out int iblockId)
		{
			includeSubSections = false;
			inRootSection = false;
			iblockId = 0;
			commandTextFrom = "b_IBlockElement e";
			commandTextFromSection = "";
			commandTextFromIBlock = "";
			commandTextWhere = "";
			commandTextWhereSection = "";
			commandTextWhereIBlock = "";
			commandTextWhereParam = null;
			commandTextWhereSectionParam = null;
			commandTextWhereIBlockParam = null;

			#region Создаем запрос
			// These flags come from filter names that are not columns: "activedate" and
			// "checkpermissions". They change the WHERE clause without being mapped through the
			// field table.
			bool checkPermissions = false;
			bool checkActiveDates = false;
			int permissionCheckerId = 0;

			if (filter != null)
			{
				BXSqlFilterCollection filterCollection = new BXSqlFilterCollection();
				BXSqlFilterCollection sectionFilterCollection = new BXSqlFilterCollection();
				BXSqlFilterCollection iblockFilterCollection = new BXSqlFilterCollection();

				foreach (BXFormFilterItem filterItem in filter)
				{
					// Lowercasing here is what lets the lowercase keys in the field map match
					// names given in any case.
					string filterName = filterItem.filterName.ToLowerInvariant();

					// Only the presence of this name matters, not its value. It makes the section
					// subquery match elements in nested sections as well.
					if (!includeSubSections && filterName.Equals("section.includesubsections",
						StringComparison.InvariantCultureIgnoreCase))
						includeSubSections = true;

					// Only the presence of this name matters. It adds date-window conditions built
					// after the loop.
					if (!checkActiveDates && filterName.Equals("activedate",
						StringComparison.InvariantCultureIgnoreCase))
						checkActiveDates = true;

					// Only the first "checkpermissions" item is used. Its value names the user
					// whose rights are checked.
					if (!checkPermissions && filterName.Equals("checkpermissions",
						StringComparison.InvariantCultureIgnoreCase))
					{
						checkPermissions = true;
						// A value that parses as an integer is taken as the user id. Otherwise the
						// current request's user id is used, when that user is a BXIdentity and
						// authenticated.
						if (!Int32.TryParse(filterItem.filterValue.ToString(), out permissionCheckerId))
						{
							// When neither the value nor the current user yields an id,
							// permissionCheckerId stays 0 and the allowed list is requested for id
							// 0.
							if (HttpContext.Current.User.Identity is BXIdentity
								&& ((BXIdentity)HttpContext.Current.User.Identity).IsAuthenticated)
								permissionCheckerId = ((BXIdentity)HttpContext.Current.User.Identity).Id;
						}
					}

					// Only an equality filter on "iblockid" pins the infoblock used for property
					// SQL. The cast unboxes, so the value must be a boxed int. Filters with other
					// operators still constrain the rows through the field map below.
					if (filterName.Equals("iblockid", StringComparison.InvariantCultureIgnoreCase)
						&& filterItem.filterOperator == BXSqlFilterOperators.Equal)
						iblockId = (int)filterItem.filterValue;

					// Names missing from the field map, including the flag names above, add no
					// condition of their own.
					if (fields.ContainsKey(filterName))
					{
						// Each mapped filter goes to exactly one collection by its prefix:
						// section, infoblock, or the element table.
						if (filterName.StartsWith("section.", StringComparison.InvariantCultureIgnoreCase))
						{
							// A section id that is null or "0" means the root level. It sets a
							// flag instead of a condition, and MakeSql turns that flag into
							// "element has no section link".
							if (filterName.Equals("section.id", StringComparison.InvariantCultureIgnoreCase)
								&& (filterItem.filterValue == null
								|| "0".Equals(filterItem.filterValue.ToString(),
								StringComparison.InvariantCultureIgnoreCase)))
							{
								inRootSection = true;
							}
							else
							{
								// Section conditions use the s alias and are later put inside the
								// section subquery. They are not applied directly to the element
								// row.
								sectionFilterCollection.Add(new BXSqlFilter(fields[filterName].fieldName,
									filterItem.filterOperator,
									filterItem.filterValue,
									fields[filterName].fieldType));
								// Any extra join text attached to a field is collected per part,
								// so it lands in the FROM of the subquery or query that uses that
								// field.
								if (!String.IsNullOrEmpty(fields[filterName].fromString))
									commandTextFromSection += " " + fields[filterName].fromString;
							}
						}
						else if (filterName.StartsWith("iblock.", StringComparison.InvariantCultureIgnoreCase))
						{
							// Infoblock conditions use the b and bs aliases, which exist only in
							// the infoblock subquery built by MakeSql.
							iblockFilterCollection.Add(new BXSqlFilter(fields[filterName].fieldName,
								filterItem.filterOperator,
								filterItem.filterValue,
								fields[filterName].fieldType));
							if (!String.IsNullOrEmpty(fields[filterName].fromString))
								commandTextFromIBlock += " " + fields[filterName].fromString;
						}
						else
						{
							// Plain element fields are tested directly on the e alias in the main
							// WHERE clause.
							filterCollection.Add(new BXSqlFilter(fields[filterName].fieldName,
								filterItem.filterOperator,
								filterItem.filterValue,
								fields[filterName].fieldType));
							if (!String.IsNullOrEmpty(fields[filterName].fromString))
								commandTextFrom += " " + fields[filterName].fromString;
						}
					}
				}

				//активность по датам
				if (checkActiveDates)
				{
					BXSqlFilterOr fromOrFilter = new BXSqlFilterOr(
						new BXSqlFilter(fields["activefromdate"].fieldName, BXSqlFilterOperators.LessOrEqual,
							DateTime.Now, fields["activefromdate"].fieldType),
						new BXSqlFilter(fields["activefromdate"].fieldName, BXSqlFilterOperators.Equal,
							null, fields["activefromdate"].fieldType)
					);
					filterCollection.Add(fromOrFilter);

					BXSqlFilterOr toOrFilter = new BXSqlFilterOr(
						new BXSqlFilter(fields["activetodate"].fieldName, BXSqlFilterOperators.GreaterOrEqual,
							DateTime.Now, fields["activetodate"].fieldType),
						new BXSqlFilter(fields["activetodate"].fieldName, BXSqlFilterOperators.Equal,
							null, fields["activetodate"].fieldType)
					);
					filterCollection.Add(toOrFilter);
				}

				// Each collection is ANDed into its own condition string and parameter array.
				// MakeSql then places each part in its own position.
				BXSqlFilterAnd resultFilter = new BXSqlFilterAnd(filterCollection);
				commandTextWhere = resultFilter.FilterString;
				commandTextWhereParam = resultFilter.FilterParameter;

				resultFilter = new BXSqlFilterAnd(sectionFilterCollection);
				commandTextWhereSection = resultFilter.FilterString;
				commandTextWhereSectionParam = resultFilter.FilterParameter;

				resultFilter = new BXSqlFilterAnd(iblockFilterCollection);
				commandTextWhereIBlock = resultFilter.FilterString;
				commandTextWhereIBlockParam = resultFilter.FilterParameter;
			}

			// This runs even when the other filters produced nothing. It narrows the main
			// condition to the infoblocks the chosen user may access.
			if (checkPermissions)
			{
				bool allIBlocksAllowed = false;
				// The manager reports whether every infoblock is allowed. In that case no
				// restriction is added.
				int[] allowedIBlocksArray = BXInfoBlockManagerOld.GetAllowedIBlocksList(permissionCheckerId, out allIBlocksAllowed);
				if (!allIBlocksAllowed)
				{
					// Restricts rows to elements whose infoblock id is in the allowed list.
					BXSqlFilterIn iblockFilter = new BXSqlFilterIn("e.IBlockId", allowedIBlocksArray);
					string iblockFilterText = iblockFilter.FilterString;

					// Combines the permission test with any existing element condition. When the
					// IN filter yields no text, the condition 1 = 2 is used instead, so the query
					// returns no rows rather than ignoring the permission check.
					if (!String.IsNullOrEmpty(iblockFilterText)
						&& !String.IsNullOrEmpty(commandTextWhere))
						commandTextWhere = String.Format("({0}) AND ({1})", commandTextWhere, iblockFilterText);
					else if (!String.IsNullOrEmpty(iblockFilterText))
						commandTextWhere = "(" + iblockFilterText + ")";
					else if (!String.IsNullOrEmpty(commandTextWhere))
						commandTextWhere = "(" + commandTextWhere + ") AND (1 = 2)";
					else commandTextWhere = "(1 = 2)";
				}
			}
			#endregion

		}
		
		/// <summary>
		/// Builds SELECT [TOP (n)] columns[, property columns] FROM element table [property join],
		/// then adds the base, property, root-section, section and infoblock conditions in that
		/// order, and finally the ORDER BY. Each part chooses WHERE or AND by checking which
		/// earlier parts were written. A null or negative topValues drops TOP, because
		/// String.Format writes a null argument as an empty string.
		/// </summary>
		private static void MakeSql(BXSqlCommand qcmd,
			string commandTextSelect, string commandTextOrderBy, string commandTextFrom, string commandTextWhere,
			SqlParameter[] commandTextWhereParam,
			string commandTextFromSection, string commandTextWhereSection, SqlParameter[] commandTextWhereSectionParam,
			string commandTextFromIBlock, string commandTextWhereIBlock, SqlParameter[] commandTextWhereIBlockParam,
			string commandTextSelectProperties, string commandTextFromProperties, string commandTextWhereProperties,
			SqlParameter[] commandTextWherePropertiesParam, string commandTextOrderByProperties,
			bool inRootSection, bool includeSubSections, int? topValues)
		{
			// Формируем запрос
			string commandText = String.Format(@"SELECT {4}{0}{2} FROM {1}{3} ",
				commandTextSelect, commandTextFrom,
				(!String.IsNullOrEmpty(commandTextSelectProperties)) ?
				", " + commandTextSelectProperties : "",
				(!String.IsNullOrEmpty(commandTextFromProperties)) ?
				" " + commandTextFromProperties : "",
				(topValues.HasValue && topValues.Value >= 0) ?
				String.Format("TOP ({0}) ", topValues) : null
			);

			// Добавляем фильтр
			if (!String.IsNullOrEmpty(commandTextWhere))
			{
				// The base element condition comes first whenever it exists, so it always opens
				// the WHERE clause.
				commandText += "WHERE " + commandTextWhere + " ";
				foreach (SqlParameter param in commandTextWhereParam)
					qcmd.Parameters.Add(param);
			}

			// Property conditions from the custom-property query are attached after the base
			// condition, together with their own parameters.
			if (!String.IsNullOrEmpty(commandTextWhereProperties))
			{
				if (!String.IsNullOrEmpty(commandTextWhere))
					commandText += "AND ";
				else commandText += "WHERE ";

				commandText += commandTextWhereProperties + " ";

				foreach (SqlParameter param in commandTextWherePropertiesParam)
					qcmd.Parameters.Add(param);
			}

			if (inRootSection)
			{
				// The AND or WHERE choice here looks at the base and property conditions written
				// before this step.
				if (!String.IsNullOrEmpty(commandTextWhere)
					|| !String.IsNullOrEmpty(commandTextWhereProperties))
					commandText += "AND ";
				else commandText += "WHERE ";
				// Root-section mode keeps only elements that have no row at all in the
				// element-to-section link table.
				commandText += "(NOT EXISTS(SELECT 'x' FROM b_IBlockElementInSection se " +
					"WHERE e.ID = se.ElementId))";
			}

			// Section conditions are applied as a subquery on linked element ids. An element
			// linked to several sections matches if any one of them passes.
			if (!String.IsNullOrEmpty(commandTextWhereSection))
			{
				if (!String.IsNullOrEmpty(commandTextWhere)
					|| !String.IsNullOrEmpty(commandTextWhereProperties)
					|| inRootSection)
					commandText += "AND ";
				else commandText += "WHERE ";

				// With sub-sections included, s is the section matched by the filter and s1 is any
				// section of the same infoblock nested inside it by left and right margins.
				// Elements linked to s itself or to any descendant therefore match. For example,
				// with s at margins 2..9, a link to a section at 4..5 qualifies.
				if (includeSubSections)
				{
					commandText += String.Format("e.ID IN (SELECT se.ElementId " +
						"FROM b_IBlockElementInSection se " +
						"INNER JOIN b_IBlockSection s1 ON (se.SectionId = s1.ID) " +
						"INNER JOIN b_IBlockSection s ON (s1.IBlockId = s.IBlockId) {0} " +
						"WHERE s1.LeftMargin >= s.LeftMargin AND s1.RightMargin <= s.RightMargin " +
						"AND {1}) ",
						commandTextFromSection, commandTextWhereSection);
				}
				else
				{
					// Without sub-sections, only direct links to a section that satisfies the
					// section conditions count.
					commandText += String.Format("e.ID IN (SELECT se.ElementId " +
						"FROM b_IBlockElementInSection se INNER JOIN b_IBlockSection s " +
						"ON (se.SectionId = s.ID) {0} WHERE {1}) ",
						commandTextFromSection, commandTextWhereSection);
				}
				// Section parameters are added after the base, property and root-section
				// parameters, matching the order in which their conditions appear in the text.
				foreach (SqlParameter param in commandTextWhereSectionParam)
					qcmd.Parameters.Add(param);
			}

			if (!String.IsNullOrEmpty(commandTextWhereIBlock))
			{
				// This check looks at the base, section, property and root-section conditions,
				// so the choice of AND or WHERE follows whatever was already written.
				if (!String.IsNullOrEmpty(commandTextWhere)
					|| !String.IsNullOrEmpty(commandTextWhereSection)
					|| !String.IsNullOrEmpty(commandTextWhereProperties)
					|| inRootSection)
					commandText += "AND ";
				else commandText += "WHERE ";

				// Infoblock conditions are tested on b_IBlock joined to its site links. This is
				// why "iblock.siteid" can be filtered through the bs alias.
				commandText += String.Format("e.IBlockId IN (SELECT b.ID " +
					"FROM b_IBlock b INNER JOIN b_IBlockInSite bs " +
					"ON (b.ID = bs.IBlockId) {0} WHERE {1}) ",
					commandTextFromIBlock, commandTextWhereIBlock);
				foreach (SqlParameter param in commandTextWhereIBlockParam)
					qcmd.Parameters.Add(param);
			}

			// The regular ORDER BY comes first, and property ordering follows it. With both
			// present, the property keys only break ties in the regular sort.
			string orderString = String.Empty;
			if (!String.IsNullOrEmpty(commandTextOrderBy))
				orderString += "ORDER BY " + commandTextOrderBy + " ";

			if (!String.IsNullOrEmpty(commandTextOrderByProperties))
			{
				if (!String.IsNullOrEmpty(commandTextOrderBy))
					orderString += ", ";
				else orderString += "ORDER BY ";

				orderString += commandTextOrderByProperties;
			}

			commandText += orderString;

			// The finished text replaces any previous command text. The parameters have already
			// been added to qcmd above.
			qcmd.CommandText = commandText;
		}

		/// <summary>
		/// Counts elements matching the same filter rules as GetList, with no paging and no
		/// sorting.
		/// </summary>
		public static int Count(BXFormFilter filter)
		{
			int result = 0;

			#region Определение Where-условия
			// Selects only the element count, so no property columns are requested even when a
			// property query exists.
			string commandTextSelect = "COUNT(e.ID)";
			string commandTextFrom, commandTextFromSection, commandTextFromIBlock;
			string commandTextFromProperties = "";
			string commandTextWhere, commandTextWhereSection, commandTextWhereIBlock;
			string commandTextWherePropertyValues = "";
			SqlParameter[] commandTextWhereParam, commandTextWhereSectionParam, commandTextWhereIBlockParam;
			SqlParameter[] commandTextWherePropertyValuesParam = null;
			bool includeSubSections = false;
			bool inRootSection = false;
			int iblockId = 0;

			MakeFilter(filter, out commandTextFromSection, out commandTextFromIBlock, out commandTextFrom,
				out commandTextWhereSection, out commandTextWhereIBlock, out commandTextWhere,
				out commandTextWhereSectionParam, out commandTextWhereIBlockParam, out commandTextWhereParam,
				out includeSubSections, out inRootSection, out iblockId);

			// Property conditions are still joined in when the filter pins one infoblock, so
			// property filters narrow the count the same way they narrow GetList. Sort and field
			// list are passed as null.
			if (iblockId > 0)
			{
				BXCustomPropertyQuery propertyQuery = BXCustomEntityManager.GetQuery(
					String.Format("IBlock_{0}", iblockId), filter, null, null);
				if (propertyQuery != null)
				{
					commandTextFromProperties = propertyQuery.Join("e.ID");
					commandTextWherePropertyValues = propertyQuery.Where;
					commandTextWherePropertyValuesParam = propertyQuery.SqlParameters;
				}
			}
			#endregion

			#region Выполняем запрос
			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				// Null ORDER BY pieces and a null top value make MakeSql emit no TOP and no ORDER
				// BY clause.
				MakeSql(qcmd, commandTextSelect, null, commandTextFrom, commandTextWhere,
					commandTextWhereParam, commandTextFromSection, commandTextWhereSection,
					commandTextWhereSectionParam, commandTextFromIBlock, commandTextWhereIBlock,
					commandTextWhereIBlockParam, null,
					commandTextFromProperties,
					commandTextWherePropertyValues,
					commandTextWherePropertyValuesParam,
					null,
					inRootSection, includeSubSections, null
				);
				// Reads the scalar as a boxed int and unboxes it directly. COUNT returns an int
				// value here.
				result = (int)qcmd.ExecuteScalar();
			}
			#endregion

			return result;
		}

		/// <summary>
		/// Sends an element's name and plain-text body to the search indexer. The outcome is
		/// reported through the returned result instead of thrown: Skipped, Failed with the
		/// exception, or the initial Undefined when the command was sent. The optional cache maps
		/// infoblock ids to infoblocks across many calls.
		/// </summary>
		internal static BXCommandResult IndexContent(BXInfoBlockElementOld element,
			Dictionary<int, BXInfoBlockOld> iblockCache)
		{
			BXCommandResult commandResult = new BXCommandResult(BXCommandResultType.Undefined);

			try
			{
				BXInfoBlockOld iblock;
				// Infoblocks are loaded on a cache miss and stored only when both the infoblock
				// and the cache exist. A null cache means one lookup per call.
				if (iblockCache == null || !iblockCache.ContainsKey(element.IBlockId))
				{
					iblock = BXInfoBlockManagerOld.GetById(element.IBlockId);
					if (iblock != null && iblockCache != null)
						iblockCache[element.IBlockId] = iblock;
				}
				else iblock = iblockCache[element.IBlockId];

				// Elements of a missing infoblock, or of one with content indexing turned off, are
				// not sent to the indexer.
				if (iblock == null || !iblock.IndexContent)
				{
					commandResult.CommandResult = BXCommandResultType.Skipped;
					return commandResult;
				}

				// HTML text has script and style blocks removed, then remaining tags, and is then
				// HTML-decoded, so entities such as &amp; become plain characters in the index.
				// Plain-text content is used as it is.
				string previewTextNoHtml = element.PreviewTextRaw;
				if (element.PreviewTextType == BXTextType.Html)
				{
					previewTextNoHtml = BXStringUtility.StripOffScriptTag(previewTextNoHtml);
					previewTextNoHtml = BXStringUtility.StripOffStyleTag(previewTextNoHtml);
					previewTextNoHtml = BXStringUtility.StripOffSimpleTags(previewTextNoHtml);
					previewTextNoHtml = HttpUtility.HtmlDecode(previewTextNoHtml);
				}
				previewTextNoHtml = previewTextNoHtml.Trim();

				string detailTextNoHtml = element.DetailTextRaw;
				if (element.DetailTextType == BXTextType.Html)
				{
					detailTextNoHtml = BXStringUtility.StripOffScriptTag(detailTextNoHtml);
					detailTextNoHtml = BXStringUtility.StripOffStyleTag(detailTextNoHtml);
					detailTextNoHtml = BXStringUtility.StripOffSimpleTags(detailTextNoHtml);
					detailTextNoHtml = HttpUtility.HtmlDecode(detailTextNoHtml);
				}
				detailTextNoHtml = detailTextNoHtml.Trim();

				// The indexer is reached through a named command, and every parameter below is a
				// key/value pair it receives.
				BXCommand command = new BXCommand("Nordenex.Search.IndexContent");
				command.Parameters.Add("title", element.NameRaw);
				// The body is the preview text, then " ... ", then the detail text. The separator
				// is added only when both parts are non-empty. For example, "A" and "B" give "A
				// ... B", while "" and "B" give just "B".
				string _bodyText = previewTextNoHtml.Trim();
				if (!String.IsNullOrEmpty(detailTextNoHtml))
				{
					if (!String.IsNullOrEmpty(_bodyText))
						_bodyText += " ... ";
					_bodyText += detailTextNoHtml;
				}
				command.Parameters.Add("body", _bodyText);
				// The content date is the moment of indexing, not the element's update date.
				command.Parameters.Add("contentDate", DateTime.Now);
				command.Parameters.Add("moduleId", "iblock");
				command.Parameters.Add("itemGroup", element.IBlockId);
				command.Parameters.Add("itemId", element.ElementId);
				// The infoblock's sites and the element's active window are passed so the index
				// can apply the same site and date scope as the element.
				command.Parameters.Add("sites", iblock.Sites);
				command.Parameters.Add("dateFrom", element.ActiveFromDate);
				command.Parameters.Add("dateTo", element.ActiveToDate);

				// Read access is described as the IBlockRead operation on this infoblock, so
				// search results can be checked against the same permission as the element itself.
				BXParamsBag<object> operationPermission = new BXParamsBag<object>();
				operationPermission.Add("operationName", "IBlockRead");
				operationPermission.Add("moduleId", "iblock");
				operationPermission.Add("externalId", element.IBlockId);
				command.Parameters.Add("operationPermission", operationPermission);
				command.Send();
			}
			catch (Exception ex)
			{
				// Any exception from loading, text processing or sending is caught and returned as
				// Failed with its message, so a caller indexing many elements can continue.
				commandResult.CommandResult = BXCommandResultType.Failed;
				commandResult.Exception = ex;
				commandResult.Result = ex.Message;
			}

			return commandResult;
		}

		/// <summary>
		/// Создает новый элемент инфоблоке
		/// </summary>
		/// <param name="createdBy">Индентификатор пользователя, который создал элемент</param>
		/// <param name="iblockId">ID инфоблока</param>
		/// <param name="active">Элемент активен</param>
		/// <param name="activeFromDate">Элемент доступен с</param>
		/// <param name="activeToDate">Элемент доступен до</param>
		/// <param name="sort">Порядок сортировки</param>
		/// <param name="name">Название элемента</param>
		/// <param name="previewImageId">ID картинки анонса</param>
		/// <param name="previewText">Текст анонса</param>
		/// <param name="previewTextType">Тип текста анонса</param>
		/// <param name="detailImageId">ID детальной картинки</param>
		/// <param name="detailText">Детальный текст</param>
		/// <param name="detailTextType">Тип детального текста</param>
		/// <param name="xmlId">Внешний код элемента</param>
		/// <param name="code">Символьный код</param>
		/// <param name="sections">Разделы к которым должен принадлежать элемент</param>
		public static BXInfoBlockElementOld Create(
			int createdBy, int iblockId, bool active, DateTime activeFromDate,
			DateTime activeToDate, int sort, string name, int previewImageId,
			string previewText, BXTextType previewTextType, int detailImageId,
			string detailText, BXTextType detailTextType, string xmlId,
			string code, int[] sections)
		{
			// Inserts the element row and its section links in one transaction, then reads back
			// the new id. After commit it raises the create event, reloads the element and indexes
			// it. The name must be non-empty. Section ids are linked as given, once per entry in
			// the array.
			if (String.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
			int elementId = 0;
			BXSqlConnection sqlConnection = null;
			BXSqlTransaction sqlTransaction = null;
			try
			{
				// The connection and transaction are assigned inside the try, so the finally block
				// closes whatever was opened even when a later step throws.
				sqlConnection = new BXSqlConnection();
				sqlConnection.Open();
				sqlTransaction = sqlConnection.BeginTransaction();
				BXSqlCommand command = sqlConnection.CreateCommand();
				command.Connection = sqlConnection;
				command.Transaction = sqlTransaction;
				command.CommandType = CommandType.Text;
				// UpdateDate and CreateDate are not in the column list, so their values come from
				// the database side when the row is inserted.
				command.CommandText = @"INSERT INTO b_IBlockElement(ModifiedBy, CreatedBy, 
					IBlockId, Active, ActiveFromDate, ActiveToDate, Sort, Name, PreviewImageId, 
					PreviewText, PreviewTextType, DetailImageId, DetailText, DetailTextType, 
					XmlId, Code) VALUES(@ModifiedBy, @CreatedBy, 
					@IBlockId, @Active, @ActiveFromDate, @ActiveToDate, @Sort, @Name, @PreviewImageId, 
					@PreviewText, @PreviewTextType, @DetailImageId, @DetailText, @DetailTextType, 
					@XmlId, @Code)";
				// A new element has the same user as creator and last modifier.
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ModifiedBy",
					System.Data.SqlDbType.Int, createdBy));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@CreatedBy",
					System.Data.SqlDbType.Int, createdBy));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId",
					System.Data.SqlDbType.Int, iblockId));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active",
					System.Data.SqlDbType.Char, (active) ? "Y" : "N"));
				// DateTime.MinValue means "no start date" and is stored as NULL. The end-date
				// sentinel is DateTime.MaxValue instead, matching FillElementFromReader's mapping.
				if (activeFromDate == DateTime.MinValue)
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate",
					System.Data.SqlDbType.DateTime, null));
				else command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate",
					System.Data.SqlDbType.DateTime, activeFromDate));
				if (activeToDate == DateTime.MaxValue)
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate",
					System.Data.SqlDbType.DateTime, null));
				else command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate",
					System.Data.SqlDbType.DateTime, activeToDate));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort",
					System.Data.SqlDbType.Int, sort));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name",
					System.Data.SqlDbType.NVarChar, name));
				// Image ids of zero or below are stored as NULL, so 0 is the value to pass for "no
				// image".
				if (previewImageId <= 0) command.Parameters.Add(
					BXDatabaseHelper.CreateInputParam("@PreviewImageId", System.Data.SqlDbType.Int, null));
				else command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId",
					System.Data.SqlDbType.Int, previewImageId));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewText",
					System.Data.SqlDbType.NVarChar, previewText));
				// Text types are stored as a single character, "T" for plain text and "H" for
				// anything else. FillElementFromReader decodes them back.
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewTextType",
					System.Data.SqlDbType.Char, (previewTextType == BXTextType.Text) ? "T" : "H"));
				if (detailImageId <= 0) command.Parameters.Add(
					BXDatabaseHelper.CreateInputParam("@DetailImageId", System.Data.SqlDbType.Int, null));
				else command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId",
					System.Data.SqlDbType.Int, detailImageId));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailText",
					System.Data.SqlDbType.NVarChar, detailText));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailTextType",
					System.Data.SqlDbType.Char, (detailTextType == BXTextType.Text) ? "T" : "H"));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId",
					System.Data.SqlDbType.VarChar, xmlId));
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code",
					System.Data.SqlDbType.VarChar, code));
				command.ExecuteNonQuery();

				command = sqlConnection.CreateCommand();
				command.Connection = sqlConnection;
				command.Transaction = sqlTransaction;
				command.CommandType = CommandType.Text;
				// The new id is read inside the same transaction on the same connection, right
				// after the insert. SQL Server returns it as a decimal, which is then converted to
				// int.
				command.CommandText = "SELECT @@IDENTITY";
				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					if (reader.Read()) elementId = (int)reader.GetDecimal(0);
				}
				// Throwing here goes through the catch below, so the inserted row is rolled back
				// when no id was obtained.
				if (elementId <= 0) throw new Exception(BXIBlockModule.GetMessage("Element.CanNotCreate"));

				// A null sections array creates no links and leaves the element in no section.
				// Each id in the array gets its own insert.
				if (sections != null)
					foreach (int sectionId in sections)
					{
						command = sqlConnection.CreateCommand();
						command.Connection = sqlConnection;
						command.Transaction = sqlTransaction;
						command.CommandType = CommandType.Text;
						command.CommandText = "INSERT INTO b_IBlockElementInSection(SectionId, ElementId) " +
							"VALUES(@SectionId, @ElementId)";
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId",
							System.Data.SqlDbType.Int, sectionId));
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId",
							System.Data.SqlDbType.Int, elementId));
						command.ExecuteNonQuery();
					}
				// After this commit the element exists even if the event handling below throws.
				sqlTransaction.Commit();
			}
			catch
			{
				// Attempt to roll back the transaction.
				try
				{
					// Rollback failures are swallowed so that the original exception, not the
					// rollback error, reaches the caller.
					sqlTransaction.Rollback();
				}
				catch
				{
					// Do nothing here; transaction is not active.
				}
				// Throw the caught exception back up to the parent method.
				throw;
			}
			finally
			{
				if (sqlConnection != null)
				{
					sqlConnection.Close();
					sqlConnection = null;
				}
			}
			// This holds whenever the try block finished, since any failure there either threw or
			// rolled back and rethrew.
			if (elementId > 0)
			{
				List<string> eventExceptionMessages = new List<string>();
				// Handlers are notified only after the data is committed, so they can read the new
				// element from the database.
				BXCommand command = new BXCommand("Nordenex.IBlock.OnCreateElement");
				command.Parameters.Add("ElementId", elementId);
				command.Send();
				// Only Failed results are collected. If any handler failed, the caller gets a
				// BXEventException with all messages, and the element is neither reloaded nor
				// indexed, although it is already saved.
				foreach (KeyValuePair<string, BXCommandResult> commandResultPair
					in command.CommandResultDictionary)
				{
					if (commandResultPair.Value.CommandResult == BXCommandResultType.Failed)
						eventExceptionMessages.Add(commandResultPair.Value.Result.ToString());
				}
				// выбрасываем эксепшны, если были ошибки при выполнении события
				if (eventExceptionMessages.Count > 0)
					throw new BXEventException(eventExceptionMessages);

				// The element is reloaded through GetList, so the returned object carries the
				// dates set by the database.
				BXInfoBlockElementOld element = BXInfoBlockElementManagerOld.GetById(elementId);

				// The indexing result is not examined, so a search failure does not stop Create
				// from returning the element.
				IndexContent(element, null);

				return element;
			}
			else return null;
		}

		/// <summary>
		/// Возвращает объект BXInfoBlockElement по ID инфоблока
		/// </summary>
		/// <param name="elementId">ID загружаемой записи</param>
		/// <returns>найденный объект BXInfoBlockElement</returns>
		public static BXInfoBlockElementOld GetById(int elementId)
		{
			// Non-positive ids are rejected before any query, because ids come from the identity
			// value read back in Create.
			if (elementId <= 0) throw new ArgumentOutOfRangeException("elementId");

			BXInfoBlockElementOld result = null;
			// Uses an equality filter on "ID" with no sort and no paging. Since only the ID filter
			// is given, no property query is built, so the element is loaded without custom
			// properties.
			BXInfoBlockElementCollectionOld collection = BXInfoBlockElementManagerOld.GetList(
				new BXFormFilter(new BXFormFilterItem("ID", elementId, BXSqlFilterOperators.Equal)), null);
			// Returns null when no row has this id. At most one row can match, because ID is the
			// identity key that Create reads back.
			if (collection.Count > 0) result = collection[0];
			return result;
		}

		/// <summary>
		/// Обновляет элемент в БД из переданного объекта BXInfoBlockElement
		/// </summary>
		/// <param name="element">элемент с обновлёнными значениями полей</param>
		public static void Update(BXInfoBlockElementOld element)
		{
			// Both checks run before any event or SQL, so an invalid element changes nothing.
			if (element == null) throw new ArgumentNullException("element");
			if (String.IsNullOrEmpty(element.Name)) throw new ArgumentNullException("Name");

			List<string> eventExceptionMessages = new List<string>();
			// Before-update handlers may veto the change. A Cancel result from any of them stops
			// the update before the database is touched.
			BXCommand command = new BXCommand("Nordenex.IBlock.OnBeforeUpdateElement");
			command.Parameters.Add("ElementId", element.ElementId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> commandResultPair
				in command.CommandResultDictionary)
			{
				// Only Cancel results count here. Failed results from before-update handlers are
				// ignored.
				if (commandResultPair.Value.CommandResult == BXCommandResultType.Cancel)
					eventExceptionMessages.Add(commandResultPair.Value.Result.ToString());
			}
			// выбрасываем эксепшны, если события заблокировали обновление IBlock
			if (eventExceptionMessages.Count > 0)
				throw new BXEventException(eventExceptionMessages);

			// Same connection and transaction pattern as Create: the row update and the section
			// relinking commit or roll back together.
			BXSqlConnection sqlConnection = null;
			BXSqlTransaction sqlTransaction = null;
			try
			{
				sqlConnection = new BXSqlConnection();
				sqlConnection.Open();
				sqlTransaction = sqlConnection.BeginTransaction();
				BXSqlCommand sqlCommand = sqlConnection.CreateCommand();
				sqlCommand.Connection = sqlConnection;
				sqlCommand.Transaction = sqlTransaction;
				sqlCommand.CommandType = CommandType.Text;
				// CreateDate, CreatedBy and UpdateDate are not in the SET list, so this statement
				// leaves them as stored.
				sqlCommand.CommandText = @"UPDATE b_IBlockElement SET 
					ModifiedBy = @ModifiedBy, 
					IBlockId = @IBlockId, 
					Active = @Active, 
					ActiveFromDate = @ActiveFromDate, 
					ActiveToDate = @ActiveToDate, 
					Sort = @Sort, 
					Name = @Name, 
					PreviewImageId = @PreviewImageId, 
					PreviewText = @PreviewText, 
					PreviewTextType = @PreviewTextType, 
					DetailImageId = @DetailImageId, 
					DetailText = @DetailText, 
					DetailTextType = @DetailTextType, 
					XmlId = @XmlId, 
					Code = @Code 
					WHERE ID = @ElementId";
				// Raw property values are written back, and the same sentinel rules as in Create
				// apply to dates and image ids.
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ModifiedBy", SqlDbType.Int, element.ModifiedBy));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@CreatedBy", SqlDbType.Int, element.CreatedBy));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, element.IBlockId));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, element.Active ? "Y" : "N"));
				if (element.ActiveFromDate == DateTime.MinValue)
					sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate", SqlDbType.DateTime, null));
				else sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate", SqlDbType.DateTime, element.ActiveFromDate));
				if (element.ActiveToDate == DateTime.MaxValue)
					sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate", SqlDbType.DateTime, null));
				else sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate", SqlDbType.DateTime, element.ActiveToDate));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, element.Sort));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, element.NameRaw));
				if (element.PreviewImageId <= 0) sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId", SqlDbType.Int, null));
				else sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId", SqlDbType.Int, element.PreviewImageId));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewText", SqlDbType.NVarChar, element.PreviewTextRaw));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewTextType", SqlDbType.Char, element.PreviewTextType == BXTextType.Text ? "T" : "H"));
				if (element.DetailImageId <= 0) sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, null));
				else sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, element.DetailImageId));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailText", SqlDbType.NVarChar, element.DetailTextRaw));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailTextType", SqlDbType.Char, element.DetailTextType == BXTextType.Text ? "T" : "H"));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, element.XmlIdRaw));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, element.CodeRaw));
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, element.ElementId));
				sqlCommand.ExecuteNonQuery();

				// A null Sections value leaves the existing section links untouched. A non-null
				// value, even an empty one, replaces all links with exactly the listed sections.
				if (element.Sections != null)
				{
					// удаляем все привязки элемента к разделам
					sqlCommand = sqlConnection.CreateCommand();
					sqlCommand.Connection = sqlConnection;
					sqlCommand.Transaction = sqlTransaction;
					sqlCommand.CommandType = CommandType.Text;
					// All current links are removed first, so the inserts below cannot duplicate
					// links that already exist.
					sqlCommand.CommandText = "DELETE FROM b_IBlockElementInSection WHERE ElementId = @ElementId";
					sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId",
						SqlDbType.Int, element.ElementId));
					sqlCommand.ExecuteNonQuery();

					foreach (int sectionId in element.Sections)
					{
						sqlCommand = sqlConnection.CreateCommand();
						sqlCommand.Connection = sqlConnection;
						sqlCommand.Transaction = sqlTransaction;
						sqlCommand.CommandType = CommandType.Text;
						sqlCommand.CommandText = "INSERT INTO b_IBlockElementInSection(SectionId, ElementId) " +
							"VALUES(@SectionId, @ElementId)";
						sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId",
							SqlDbType.Int, sectionId));
						sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId",
							SqlDbType.Int, element.ElementId));
						sqlCommand.ExecuteNonQuery();
					}
				}
				// After this commit the changes stay in place even if indexing or the after-update
				// event reports errors.
				sqlTransaction.Commit();
			}
			catch
			{
				// Attempt to roll back the transaction.
				try
				{
					sqlTransaction.Rollback();
				}
				catch
				{
					// Do nothing here; transaction is not active.
				}
				// Throw the caught exception back up to the parent method.
				throw;
			}
			finally
			{
				if (sqlConnection != null)
				{
					sqlConnection.Close();
					sqlConnection = null;
				}
			}

			// The element is reindexed from the in-memory object, not from a fresh read, so its
			// current field values go to the index.
			IndexContent(element, null);

			// The message list is reused here and is empty at this point, because any veto above
			// had already thrown. Only Failed results from after-update handlers are collected.
			command = new BXCommand("Nordenex.IBlock.OnUpdateElement");
			command.Parameters.Add("ElementId", element.ElementId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> commandResultPair
				in command.CommandResultDictionary)
			{
				if (commandResultPair.Value.CommandResult == BXCommandResultType.Failed)
					eventExceptionMessages.Add(commandResultPair.Value.Result.ToString());
			}
			// выбрасываем эксепшны, если были ошибки при выполнении события
			if (eventExceptionMessages.Count > 0)
				throw new BXEventException(eventExceptionMessages);
		}


		/// <summary>
		/// Удаляет элемент инфоблока
		/// </summary>
		/// <param name="elementId">индентификатор элемента</param>
		/// <returns>результат операции</returns>
		public static bool Delete(int elementId)
		{
			// Deletes the element after before-delete handlers have had a chance to veto. It
			// removes its search entry and raises the after-delete event. It returns true when the
			// delete committed and otherwise throws, so false is never returned.
			if (elementId <= 0) throw new ArgumentOutOfRangeException("elementId");

			bool result = false;
			List<string> eventExceptionMessages = new List<string>();
			// A Cancel result from any handler stops the deletion before the database is changed.
			BXCommand command = new BXCommand("Nordenex.IBlock.OnBeforeDeleteElement");
			command.Parameters.Add("ElementId", elementId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> commandResultPair
				in command.CommandResultDictionary)
			{
				if (commandResultPair.Value.CommandResult == BXCommandResultType.Cancel)
					eventExceptionMessages.Add(commandResultPair.Value.Result.ToString());
			}
			// выбрасываем эксепшны, если события заблокировали обновление IBlock
			if (eventExceptionMessages.Count > 0)
				throw new BXEventException(eventExceptionMessages);

			BXSqlConnection sqlConnection = null;
			BXSqlTransaction sqlTransaction = null;
			try
			{
				sqlConnection = new BXSqlConnection();
				sqlConnection.Open();
				sqlTransaction = sqlConnection.BeginTransaction();
				BXSqlCommand command2 = sqlConnection.CreateCommand();
				command2.Connection = sqlConnection;
				command2.Transaction = sqlTransaction;
				command2.CommandType = CommandType.Text;
				// Section links are deleted before the element row, in the same transaction, so
				// either both go or neither does.
				command2.CommandText = "DELETE FROM b_IBlockElementInSection WHERE ElementId = @ElementId";
				command2.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId",
					SqlDbType.Int, elementId));
				command2.ExecuteNonQuery();

				command2 = sqlConnection.CreateCommand();
				command2.Connection = sqlConnection;
				command2.Transaction = sqlTransaction;
				command2.CommandType = CommandType.Text;
				command2.CommandText = "DELETE FROM b_IBlockElement WHERE ID = @ElementId";
				command2.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId",
					SqlDbType.Int, elementId));
				command2.ExecuteNonQuery();
				sqlTransaction.Commit();
				// This is set only after commit. Any earlier failure rolls back and rethrows, so
				// the method never reaches its return.
				result = true;
			}
			catch
			{
				// Attempt to roll back the transaction.
				try
				{
					sqlTransaction.Rollback();
				}
				catch
				{
					// Do nothing here; transaction is not active.
				}
				// Throw the caught exception back up to the parent method.
				throw;
			}
			finally
			{
				if (sqlConnection != null)
				{
					sqlConnection.Close();
					sqlConnection = null;
				}
			}

			// The search entry is removed by module and item id after the rows are gone. The
			// result of this command is not checked.
			BXCommand indexCommand = new BXCommand("Nordenex.Search.DeleteContent");
			indexCommand.AddP("moduleId", "iblock");
			indexCommand.AddP("itemId", elementId);
			indexCommand.Send();

			// Failed results from after-delete handlers raise a BXEventException even though the
			// element is already deleted.
			command = new BXCommand("Nordenex.IBlock.OnDeleteElement");
			command.Parameters.Add("ElementId", elementId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> commandResultPair
				in command.CommandResultDictionary)
			{
				if (commandResultPair.Value.CommandResult == BXCommandResultType.Failed)
					eventExceptionMessages.Add(commandResultPair.Value.Result.ToString());
			}
			// выбрасываем эксепшны, если были ошибки при выполнении события
			if (eventExceptionMessages.Count > 0)
				throw new BXEventException(eventExceptionMessages);
			return result;
		}

		/// <summary>
		/// Обработка события удаления пользователя из списка пользователей
		/// </summary>
		/// <param name="userId">Идентификатор пользователя, которого удаляют</param>
		internal static void OnDeleteUser(int userId)
		{
			// Clears references to a deleted user from element rows, so those rows no longer point
			// at that user id.
			if (userId <= 0) throw new ArgumentOutOfRangeException("userId");

			// Each column is updated by its own statement with no shared transaction. If the
			// second update fails, the first one stays applied.
			using (BXSqlCommand sqlCommand = new BXSqlCommand("UPDATE b_IBlockElement SET ModifiedBy = NULL WHERE ModifiedBy = @UserId"))
			{
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@UserId", System.Data.SqlDbType.Int, userId));
				sqlCommand.ExecuteNonQuery();
			}
			using (BXSqlCommand sqlCommand = new BXSqlCommand("UPDATE b_IBlockElement SET CreatedBy = NULL WHERE CreatedBy = @UserId"))
			{
				sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@UserId", System.Data.SqlDbType.Int, userId));
				sqlCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Converts each new-style element with ConvertToOldElement, keeping the order. A null item
		/// in the source becomes a null entry in the result.
		/// </summary>
		public static BXInfoBlockElementCollectionOld ConvertToOldElements(BXIBlockElementCollection source)
		{
			BXInfoBlockElementCollectionOld result = new BXInfoBlockElementCollectionOld();
			foreach (BXIBlockElement item in source)
			{
				result.Add(ConvertToOldElement(item));
			}
			return result;
		}

		/// <summary>
		/// Copies the plain fields one to one and attaches no custom properties. A null input
		/// returns null.
		/// </summary>
		public static BXInfoBlockElementOld ConvertToOldElement(BXIBlockElement item)
		{
			if (item != null)
				return new BXInfoBlockElementOld(item.Id, item.UpdateDate, item.CreateDate,
					item.ModifiedBy, item.CreatedBy,
					item.IBlockId, item.Active, item.ActiveFromDate, item.ActiveToDate, item.Sort, item.Name,
					item.PreviewImageId, item.PreviewText, item.PreviewTextType, item.DetailImageId,
					item.DetailText, item.DetailTextType, item.XmlId, item.Code);
			else return null;
		}
	}
}
