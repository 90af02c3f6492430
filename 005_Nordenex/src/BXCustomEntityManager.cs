using System;
using System.Data;
using System.Text.RegularExpressions;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex
{
	/// <summary>
	/// The custom fields of entities and the tables of their values. Each entity key (e.g. "User",
	/// "IBlock_5") has the table b_cts_{key} (one row per object: ValueId and one column per field;
	/// a multiple field keeps its values there serialized) and b_ctm_{key} (one row per value of a
	/// multiple field: ValueId, FieldId, Value, ValueInt, ValueDouble, ValueDate). The tables are
	/// made with the first field and follow the fields as they are added and removed.
	/// </summary>
	public static class BXCustomEntityManager
	{
		private static readonly Regex identifierValidation = new Regex("^[A-Za-z0-9_]+$", RegexOptions.Compiled);

		/// <summary>
		/// The custom fields of the entity, in sort order.
		/// </summary>
		public static BXCustomFieldCollection GetFields(string entityId)
		{
			return BXCustomField.GetList(
				new BXFilter(new BXFilterItem(BXCustomField.Fields.OwnerEntityId, BXSqlFilterOperators.Equal, entityId)),
				new BXOrderBy(new BXOrderByPair(BXCustomField.Fields.Sort, BXOrderByDirection.Asc), new BXOrderByPair(BXCustomField.Fields.Id, BXOrderByDirection.Asc)));
		}

		/// <summary>
		/// The custom property values of one object.
		/// </summary>
		public static BXCustomPropertyCollection GetProperties(string key, int id)
		{
			return BXCustomPropertyManager.Get(key, id, null, null);
		}

		/// <summary>
		/// The custom property values of one object from the current row of a reader that selected
		/// them (see <see cref="GetQuery"/>).
		/// </summary>
		public static BXCustomPropertyCollection GetProperties(string key, int id, BXSqlDataReader reader)
		{
			return BXCustomPropertyManager.Get(key, id, reader);
		}

		/// <summary>
		/// A query over the entity's property values; null when the entity has no custom fields (and
		/// so no values table).
		/// </summary>
		public static BXCustomPropertyQuery GetQuery(string key, BXFormFilter filter, BXOrderBy_old order, string[] properties)
		{
			if (GetFields(key).Count == 0)
				return null;
			return BXCustomPropertyManager.GetQuery(key, filter, order, properties);
		}

		/// <summary>
		/// Makes the entity's value tables when they do not exist and adds the field's column, in the
		/// transaction that saves the field.
		/// </summary>
		public static void AddField(BXCustomField field, BXSqlTransaction transaction)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			string key = CheckIdentifier(field.OwnerEntityId);
			string name = CheckIdentifier(field.Name);
			string ctsTable = BXConfigurationUtility.Constants.CtsTablePrefix + key;
			string ctmTable = BXConfigurationUtility.Constants.CtmTablePrefix + key;

			string columnType = "nvarchar(max)";
			if (!field.Multiple)
			{
				BXCustomType type = BXCustomTypeManager.GetCustomType(field.CustomTypeId);
				if (type != null)
					columnType = GetColumnType(type.DbType);
			}

			using (BXSqlCommand cmd = new BXSqlCommand(string.Format(
				"IF OBJECT_ID(@ctsTable, N'U') IS NULL CREATE TABLE [{0}] ([ValueId] int NOT NULL PRIMARY KEY); "
				+ "IF OBJECT_ID(@ctmTable, N'U') IS NULL CREATE TABLE [{1}] ([ValueId] int NOT NULL, [FieldId] int NOT NULL, [Value] nvarchar(max) NULL, [ValueInt] int NULL, [ValueDouble] float NULL, [ValueDate] datetime NULL); "
				+ "IF COL_LENGTH(@ctsTable, @column) IS NULL ALTER TABLE [{0}] ADD [{2}] {3} NULL",
				ctsTable, ctmTable, name, columnType)).InTransaction(transaction))
			{
				cmd.PushParam("@ctsTable", SqlDbType.NVarChar, ctsTable);
				cmd.PushParam("@ctmTable", SqlDbType.NVarChar, ctmTable);
				cmd.PushParam("@column", SqlDbType.NVarChar, name);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Drops the field's column and its values of a multiple field.
		/// </summary>
		public static void RemoveField(BXCustomField field, BXSqlTransaction transaction)
		{
			if (field == null)
				throw new ArgumentNullException("field");

			string key = CheckIdentifier(field.OwnerEntityId);
			string ctsTable = BXConfigurationUtility.Constants.CtsTablePrefix + key;
			string ctmTable = BXConfigurationUtility.Constants.CtmTablePrefix + key;

			using (BXSqlCommand cmd = new BXSqlCommand(string.Format(
				"IF COL_LENGTH(@ctsTable, @column) IS NOT NULL ALTER TABLE [{0}] DROP COLUMN [{2}]; "
				+ "IF OBJECT_ID(@ctmTable, N'U') IS NOT NULL DELETE FROM [{1}] WHERE [FieldId] = @fieldId",
				ctsTable, ctmTable, CheckIdentifier(field.Name))).InTransaction(transaction))
			{
				cmd.PushParam("@ctsTable", SqlDbType.NVarChar, ctsTable);
				cmd.PushParam("@ctmTable", SqlDbType.NVarChar, ctmTable);
				cmd.PushParam("@column", SqlDbType.NVarChar, field.Name);
				cmd.PushParam("@fieldId", SqlDbType.Int, field.Id);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Removes all custom fields of the entity and its value tables, e.g. when an information
		/// block is deleted.
		/// </summary>
		public static void RemoveEntity(string key, BXSqlTransaction transaction)
		{
			CheckIdentifier(key);
			foreach (BXCustomField field in GetFields(key))
			{
				if (transaction != null)
					field.Delete(transaction.Connection, transaction);
				else
					field.Delete();
			}

			string ctsTable = BXConfigurationUtility.Constants.CtsTablePrefix + key;
			string ctmTable = BXConfigurationUtility.Constants.CtmTablePrefix + key;
			using (BXSqlCommand cmd = new BXSqlCommand(string.Format(
				"IF OBJECT_ID(@ctsTable, N'U') IS NOT NULL DROP TABLE [{0}]; "
				+ "IF OBJECT_ID(@ctmTable, N'U') IS NOT NULL DROP TABLE [{1}]",
				ctsTable, ctmTable)).InTransaction(transaction))
			{
				cmd.PushParam("@ctsTable", SqlDbType.NVarChar, ctsTable);
				cmd.PushParam("@ctmTable", SqlDbType.NVarChar, ctmTable);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Keys and field names go into table and column names, so only letters, digits and "_" are
		/// taken.
		/// </summary>
		private static string CheckIdentifier(string name)
		{
			if (string.IsNullOrEmpty(name) || !identifierValidation.IsMatch(name))
				throw new ArgumentException(string.Format("'{0}' is not a valid custom field key or name.", name));
			return name;
		}

		/// <summary>
		/// The column type for a custom type's values.
		/// </summary>
		private static string GetColumnType(SqlDbType dbType)
		{
			switch (dbType)
			{
				case SqlDbType.Int:
				case SqlDbType.SmallInt:
				case SqlDbType.TinyInt:
					return "int";
				case SqlDbType.BigInt:
					return "bigint";
				case SqlDbType.Bit:
					return "bit";
				case SqlDbType.Float:
				case SqlDbType.Real:
					return "float";
				case SqlDbType.Decimal:
				case SqlDbType.Money:
				case SqlDbType.SmallMoney:
					return "decimal(19, 4)";
				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
				case SqlDbType.Date:
				case SqlDbType.DateTime2:
					return "datetime";
				case SqlDbType.UniqueIdentifier:
					return "uniqueidentifier";
				default:
					return "nvarchar(max)";
			}
		}
	}
}
