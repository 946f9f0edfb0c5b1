/*
 * Wraps an IDbTransaction and passes Connection, IsolationLevel, Commit and Rollback straight
 * through to it. On its first call, Dispose disposes the inner transaction and then invokes the
 * callback given to the constructor; later calls do nothing. Any rollback of uncommitted work
 * comes from the inner transaction's own Dispose.
 */
using System;
using System.Data;

namespace ObnoTec.Data
{
    // Wrapper für DbTransaction, die Dispose() überschreibt, damit die Ressource am Ende rollbacked wird
    internal class TransactionWrapper : IDbTransaction
    {
        private readonly IDbTransaction innerTransaction;
        private readonly Action onDispose;
        private bool disposed = false;

        public TransactionWrapper(IDbTransaction innerTransaction, Action onDispose)
        {
            this.innerTransaction = innerTransaction;
            this.onDispose = onDispose;
        }

        public IDbConnection Connection => this.innerTransaction.Connection;

        public IsolationLevel IsolationLevel => this.innerTransaction.IsolationLevel;

        public void Commit()
        {
            this.innerTransaction.Commit();
        }

        public void Rollback()
        {
            this.innerTransaction.Rollback();
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // If the inner Dispose throws, the callback is skipped and the flag stays false,
                // so a later Dispose retries both steps.
                this.innerTransaction?.Dispose();
                this.onDispose?.Invoke();
                this.disposed = true;
            }
        }
    }
}
