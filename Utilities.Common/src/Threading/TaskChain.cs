/*
 * Runs enqueued work strictly one after another by chaining each item as a continuation of the
 * previous tail task, under _taskLocker. Continuations run whatever the outcome of the previous
 * item, so a faulted item does not stop the chain. Every continuation carries a token linked to an
 * internal source, so Dispose cancels items that have not started yet. The Task property waits
 * until the chain has no unfinished tail.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Utilities.Common.Threading
{
    public sealed class TaskChain : IDisposable
    {
        #region Methods

        /// <summary>
        /// Loops because items can be appended while the current tail is awaited; it returns only
        /// after reading a tail that has already finished. If the awaited task faults or is
        /// canceled, the await throws.
        /// </summary>
        private async Task GetTailAsync()
        {
            Task? task;
            lock (_taskLocker)
            {
                task = _task;
            }

            while (task is not null && !task.IsCanceled && !task.IsFaulted && !task.IsCompleted)
            {
                await task.ConfigureAwait(false);
                lock (_taskLocker)
                {
                    task = _task;
                }
            }
        }

        /// <summary>
        /// Выполняет поставленную в очередь задачу после завршения предыдущей
        /// </summary>
        public void Enqueue(Func<Task> taskGenerator)
        {
            lock (_taskLocker)
            {
                // TaskContinuationOptions.None runs the item after any outcome of the previous
                // one. Unwrap makes the tail wait for the task returned by the generator, not just
                // for the call. If the token is canceled before the item starts, the item is
                // skipped and the tail is canceled.
                _task = _task.ContinueWith(_ => taskGenerator(),
                        _cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default)
                    .Unwrap();
            }
        }

        /// <summary>
        /// Выполняет поставленную в очередь задачу после завршения предыдущей
        /// </summary>
        public void Enqueue(Func<CancellationToken, Task> taskGenerator)
        {
            lock (_taskLocker)
            {
                _task = _task.ContinueWith(_ => taskGenerator(_cancellationToken),
                        _cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default)
                    .Unwrap();
            }
        }

        /// <summary>
        /// Выполняет поставленную в очередь задачу после завршения предыдущей
        /// </summary>
        public void Enqueue(Func<CancellationToken, Task> taskGenerator, CancellationToken cancellationToken)
        {
            CancellationTokenSource? linkedSource = _cancellationToken != CancellationToken.None
                ? CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken)
                : null;
            CancellationToken token = linkedSource?.Token ?? cancellationToken;
            lock (_taskLocker)
            {
                _task = _task.ContinueWith(_ => taskGenerator(token),
                        _cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default)
                    .Unwrap();
                // Disposes the linked source once the item finishes; this side continuation is not
                // part of the chain.
                _task.ContinueWith(_ => linkedSource?.Dispose(), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Выполняет поставленную в очередь задачу после завршения предыдущей
        /// </summary>
        public void Enqueue(Action action)
        {
            lock (_taskLocker)
            {
                _task = _task.ContinueWith(_ => action(),
                    _cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Выполняет поставленную в очередь задачу после завршения предыдущей
        /// </summary>
        public void Enqueue(Action<CancellationToken> action)
        {
            lock (_taskLocker)
            {
                _task = _task.ContinueWith(_ => action(_cancellationToken),
                    _cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Выполняет поставленную в очередь задачу после завршения предыдущей
        /// </summary>
        public void Enqueue(Action<CancellationToken> action, CancellationToken cancellationToken)
        {
            CancellationTokenSource? linkedSource = _cancellationToken != CancellationToken.None
                ? CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken)
                : null;
            CancellationToken token = linkedSource?.Token ?? cancellationToken;
            lock (_taskLocker)
            {
                _task = _task.ContinueWith(_ => action(token),
                    _cancellationToken, TaskContinuationOptions.None, TaskScheduler.Default);
                _task.ContinueWith(_ => linkedSource?.Dispose(), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Cancels the internal source; items not yet started become canceled, and an item already
        /// running sees cancellation only through its token.
        /// </summary>
        public void Dispose()
        {
            _cancellation.Cancel();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each read starts a new wait that covers the items enqueued up to the moment the wait
        /// finishes.
        /// </summary>
        public Task Task => GetTailAsync();

        #endregion

        #region Fields

        private Task _task;
        private Object _taskLocker;
        private CancellationToken _cancellationToken;
        private CancellationTokenSource _cancellation;

        #endregion

        #region Constructor

        public TaskChain() : this(CancellationToken.None)
        {
        }

        public TaskChain(CancellationToken token)
        {
            _task = Task.CompletedTask;
            _taskLocker = new Object();
            _cancellation = new CancellationTokenSource();
            _cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token, token).Token;
        }
        #endregion
    }
}
