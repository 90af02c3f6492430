using System;
using System.Data.SqlClient;
using Nordenex.Services;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// Helps to work with transaction.
    /// </summary>
    public class BXSqlTransactionHelper : IDisposable
    {
        private bool disposed;
        private bool own;
        private BXSqlConnection conn;
        private BXSqlTransaction trans;

        #region Public properties

        /// <summary>
        /// Gets a connection used for transaction.
        /// </summary>
        public BXSqlConnection Connection
        {
            get { return this.conn; }
        }

        /// <summary>
        /// Gets a transaction used for transaction.
        /// </summary>
        public BXSqlTransaction Transaction
        {
            get { return this.trans; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BXSqlTransactionHelper"/> class with existing transaction.
        /// </summary>
        public BXSqlTransactionHelper(BXSqlTransaction trans)
            : this((trans != null ? trans.Connection : null), trans, dontCreateOwnTransaction: false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXSqlTransactionHelper"/> class with existing transaction.
        /// </summary>
        public BXSqlTransactionHelper(BXSqlTransaction trans, bool dontCreateOwnTransaction)
            : this((trans != null ? trans.Connection : null), trans, dontCreateOwnTransaction)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXSqlTransactionHelper"/> class.
        /// </summary>
        public BXSqlTransactionHelper(BXSqlConnection conn, BXSqlTransaction trans)
            : this(conn, trans, dontCreateOwnTransaction: false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXSqlTransactionHelper"/> class.
        /// </summary>
        public BXSqlTransactionHelper(BXSqlConnection conn, BXSqlTransaction trans, bool dontCreateOwnTransaction)
        {
            // A connection and a transaction must be supplied together or both left out.
            if ((conn == null && trans != null) || (conn != null && trans == null))
            {
                throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));
            }

            if (conn == null)
            {
                // Ownership applies only when nothing was supplied; only then do Commit and
                // Dispose act.
                own = true;
                // With dontCreateOwnTransaction set, the helper owns nothing and both fields stay
                // null, so commands run outside any transaction.
                if (!dontCreateOwnTransaction)
                {
                    conn = new BXSqlConnection();
                    trans = conn.BeginTransaction();
                }
            }
            this.conn = conn;
            this.trans = trans;
        }

        #endregion

        /// <summary>
        /// Creates the command and enlists it in the transaction.
        /// </summary>
        /// <param name="text">Command text.</param>
        /// <returns>Created command.</returns>
        public BXSqlCommand CreateCommand(String text)
        {
            BXSqlCommand res = new BXSqlCommand(text);
            // Commands are only enlisted when a transaction exists.
            if (trans != null) { res.InTransaction(trans); }
            return res;
        }

        /// <summary>
        /// Commits the underlying transaction be executing the <see cref="BXSqlTransaction.Commit"/> method of <see cref="BXSqlTransaction"/> class.
        /// </summary>
        public void Commit()
        {
            // A transaction supplied by the caller is never committed here; its owner decides.
            if (this.own && this.trans != null)
            {
                this.trans.Commit();
            }
        }

        /// <summary>
        /// Does nothing for a supplied transaction. Disposing an owned transaction that was not
        /// committed is expected to roll it back.
        /// </summary>
        public void Dispose()
        {
            // The disposed flag is never set, but the nulled fields keep a second call harmless.
            if (this.disposed || !this.own) { return; }
            if (this.trans != null)
            {
                this.trans.Dispose();
                this.trans = null;
            }
            if (this.conn != null)
            {
                this.conn.Close();
                this.conn = null;
            }
        }
    }
}
