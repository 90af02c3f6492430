/*
 * Wraps a SqlTransaction together with its BXSqlConnection and records whether it owns that
 * connection. The public constructors open a new connection, begin a transaction on it, and own
 * both. The internal constructor and the explicit conversion wrap an existing SqlTransaction and
 * take its connection without owning it. Dispose releases the transaction, and closes the
 * connection only when owned. Each instance gets a sequential ObjectID from a shared counter.
 */
namespace Nordenex.DataLayer
{
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlClient;
	using System.Threading;

	public class BXSqlTransaction : DbTransaction
	{
		private static int _objectTypeCount;
		internal readonly int ObjectID;
		internal BXSqlConnection connection;
		private bool ownConnection;
		private SqlTransaction _transaction;
		internal SqlTransaction Transaction
		{
			get { return _transaction; }
		}

		internal BXSqlTransaction(SqlTransaction trans)
		{
			// Interlocked keeps IDs unique across threads; the first instance gets 1.
			ObjectID = Interlocked.Increment(ref _objectTypeCount);

			_transaction = trans;
			if (_transaction == null)
			{
				throw new System.InvalidOperationException("Transaction object is null");
			}
			connection = (BXSqlConnection)trans.Connection;
		}

		public BXSqlTransaction()
		{
			ObjectID = Interlocked.Increment(ref _objectTypeCount);

			ownConnection = true;
			connection = new BXSqlConnection();
			// Both the ready check and the transaction check throw, so a constructed instance
			// always holds a live transaction.
			if (!connection.CheckConnectionReady())
			{
				throw new System.InvalidOperationException("Couldn't open connection");
			}
			_transaction = connection.Connection.BeginTransaction();
			if (_transaction == null)
			{
				throw new System.InvalidOperationException("Transaction object is null");
			}
		}

		public BXSqlTransaction(IsolationLevel iso)
		{
			ObjectID = Interlocked.Increment(ref _objectTypeCount);

			ownConnection = true;
			connection = new BXSqlConnection();
			if (!connection.CheckConnectionReady())
			{
				throw new System.InvalidOperationException("Couldn't open connection");
			}
			_transaction = connection.Connection.BeginTransaction(iso);
			if (_transaction == null)
			{
				throw new System.InvalidOperationException("Transaction object is null");
			}
		}

		public static explicit operator BXSqlTransaction(SqlTransaction transaction)
		{
			return new BXSqlTransaction(transaction);
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes the transaction first, then the owned connection. Both fields are nulled,
			// so a repeated Dispose does nothing further.
			if (disposing)
			{
				if (_transaction != null)
				{
					_transaction.Dispose();
					_transaction = null;
				}
				if (ownConnection && (connection != null))
				{
					connection.Dispose();
					connection = null;
				}
			}
			base.Dispose(disposing);
		}

		public override void Commit()
		{
			_transaction.Commit();
		}

		protected override DbConnection DbConnection
		{
			// Returns the inner transaction's connection, whereas Connection returns the wrapper
			// object.
			get { return _transaction.Connection; }
		}

		public BXSqlConnection Connection
		{
			get { return connection; }
		}

		public override IsolationLevel IsolationLevel
		{
			get { return _transaction.IsolationLevel; }
		}

		public override void Rollback()
		{
			_transaction.Rollback();
		}
		/// <summary>
		/// Rolls back to a save point created earlier with Save under the same name.
		/// </summary>
		public void Rollback(string transactionName)
		{
			_transaction.Rollback(transactionName);
		}

		public void Save(string savePointName)
		{
			_transaction.Save(savePointName);
		}
	}
}
