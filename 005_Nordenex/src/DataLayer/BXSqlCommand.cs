/*
 * Wraps a SqlCommand as a DbCommand that can open and own its connection and transaction for a
 * single operation. Every execute first goes through CheckConnectionReady, which binds or creates
 * the connection and may begin a transaction requested through InTransaction. Flags record what
 * this command created, and Dispose releases only those objects. SQL errors are logged with the
 * query and its parameter values, then rethrown.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using System.Threading;

using Nordenex.Configuration;
using Nordenex.Services;

namespace Nordenex.DataLayer
{
	public class BXSqlCommand : DbCommand, ICloneable
	{
		public const int DefaultCommandTimeout = 30;
		public const UpdateRowSource DefaultUpdateRowSource = UpdateRowSource.Both;

		private SqlCommand _sqlCommand;
		private static int _objectTypeCount;
		/// <summary>
		/// Sequential per-instance number taken from a static counter with an atomic increment, so
		/// concurrent constructions get distinct values.
		/// </summary>
		internal readonly int ObjectID;
		private BXSqlConnection _connection;
		private BXSqlTransaction _transaction;
		/// <summary>
		/// Set by InTransaction(iso, name). The transaction itself is begun only later, inside
		/// CheckConnectionReady.
		/// </summary>
		private bool _wantStartInTransaction;
		/// <summary>
		/// True while this command created its connection or found it closed, which makes Dispose
		/// dispose that connection.
		/// </summary>
		private bool _openedForSingleOperation;
		/// <summary>
		/// Marks a transaction begun by this command, so Dispose still releases the connection and
		/// transaction after the single-operation flag was cleared.
		/// </summary>
		private bool _startedTransaction;
		private bool _designTimeInvisible;
		private IsolationLevel _transIsoLevel = IsolationLevel.Unspecified;
		private string _transName = string.Empty;

		public SqlCommand Command
		{
			get
			{
				return _sqlCommand;
			}
		}

		public new BXSqlConnection Connection
		{
			get
			{
				return _connection;
			}
			set
			{
				_connection = value;
			}
		}

		public new BXSqlTransaction Transaction
		{
			get
			{
				return _transaction;
			}
			set
			{
				_transaction = value;
			}
		}

		public BXSqlCommand()
		{
			ObjectID = Interlocked.Increment(ref _objectTypeCount);
			_sqlCommand = new SqlCommand();
			_sqlCommand.CommandTimeout = DefaultCommandTimeout;
			_sqlCommand.UpdatedRowSource = DefaultUpdateRowSource;
		}

		/// <summary>
		/// Copy constructor behind ICloneable.Clone. It shares the source's connection and
		/// transaction objects but not its ownership flags, which start false.
		/// </summary>
		private BXSqlCommand(BXSqlCommand from)
			: this()
		{
			Connection = from.Connection;
			Transaction = from.Transaction;
			_sqlCommand.CommandText = from.CommandText;
			_sqlCommand.CommandTimeout = from.CommandTimeout;
			_sqlCommand.CommandType = from.CommandType;
			if (from.Connection != null)
				_sqlCommand.Connection = from.Connection.Connection;
			_sqlCommand.DesignTimeVisible = from.DesignTimeVisible;
			if (from.Transaction != null)
				_sqlCommand.Transaction = from.Transaction.Transaction;
			_sqlCommand.UpdatedRowSource = from.UpdatedRowSource;

			SqlParameterCollection parameters = _sqlCommand.Parameters;
			// Cloneable parameters are copied, so the two commands do not share one parameter
			// instance.
			foreach (object parameter in from.Parameters)
				parameters.Add(parameter is ICloneable ? ((ICloneable)parameter).Clone() : parameter);
		}

		public BXSqlCommand(string cmdText)
			: this()
		{
			CommandText = cmdText;
		}

		public BXSqlCommand(string cmdText, BXSqlConnection connection)
			: this()
		{
			CommandText = cmdText;
			Connection = connection;
		}

		public BXSqlCommand(string cmdText, CommandType commandType)
			: this()
		{
			CommandText = cmdText;
			CommandType = commandType;
		}

		public BXSqlCommand(string cmdText, BXSqlConnection connection, BXSqlTransaction transaction)
			: this()
		{
			CommandText = cmdText;
			Connection = connection;
			Transaction = transaction;
		}

		public BXSqlCommand SqlFormat(object arg0)
		{
			SqlFormat(new object[] { arg0 });
			return this;
		}

		public BXSqlCommand SqlFormat(object arg0, object arg1)
		{
			SqlFormat(new object[] { arg0, arg1 });
			return this;
		}

		public BXSqlCommand SqlFormat(object arg0, object arg1, object arg2)
		{
			SqlFormat(new object[] { arg0, arg1, arg2 });
			return this;
		}

		/// <summary>
		/// Doubles single quotes in each non-null argument's text, then applies string.Format to
		/// CommandText. For example, "WHERE N = '{0}'" with it's becomes "WHERE N = 'it''s'". Null
		/// arguments format as empty text, the args array is changed in place, and literal braces
		/// must be doubled.
		/// </summary>
		public BXSqlCommand SqlFormat(params object[] args)
		{
			// With no command text, nothing is formatted and the arguments are left untouched.
			if (_sqlCommand != null && !string.IsNullOrEmpty(CommandText))
			{
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i] == null)
						continue;
					string text = args[i].ToString();
					if (text != null)
						args[i] = text.Replace("'", "''");
				}
				CommandText = string.Format(CommandText, args);
			}
			return this;
		}

		public BXSqlCommand InTransaction()
		{
			return InTransaction(IsolationLevel.Unspecified, null);
		}

		public BXSqlCommand InTransaction(IsolationLevel iso)
		{
			return InTransaction(iso, null);
		}

		public BXSqlCommand InTransaction(string transactionName)
		{
			return InTransaction(IsolationLevel.Unspecified, transactionName);
		}

		/// <summary>
		/// Only records the request. It takes effect on the next execute, and only if that execute
		/// opens the connection itself.
		/// </summary>
		public BXSqlCommand InTransaction(IsolationLevel iso, string transactionName)
		{
			_wantStartInTransaction = true;
			_transName = transactionName;
			_transIsoLevel = iso;
			return this;
		}

		/// <summary>
		/// Adopts an existing transaction and its connection. A connection this command had opened
		/// for itself is disposed first, and ownership is dropped. A null transaction is ignored.
		/// </summary>
		public BXSqlCommand InTransaction(BXSqlTransaction tran)
		{
			if (tran == null)
				return this;
			Transaction = tran;
			if (_connection != null && _openedForSingleOperation)
				_connection.Dispose();
			_openedForSingleOperation = false;
			_connection = tran.connection;
			return this;
		}

		private bool OpenedForSingleOperation
		{
			get
			{
				return _openedForSingleOperation;
			}
			set
			{
				_openedForSingleOperation = value;
			}
		}

		/// <summary>
		/// Creates a connection when none is set. The ownership flag becomes true when a connection
		/// is created or the current one is closed, and false otherwise. An explicitly set
		/// transaction wins over the connection's open transaction.
		/// </summary>
		public virtual void WantConnectionNow()
		{
			_openedForSingleOperation = false;
			if (Connection == null)
			{
				Connection = new BXSqlConnection();
				_openedForSingleOperation = true;
			}
			else if (Connection.State == ConnectionState.Closed)
			{
				_openedForSingleOperation = true;
			}
			_sqlCommand.Connection = Connection.Connection;
			if (Transaction != null)
				_sqlCommand.Transaction = Transaction.Transaction;
			else if (Connection.OpenTransaction != null)
				_sqlCommand.Transaction = Connection.OpenTransaction.Transaction;
		}

		/// <summary>
		/// With stateCheck false, only the binding happens and true is returned. Otherwise the
		/// connection decides readiness. If this command owns the connection and InTransaction was
		/// called, a transaction is begun and ownership moves to the started-transaction flag.
		/// </summary>
		protected virtual bool CheckConnectionReady(bool stateCheck)
		{
			WantConnectionNow();
			if (!stateCheck)
				return true;
			bool ready = Connection.CheckConnectionReady();
			if (ready && _openedForSingleOperation && _wantStartInTransaction)
			{
				Transaction = Connection.BeginTransaction(_transIsoLevel, _transName);
				_startedTransaction = true;
				_sqlCommand.Transaction = Transaction.Transaction;
				_openedForSingleOperation = false;
			}
			return ready;
		}

		public override void Cancel()
		{
			_sqlCommand.Cancel();
		}

		public override string CommandText
		{
			get
			{
				return _sqlCommand.CommandText;
			}
			set
			{
				_sqlCommand.CommandText = value;
			}
		}

		public override int CommandTimeout
		{
			get
			{
				return _sqlCommand.CommandTimeout;
			}
			set
			{
				_sqlCommand.CommandTimeout = value;
			}
		}

		public override CommandType CommandType
		{
			get
			{
				return _sqlCommand.CommandType;
			}
			set
			{
				_sqlCommand.CommandType = value;
			}
		}

		protected override DbParameter CreateDbParameter()
		{
			return CreateParameter();
		}

		public new virtual SqlParameter CreateParameter()
		{
			return new SqlParameter();
		}

		protected override DbConnection DbConnection
		{
			get
			{
				return Connection;
			}
			set
			{
				Connection = (BXSqlConnection)value;
				if (Connection != null)
					_sqlCommand.Connection = Connection.Connection;
			}
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get
			{
				return _sqlCommand.Parameters;
			}
		}

		public new SqlParameterCollection Parameters
		{
			get
			{
				return _sqlCommand.Parameters;
			}
		}

		/// <summary>
		/// A null value is sent as DBNull and the parameter is marked nullable; any other value is
		/// assigned as is.
		/// </summary>
		public static SqlParameter CreateInputParam(string paramName, SqlDbType dbType, object objValue)
		{
			SqlParameter parameter = new SqlParameter(paramName, dbType);
			if (objValue == null)
			{
				parameter.IsNullable = true;
				parameter.Value = DBNull.Value;
				return parameter;
			}
			parameter.Value = objValue;
			return parameter;
		}

		public BXSqlCommand AddParameter(string paramName, SqlDbType dbType, object objValue)
		{
			Parameters.Add(CreateInputParam(paramName, dbType, objValue));
			return this;
		}

		public BXSqlCommand PushParam(string paramName, SqlDbType dbType, object objValue)
		{
			Parameters.Add(CreateInputParam(paramName, dbType, objValue));
			return this;
		}

		protected override DbTransaction DbTransaction
		{
			get
			{
				return Transaction;
			}
			set
			{
				Transaction = (BXSqlTransaction)value;
				if (Transaction != null)
					_sqlCommand.Transaction = Transaction.Transaction;
			}
		}

		public override bool DesignTimeVisible
		{
			get
			{
				return !_designTimeInvisible;
			}
			set
			{
				_designTimeInvisible = !value;
				TypeDescriptor.Refresh(this);
			}
		}

		private void __LogSqlQueryData(string type)
		{
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			if (!CheckConnectionReady(true))
				return null;
			DbDataReader reader;
			// The nested ExecuteReader runs WantConnectionNow again, which may reset the flag to
			// false. OR-ing back the value captured here keeps Dispose responsible for a
			// connection this command opened.
			bool openedForSingleOperation = _openedForSingleOperation;
			try
			{
				reader = ExecuteReader(behavior);
			}
			finally
			{
				_openedForSingleOperation |= openedForSingleOperation;
			}
			return reader;
		}

		/// <summary>
		/// Returns null without executing when the connection is not ready; otherwise it wraps the
		/// SqlDataReader in a BXSqlDataReader.
		/// </summary>
		public new BXSqlDataReader ExecuteReader()
		{
			if (!CheckConnectionReady(true))
				return null;
			__LogSqlQueryData("ExecuteReader");
			SqlDataReader reader;
			// Read once, so the End call in finally always matches the Begin even if the setting
			// changes during the call.
			bool statistics = BXConfigurationUtility.IsSqlStatisticsMode;
			try
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.Begin(this);
				reader = _sqlCommand.ExecuteReader();
			}
			catch (SqlException ex)
			{
				// Logging happens before the rethrow, so the original exception and its stack
				// reach the caller unchanged.
				LogException(_sqlCommand, ex.Message);
				throw;
			}
			finally
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.End(this);
			}
			return new BXSqlDataReader(reader);
		}

		public new BXSqlDataReader ExecuteReader(CommandBehavior behavior)
		{
			if (!CheckConnectionReady(true))
				return null;
			__LogSqlQueryData("ExecuteReader");
			SqlDataReader reader;
			bool statistics = BXConfigurationUtility.IsSqlStatisticsMode;
			try
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.Begin(this);
				reader = _sqlCommand.ExecuteReader(behavior);
			}
			catch (SqlException ex)
			{
				LogException(_sqlCommand, ex.Message);
				throw;
			}
			finally
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.End(this);
			}
			return new BXSqlDataReader(reader);
		}

		public override int ExecuteNonQuery()
		{
			// Zero is returned when the connection is not ready, which looks the same as a
			// statement that touched no rows.
			if (!CheckConnectionReady(true))
				return 0;
			__LogSqlQueryData("ExecuteNonQuery");
			int result;
			bool statistics = BXConfigurationUtility.IsSqlStatisticsMode;
			try
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.Begin(this);
				result = _sqlCommand.ExecuteNonQuery();
			}
			catch (SqlException ex)
			{
				LogException(_sqlCommand, ex.Message);
				throw;
			}
			finally
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.End(this);
			}
			return result;
		}

		public override object ExecuteScalar()
		{
			// Null here means the connection was not ready, but a query returning no rows also
			// yields null.
			if (!CheckConnectionReady(true))
				return null;
			__LogSqlQueryData("ExecuteScalar");
			object result;
			bool statistics = BXConfigurationUtility.IsSqlStatisticsMode;
			try
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.Begin(this);
				result = _sqlCommand.ExecuteScalar();
			}
			catch (SqlException ex)
			{
				LogException(_sqlCommand, ex.Message);
				throw;
			}
			finally
			{
				if (statistics)
					BXSqlStatisticsContainer.Current.End(this);
			}
			return result;
		}

		/// <summary>
		/// Builds a readable form of the failed query for the log. For stored procedures, each
		/// parameter is written as "name = value" on its own line, followed by the procedure name.
		/// For text commands, each parameter name in the text is replaced by its SQL literal value.
		/// </summary>
		private static void LogException(SqlCommand cmd, string title)
		{
			string query;
			if (cmd.CommandType == CommandType.StoredProcedure)
			{
				StringBuilder builder = new StringBuilder();
				foreach (SqlParameter parameter in cmd.Parameters)
				{
					builder.Append(parameter);
					builder.Append(" = ");
					builder.AppendLine(BXDatabaseHelper.GetSqlString(parameter.Value));
				}
				builder.Append(cmd.CommandText);
				query = builder.ToString();
				builder.Length = 0;
			}
			else
			{
				query = cmd.CommandText;
				foreach (SqlParameter parameter in cmd.Parameters)
					query = query.Replace(parameter.ParameterName, BXDatabaseHelper.GetSqlString(parameter.Value, new SqlDbType?(parameter.SqlDbType)));
			}

			BXLogMessage message = new BXLogMessage(0, title, query, BXLogMessageType.Error, "SQL Query");
			// Each log target is tried separately and its failures are swallowed, so a logging
			// error never replaces the SqlException being rethrown.
			try
			{
				BXLogService.LogAll(message);
			}
			catch
			{
			}
			try
			{
				BXLogService.Providers["BXErrorLog"].LogMessage(message);
			}
			catch
			{
			}
		}

		public override void Prepare()
		{
			_sqlCommand.Prepare();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_sqlCommand != null)
				{
					// The connection and transaction are disposed only when this command created
					// or began them; borrowed ones are just detached.
					if (_openedForSingleOperation || _startedTransaction)
					{
						if (_connection != null && _sqlCommand.Connection != null)
							_connection.Dispose();
						if (_transaction != null && _sqlCommand.Transaction != null)
							_transaction.Dispose();
						_sqlCommand.Connection = null;
						_sqlCommand.Transaction = null;
						_connection = null;
						_transaction = null;
					}
					_sqlCommand.Dispose();
					_sqlCommand = null;
				}
			}
			base.Dispose(disposing);
		}

		public override UpdateRowSource UpdatedRowSource
		{
			get
			{
				return _sqlCommand.UpdatedRowSource;
			}
			set
			{
				_sqlCommand.UpdatedRowSource = value;
			}
		}

		object ICloneable.Clone()
		{
			return new BXSqlCommand(this);
		}
	}
}
