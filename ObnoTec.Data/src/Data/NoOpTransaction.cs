/*
 * Satisfies IDbTransaction with a null Connection, an unspecified isolation level, and empty
 * Commit, Rollback and Dispose bodies.
 */
using System.Data;

namespace ObnoTec.Data
{
    // Transaktion, die nichts tut
    internal class NoOpTransaction : IDbTransaction
    {
        public IDbConnection Connection => null;

        public IsolationLevel IsolationLevel => IsolationLevel.Unspecified;

        public void Commit() { }

        public void Rollback() { }

        public void Dispose() { }
    }
}
