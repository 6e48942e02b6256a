/*
 * Runs queued delegates one at a time on a background task while capping how many can be waiting.
 * Each EnqueueAsync call first takes a permit from a SemaphoreSlim sized to the limit, then adds
 * the delegate to the queue and starts a processing task if none is running. The processing task
 * dequeues and runs items in order and hands permits back in batches. It keeps running after a
 * failure and rethrows the first exception once the queue drains. Reset and Dispose cancel the
 * shared token, which stops processing and releases the permits of items left in the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities.Common.Threading
{
    public sealed class LimitedTaskChain : IDisposable
    {
        #region Fields

        private readonly Object _syncObj;
        /// <summary>
        /// Items waiting to run; IsTask says whether the delegate returns a Task, and Token is null
        /// for the overloads whose delegate takes no token.
        /// </summary>
        private Queue<(Delegate Delegate, Boolean IsTask, CancellationToken? Token)> _queue = default!;
        private Task _task = default!;
        private CancellationTokenSource? _taskCancellation;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Holds queueLimit permits. A permit is taken per enqueue and returned after the item is
        /// dequeued, so at most queueLimit items are queued or waiting to be queued at once.
        /// </summary>
        private SemaphoreSlim _semaphore = null!;

        private Int32 _queueLimit;

        #endregion

        #region Constructor

        /// <summary>
        /// queueLimit must be positive. The chain token is linked to an internal source so that
        /// Reset and Dispose can cancel it apart from the caller's token.
        /// </summary>
        public LimitedTaskChain(Int32 queueLimit = 10, CancellationToken cancellationToken = default)
        {
            if (queueLimit <= 0)
            {
                throw new ArgumentException(nameof(queueLimit));
            }

            _queueLimit = queueLimit;
            _queue = new Queue<(Delegate Delegate, Boolean IsTask, CancellationToken? Token)>(queueLimit);
            _syncObj = new Object();
            _taskCancellation = new CancellationTokenSource();
            _cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(_taskCancellation.Token, cancellationToken).Token;
            _semaphore = new SemaphoreSlim(queueLimit);

            _task = Task.CompletedTask;
        }

        /// <summary>
        /// Cancels the current token so the running processor stops, then replaces the source, the
        /// queue contents, the limit and the semaphore under _syncObj.
        /// </summary>
        public void Reset(Int32 queueLimit = 10, CancellationToken cancellationToken = default)
        {
            if (queueLimit <= 0)
            {
                throw new ArgumentException(nameof(queueLimit));
            }

            lock (_syncObj)
            {
                _taskCancellation!.Cancel();
                _semaphore.Dispose();

                _taskCancellation = new CancellationTokenSource();
                _cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(_taskCancellation.Token, cancellationToken).Token;
                _queue.Clear();
                _queueLimit = queueLimit;
                _semaphore = new SemaphoreSlim(queueLimit);
                _task = Task.CompletedTask;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Repeatedly awaits the current processing task until the queue is empty; if that task
        /// ends faulted, its exception propagates here.
        /// </summary>
        public async Task WaitHandleQueueAsync()
        {
            Boolean isHaveTask;
            lock (_syncObj)
            {
                isHaveTask = _queue.Count != 0;
            }

            while (isHaveTask)
            {
                if (_task != null)
                {
                    await _task.ConfigureAwait(false);
                }

                lock (_syncObj)
                {
                    isHaveTask = _queue.Count != 0;
                }
            }
        }

        /// <summary>
        /// The returned task completes once the item is queued, not once it has run.
        /// </summary>
        public Task EnqueueAsync(Func<Task> taskGenerator) => HandleQueueAsync((taskGenerator, true, null));

        public Task EnqueueAsync(Func<CancellationToken, Task> taskGenerator)
            => HandleQueueAsync((taskGenerator, true, _cancellationToken));

        /// <summary>
        /// The item gets a token that fires when either the chain or the caller cancels. The linked
        /// source is disposed inside the wrapper after the item runs.
        /// </summary>
        public Task EnqueueAsync(Func<CancellationToken, Task> taskGenerator, CancellationToken cancellationToken)
        {
            // _cancellationToken equals None only after Dispose; in that case the caller's token
            // is used as is.
            CancellationTokenSource? linkedSource = _cancellationToken != CancellationToken.None
                ? CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken)
                : null;
            CancellationToken token = linkedSource?.Token ?? cancellationToken;
            Func<CancellationToken, Task> disposingGenerator = async itemToken =>
            {
                using (linkedSource)
                {
                    await taskGenerator(itemToken).ConfigureAwait(false);
                }
            };

            return HandleQueueAsync((disposingGenerator, true, token));
        }

        public Task EnqueueAsync(Action action) => HandleQueueAsync((action, false, null));

        public Task EnqueueAsync(Action<CancellationToken> action) => HandleQueueAsync((action, false, _cancellationToken));

        public Task EnqueueAsync(Action<CancellationToken> action, CancellationToken cancellationToken)
        {
            CancellationTokenSource? linkedSource = _cancellationToken != CancellationToken.None
                ? CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken)
                : null;
            CancellationToken token = linkedSource?.Token ?? cancellationToken;
            Action<CancellationToken> disposingAction = itemToken =>
            {
                using (linkedSource)
                {
                    action(itemToken);
                }
            };

            return HandleQueueAsync((disposingAction, false, token));
        }

        /// <summary>
        /// Waiting for a permit blocks the caller while the queue is full, and throws
        /// OperationCanceledException if the chain is canceled meanwhile.
        /// </summary>
        private async Task HandleQueueAsync((Delegate Delegate, Boolean IsTask, CancellationToken? Token) delegateInfo)
        {
            await _semaphore.WaitAsync(_cancellationToken).ConfigureAwait(false);
            lock (_syncObj)
            {
                _queue.Enqueue(delegateInfo);

                // A new processor is started only when the previous one has finished; otherwise
                // the running loop will reach this item.
                if (_task.IsCanceled || _task.IsFaulted || _task.IsCompleted)
                {
                    _task = CreateHandleQueueTaskAsync();
                }
            }
        }

        private Task CreateHandleQueueTaskAsync()
        {
            // The token is captured at creation, so a Reset stops this loop even though the field
            // is replaced.
            CancellationToken cancellationToken = _cancellationToken;

            return Task.Run(async () =>
            {
                Int32 tasksCount;
                ExceptionDispatchInfo? error = null;

                lock (_syncObj)
                {
                    tasksCount = _queue.Count;
                }

                Int32 counter = 0;
                // Permits go back in batches of a quarter of the limit. For example, a limit of 10
                // gives a batch size of 2, and a limit of 3 gives 0, which releases a permit after
                // every item.
                Int32 bucketSize = (Int32)(_queueLimit * 0.25);

                while (tasksCount != 0 && !cancellationToken.IsCancellationRequested)
                {
                    (Delegate Delegate, Boolean IsTask, CancellationToken? Token) delegateInfo = default;
                    lock (_syncObj)
                    {
                        delegateInfo = _queue.Dequeue();

                        counter++;
                    }

                    // tasksCount == 1 means this is the last item seen, so pending permits are
                    // flushed instead of waiting for a full batch.
                    if (counter >= bucketSize || tasksCount == 1)
                    {
                        _semaphore.Release(counter);
                        counter = 0;
                    }

                    try
                    {
                        if (!delegateInfo.IsTask)
                        {
                            if (delegateInfo.Token.HasValue)
                            {
                                ((Action<CancellationToken>) delegateInfo.Delegate).Invoke(delegateInfo.Token.Value);
                            }
                            else
                            {
                                ((Action) delegateInfo.Delegate).Invoke();
                            }
                        }
                        else if (delegateInfo.Token.HasValue)
                        {
                            await ((Func<CancellationToken, Task>) delegateInfo.Delegate).Invoke(delegateInfo.Token
                                    .Value)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await ((Func<Task>) delegateInfo.Delegate).Invoke()
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Only the first exception is kept; later items still run.
                        error ??= ExceptionDispatchInfo.Capture(exception);
                    }

                    lock (_syncObj)
                    {
                        tasksCount = _queue.Count;

                        // Marking _task completed inside the same lock as the empty check makes an
                        // enqueue that arrives after the loop ends start a new processor instead
                        // of relying on this one.
                        if (tasksCount == 0 && !cancellationToken.IsCancellationRequested)
                        {
                            _task = Task.CompletedTask;
                        }
                    }
                }

                // Rethrows with the original stack trace, so awaiting _task reports the first
                // failure.
                error?.Throw();
            }).ContinueWith(t =>
            {
                // After cancellation, items still queued will never run, so their permits are
                // returned to unblock callers waiting in HandleQueueAsync.
                if (_cancellationToken.IsCancellationRequested)
                {
                    lock (_syncObj)
                    {
                        if (_queue.Count > 0)
                        {
                            _semaphore.Release(_queue.Count);
                            _queue.Clear();
                        }
                    }
                }

                // Passes the loop's exception on, so the continuation task ends faulted or
                // canceled just as the loop did.
                t.GetAwaiter().GetResult();
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Cancels processing and clears the queue. A later enqueue links with
        /// CancellationToken.None and waits on the disposed semaphore.
        /// </summary>
        public void Dispose()
        {
            lock (_syncObj)
            {
                _taskCancellation!.Cancel();
                _semaphore.Dispose();

                _taskCancellation = null;
                _cancellationToken = CancellationToken.None;
                _queue.Clear();

                _task = Task.CompletedTask;
            }
        }

        #endregion
    }
}
