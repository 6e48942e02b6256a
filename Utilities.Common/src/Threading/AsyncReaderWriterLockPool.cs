/*
 * Hands out one AsyncReaderWriterLock per key, creating it on first use and keeping it in a
 * dictionary guarded by _syncObject. ReadLockAsync and WriteLockAsync get the entry through
 * GetLocker, which records a capture. They then await the inner lock and return a Releaser whose
 * callback undoes the counters. Each entry keeps interlocked counters for waiters and holders,
 * which the per-key query methods read. When a lifetime timeout is set, entries with no captures
 * and no use for longer than that timeout are removed by TryFlush, which GetLocker runs on every
 * acquisition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio.Threading;

namespace Utilities.Common.Threading
{
    public sealed class AsyncReaderWriterLockPool<TKey> : IDisposable
        where TKey : IEquatable<TKey>
    {
        #region SharedReadWriteLocker

        /// <summary>
        /// Pool entry for one key, pairing the lock with a capture count and per-mode counters. The
        /// counters are updated with Interlocked outside the pool lock, so the Is* properties give
        /// a snapshot that may already be stale.
        /// </summary>
        private sealed class SharedReadWriteLocker : IDisposable
        {
            #region Methods

            /// <summary>
            /// Counts one more user of this entry. Restarting the stopwatch makes expiry run from
            /// the most recent capture, not from creation.
            /// </summary>
            public void Capture()
            {
                Interlocked.Increment(ref _captureCount);
                if (_lifetimeTimeout != -1)
                {
                    _lifetime.Restart();
                }
            }

            /// <summary>
            /// Undoes a matching Held call for the same mode; HeldMode.Unknown or any other value
            /// throws ArgumentException.
            /// </summary>
            public void Release(HeldMode mode)
            {
                switch (mode)
                {
                    case HeldMode.WaitReading:
                        Interlocked.Decrement(ref _waitReadingCounter);
                        break;
                    case HeldMode.WaitWriting:
                        Interlocked.Decrement(ref _waitWritingCounter);
                        break;
                    case HeldMode.Read:
                        Interlocked.Decrement(ref _readCounter);
                        break;
                    case HeldMode.Write:
                        Interlocked.Decrement(ref _writeCounter);
                        break;
                    default:
                        throw new ArgumentException(message: "invalid held mode", nameof(mode));
                }
            }

            /// <summary>
            /// Drops one capture; when the count reaches zero and the timeout has passed, IsExpired
            /// turns true.
            /// </summary>
            public void Free()
            {
                Interlocked.Decrement(ref _captureCount);
            }

            /// <summary>
            /// Zeroes the capture count, stops the lifetime clock and disposes the inner lock;
            /// TryFlush calls this after taking the entry out of the dictionary.
            /// </summary>
            public void Dispose()
            {
                _captureCount = 0;

                _lifetime.Stop();
                Value.Dispose();
            }

            /// <summary>
            /// Raises the counter for the given mode; each call must later be paired with Release
            /// of the same mode.
            /// </summary>
            internal void Held(HeldMode mode)
            {
                switch (mode)
                {
                    case HeldMode.WaitReading:
                        Interlocked.Increment(ref _waitReadingCounter);
                        break;
                    case HeldMode.WaitWriting:
                        Interlocked.Increment(ref _waitWritingCounter);
                        break;
                    case HeldMode.Read:
                        Interlocked.Increment(ref _readCounter);
                        break;
                    case HeldMode.Write:
                        Interlocked.Increment(ref _writeCounter);
                        break;
                    default:
                        throw new ArgumentException(message: "invalid held mode", nameof(mode));
                }
            }

            #endregion

            #region Properties

            public AsyncReaderWriterLock Value { get; }

            public Int32 ReadHeldCount => _readCounter;
            public Int32 WaitReadingHeldCount => _waitReadingCounter;

            public Boolean IsWaitAnyLock => _waitReadingCounter > 0 || _waitWritingCounter > 0;

            public Boolean IsWaitReadLock => _waitReadingCounter > 0;

            public Boolean IsWaitWriteLock => _waitWritingCounter > 0;

            public Boolean IsAnyLockHeld => _readCounter > 0 || _writeCounter > 0;
            public Boolean IsReadLockHeld => _readCounter > 0;

            public Boolean IsWriteLockHeld => _writeCounter > 0;

            /// <summary>
            /// True only when a timeout is set, it has elapsed since the last capture, and no
            /// capture is open. For example, with a timeout of 5000 an entry freed 6 s ago and not
            /// captured since is expired, while a lock still held keeps the capture count at 1 and
            /// blocks expiry.
            /// </summary>
            public Boolean IsExpired => _lifetimeTimeout != -1 && _lifetime!.ElapsedMilliseconds > _lifetimeTimeout && _captureCount == 0;

            #endregion

            #region Fields

            private readonly Stopwatch? _lifetime;
            private readonly Int32 _lifetimeTimeout;

            #region Synchronized

            /// <summary>
            /// Number of callers that went through GetLocker and have not yet called Free, whether
            /// waiting for or holding the lock.
            /// </summary>
            private Int32 _captureCount;
            private Int32 _readCounter;
            private Int32 _writeCounter;
            private Int32 _waitReadingCounter;
            private Int32 _waitWritingCounter;

            #endregion

            #endregion

            /// <summary>
            /// A positive timeout turns on expiry and starts the clock, and -1 means the entry
            /// never expires. Zero or anything below -1 throws, so an invalid pool timeout only
            /// surfaces on the first GetLocker call.
            /// </summary>
            public SharedReadWriteLocker(AsyncReaderWriterLock value, Int32 lifetimeTimeout = -1)
            {
                Value = value;

                if (lifetimeTimeout > 0)
                {
                    _lifetime = new Stopwatch();
                    _lifetime.Start();
                }
                else if (lifetimeTimeout == 0 || lifetimeTimeout < -1)
                {
                    throw new ArgumentException(nameof(lifetimeTimeout));
                }

                _lifetimeTimeout = lifetimeTimeout;
            }
        }

        #endregion

        #region HeldMode

        /// <summary>
        /// Unknown is never passed by the pool, and Held and Release throw if it is.
        /// </summary>
        private enum HeldMode : byte
        {
            Unknown,
            WaitReading,
            Read,
            WaitWriting,
            Write,
        }

        #endregion

        #region Methods

        /// <summary>
        /// Counter order: GetLocker adds a capture, WaitReading rises while awaiting, and Read
        /// rises once the lock is granted. The returned Releaser later drops Read and the capture,
        /// so the entry cannot expire while the read lock is held.
        /// </summary>
        public async Task<Releaser> ReadLockAsync(TKey id, CancellationToken cancellationToken = default)
        {
            // Fast check before locking; GetLocker checks again under _syncObject, which covers a
            // Dispose that runs in between.
            if (_disposeCounter == 1)
            {
                throw new ObjectDisposedException(nameof(AsyncReaderWriterLockPool<TKey>));
            }

            SharedReadWriteLocker locker = GetLocker(id);
            locker.Held(HeldMode.WaitReading);
            try
            {
                AsyncReaderWriterLock.Releaser releaser = await locker.Value.ReadLockAsync(cancellationToken);

                locker.Held(HeldMode.Read);
                return new Releaser(releaser, onDispose: () =>
                {
                    locker.Release(HeldMode.Read);
                    locker.Free();
                });
            }
            catch
            {
                // The lock was not obtained (for example, the token was canceled), so no Releaser
                // will ever free the capture; it has to be freed here.
                locker.Free();
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the waiting counter counts only callers
                // still suspended in the await.
                locker.Release(HeldMode.WaitReading);
            }
        }

        /// <summary>
        /// Same counter sequence as ReadLockAsync, but with the WaitWriting and Write counters and
        /// the exclusive lock.
        /// </summary>
        public async Task<Releaser> WriteLockAsync(TKey id, CancellationToken cancellationToken = default)
        {
            if (_disposeCounter == 1)
            {
                throw new ObjectDisposedException(nameof(AsyncReaderWriterLockPool<TKey>));
            }

            SharedReadWriteLocker locker = GetLocker(id);
            locker.Held(HeldMode.WaitWriting);
            try
            {
                AsyncReaderWriterLock.Releaser releaser = await locker.Value.WriteLockAsync(cancellationToken);

                locker.Held(HeldMode.Write);
                return new Releaser(releaser, onDispose: () =>
                {
                    locker.Release(HeldMode.Write);
                    locker.Free();
                });
            }
            catch
            {
                locker.Free();
                throw;
            }
            finally
            {
                locker.Release(HeldMode.WaitWriting);
            }
        }

        /// <summary>
        /// Takes every expired entry out of the dictionary and disposes it. Entries with an open
        /// capture are never removed, because IsExpired requires a capture count of zero.
        /// </summary>
        public void TryFlush()
        {
            lock (_syncObject)
            {
                if (_disposeCounter == 1)
                {
                    throw new ObjectDisposedException(nameof(AsyncReaderWriterLockPool<TKey>));
                }

                if (_lockersPool.Count > 0)
                {
                    // The query is copied to an array first, because removing from a Dictionary
                    // while enumerating it throws InvalidOperationException.
                    foreach ((TKey key, SharedReadWriteLocker locker) in _lockersPool.Where(x => x.Value.IsExpired).Select(x => (x.Key, x.Value))
                        .ToArray())
                    {
                        _lockersPool.Remove(key);
                        locker.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first call do the cleanup; later calls do nothing.
        /// Only the inner locks are disposed here, then the dictionary is cleared.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposeCounter, 1) == 0)
            {
                lock (_syncObject)
                {
                    foreach (SharedReadWriteLocker lockLocker in _lockersPool.Values)
                    {
                        lockLocker.Value.Dispose();
                    }

                    _lockersPool.Clear();
                }
            }
        }

        private void OnCompleted()
        {
            lock (_syncObject)
            {
            }
        }

        /// <summary>
        /// Finds or creates the entry for id and captures it, all under _syncObject, so two callers
        /// asking for the same new key get the same entry.
        /// </summary>
        private SharedReadWriteLocker GetLocker(TKey id)
        {
            lock (_syncObject)
            {
                if (_disposeCounter == 1)
                {
                    throw new ObjectDisposedException(nameof(AsyncReaderWriterLockPool<TKey>));
                }

                if (!_lockersPool.TryGetValue(id, out SharedReadWriteLocker? locker))
                {
                    locker = new SharedReadWriteLocker(new AsyncReaderWriterLock(), _lockerLifetimeTimeout);

                    _lockersPool[id] = locker;
                }

                locker.Capture();

                // Monitor locks are re-entrant, so calling TryFlush while holding _syncObject is
                // allowed. The entry just captured cannot be flushed here, since its capture count
                // is above zero.
                TryFlush();

                return locker;
            }
        }

        #endregion

        #region Properties

        public Int32 ActiveLockersCount
        {
            get
            {
                lock (_syncObject)
                {
                    return _lockersPool.Count;
                }
            }
        }

        /// <summary>
        /// This and the query methods below return 0 or false for a key that was never used or
        /// whose entry has already been flushed.
        /// </summary>
        public Int32 WaitReadLockCount(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) ? locker.WaitReadingHeldCount : 0;
            }
        }

        public Boolean IsWaitAnyLock(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) && locker.IsWaitAnyLock;
            }
        }

        public Boolean IsWaitReadLock(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) && locker.IsWaitReadLock;
            }
        }

        public Boolean IsWaitWriteLock(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) && locker.IsWaitWriteLock;
            }
        }

        public Int32 ReadLockHeldCount(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) ? locker.ReadHeldCount : 0;
            }
        }

        public Boolean IsAnyLockHeld(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) && locker.IsAnyLockHeld;
            }
        }

        public Boolean IsReadLockHeld(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) && locker.IsReadLockHeld;
            }
        }

        public Boolean IsWriteLockHeld(TKey key)
        {
            lock (_syncObject)
            {
                return _lockersPool.TryGetValue(key, out SharedReadWriteLocker? locker) && locker.IsWriteLockHeld;
            }
        }

        #endregion

        #region Fields

        private readonly Object _syncObject;
        private readonly Dictionary<TKey, SharedReadWriteLocker> _lockersPool;
        /// <summary>
        /// Lifetime in milliseconds given to every new entry; -1 disables expiry.
        /// </summary>
        private readonly Int32 _lockerLifetimeTimeout;

        /// <summary>
        /// 0 while the pool is live and 1 after Dispose; it is set only through
        /// Interlocked.Exchange.
        /// </summary>
        private Int32 _disposeCounter;

        #endregion

        /// <summary>
        /// The timeout is stored unchecked here; SharedReadWriteLocker validates it when the first
        /// entry is created.
        /// </summary>
        public AsyncReaderWriterLockPool(Int32 lockerLifetimeTimeout = -1)
        {
            _syncObject = new Object();
            _lockersPool = new Dictionary<TKey, SharedReadWriteLocker>();
            _lockerLifetimeTimeout = lockerLifetimeTimeout;
        }
    }
}
