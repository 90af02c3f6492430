namespace Nordenex.DataLayer
{
	using System;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;

	/// <summary>
	/// Wraps one SqlConnection and disposes it only when the wrapper created it. The transaction
	/// begun on it is handed on to commands that run on it without one.
	/// </summary>
	public class BXSqlConnection : DbConnection
	{
		private SqlConnection _connection;
		private bool _ownConnection;
		private BXSqlTransaction _transaction;

		/// <summary>
		/// A connection to the site's database (BXSqlManager.DefaultConnectionString).
		/// </summary>
		public BXSqlConnection()
			: this(BXSqlManager.DefaultConnectionString)
		{
		}

		public BXSqlConnection(string connectionString)
		{
			_connection = new SqlConnection(connectionString);
			_ownConnection = true;
		}

		private BXSqlConnection(SqlConnection connection)
		{
			_connection = connection;
			_ownConnection = false;
		}

		/// <summary>
		/// Wraps an existing connection; the wrapper does not dispose it.
		/// </summary>
		public static explicit operator BXSqlConnection(SqlConnection connection)
		{
			if (connection == null)
				return null;
			return new BXSqlConnection(connection);
		}

		public SqlConnection Connection
		{
			get { return _connection; }
		}

		/// <summary>
		/// The transaction begun on this connection while it is neither committed, rolled back nor
		/// disposed; otherwise null.
		/// </summary>
		internal BXSqlTransaction OpenTransaction
		{
			get
			{
				if (_transaction != null && (_transaction.Transaction == null || _transaction.Transaction.Connection == null))
					_transaction = null;
				return _transaction;
			}
		}

		/// <summary>
		/// Opens the connection when it is closed (closing it first when broken).
		/// </summary>
		/// <returns>true when the connection is open.</returns>
		public bool CheckConnectionReady()
		{
			if (_connection.State == ConnectionState.Broken)
				_connection.Close();
			if (_connection.State == ConnectionState.Closed)
				_connection.Open();
			return _connection.State == ConnectionState.Open;
		}

		public new BXSqlTransaction BeginTransaction()
		{
			return BeginTransaction(IsolationLevel.Unspecified, null);
		}

		public new BXSqlTransaction BeginTransaction(IsolationLevel iso)
		{
			return BeginTransaction(iso, null);
		}

		/// <summary>
		/// Opens the connection if needed and begins a transaction on it.
		/// </summary>
		/// <param name="iso">Isolation level; Unspecified means the server's default.</param>
		/// <param name="transactionName">Name of the transaction; null or empty for none.</param>
		public BXSqlTransaction BeginTransaction(IsolationLevel iso, string transactionName)
		{
			if (!CheckConnectionReady())
				throw new InvalidOperationException("Couldn't open connection");

			SqlTransaction sqlTransaction = string.IsNullOrEmpty(transactionName)
				? _connection.BeginTransaction(iso)
				: _connection.BeginTransaction(iso, transactionName);
			BXSqlTransaction transaction = new BXSqlTransaction(sqlTransaction);
			transaction.connection = this;
			_transaction = transaction;
			return transaction;
		}

		/// <summary>
		/// A command bound to this connection.
		/// </summary>
		public new BXSqlCommand CreateCommand()
		{
			BXSqlCommand command = new BXSqlCommand();
			command.Connection = this;
			return command;
		}

		public override string ConnectionString
		{
			get { return _connection.ConnectionString; }
			set { _connection.ConnectionString = value; }
		}

		public override string Database
		{
			get { return _connection.Database; }
		}

		public override string DataSource
		{
			get { return _connection.DataSource; }
		}

		public override string ServerVersion
		{
			get { return _connection.ServerVersion; }
		}

		public override ConnectionState State
		{
			get { return _connection.State; }
		}

		public override void ChangeDatabase(string databaseName)
		{
			_connection.ChangeDatabase(databaseName);
		}

		public override void Open()
		{
			_connection.Open();
		}

		public override void Close()
		{
			_connection.Close();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return BeginTransaction(isolationLevel);
		}

		protected override DbCommand CreateDbCommand()
		{
			return CreateCommand();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _ownConnection && _connection != null)
				_connection.Dispose();
			base.Dispose(disposing);
		}
	}
}
