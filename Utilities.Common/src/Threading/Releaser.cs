/*
 * Wraps the inner lock releaser together with a callback, so that disposing it both releases the
 * lock and updates the pool's counters.
 */
using System;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Threading;

namespace Utilities.Common.Threading
{
    public readonly struct Releaser : System.IAsyncDisposable
    {
        public Releaser(AsyncReaderWriterLock.Releaser releaser, Action onDispose)
        {
            _releaser = releaser;
            _onDispose = onDispose;
        }

        /// <summary>
        /// The inner lock is released first, so the callback's counter and capture updates happen
        /// only after the lock is actually free.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _releaser.DisposeAsync().ConfigureAwait(false);
            _onDispose();
        }

        #region Fields

        private readonly AsyncReaderWriterLock.Releaser _releaser;
        private readonly Action _onDispose;

        #endregion
    }
}
