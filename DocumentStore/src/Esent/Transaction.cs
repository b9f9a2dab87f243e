/*
 * Wraps one ESENT transaction on a session. The constructor begins it, Commit or Rollback ends it,
 * and Dispose rolls back a transaction that was never ended. _inTransaction tracks whether the
 * transaction is still open, and _isDisposed makes Commit and Rollback throw after disposal.
 */
using System;
using Microsoft.Isam.Esent.Interop;

namespace CaltaBex.Esent
{
    internal class Transaction : ITransaction
    {
        private readonly string _name;
        private readonly Session _session;
        private bool _isDisposed;
        private bool _inTransaction;

        public bool InTransaction
        {
            get
            {
                return _inTransaction;
            }
        }

        internal Transaction(Session session, string name)
        {
            _name = name;
            _session = session;

            Begin();
        }

        public override string ToString()
        {
            return string.Format("Transaction '{0}'", _name);
        }

        public virtual void Dispose()
        {
            // Disposing without calling Commit discards the work. Dispose doesn't check
            // _isDisposed, so calling it twice does no harm.
            if (_inTransaction)
            {
                Rollback();
            }

            _isDisposed = true;
        }

        public virtual void Commit()
        {
            Commit(CommitOptions.Durable);
        }

        public virtual void Commit(CommitOptions options)
        {
            CheckNotDisposed();
            // Unlike Rollback, calling Commit a second time throws instead of being ignored.
            if (!_inTransaction)
            {
                throw new InvalidOperationException("Not in a transaction");
            }

            var grbit = GrbitFromOptions(options);
            Api.JetCommitTransaction(_session, grbit);
            _inTransaction = false;
        }

        private static CommitTransactionGrbit GrbitFromOptions(CommitOptions options)
        {
            // Only CommitOptions.Fast maps to LazyFlush, where the commit returns before the log
            // is flushed. Every other option commits durably.
            return (CommitOptions.Fast == options) ?
                CommitTransactionGrbit.LazyFlush :
                CommitTransactionGrbit.None;
        }

        public virtual void Rollback()
        {
            CheckNotDisposed();
            // A second Rollback, or a Rollback after Commit, does nothing.
            if (!_inTransaction)
            {
                return;
            }

            Api.JetRollback(_session, RollbackTransactionGrbit.None);
            _inTransaction = false;
        }

        private void Begin()
        {
            Api.JetBeginTransaction(_session);
            _inTransaction = true;
        }

        private void CheckNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException("Transaction");
            }
        }
    }
}
