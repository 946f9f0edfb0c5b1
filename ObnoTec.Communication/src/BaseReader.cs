/*
 * Answers readiness true, completes writes, ping, name and sync at once without doing anything,
 * reports a baud switch as false, and throws on reads unless overridden. Dispose calls the virtual
 * Dispose(true) and then suppresses finalization.
 */
using System;
using System.Threading.Tasks;
 

namespace ObnoTec.Communication
{
    public abstract class BaseReader
        : IConnection,IDisposable
    {

        public virtual Task<bool> CanReadAsync()
        {
            return Task.FromResult(true);
        }

        public virtual Task WriteBytesAsync(byte[] buffer, int offset, int count)
        {
            return Task.CompletedTask;
        }

        public virtual Task<int> ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            
            
            // The method is not async, so this throws at the call itself rather than returning a
            // faulted task, and callers see it before any await.
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public virtual Task<bool> SwitchBaudRateAsync()
        {
            return Task.FromResult(false);
        }

        public virtual Task PingAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task NameAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task SyncAsync()
        {
            return Task.CompletedTask;
        }

        #region Dispose Pattern
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
    }
}
