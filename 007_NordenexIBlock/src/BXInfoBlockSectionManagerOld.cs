using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Reads and deletes sections of information blocks.
	/// </summary>
	[Obsolete("use BXIBlockSection instead")]
	public class BXInfoBlockSectionManagerOld
	{
		#region Information about fields
		/// <summary>
		/// Maps lower-cased filter and sort keys to qualified column names and SQL types; keys not
		/// listed here are silently ignored by GetList. "sectionid" is the parent section.
		/// </summary>
		static Dictionary<string, BXFieldDescription> fields;
		static BXInfoBlockSectionManagerOld()
		{
			fields = new Dictionary<string, BXFieldDescription>();
			fields.Add("id", new BXFieldDescription("s.ID", SqlDbType.Int));
			fields.Add("iblockid", new BXFieldDescription("s.IBlockId", SqlDbType.Int));
			fields.Add("sectionid", new BXFieldDescription("s.SectionId", SqlDbType.Int));
			fields.Add("active", new BXFieldDescription("s.Active", SqlDbType.Char));
			fields.Add("activeglobal", new BXFieldDescription("s.ActiveGlobal", SqlDbType.Char));
			fields.Add("sort", new BXFieldDescription("s.Sort", SqlDbType.Int));
			fields.Add("name", new BXFieldDescription("s.Name", SqlDbType.NVarChar));
			fields.Add("code", new BXFieldDescription("s.Code", SqlDbType.VarChar));
			fields.Add("xmlid", new BXFieldDescription("s.XmlId", SqlDbType.VarChar));
			fields.Add("leftmargin", new BXFieldDescription("s.LeftMargin", SqlDbType.Int));
			fields.Add("rightmargin", new BXFieldDescription("s.RightMargin", SqlDbType.Int));
			fields.Add("depthlevel", new BXFieldDescription("s.DepthLevel", SqlDbType.Int));
		}
		#endregion

		#region Methods
		/// <summary>
		/// Returns the sections that match the filter; a null filter gives every section.
		/// </summary>
		public static BXInfoBlockSectionCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			BXInfoBlockSectionCollectionOld sections = new BXInfoBlockSectionCollectionOld();

			string whereString = "";
			SqlParameter[] whereParameters = null;
			if (filter != null)
			{
				BXSqlFilterCollection filters = new BXSqlFilterCollection();
				foreach (BXFormFilterItem filterItem in filter)
				{
					string key = filterItem.filterName.ToLowerInvariant();
					if (fields.ContainsKey(key))
						filters.Add(new BXSqlFilter(fields[key].fieldName, filterItem.filterOperator, filterItem.filterValue, fields[key].fieldType));
				}

				BXSqlFilterAnd resultFilter = new BXSqlFilterAnd(filters);
				whereString = resultFilter.FilterString;
				whereParameters = resultFilter.FilterParameter;
			}

			string orderByString = BXDatabaseHelper.GetOrderBy(sortOrder, fields);

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.CommandText = "SELECT s.ID, s.SectionId, s.Name, s.Sort, "
					+ "(SELECT COUNT(*) FROM b_IBlockSection c WHERE c.SectionId = s.ID) "
					+ "FROM b_IBlockSection s ";
				if (!string.IsNullOrEmpty(whereString))
				{
					cmd.CommandText += string.Format("WHERE {0} ", whereString);
					foreach (SqlParameter p in whereParameters)
						cmd.Parameters.Add(p);
				}
				if (!string.IsNullOrEmpty(orderByString))
					cmd.CommandText += string.Format("ORDER BY {0} ", orderByString);

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						sections.Add(new BXInfoBlockSectionOld(reader.GetInt32(0), reader.ValueRaw<int>(1), reader.ValueRaw<string>(2), reader.ValueRaw<int>(3), reader.GetInt32(4)));
				}
			}

			return sections;
		}

		/// <summary>
		/// Deletes the section with its nested sections and their links to elements; returns true
		/// after commit, every failure throws.
		/// </summary>
		public static bool Delete(int sectionId)
		{
			if (sectionId <= 0)
				throw new ArgumentOutOfRangeException("sectionId");

			BXIBlockSection.Delete(sectionId);
			return true;
		}
		#endregion
	}
}
