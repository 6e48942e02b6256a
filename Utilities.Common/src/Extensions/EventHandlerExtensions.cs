/*
 * Helpers for raising events and building their arguments. CreateArgs and the argument-taking
 * SafeInvoke overloads wrap a value in EventArgs<T> or ReadOnlyEventArgs<T>. SafeInvoke calls a
 * handler only when it is non-null. HandleOnce wraps an action in a handler that removes itself
 * from the handler variable before the action runs.
 */
namespace Utilities.Common.Extensions
{
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System;

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// The discarded handler parameter only lets T be inferred from the handler's type; it is
        /// never invoked.
        /// </summary>
        [Pure][SuppressMessage("ReSharper", "UnusedParameter.Global")]
        public static EventArgs<T> CreateArgs<T>(this EventHandler<EventArgs<T>> _, T argument)
        {
            return new EventArgs<T>(argument);
        }

        [Pure][SuppressMessage("ReSharper", "UnusedParameter.Global")]
        public static ReadOnlyEventArgs<T> CreateArgs<T>(this EventHandler<ReadOnlyEventArgs<T>> _, T argument)
        {
            return new ReadOnlyEventArgs<T>(argument);
        }

        /// <summary>
        /// A null handler, meaning no subscribers, is skipped without error; this overload sends
        /// EventArgs.Empty.
        /// </summary>
        public static void SafeInvoke(this EventHandler? handler, object sender)
        {
            handler?.Invoke(sender, EventArgs.Empty);
        }

        public static void SafeInvoke<T>(this EventHandler<T>? handler, object sender, T args)
            where T : EventArgs
        {
            handler?.Invoke(sender, args);
        }

        public static void SafeInvoke<T>(this EventHandler<EventArgs<T>>? handler, object sender, T argument)
        {
            handler?.Invoke(sender, new EventArgs<T>(argument));
        }

        public static void SafeInvoke<T>(this EventHandler<ReadOnlyEventArgs<T>>? handler, object sender, T argument)
        {
            handler?.Invoke(sender, new ReadOnlyEventArgs<T>(argument));
        }

        public static void HandleOnce(this EventHandler? handler, Action handleAction)
        {
            // internalHandler is declared before it is assigned so that the lambda can refer to
            // itself when it removes itself.
            EventHandler? internalHandler = null;

            internalHandler = (_, _2) =>
            {
                handler -= internalHandler;
                handleAction();
            };

            handler += internalHandler;
        }

        /// <summary>
        /// The other overloads follow the same pattern and pass the sender, the args or both to
        /// handleAction.
        /// </summary>
        public static void HandleOnce(this EventHandler? handler, Action<object> handleAction)
        {
            EventHandler? internalHandler = null;

            internalHandler = (sender, _) =>
            {
                handler -= internalHandler;
                handleAction(sender);
            };

            handler += internalHandler;
        }

        public static void HandleOnce<T>(this EventHandler<T>? handler, Action<T> handleAction)
            where T : EventArgs
        {
            EventHandler<T>? internalHandler = null;

            internalHandler = (_, args) =>
            {
                handler -= internalHandler;
                handleAction(args);
            };

            handler += internalHandler;
        }

        public static void HandleOnce<T>(this EventHandler<T>? handler, Action<object, T> handleAction)
            where T : EventArgs
        {
            EventHandler<T>? internalHandler = null;

            internalHandler = (sender, args) =>
            {
                handler -= internalHandler;
                handleAction(sender, args);
            };

            handler += internalHandler;
        }
    }
}
