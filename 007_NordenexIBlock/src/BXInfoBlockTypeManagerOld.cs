/*
 * Reads and writes info block type rows in b_IBlockType and their per-language rows in
 * b_IBlockTypeLang through static methods. GetList builds a SELECT from a form filter and a sort
 * order, mapping filter names through the static fields dictionary to SQL columns. GetById fetches
 * one row, and both methods turn rows into objects with FillTypeFromReader. Create, Update and
 * Delete each open their own connection and run all their statements in one transaction, rolling
 * back and rethrowing on any failure. HaveSections is stored as a one-character "Y"/"N" flag.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	[Obsolete("use BXIBlockType instead")]
	public class BXInfoBlockTypeManagerOld
	{
		#region Information about fields
		/// <summary>
		/// Maps lower-case filter keys to the column expression and SQL type used in generated
		/// queries; GetList passes the same map to BXDatabaseHelper.GetOrderBy for sorting.
		/// </summary>
		static Dictionary<string, BXFieldDescription> fields;
		static BXInfoBlockTypeManagerOld()
		{
			fields = new Dictionary<string,BXFieldDescription>();
			fields.Add("id", new BXFieldDescription("t.ID", SqlDbType.Int));
			fields.Add("name", new BXFieldDescription("t.Name", SqlDbType.VarChar));
			fields.Add("havesections",  new BXFieldDescription("t.HaveSections", SqlDbType.Char));
			fields.Add("sort",  new BXFieldDescription("t.sort", SqlDbType.Int));
		}
		#endregion
		
		#region Common service methods
		/// <summary>
		/// Reads columns by position, so any SELECT fed to it must list ID, Name, HaveSections and
		/// Sort in that order. HaveSections is true only for "Y" in any case: "y" gives true, while
		/// "N" or any other value gives false.
		/// </summary>
		private static BXInfoBlockTypeOld FillTypeFromReader(BXSqlDataReader reader)
		{
			int typeId = reader.GetInt32(0);
			string name = reader.ValueRaw<string>(1);
			string haveSectionsString = reader.GetString(2);
			int sort = reader.GetInt32(3);
			
			return new BXInfoBlockTypeOld(typeId, name, "Y".Equals(haveSectionsString, StringComparison.InvariantCultureIgnoreCase), sort);
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// A null filter gives no WHERE clause and returns every type row.
		/// </summary>
		public static BXInfoBlockTypeCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			// Результирующий список типов
			BXInfoBlockTypeCollectionOld types = new BXInfoBlockTypeCollectionOld();
			
			// Сгенерировать строку запроса
			string selectString = "t.ID, t.Name, t.HaveSections, t.Sort";
			string fromString = "b_IBlockType t";
			string whereString = "";
			SqlParameter[] whereParameters = null;
			string orderByString = "";
			
			// Фильтр
			if(filter != null)
			{
				BXSqlFilterCollection filters = new BXSqlFilterCollection();
				foreach(BXFormFilterItem filterItem in filter)
				{
					// Filter names are lower-cased, so "Name" and "NAME" both match the "name"
					// key; names not in the map are skipped without error.
					string key = filterItem.filterName.ToLowerInvariant();
					if(fields.ContainsKey(key))
					{
						filters.Add(new BXSqlFilter(fields[key].fieldName, filterItem.filterOperator, filterItem.filterValue, fields[key].fieldType));
						// Any FROM text a matched field description carries is appended to the
						// table list.
						if(!string.IsNullOrEmpty(fields[key].fromString))
							fromString += " " + fields[key].fromString;
					}
				}
				
				// The collected filters are joined with AND into one condition string plus its
				// SqlParameter array; both are used together when the command is built.
				BXSqlFilterAnd resultFilter = new BXSqlFilterAnd(filters);
				whereString = resultFilter.FilterString;
				whereParameters = resultFilter.FilterParameter;
			}
			
			// Сортировка
			orderByString = BXDatabaseHelper.GetOrderBy(sortOrder, fields);
			
			// Составить и выполнить запрос
			using(BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.CommandText = string.Format("SELECT {0} FROM {1} ", selectString, fromString);
				// WHERE and its parameters are added only when the combined condition is
				// non-empty, for example when a filter was given but none of its names matched.
				if(!string.IsNullOrEmpty(whereString))
				{
					cmd.CommandText += string.Format("WHERE {0} ", whereString);
					foreach(SqlParameter p in whereParameters)
						cmd.Parameters.Add(p);
				}
				if(!string.IsNullOrEmpty(orderByString))
					cmd.CommandText += string.Format("ORDER BY {0} ", orderByString);
				
				// Each row becomes one type object, in the order the query returns them.
				using(BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while(reader.Read())
						types.Add(FillTypeFromReader(reader));
				}
			}
			
			// Вернуть результат
			return types;
		}
		
		/// <summary>
		/// Returns null when no row has the given ID.
		/// </summary>
		public static BXInfoBlockTypeOld GetById(int typeId)
		{
			using(BXSqlCommand cmd = new BXSqlCommand())
			{
				cmd.CommandText = "SELECT t.ID, t.Name, t.HaveSections, t.Sort FROM b_IBlockType t WHERE t.ID = @TypeId";
				cmd.Parameters.Add(new SqlParameter("@TypeId", SqlDbType.Int));
					cmd.Parameters["@TypeId"].Value = typeId;
				
				using(BXSqlDataReader reader = cmd.ExecuteReader())
				{
					if(reader.Read())
						return FillTypeFromReader(reader);
				}
			}
			return null;
		}
		
		/// <summary>
		/// Inserts the type row, reads its new identity, then inserts one language row per typeLang
		/// entry, all in one transaction. A null typeLang inserts no language rows. The returned
		/// object carries only the passed values and the new ID, not the language data.
		/// </summary>
		public static BXInfoBlockTypeOld Create(string name, bool haveSections, int sort, BXInfoBlockTypeOld.BXIBlockTypeLang[] typeLang)
		{
			int newTypeId = 0;
		
			// Declared outside try so that catch and finally can reach them; either may still be
			// null there if opening the connection or BeginTransaction failed.
			BXSqlConnection connection = null;
			BXSqlTransaction transaction = null;
			
			try
			{				
				connection = new BXSqlConnection();
				connection.Open();
								
				transaction = connection.BeginTransaction();
				
				BXSqlCommand commonPropCmd = connection.CreateCommand();
				commonPropCmd.Connection = connection;
				commonPropCmd.Transaction = transaction;
				commonPropCmd.CommandType = CommandType.Text;
				
				commonPropCmd.CommandText = "INSERT INTO b_IBlockType(Name, HaveSections, Sort) VALUES(@Name, @HaveSections, @Sort)";
				commonPropCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.VarChar, name));
				commonPropCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@HaveSections", SqlDbType.Char, haveSections ? "Y" : "N"));
				commonPropCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, sort));
				
				commonPropCmd.ExecuteNonQuery();
				
				BXSqlCommand idCmd = connection.CreateCommand();
				idCmd.Connection = connection;
				idCmd.Transaction = transaction;
				idCmd.CommandType = CommandType.Text;
				// @@IDENTITY returns the last identity value created on this connection as a
				// numeric value, hence GetDecimal and the cast to int.
				idCmd.CommandText = "SELECT @@IDENTITY";
				
				using(BXSqlDataReader reader = idCmd.ExecuteReader())
				{
					if(reader.Read())
						newTypeId = (int) reader.GetDecimal(0);
				}
				
				// A missing or non-positive ID aborts the create; the throw lands in the catch
				// below, which rolls back the type insert.
				if(newTypeId <= 0)
					throw new Exception(BXIBlockModule.GetMessage("Type.CanNotCreate"));
				
				if(typeLang != null)
				{
					foreach(BXInfoBlockTypeOld.BXIBlockTypeLang typeLangItem in typeLang)
					{
						BXSqlCommand SetCmd = connection.CreateCommand();
						SetCmd.Connection = connection;
						SetCmd.Transaction = transaction;
						SetCmd.CommandType = CommandType.Text;
						
						SetCmd.CommandText = "INSERT INTO b_IBlockTypeLang(TypeId, LanguageId, Name, SectionName, ElementName) VALUES(@TypeId, @LanguageId, @Name, @SectionName, @ElementName)";
						// Every language row points at the new type ID, which is why the type row
						// has to be inserted and its ID read first.
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, newTypeId));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@LanguageId", SqlDbType.VarChar, typeLangItem.LanguageId));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, typeLangItem.NameRaw));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, typeLangItem.SectionNameRaw));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, typeLangItem.ElementNameRaw));
						
						SetCmd.ExecuteNonQuery();
					}
				}
				
				transaction.Commit();
				
				return new BXInfoBlockTypeOld(newTypeId, name, haveSections, sort);
			}
			catch
			{
				// Rollback errors are swallowed so that the original exception is the one
				// rethrown. If the failure came before BeginTransaction, transaction is still
				// null, and that error is swallowed as well.
				try
				{
					transaction.Rollback();
				}
				catch
				{
				}
				
				throw;
			}
			finally
			{
				// The connection is closed whether the transaction committed or failed.
				if(connection != null)
				{
					connection.Close();
					connection = null;
				}
			}
		}
		
		/// <summary>
		/// Throws ArgumentNullException for a null type. Updates the type row by TypeId. When
		/// TypeLang is non-null, all existing language rows for the type are deleted and rewritten
		/// from it, so an empty dictionary removes them all. A null TypeLang leaves them untouched.
		/// </summary>
		public static void Update(BXInfoBlockTypeOld type)
		{
			
			if(type == null)
				throw new ArgumentNullException("type");
			
			
		
			BXSqlConnection connection = null;
			BXSqlTransaction transaction = null;
			
			try
			{				
				connection = new BXSqlConnection();
				connection.Open();
								
				transaction = connection.BeginTransaction();
				
				BXSqlCommand Cmd = connection.CreateCommand();
				Cmd.Connection = connection;
				Cmd.Transaction = transaction;
				Cmd.CommandType = CommandType.Text;
				
				Cmd.CommandText = "UPDATE b_IBlockType " +
								"SET \tName = @Name, " +
								"\tHaveSections = @HaveSections, " +
								"\tSort = @Sort " +
								"WHERE ID = @TypeId";
				
				Cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.VarChar, type.NameRaw));
				Cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@HaveSections", SqlDbType.Char, type.HaveSections ? "Y" : "N"));
				Cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, type.Sort));
				// A TypeId with no matching row updates zero rows, and the method continues
				// without an error.
				Cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, type.TypeId));
				
				Cmd.ExecuteNonQuery();


				if(type.TypeLang != null)
				{
					BXSqlCommand DelCmd = connection.CreateCommand();
					DelCmd.Connection = connection;
					DelCmd.Transaction = transaction;
					DelCmd.CommandType = CommandType.Text;
					
					DelCmd.CommandText = "DELETE FROM b_IBlockTypeLang WHERE TypeId = @TypeId";
					DelCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, type.TypeId));
					
					DelCmd.ExecuteNonQuery();

					// Only the dictionary values are written; the key is not used, and LanguageId
					// comes from each value.
					foreach(KeyValuePair<string, BXInfoBlockTypeOld.BXIBlockTypeLang> typeLangItem in type.TypeLang)
					{
						BXSqlCommand SetCmd = connection.CreateCommand();
						SetCmd.Connection = connection;
						SetCmd.Transaction = transaction;
						SetCmd.CommandType = CommandType.Text;
						
						SetCmd.CommandText = "INSERT INTO b_IBlockTypeLang(TypeId, LanguageId, Name, SectionName, ElementName) VALUES(@TypeId, @LanguageId, @Name, @SectionName, @ElementName)";
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, type.TypeId));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@LanguageId", SqlDbType.VarChar, typeLangItem.Value.LanguageId));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, typeLangItem.Value.NameRaw));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, typeLangItem.Value.SectionNameRaw));
						SetCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, typeLangItem.Value.ElementNameRaw));
						
						SetCmd.ExecuteNonQuery();
					}
				}


								
				transaction.Commit();
			}
			catch
			{
				try
				{
					transaction.Rollback();
				}
				catch
				{
				}
				
				throw;
			}
			finally
			{
				if(connection != null)
				{
					connection.Close();
					connection = null;
				}
			}
		}

		/// <summary>
		/// Rejects IDs of zero or below before touching the database. Returns true once the
		/// transaction commits; any failure throws instead, so false is never returned.
		/// </summary>
		public static bool Delete(int typeId)
		{
			if(typeId <= 0)
				throw new ArgumentOutOfRangeException("typeId");
		
			bool res = false;
		
			BXSqlConnection connection = null;
			BXSqlTransaction transaction = null;
			
			try
			{				
				connection = new BXSqlConnection();
				connection.Open();
								
				transaction = connection.BeginTransaction();
				
				// Не должно быть инфоблоков этого типа
				BXSqlCommand checkCmd = connection.CreateCommand();
				checkCmd.Connection = connection;
				checkCmd.Transaction = transaction;
				checkCmd.CommandType = CommandType.Text;
				
				// Counts info blocks of this type inside the same transaction. Any positive count
				// aborts the delete with a localized message, and the rollback leaves both tables
				// unchanged.
				checkCmd.CommandText = "SELECT COUNT(*) FROM b_IBlock WHERE TypeId = @TypeId";				
				checkCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
				
				int count = 0;
				using(BXSqlDataReader reader = checkCmd.ExecuteReader())
				{
					if(reader.Read())
						count = reader.GetInt32(0);
				}

				if(count > 0)
					throw new Exception(BXIBlockModule.GetMessage("Type.ContainsIBlock"));
				
				// Language rows are deleted first, then the type row; both deletes commit or roll
				// back together.
				BXSqlCommand delLangCmd = connection.CreateCommand();
				delLangCmd.Connection = connection;
				delLangCmd.Transaction = transaction;
				delLangCmd.CommandType = CommandType.Text;
				
				delLangCmd.CommandText = "DELETE FROM b_IBlockTypeLang WHERE TypeId = @TypeId";
				delLangCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
				
				delLangCmd.ExecuteNonQuery();
				
				BXSqlCommand delCmd = connection.CreateCommand();
				delCmd.Connection = connection;
				delCmd.Transaction = transaction;
				delCmd.CommandType = CommandType.Text;
				
				// Deleting an ID that has no row still passes the count check, commits and returns
				// true.
				delCmd.CommandText = "DELETE FROM b_IBlockType WHERE ID = @TypeId";
				delCmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
				
				delCmd.ExecuteNonQuery();

				transaction.Commit();
				
				res = true;
			}
			catch
			{
				try
				{
					transaction.Rollback();
				}
				catch
				{
				}
				
				throw;
			}
			finally
			{
				if(connection != null)
				{
					connection.Close();
					connection = null;
				}
			}
			
			return res;
		}
		#endregion
	}
}
