/*
 * Reads, counts, creates, updates and deletes information block rows in the b_IBlock table,
 * together with their site links in b_IBlockInSite and filters on their type in b_IBlockType.
 * GetList and Count both pass a BXFormFilter to MakeFilter, which splits it into three WHERE
 * fragments (block, site, type) with their parameters. MakeSql then joins these into one SELECT,
 * with the site and type conditions as IN subqueries. The static fields map is shared by filtering
 * and ordering. Create and Update write inside one ADO.NET transaction and send BXCommand
 * notifications after it ends. Delete asks listeners first, removes the dependent data inside a
 * BXSqlTransaction, and then notifies search and listeners.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Configuration;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Управление информационными блоками.
	/// </summary>
	[Obsolete("use BXIBlock instead")]
	public class BXInfoBlockManagerOld
	{
		#region Формирование запроса

		/// <summary>
		/// Maps lower-case filter and sort keys to a column expression and SQL type. The aliases b,
		/// bs and t must match the aliases MakeSql writes into the main query and its two
		/// subqueries. The "site." and "type." key prefixes tell MakeFilter which subquery a
		/// condition belongs to.
		/// </summary>
		static Dictionary<string, BXFieldDescription> fields;

		/// <summary>
		/// Инициализирует все необходимые параметры.
		/// </summary>
		static BXInfoBlockManagerOld()
		{
			// Keys are added in lower case because MakeFilter lower-cases each filter name before
			// lookup, and this dictionary uses the default case-sensitive comparer. A mixed-case
			// key added here would never match.
			fields = new Dictionary<string, BXFieldDescription>();
			// Таблица b_IBlock
			fields.Add("id", new BXFieldDescription("b.ID", SqlDbType.Int));
			fields.Add("typeid", new BXFieldDescription("b.TypeId", SqlDbType.Int));
			fields.Add("updatedate", new BXFieldDescription("b.UpdateDate", SqlDbType.DateTime));
			fields.Add("createdate", new BXFieldDescription("b.CreateDate", SqlDbType.DateTime));
			fields.Add("code", new BXFieldDescription("b.Code", SqlDbType.VarChar));
			fields.Add("name", new BXFieldDescription("b.Name", SqlDbType.NVarChar));
			fields.Add("active", new BXFieldDescription("b.Active", SqlDbType.Char));
			fields.Add("sort", new BXFieldDescription("b.Sort", SqlDbType.Int));
			fields.Add("imageid", new BXFieldDescription("b.ImageId", SqlDbType.Int));
			fields.Add("description", new BXFieldDescription("b.Description", SqlDbType.NVarChar));
			fields.Add("descriptiontype", new BXFieldDescription("b.DescriptionType", SqlDbType.Char));
			fields.Add("xmlid", new BXFieldDescription("b.XmlId", SqlDbType.VarChar));
			fields.Add("sectionsname", new BXFieldDescription("b.SectionsName", SqlDbType.NVarChar));
			fields.Add("sectionname", new BXFieldDescription("b.SectionName", SqlDbType.NVarChar));
			fields.Add("elementsname", new BXFieldDescription("b.ElementsName", SqlDbType.NVarChar));
			fields.Add("elementname", new BXFieldDescription("b.ElementName", SqlDbType.NVarChar));
			fields.Add("indexcontent", new BXFieldDescription("b.IndexContent", SqlDbType.Char));
			// Таблица b_IBlockInSite
			fields.Add("site.id", new BXFieldDescription("bs.SiteId", SqlDbType.VarChar));
			// Таблица b_IBlockType
			fields.Add("type.name", new BXFieldDescription("t.Name", SqlDbType.VarChar));
			// These columns use alias t, which exists only inside the b_IBlockType subquery that
			// MakeSql builds. Filtering on them therefore works, but sorting on them through
			// GetOrderBy would refer to an alias that is absent from the outer query.
			fields.Add("type.havesections", new BXFieldDescription("t.HaveSections", SqlDbType.Char));
			fields.Add("type.sort", new BXFieldDescription("t.Sort", SqlDbType.Int));
		}

		#endregion

		#region Работа с записями

		/// <summary>
		/// Reads columns by ordinal, so their order must match commandTextSelect in GetList
		/// exactly. Flag columns are decoded case-insensitively: Active and IndexContent are true
		/// only for "Y", so "N" or null gives false. DescriptionType gives Text only for "T"; "H",
		/// null or any other value gives Html. These are the same letters Create and Update write.
		/// </summary>
		private static BXInfoBlockOld FillIBlockFromReader(BXSqlDataReader reader)
		{
			int iblockId = reader.GetInt32(0);
			int typeId = reader.GetInt32(1);
			DateTime updateDate = reader.ValueRaw<DateTime>(2);
			DateTime createDate = reader.ValueRaw<DateTime>(3);
			string code = reader.ValueRaw<string>(4);
			string name = reader.ValueRaw<string>(5);
			string activeValue = reader.ValueRaw<string>(6);
			int sort = reader.ValueRaw<int>(7);
			int imageId = reader.ValueRaw<int>(8);
			string description = reader.ValueRaw<string>(9);
			string descriptionTypeValue = reader.ValueRaw<string>(10);
			string xmlId = reader.ValueRaw<string>(11);
			string sectionsName = reader.ValueRaw<string>(12);
			string sectionName = reader.ValueRaw<string>(13);
			string elementsName = reader.ValueRaw<string>(14);
			string elementName = reader.ValueRaw<string>(15);
			string indexContentValue = reader.ValueRaw<string>(16);

			return new BXInfoBlockOld(iblockId, typeId, updateDate, createDate, code, name,
				String.Equals(activeValue, "Y", StringComparison.InvariantCultureIgnoreCase), sort, imageId, description,
				String.Equals(descriptionTypeValue, "T", StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html,
				xmlId, sectionsName, sectionName, elementsName, elementName,
				String.Equals(indexContentValue, "Y", StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Возвращает список инфоблоков, удовлетворяющих переданному фильтру.
		/// </summary>
		/// <param name="filter">Фильтр.</param>
		/// <returns>Коллекция инфоблоков.</returns>
		public static BXInfoBlockCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			// A row count of 0 makes MakeSql leave out the TOP clause, so every matching row is
			// returned.
			return GetList(filter, sortOrder, 0);
		}

		/// <summary>
		/// Возвращает список инфоблоков, удовлетворяющих переданному фильтру.
		/// </summary>
		/// <param name="filter">Фильтр.</param>
		/// <returns>Коллекция инфоблоков.</returns>
		public static BXInfoBlockCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
		{
			BXInfoBlockCollectionOld res = new BXInfoBlockCollectionOld();

			// The ordinals read in FillIBlockFromReader follow this column list. A column added or
			// moved here must be changed there too.
			string commandTextSelect = @"b.ID, b.TypeId, b.UpdateDate, b.CreateDate, b.Code, b.Name, b.Active, 	b.Sort, b.ImageId, b.Description, b.DescriptionType, b.XmlId, b.SectionsName, 	b.SectionName, b.ElementsName, b.ElementName, b.IndexContent";
			string commandTextFrom = "b_IBlock b";
			string commandTextWhere = "";

			string commandTextFromSite = "";
			string commandTextWhereSite = "";
			SqlParameter[] commandTextWhereSiteParam = null;

			string commandTextFromType = "";
			string commandTextWhereType = "";
			SqlParameter[] commandTextWhereTypeParam = null;

			SqlParameter[] commandTextWhereParam = null;

			string commandTextOrderBy = "";

			// MakeFilter assigns every out value, including FROM, so the initial values above are
			// always replaced.
			MakeFilter(filter, out commandTextFromSite, out commandTextFromType, out commandTextFrom,
				out commandTextWhereSite, out commandTextWhereType, out commandTextWhere,
				out commandTextWhereSiteParam, out commandTextWhereTypeParam, out commandTextWhereParam);

			// Sort keys are resolved through the same fields map as filter keys, so only keys that
			// map to an outer-query column sort correctly.
			commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, fields);

			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				MakeSql(qcmd, numberOfRows, commandTextSelect, commandTextOrderBy, commandTextFrom,
					commandTextWhere, commandTextWhereParam, commandTextFromSite, commandTextWhereSite,
					commandTextWhereSiteParam, commandTextFromType, commandTextWhereType, commandTextWhereTypeParam);

				// Each row becomes one BXInfoBlockOld in reading order. No match gives an empty
				// collection, not null.
				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					while (reader.Read())
						res.Add(FillIBlockFromReader(reader));
				}
			}

			return res;
		}

		/// <summary>
		/// Считает количество инфоблоков, удовлетворяющих переданному фильтру.
		/// </summary>
		/// <param name="filter">Фильтр.</param>
		/// <returns>Количество записей.</returns>
		public static int Count(BXFormFilter filter)
		{
			int res = 0;

			// The aggregate returns a single row. MakeFilter builds the same WHERE clause as
			// GetList, so the count matches the list for the same filter.
			string commandTextSelect = "COUNT(b.ID)";
			string commandTextFrom = "b_IBlock b";
			string commandTextWhere = "";

			string commandTextFromSite = "";
			string commandTextWhereSite = "";
			SqlParameter[] commandTextWhereSiteParam = null;

			string commandTextFromType = "";
			string commandTextWhereType = "";
			SqlParameter[] commandTextWhereTypeParam = null;

			SqlParameter[] commandTextWhereParam = null;

			MakeFilter(filter, out commandTextFromSite, out commandTextFromType, out commandTextFrom,
				out commandTextWhereSite, out commandTextWhereType, out commandTextWhere,
				out commandTextWhereSiteParam, out commandTextWhereTypeParam, out commandTextWhereParam);

			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				// Passing a null order and 0 rows leaves out both ORDER BY and TOP, which an
				// ungrouped COUNT does not need.
				MakeSql(qcmd, 0, commandTextSelect, null, commandTextFrom, commandTextWhere, commandTextWhereParam,
					commandTextFromSite, commandTextWhereSite, commandTextWhereSiteParam, commandTextFromType,
					commandTextWhereType, commandTextWhereTypeParam);

				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					// If no row is read, the result stays 0.
					if (reader.Read())
						res = reader.GetInt32(0);
				}
			}

			return res;
		}

		/// <summary>
		/// Формирует фрагменты SQL-запроса по фильтру.
		/// </summary>
		/// <param name="filter">Фильтр.</param>
		private static void MakeFilter(BXFormFilter filter,
			out string commandTextFromSite, out string commandTextFromType, out string commandTextFrom,
			out string commandTextWhereSite, out string commandTextWhereType, out string commandTextWhere,
			out SqlParameter[] commandTextWhereSiteParam, out SqlParameter[] commandTextWhereTypeParam, out SqlParameter[] commandTextWhereParam)
		{
			// Every out value is reset first, so a null filter produces the bare query over
			// b_IBlock. It also skips the permission check, because checkPermissions can only be
			// set while iterating a filter.
			commandTextFrom = "b_IBlock b";
			commandTextFromSite = "";
			commandTextFromType = "";
			commandTextWhere = "";
			commandTextWhereSite = "";
			commandTextWhereType = "";
			commandTextWhereParam = null;
			commandTextWhereSiteParam = null;
			commandTextWhereTypeParam = null;

			bool checkPermissions = false;
			string[] operationNames = null;

			if (filter != null)
			{
				BXSqlFilterCollection filterCollection = new BXSqlFilterCollection();
				BXSqlFilterCollection filterCollectionSite = new BXSqlFilterCollection();
				BXSqlFilterCollection filterCollectionType = new BXSqlFilterCollection();

				foreach (BXFormFilterItem el in filter)
				{
					// The name is lower-cased once, both for the case-sensitive fields lookup and
					// for the prefix tests below.
					string filterName = el.filterName.ToLowerInvariant();

					// Only the first "checkpermissions" item counts. Its value, when not null,
					// must be a string array of operation names, because it is cast directly. This
					// key is not in fields, so it adds no SQL condition of its own.
					if (!checkPermissions && filterName.Equals("checkpermissions", StringComparison.InvariantCultureIgnoreCase))
					{
						checkPermissions = true;
						if (el.filterValue != null)
							operationNames = (string[])el.filterValue;
					}

					// Filter names not in the fields map are ignored without error.
					if (fields.ContainsKey(filterName))
					{
						// A "site." condition is collected separately, because MakeSql places it
						// inside the b_IBlockInSite subquery, where alias bs is defined.
						if (filterName.StartsWith("site.", StringComparison.InvariantCultureIgnoreCase))
						{
							filterCollectionSite.Add(new BXSqlFilter(fields[filterName].fieldName, el.filterOperator, el.filterValue, fields[filterName].fieldType));

							// An optional join fragment from the field description is appended to
							// the FROM text of the query part the condition goes into.
							if (!String.IsNullOrEmpty(fields[filterName].fromString))
								commandTextFromSite = commandTextFromSite + " " + fields[filterName].fromString;
						}
						else if (filterName.StartsWith("type.", StringComparison.InvariantCultureIgnoreCase))
						{
							filterCollectionType.Add(new BXSqlFilter(fields[filterName].fieldName, el.filterOperator, el.filterValue, fields[filterName].fieldType));

							if (!String.IsNullOrEmpty(fields[filterName].fromString))
								commandTextFromType = commandTextFromType + " " + fields[filterName].fromString;
						}
						else
						{
							filterCollection.Add(new BXSqlFilter(fields[filterName].fieldName, el.filterOperator, el.filterValue, fields[filterName].fieldType));

							if (!String.IsNullOrEmpty(fields[filterName].fromString))
								commandTextFrom = commandTextFrom + " " + fields[filterName].fromString;
						}
					}
				}

				// Each collection is combined with AND on its own, giving a separate fragment and
				// parameter array. MakeSql adds a parameter array only when its fragment is
				// non-empty.
				BXSqlFilterAnd filterAnd = new BXSqlFilterAnd(filterCollection);
				commandTextWhere = filterAnd.FilterString;
				commandTextWhereParam = filterAnd.FilterParameter;
				filterAnd = new BXSqlFilterAnd(filterCollectionSite);
				commandTextWhereSite = filterAnd.FilterString;
				commandTextWhereSiteParam = filterAnd.FilterParameter;
				filterAnd = new BXSqlFilterAnd(filterCollectionType);
				commandTextWhereType = filterAnd.FilterString;
				commandTextWhereTypeParam = filterAnd.FilterParameter;

			}

			// The permission restriction is folded into the main block fragment as a condition on
			// b.ID, after the ordinary filters are built.
			if (checkPermissions)
			{
				bool allIBlocks = false;
				int userId = 0;
				// An anonymous request checks rights for user id 0. The identity is cast to
				// BXIdentity, so any other identity type fails here.
				if ((HttpContext.Current.User.Identity as BXIdentity).IsAuthenticated)
					userId = (HttpContext.Current.User.Identity as BXIdentity).Id;
				// When allIBlocks comes back true, the user may access every block, and no ID
				// restriction is added.
				int[] iblocksId = GetAllowedIBlocksList(userId, operationNames, out allIBlocks);
				if (!allIBlocks)
				{
					// Builds "b.ID IN (...)" from the allowed IDs.
					BXSqlFilterIn filterIn = new BXSqlFilterIn("b.ID", iblocksId);
					string commandTextWhereIn = filterIn.FilterString;
					// Four cases. Both fragments present: for example "b.Active = ..." with IDs 3
					// and 5 becomes "(b.Active = ...) AND (b.ID IN ...)". Only the IN fragment
					// present: it is used alone. An empty IN fragment with or without other
					// conditions: see below.
					if (!String.IsNullOrEmpty(commandTextWhereIn) && !String.IsNullOrEmpty(commandTextWhere))
					{
						commandTextWhere = "(" + commandTextWhere + ") AND (" + commandTextWhereIn + ")";
					}
					else if (!String.IsNullOrEmpty(commandTextWhereIn))
					{
						commandTextWhere = "(" + commandTextWhereIn + ")";
					}
					else if (!String.IsNullOrEmpty(commandTextWhere))
					{
						// "1 = 2" is always false. A user with no allowed blocks therefore gets an
						// empty list and a count of 0, instead of an unrestricted result.
						commandTextWhere = "(" + commandTextWhere + ") AND (1 = 2)";
					}
					else
					{
						commandTextWhere = "(1 = 2)";
					}
				}
			}
		}

		/// <summary>
		/// Формирует команду по имеющимся фрагментам.
		/// </summary>
		private static void MakeSql(
			BXSqlCommand qcmd,
			int numberOfRows,
			string commandTextSelect,
			string commandTextOrderBy,
			string commandTextFrom,
			string commandTextWhere,
			SqlParameter[] commandTextWhereParam,
			string commandTextFromSite,
			string commandTextWhereSite,
			SqlParameter[] commandTextWhereSiteParam,
			string commandTextFromType,
			string commandTextWhereType,
			SqlParameter[] commandTextWhereTypeParam)
		{
			// Формирование команды SQL

			qcmd.CommandText = String.Format("SELECT {0}{1} FROM {2} ",
				numberOfRows > 0 ? String.Format("TOP {0} ", numberOfRows) : "",
				commandTextSelect,
				commandTextFrom);

			// At this point the text reads, for example, "SELECT TOP 5 b.ID, ... FROM b_IBlock b "
			// for 5 rows. Each fragment ends with a space so the next clause can be appended
			// directly.
			if (!String.IsNullOrEmpty(commandTextWhere))
			{
				qcmd.CommandText = qcmd.CommandText + String.Format("WHERE {0} ",
					commandTextWhere);
				foreach (SqlParameter p in commandTextWhereParam)
					qcmd.Parameters.Add(p);
			}

			// Site conditions become a subquery on block IDs, for example "WHERE b.Active = ...
			// AND b.ID IN (SELECT bs.IBlockId FROM b_IBlockInSite bs WHERE bs.SiteId = ...) ".
			// This avoids a join that could repeat a block once per site. The connecting word is
			// AND only if a main condition was already written.
			if (!String.IsNullOrEmpty(commandTextWhereSite))
			{
				if (!String.IsNullOrEmpty(commandTextWhere))
					qcmd.CommandText = qcmd.CommandText + "AND ";
				else
					qcmd.CommandText = qcmd.CommandText + "WHERE ";
				qcmd.CommandText = qcmd.CommandText + String.Format(
					"b.ID IN (SELECT bs.IBlockId FROM b_IBlockInSite bs {0} WHERE {1}) ",
					commandTextFromSite, commandTextWhereSite);
				foreach (SqlParameter p in commandTextWhereSiteParam)
					qcmd.Parameters.Add(p);
			}

			// Type conditions become a subquery on b.TypeId. The connecting word is AND when
			// either earlier fragment was written, and WHERE otherwise.
			if (!String.IsNullOrEmpty(commandTextWhereType))
			{
				if (!String.IsNullOrEmpty(commandTextWhere) || !String.IsNullOrEmpty(commandTextWhereSite))
					qcmd.CommandText = qcmd.CommandText + "AND ";
				else
					qcmd.CommandText = qcmd.CommandText + "WHERE ";
				qcmd.CommandText = qcmd.CommandText + String.Format(
					"b.TypeId IN (SELECT t.ID FROM b_IBlockType t {0} WHERE {1}) ",
					commandTextFromType, commandTextWhereType);
				foreach (SqlParameter p in commandTextWhereTypeParam)
					qcmd.Parameters.Add(p);
			}

			// ORDER BY is appended last, after all WHERE parts, as SQL syntax requires.
			if (!String.IsNullOrEmpty(commandTextOrderBy))
				qcmd.CommandText = qcmd.CommandText + String.Format("ORDER BY {0} ", commandTextOrderBy);
		}

		/// <summary>
		/// Возвращает инфоблок по переданному Id.
		/// </summary>
		/// <param name="iblockId">Id.</param>
		/// <returns>Инфоблок.</returns>
		public static BXInfoBlockOld GetById(int iblockId)
		{
			// Non-positive IDs are rejected before any query is run.
			if (iblockId <= 0)
				throw new ArgumentOutOfRangeException("iblockId");

			// The key "ID" is lower-cased in MakeFilter to "id", giving an equality test on b.ID.
			// No permission filter is applied.
			BXInfoBlockCollectionOld iblocks = GetList(
				new BXFormFilter(new BXFormFilterItem("ID", iblockId, BXSqlFilterOperators.Equal)), null);

			// Returns null when no block has this ID.
			if (iblocks.Count > 0)
				return iblocks[0];
			else
				return null;
		}

		/// <summary>
		/// Создает новый инфоблок.
		/// </summary>
		/// <param name="typeId">Id типа.</param>
		/// <param name="code">Код типа для кода в URL.</param>
		/// <param name="name">Наименование.</param>
		/// <param name="active">Активность (Y|N).</param>
		/// <param name="sort">Сортировка.</param>
		/// <param name="imageId">Id картинки для детальной информациии (справочно).</param>
		/// <param name="description">Описание.</param>
		/// <param name="descriptionType">Тип описания (текст|html).</param>
		/// <param name="xmlId">Внешний код.</param>
		/// <param name="sectionsName">Название заголовка SectionsName.</param>
		/// <param name="sectionName">Название заголовка SectionName.</param>
		/// <param name="elementsName">Название заголовка ElementsName.</param>
		/// <param name="elementName">Название заголовка ElementName.</param>
		/// <param name="indexContent">Индексируется ли контент.</param>
		/// <param name="sites">Список сайтов.</param>
		/// <returns>Инфоблок.</returns>
		public static BXInfoBlockOld Create(
			int typeId,
			string code,
			string name,
			bool active,
			int sort,
			int imageId,
			string description,
			BXTextType descriptionType,
			string xmlId,
			string sectionsName,
			string sectionName,
			string elementsName,
			string elementName,
			bool indexContent,
			string[] sites)
		{
			// Only name and typeId are validated here. Other values go to the insert as given.
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			if (typeId <= 0)
				throw new ArgumentOutOfRangeException("typeId");

			int iblockId = 0;

			SqlConnection cnn = null;
			SqlTransaction trn = null;

			try
			{
				// A dedicated connection and transaction are shared by every command below, so the
				// block row and all its site links either commit together or roll back together.
				cnn = new SqlConnection(BXServices.ConnectionString);
				cnn.Open();
				trn = cnn.BeginTransaction();

				SqlCommand cmd = new SqlCommand();
				cmd.Connection = cnn;
				cmd.Transaction = trn;
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = 
					"INSERT INTO b_IBlock(TypeId, Code, Name, Active, " +
					"	Sort, ImageId, Description, DescriptionType, XmlId, SectionsName, " +
					"	SectionName, ElementsName, ElementName, IndexContent) VALUES(@TypeId, @Code, @Name, @Active, " +
					"	@Sort, @ImageId, @Description, @DescriptionType, @XmlId, @SectionsName, " +
					"	@SectionName, @ElementsName, @ElementName, @IndexContent)";
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, code));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, name));
				// Booleans are stored as "Y"/"N" and the description type as "T"/"H", the letters
				// FillIBlockFromReader decodes.
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, active ? "Y" : "N"));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, sort));
				// A non-positive imageId is passed as null, so no image number is stored.
				if (imageId <= 0)
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, null));
				else
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, imageId));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Description", SqlDbType.NVarChar, description));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DescriptionType", SqlDbType.Char, (descriptionType == BXTextType.Text) ? "T" : "H"));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, xmlId));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionsName", SqlDbType.NVarChar, sectionsName));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, sectionName));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementsName", SqlDbType.NVarChar, elementsName));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, elementName));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IndexContent", SqlDbType.Char, indexContent ? "Y" : "N"));
				cmd.ExecuteNonQuery();

				SqlCommand cmdGetId = new SqlCommand();
				cmdGetId.Connection = cnn;
				cmdGetId.Transaction = trn;
				cmdGetId.CommandType = CommandType.Text;
				// @@IDENTITY is the last identity value made in this session. SQL Server returns
				// it as numeric, which is why it is read with GetDecimal and then cast to int.
				cmdGetId.CommandText = "SELECT @@IDENTITY";
				using (SqlDataReader reader = cmdGetId.ExecuteReader())
				{
					if (reader.Read())
						iblockId = (int)reader.GetDecimal(0);
				}
				// A missing ID throws. The catch block then rolls back the insert.
				if (iblockId <= 0)
					throw new Exception(BXIBlockModule.GetMessage("IBlock.CanNotCreate"));

				// A null sites array creates a block with no site links. Otherwise, each entry
				// adds one b_IBlockInSite row.
				if (sites != null)
				{
					foreach (string s in sites)
					{
						SqlCommand cmdSite = new SqlCommand();
						cmdSite.Connection = cnn;
						cmdSite.Transaction = trn;
						cmdSite.CommandType = CommandType.Text;
						cmdSite.CommandText = "INSERT INTO b_IBlockInSite(IBlockId, SiteId) VALUES(@IBlockId, @SiteId)";
						cmdSite.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
						cmdSite.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SiteId", SqlDbType.VarChar, s));
						cmdSite.ExecuteNonQuery();
					}
				}

				// Committing here makes the row visible before the notification below is sent.
				trn.Commit();
			}
			catch
			{
				// A rollback error is swallowed so that the bare throw rethrows the original
				// exception with its stack trace.
				try
				{
					trn.Rollback();
				}
				catch { }
				throw;
			}
			finally
			{
				// Runs on both success and failure, closing the connection opened above.
				if (cnn != null)
				{
					cnn.Close();
					cnn = null;
				}
			}

			// Notification happens after the commit and outside the transaction. A listener
			// reporting Fail raises BXEventException, but the block stays created.
			if (iblockId > 0)
			{
				List<string> eventErrors = new List<string>();

				BXCommand command = new BXCommand("Nordenex.IBlock.OnCreateIBlock");
				command.Parameters.Add("IBlockId", iblockId);
				command.Send();

				// Only Fail results are collected. Other result types are ignored.
				foreach (KeyValuePair<string, BXCommandResult> commandResult in command.CommandResultDictionary)
					if (commandResult.Value.CommandResult == BXCommandResultType.Fail)
						eventErrors.Add(commandResult.Value.Result.ToString());

				if (eventErrors.Count > 0)
					throw new BXEventException(eventErrors);

				// The block is re-read so the caller gets the stored row rather than the input
				// arguments.
				return GetById(iblockId);
			}
			else
				return null;
		}

		/// <summary>
		/// Обновляет инфоблок.
		/// </summary>
		/// <param name="iblock">Инфоблок.</param>
		public static void Update(BXInfoBlockOld iblock)
		{
			// The same name and type checks as Create, plus a null check on the object.
			if (iblock == null)
				throw new ArgumentNullException("iblock");
			if (String.IsNullOrEmpty(iblock.Name))
				throw new ArgumentNullException("Name");
			if (iblock.TypeId <= 0)
				throw new ArgumentOutOfRangeException("TypeId");

			SqlConnection cnn = null;
			SqlTransaction trn = null;

			// origIndexContent holds the new flag. indexContent is later replaced with the value
			// stored before the update, so the two can be compared after commit.
			bool origIndexContent = iblock.IndexContent;
			bool indexContent = origIndexContent;

			try
			{
				cnn = new SqlConnection(BXServices.ConnectionString);
				cnn.Open();
				trn = cnn.BeginTransaction();

				SqlCommand cmd = new SqlCommand();
				cmd.Connection = cnn;
				cmd.Transaction = trn;
				cmd.CommandType = CommandType.Text;
				// The table variable captures the row's IndexContent before the update through
				// OUTPUT DELETED, and the final SELECT returns it as the scalar result.
				cmd.CommandText =
					"DECLARE @oldIndexContent table(indexContent char) " +
					"UPDATE b_IBlock SET " +
					"	TypeId = @TypeId, " +
					"	Code = @Code, " +
					"	Name = @Name, " +
					"	Active = @Active, " +
					"	Sort = @Sort, " +
					"	ImageId = @ImageId, " +
					"	Description = @Description, " +
					"	DescriptionType = @DescriptionType, " +
					"	XmlId = @XmlId, " +
					"	SectionsName = @SectionsName, " +
					"	SectionName = @SectionName, " +
					"	ElementsName = @ElementsName, " +
					"	ElementName = @ElementName, " +
					"	IndexContent = @IndexContent " +
					"OUTPUT DELETED.IndexContent INTO @oldIndexContent " +
					"WHERE ID = @IBlockId " +
					"SELECT indexContent FROM @oldIndexContent";
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, iblock.TypeId));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, iblock.CodeRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, iblock.NameRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, iblock.Active ? "Y" : "N"));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, iblock.Sort));
				if (iblock.ImageId <= 0)
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, null));
				else
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, iblock.ImageId));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Description", SqlDbType.NVarChar, iblock.DescriptionRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DescriptionType", SqlDbType.Char, (iblock.DescriptionType == BXTextType.Text) ? "T" : "H"));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, iblock.XmlIdRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionsName", SqlDbType.NVarChar, iblock.SectionsNameRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, iblock.SectionNameRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementsName", SqlDbType.NVarChar, iblock.ElementsNameRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, iblock.ElementNameRaw));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IndexContent", SqlDbType.Char, iblock.IndexContent ? "Y" : "N"));
				cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblock.IBlockId));
				// A null result means no row had this ID, so indexContent keeps the new value and
				// no search cleanup follows. For example, stored "Y" and new false gives
				// indexContent true and origIndexContent false, which sends DeleteContent after
				// commit.
				string oldIndexContentValue = cmd.ExecuteScalar() as string;
				if (oldIndexContentValue != null)
					indexContent = "Y".Equals(oldIndexContentValue, StringComparison.InvariantCultureIgnoreCase);

				// A null Sites list leaves the existing links unchanged. A non-null list, even an
				// empty one, replaces all of them: every link is deleted, then each entry is
				// inserted.
				if (iblock.Sites != null)
				{
					SqlCommand cmdDel = new SqlCommand();
					cmdDel.Connection = cnn;
					cmdDel.Transaction = trn;
					cmdDel.CommandType = CommandType.Text;
					cmdDel.CommandText = "DELETE FROM b_IBlockInSite WHERE IBlockId = @IBlockId";
					cmdDel.Parameters.Add(new SqlParameter("@IBlockId", SqlDbType.Int));
					cmdDel.Parameters["@IBlockId"].Value = iblock.IBlockId;
					cmdDel.ExecuteNonQuery();

					foreach (string s in iblock.Sites)
					{
						SqlCommand cmdSite = new SqlCommand();
						cmdSite.Connection = cnn;
						cmdSite.Transaction = trn;
						cmdSite.CommandType = CommandType.Text;
						cmdSite.CommandText = "INSERT INTO b_IBlockInSite(IBlockId, SiteId) VALUES(@IBlockId, @SiteId)";
						cmdSite.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblock.IBlockId));
						cmdSite.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SiteId", SqlDbType.VarChar, s));
						cmdSite.ExecuteNonQuery();
					}
				}

				// Block fields and site links commit together.
				trn.Commit();
			}
			catch
			{
				// As in Create, a rollback failure is hidden so the original error is rethrown.
				try
				{
					trn.Rollback();
				}
				catch { }
				throw;
			}
			finally
			{
				// The connection is closed whether the update succeeded or failed.
				if (cnn != null)
				{
					cnn.Close();
					cnn = null;
				}
			}

			// изменилось состояние индексации контента
			// элементы индексируются всегда, даже если установлен запрет на индексацию инфоблока (чтобы можно было индексировать только разделы)
			// значит, изменение запрета может привести к тому, что у найденных элементов вручную выставлен запрет на индексацию
			// удаляем контент старых элементов и добавим заново при переиндексации элементов
			if (indexContent != origIndexContent && origIndexContent == false)
				new BXCommand("Nordenex.Search.DeleteContent").AddP("moduleId", "iblock").AddP("itemGroup", iblock.IBlockId).Send();
		}

		/// <summary>
		/// Builds a one-entry lookup from block ID to block and passes it to IndexContent for every
		/// element of this block, so each element is indexed with this block's settings.
		/// </summary>
		internal static void IndexIBlock(BXInfoBlockOld iblock)
		{
			// Keyed by IBlockId. A block object whose ID is already in use here would make Add
			// throw, but the dictionary starts empty.
			Dictionary<int, BXInfoBlockOld> iblockList = new Dictionary<int, BXInfoBlockOld>();
			iblockList.Add(iblock.IBlockId, iblock);

			// Elements are selected by the "iblock.id" filter key of the element manager, with no
			// sort order.
			BXInfoBlockElementCollectionOld iblockElements = BXInfoBlockElementManagerOld.GetList(
				new BXFormFilter(new BXFormFilterItem("iblock.id", iblock.IBlockId, BXSqlFilterOperators.Equal)), null);

			foreach (BXInfoBlockElementOld iblockElement in iblockElements)
				BXInfoBlockElementManagerOld.IndexContent(iblockElement, iblockList);
		}

		/// <summary>
		/// Удаляет информационный блок.
		/// </summary>
		/// <param name="iblockId">Id инфоблока.</param>
		/// <returns>Результат удаления.</returns>
		public static bool Delete(int iblockId)
		{
			// Non-positive IDs are rejected before any listener is asked.
			if (iblockId <= 0)
				throw new ArgumentOutOfRangeException("iblockId");

			bool deleted = false;

			List<string> eventErrors = new List<string>();

			// Listeners are asked before anything is removed. Any Cancel result aborts the delete
			// with BXEventException, leaving the data untouched.
			BXCommand command = new BXCommand("Nordenex.IBlock.OnBeforeDeleteIBlock");
			command.Parameters.Add("IBlockId", iblockId);
			command.Send();

			foreach (KeyValuePair<string, BXCommandResult> commandResult in command.CommandResultDictionary)
				if (commandResult.Value.CommandResult == BXCommandResultType.Cancel)
					eventErrors.Add(commandResult.Value.Result.ToString());

			if (eventErrors.Count > 0)
				throw new BXEventException(eventErrors);

			// Sections and elements are removed before the block row itself. The using block
			// disposes the transaction even if Commit is never reached.
			using (BXSqlTransaction trn = new BXSqlTransaction())
			{
				// удаление разделов
				BXInfoBlockSectionCollectionOld sections = BXInfoBlockSectionManagerOld.GetList(
					new BXFormFilter(
						new BXFormFilterItem("IBlockId", iblockId, BXSqlFilterOperators.Equal),
						new BXFormFilterItem("DepthLevel", 1, BXSqlFilterOperators.Equal)),
					null);
				// Only top-level sections are selected for deletion. If any section delete returns
				// false, the method returns false at once, without reaching Commit.
				foreach (BXInfoBlockSectionOld section in sections)
					if (!BXInfoBlockSectionManagerOld.Delete(section.SectionId))
						return false;

				// удаление элементов
				BXInfoBlockElementCollectionOld elements = BXInfoBlockElementManagerOld.GetList(
					new BXFormFilter(
						new BXFormFilterItem("IBlockId", iblockId, BXSqlFilterOperators.Equal)),
					null);
				// Every element of the block is deleted one by one. A false result again ends the
				// method early with false.
				foreach (BXInfoBlockElementOld element in elements)
					if (!BXInfoBlockElementManagerOld.Delete(element.ElementId))
						return false;

				// удаляем права на инфоблок
				BXRoleManager.RemoveRoleFromOperations("iblock", iblockId.ToString());
				// Operations and tasks granted on this block are removed, identified by the module
				// name "iblock" and the block ID as a string.
				BXRoleManager.RemoveRoleFromTasks("iblock", iblockId.ToString());

				// удаление привязки к сайтам
				using (BXSqlCommand cmdDelSite = new BXSqlCommand(
						"DELETE FROM b_IBlockInSite WHERE IBlockId = @IBlockId").InTransaction(trn))
				{
					// The site links are deleted before the b_IBlock row, inside the same
					// transaction.
					cmdDelSite.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
					cmdDelSite.ExecuteNonQuery();
				}

				// непосредственно удаление инфоблока
				using (BXSqlCommand cmd = new BXSqlCommand(
						"DELETE FROM b_IBlock WHERE ID = @IBlockId")
						.InTransaction(trn))
				{
					// Removes the block row itself.
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
					cmd.ExecuteNonQuery();
				}

				// удаляем кастомные поля
				BXCustomEntityManager.RemoveEntity(BXIBlockElement.GetCustomFieldsKey(iblockId), trn);

				// deleted becomes true only once the commit has run.
				trn.Commit();
				deleted = true;
			}

			// Search content for the block is removed after the commit, outside the transaction.
			new BXCommand("Nordenex.Search.DeleteContent").AddP("moduleId", "iblock").AddP("itemGroup", iblockId).Send();

			// eventErrors is empty at this point, because earlier errors would already have
			// thrown. A Fail result from any OnDeleteIBlock listener throws, even though the
			// deletion is already committed.
			command = new BXCommand("Nordenex.IBlock.OnDeleteIBlock");
			command.Parameters.Add("IBlockId", iblockId);
			command.Send();

			foreach (KeyValuePair<string, BXCommandResult> commandResult in command.CommandResultDictionary)
				if (commandResult.Value.CommandResult == BXCommandResultType.Fail)
					eventErrors.Add(commandResult.Value.Result.ToString());

			if (eventErrors.Count > 0)
				throw new BXEventException(eventErrors);

			// True after a committed delete. Early returns above give false.
			return deleted;
		}

		/// <summary>
		/// Uses the single operation "IBlockRead" when the caller gives no operation names.
		/// </summary>
		internal static int[] GetAllowedIBlocksList(int checkPermissionsUserId, out bool allIBlocks)
		{
			return GetAllowedIBlocksList(checkPermissionsUserId, new string[] { "IBlockRead" }, out allIBlocks);
		}

		/// <summary>
		/// Returns the numeric block IDs the user may access for the given operations, and sets
		/// allIBlocks when access is not limited to specific blocks.
		/// </summary>
		internal static int[] GetAllowedIBlocksList(int checkPermissionsUserId, string[] operationNames, out bool allIBlocks)
		{
			List<int> res = new List<int>();

			allIBlocks = false;

			// When the checked user is the request's own user (anonymous with ID 0, or
			// authenticated with a matching ID), the current principal answers directly. Any other
			// ID is looked up through BXAuthorizationManager.
			if ((!HttpContext.Current.User.Identity.IsAuthenticated && checkPermissionsUserId == 0)
				|| (HttpContext.Current.User.Identity.IsAuthenticated && checkPermissionsUserId == (HttpContext.Current.User.Identity as BXIdentity).User.UserId))
			{
				string[] ids = (HttpContext.Current.User as BXPrincipal).GetOperatableExternalIds(operationNames);
				// A single "0" entry means access to every block. allIBlocks is set and the
				// returned array is empty.
				if (ids.Length == 1 && "0".Equals(ids[0], StringComparison.InvariantCultureIgnoreCase))
				{
					allIBlocks = true;
				}
				else
				{
					// Non-numeric IDs are skipped. For example, "3", "7" and "x" give [3, 7].
					foreach (string id in ids)
					{
						int idInt = 0;
						if (Int32.TryParse(id, out idInt))
							res.Add(idInt);
					}
				}
			}
			else
			{
				// Looks up the given user's operation grants in storage instead of the current
				// principal.
				BXRoleOperationWorkCollection workList = BXAuthorizationManager.GetUserOperationsList(checkPermissionsUserId, operationNames);
				foreach (BXRoleOperationWork work in workList)
				{
					// A grant with no module and no external ID covers every block. The loop stops
					// there, and callers then ignore any IDs already collected.
					if (String.IsNullOrEmpty(work.WorkModuleId) && String.IsNullOrEmpty(work.WorkExternalId))
					{
						allIBlocks = true;
						break;
					}
					int idInt = 0;
					// A grant whose external ID does not parse as an integer adds nothing.
					if (Int32.TryParse(work.WorkExternalId, out idInt))
						res.Add(idInt);
				}
			}

			// The result may be empty. MakeFilter then turns an empty ID set into a condition that
			// matches no rows.
			return res.ToArray();
		}

		#endregion
	}
}
