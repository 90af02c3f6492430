/*
 * Base class for entities stored as link rows, where every instance counts as new and saving means
 * inserting. Create checks the connection arguments, strips the identity value, runs the base
 * verification, and builds a parameterized INSERT from the values present. It runs the insert in
 * the caller's transaction or in its own, which it commits or rolls back. Update, Delete and
 * lookup by id throw NotSupportedException; rows are removed only through the filter-based
 * DeleteInternal, which builds a DELETE from the filter's FROM and WHERE parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.Security;
using System.Data.SqlClient;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.DataTypes;

namespace Nordenex.DataLayer {
	/// <summary>
	/// Базовый класс для линкованных полей.
	/// </summary>
	public abstract class BXLinkedEntity<EntityType, EntityCollectionType, EntryScheme> : BXEntity<EntityType, EntityCollectionType, EntryScheme>
		where EntityType : BXLinkedEntity<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntryScheme : BXScheme<EntryScheme>, new() {
		#region BXEntity
		public override bool IsNew {
			// Always new, so link entries cannot be treated as existing rows by base logic that
			// checks IsNew.
			get { return true; }
		}

		public BXLinkedEntity() { }

		public BXLinkedEntity(BXTextEncoder textEncoder)
			: base(textEncoder) { }

		public override void Create(BXSqlConnection conn, BXSqlTransaction trans) {
			// Either both connection and transaction come from the caller or neither does; a mix
			// throws ArgumentException.
			if (conn == null && trans != null || conn != null && trans == null)
				throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));

			isNew = true;

			// Отфильтруем primary key. т.к. линковка эмулируется как Create по родителю.
			// первичного ключа у нас не будет.
			foreach (var item in (BXSchemeBase)Fields) {
				// Only the first identity field's value is removed; the loop stops there.
				if (item.Value is BXTableField && ((BXTableField)item.Value).IsIdentity) {
					values.Remove(item.Key);
					break;
				}
			}

			SendOnBeforeActionCommand("Create", null);
			// base.VerifyEntry is a non-virtual call, so any VerifyEntry override in a derived
			// class is skipped here.
			BXModifyStatus status = base.VerifyEntry();
			status.TryThrowException();
			SendOnActionCommand("Create", null);

			StringBuilder fields = new StringBuilder();
			StringBuilder paramsHolder = new StringBuilder();
			List<SqlParameter> parameters = new List<SqlParameter>();

			foreach (var item in (BXSchemeBase)Fields) {
				BXTableField tableField = item.Value as BXTableField;
				// Only table fields with a key in values become columns; a null value is sent as
				// DBNull.
				if (item.Value.IsTableField && tableField != null && values.ContainsKey(item.Key)) {
					if (fields.Length > 0) {
						fields.Append(", ");
						paramsHolder.Append(", ");
					}
					fields.Append(tableField.Name);
					paramsHolder.Append("@");
					paramsHolder.Append(tableField.ParameterName);

					SqlParameter param = new SqlParameter(string.Format("@{0}", tableField.ParameterName), tableField.Type);
					if (values[item.Key] == null) {
						param.IsNullable = true;
						param.Value = DBNull.Value;
					} else {
						param.Value = values[item.Key];
					}
					parameters.Add(param);
				}
			}

			bool localConnection = false;
			try {
				// Without caller-supplied objects, a local connection and transaction are opened
				// here and committed after the insert.
				if (conn == null || trans == null) {
					localConnection = true;
					conn = new BXSqlConnection();
					conn.Open();
					trans = conn.BeginTransaction();
				}

				BXSqlCommand cmd = conn.CreateCommand();
				cmd.Connection = conn;
				cmd.Transaction = trans;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = string.Format("INSERT INTO {0}({1}) VALUES({2})", Fields.FieldsTable, fields.ToString(), paramsHolder.ToString());
				cmd.Parameters.AddRange(parameters.ToArray());
				cmd.ExecuteNonQuery();

				isNew = false;
				if (localConnection)
					trans.Commit();
			} catch {
				// A rollback failure is swallowed so that the original exception is the one
				// rethrown.
				try {
					if (localConnection)
						trans.Rollback();
				} catch {
				}
				throw;
			} finally {
				// Only a locally opened connection is closed; a caller's connection stays open.
				if (localConnection && conn != null) {
					conn.Close();
					conn = null;
				}
			}

			// The after-action notification is sent only when the insert succeeded.
			SendOnAfterActionCommand("Create", null);
		}

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans) {
			throw new NotSupportedException(string.Format(BXLoc.GetModuleMessage("main", "Entity.Exception.FormatMethodIsNotSupporded"), "Update()"));
		}

		public override void Delete(BXSqlConnection conn, BXSqlTransaction trans) {
			throw new NotSupportedException(string.Format(BXLoc.GetModuleMessage("main", "Entity.Exception.FormatMethodIsNotSupporded"), "Delete()"));
		}
		#endregion

		protected sealed override void DeleteInternal(BXFilter filter)
		{
			// Runs with no connection or transaction supplied.
			DeleteInternal(filter, null, null);
		}

		#region Supporting static methods.
		protected sealed override void DeleteInternal(BXFilter filter, BXSqlConnection con, BXSqlTransaction tran) {
			StringBuilder sb = new StringBuilder();

			// Builds "DELETE table" plus the FROM part from PrepareFromForGetList; a WHERE clause
			// is added only when the filter has an entry under the empty key.
			sb.AppendLine(string.Format("DELETE {0}", Fields.FieldsTable));
			sb.Append(PrepareFromForGetList(string.Empty, Fields, filter, null, null));
			if (filter != null && filter.FilterString.ContainsKey(string.Empty)) {
				sb.AppendLine(string.Format("WHERE {0}", filter.FilterString[string.Empty]));
			}
			SqlParameter[] parameters = PrepareParametersForGetList(filter, null, null);

			ExecuteSqlNonQuery(sb.ToString(), parameters, tran);
		}
		#endregion


		#region BXEntity
		protected override EntityType GetByIdInternal(object id, IBXTextEncoder textEncoder) {
			throw new NotSupportedException(string.Format(BXLoc.GetModuleMessage("main", "Entity.Exception.FormatMethodIsNotSupporded"), "GetByIdInternal()"));
		}

		public override string ModuleId
		{
			get { throw new Exception("The method or operation is not implemented."); }
		}

		public override string EntityId
		{
			get { throw new Exception("The method or operation is not implemented."); }
		}

		protected override string CustomFieldsKey
		{
			get { return null; }
		}
		#endregion
	}
}
