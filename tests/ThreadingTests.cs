/*
 * Tests for the keyed async reader-writer lock pool and the two task chains. Work runs on real
 * threads, so each wait is bounded by Timeout and conditions are polled with WaitUntil.
 * TaskCompletionSource gates hold a queued item at a known point, so the tests can check what has
 * and has not run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Common.Threading;
using Xunit;

namespace Tests
{
    public class ThreadingTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Polls every 5 ms, and fails the test once Timeout has passed without the condition
        /// holding.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "condition not reached in time");
                await Task.Delay(5);
            }
        }

        [Fact]
        public async Task ReadersOfAKeyShareAWriterWaitsForThemAndOtherKeysDoNotBlock()
        {
            var pool = new AsyncReaderWriterLockPool<string>();

            // Lock calls go through Task.Run and WaitAsync, so a lock that never arrives fails the
            // test instead of hanging it.
            Releaser first = await Task.Run(() => pool.ReadLockAsync("a")).WaitAsync(Timeout);
            Releaser second = await Task.Run(() => pool.ReadLockAsync("a")).WaitAsync(Timeout);
            // Two readers of the same key hold the lock at the same time.
            Assert.Equal(2, pool.ReadLockHeldCount("a"));

            // The writer must wait behind the readers, so it is left running while WaitUntil polls
            // until the pool reports it waiting.
            Task<Releaser> writer = Task.Run(() => pool.WriteLockAsync("a"));
            await WaitUntil(() => pool.IsWaitWriteLock("a"));
            Assert.True(pool.IsWaitAnyLock("a"));

            // A write lock on another key is granted at once, while "a" is still busy.
            Releaser other = await Task.Run(() => pool.WriteLockAsync("b")).WaitAsync(Timeout);
            Assert.True(pool.IsWriteLockHeld("b"));
            await other.DisposeAsync();
            // Releasing "b" does nothing for the writer waiting on "a".
            Assert.False(writer.IsCompleted);

            await first.DisposeAsync();
            await second.DisposeAsync();
            // The writer gets the lock only once both readers have been released.
            Releaser write = await writer.WaitAsync(Timeout);
            Assert.True(pool.IsWriteLockHeld("a"));
            Assert.False(pool.IsReadLockHeld("a") || pool.IsWaitWriteLock("a"));
            await write.DisposeAsync();
            Assert.False(pool.IsAnyLockHeld("a"));

            // After Dispose, a new lock request fails with ObjectDisposedException.
            pool.Dispose();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => pool.ReadLockAsync("a"));
        }

        [Fact]
        public async Task ExpiredLockersAreFlushedOnceReleased()
        {
            // The pool gets a locker lifetime of 20; a key's locker stays counted in
            // ActiveLockersCount until TryFlush removes it.
            using var pool = new AsyncReaderWriterLockPool<int>(lockerLifetimeTimeout: 20);

            Releaser held = await Task.Run(() => pool.ReadLockAsync(1)).WaitAsync(Timeout);
            await Task.Delay(50);
            // A locker that is still held is kept, even after its lifetime has passed.
            pool.TryFlush();
            Assert.Equal(1, pool.ActiveLockersCount);

            await held.DisposeAsync();
            await Task.Delay(50);
            // Once it has been released and is past its lifetime, TryFlush removes it.
            pool.TryFlush();
            Assert.Equal(0, pool.ActiveLockersCount);
        }

        [Fact]
        public async Task TaskChainRunsQueuedWorkInOrder()
        {
            var order = new ConcurrentQueue<int>();
            using var chain = new TaskChain();
            using var cancellation = new CancellationTokenSource();

            // Items of each overload shape, with and without a token, run one at a time in queue
            // order: the first item's 30 ms delay doesn't let later items overtake it.
            chain.Enqueue(async () => { await Task.Delay(30); order.Enqueue(1); });
            chain.Enqueue(() => order.Enqueue(2));
            chain.Enqueue(async token => { await Task.Delay(10, token); order.Enqueue(3); });
            chain.Enqueue(_ => order.Enqueue(4));
            chain.Enqueue(token => Task.Run(() => order.Enqueue(5), token), cancellation.Token);
            chain.Enqueue(_ => order.Enqueue(6), cancellation.Token);

            // chain.Task completes once all queued work is done.
            await chain.Task.WaitAsync(Timeout);

            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, order);
        }

        [Fact]
        public async Task TaskChainDisposeCancelsWhatHasNotStarted()
        {
            var gate = new TaskCompletionSource();
            var started = new TaskCompletionSource();
            var firstDone = new TaskCompletionSource();
            var secondRan = false;
            var chain = new TaskChain();

            // started shows the first item is running before Dispose, and gate keeps it running
            // across the Dispose.
            chain.Enqueue(async () => { started.SetResult(); await gate.Task; firstDone.SetResult(); });
            chain.Enqueue(() => secondRan = true);
            await started.Task.WaitAsync(Timeout);
            // Dispose lets the running item finish, but the queued second item never starts, and
            // chain.Task still completes.
            chain.Dispose();
            gate.SetResult();

            await firstDone.Task.WaitAsync(Timeout);
            await chain.Task.WaitAsync(Timeout);
            Assert.False(secondRan);
        }

        [Fact]
        public async Task LimitedTaskChainRunsInOrderAndHoldsTheProducerPastTheLimit()
        {
            var order = new ConcurrentQueue<string>();
            var gate = new TaskCompletionSource();
            var started = new TaskCompletionSource();
            // queueLimit caps the number of items waiting behind the running one.
            using var chain = new LimitedTaskChain(queueLimit: 2);

            await chain.EnqueueAsync(async () => { started.SetResult(); await gate.Task; order.Enqueue("a"); }).WaitAsync(Timeout);
            await started.Task.WaitAsync(Timeout);
            // With "a" started and held, "b" and "c" fill the two waiting places.
            await chain.EnqueueAsync(() => order.Enqueue("b")).WaitAsync(Timeout);
            await chain.EnqueueAsync(async token => { await Task.Yield(); order.Enqueue("c"); }).WaitAsync(Timeout);

            // "d" is over the limit, so its EnqueueAsync stays pending until "a" finishes and a
            // place frees up.
            Task blocked = chain.EnqueueAsync(_ => order.Enqueue("d"));
            await Task.Delay(50);
            Assert.False(blocked.IsCompleted);

            gate.SetResult();
            await blocked.WaitAsync(Timeout);
            // WaitHandleQueueAsync completes once the queue has been worked through, with all four
            // items in order.
            await chain.WaitHandleQueueAsync().WaitAsync(Timeout);
            Assert.Equal(new[] { "a", "b", "c", "d" }, order);
        }

        [Fact]
        public async Task LimitedTaskChainRunsTheRestAfterAFailureAndReportsIt()
        {
            var ran = new ConcurrentQueue<int>();
            var gate = new TaskCompletionSource();
            using var chain = new LimitedTaskChain(8);

            await chain.EnqueueAsync(async () => await gate.Task).WaitAsync(Timeout);
            // This item throws, yet the items after it still run.
            await chain.EnqueueAsync(() => throw new InvalidOperationException("boom")).WaitAsync(Timeout);
            await chain.EnqueueAsync(() => ran.Enqueue(1)).WaitAsync(Timeout);
            await chain.EnqueueAsync(() => ran.Enqueue(2)).WaitAsync(Timeout);
            // Requested before the gate opens; once the queue has run, it fails with the thrown
            // InvalidOperationException.
            Task waiting = chain.WaitHandleQueueAsync();
            gate.SetResult();

            await Assert.ThrowsAsync<InvalidOperationException>(() => waiting.WaitAsync(Timeout));
            Assert.Equal(new[] { 1, 2 }, ran);
        }

        [Fact]
        public async Task LimitedTaskChainResetAndDisposeDropPendingWork()
        {
            // A limit of 0 is rejected.
            Assert.Throws<ArgumentException>(() => new LimitedTaskChain(0));

            var order = new ConcurrentQueue<string>();
            var oldGate = new TaskCompletionSource();
            var oldStarted = new TaskCompletionSource();
            var newGate = new TaskCompletionSource();
            var nextDone = new TaskCompletionSource();
            using (var busy = new LimitedTaskChain(4))
            {
                await busy.EnqueueAsync(async () => { oldStarted.SetResult(); await oldGate.Task; order.Enqueue("old"); }).WaitAsync(Timeout);
                await oldStarted.Task.WaitAsync(Timeout);
                // Reset while "old" runs: "old" still finishes, and the items queued after the
                // reset run in order after it.
                busy.Reset(4);
                await busy.EnqueueAsync(async () => { await newGate.Task; order.Enqueue("new"); }).WaitAsync(Timeout);
                await busy.EnqueueAsync(() => { order.Enqueue("next"); nextDone.SetResult(); }).WaitAsync(Timeout);
                oldGate.SetResult();
                await Task.Delay(50);
                newGate.SetResult();
                await nextDone.Task.WaitAsync(Timeout);
            }

            Assert.Equal(new[] { "old", "new", "next" }, order);

            var ran = new ConcurrentQueue<int>();
            var chain = new LimitedTaskChain(2);
            // A negative limit for Reset is rejected too.
            Assert.Throws<ArgumentException>(() => chain.Reset(-1));

            // The same check runs for Reset and then for Dispose: each one drops a queued item
            // that has not started, and the chain stays usable after Reset.
            foreach (Action<int> dropAll in new Action<int>[] { limit => chain.Reset(limit), _ => chain.Dispose() })
            {
                var gate = new TaskCompletionSource();
                var started = new TaskCompletionSource();
                await chain.EnqueueAsync(async () => { started.SetResult(); await gate.Task; }).WaitAsync(Timeout);
                await started.Task.WaitAsync(Timeout);
                await chain.EnqueueAsync(() => ran.Enqueue(0)).WaitAsync(Timeout);

                // Only Reset uses the 3; Dispose ignores it.
                dropAll(3);
                gate.SetResult();
                await Task.Delay(50);
                Assert.Empty(ran);
            }

            // After Dispose, EnqueueAsync fails with ObjectDisposedException.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => chain.EnqueueAsync(() => ran.Enqueue(1)));
        }
    }
}
