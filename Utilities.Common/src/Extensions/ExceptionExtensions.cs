namespace Utilities.Common.Extensions
{
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System;
    using System.Threading.Tasks;
    
    /// <summary>
    /// Helpers for swallowing exceptions and for testing exception types, including the items
    /// inside an AggregateException.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Tries the {<typeparamref name="T" />}, returns result or defaultValue, optionally invokes error callback on exception
        /// </summary>
        /// <typeparam name="T">return value type</typeparam>
        /// <param name="func">function that should be called</param>
        /// <param name="defaultValue">default (reserve) value if an exception is catch</param>
        /// <param name="onError">action, that could be called if there is an error arise</param>
        /// <returns>execution <typeparamref name="T"/> on success or defaultValue on failure</returns>
        [Pure]
        public static T TryOrDefault<T>(
            Func<T> func,
            [AllowNull] T defaultValue,
            Action<Exception>? onError = null)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                // An exception thrown by onError itself is not caught and reaches the caller.
                onError?.Invoke(ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// Tries the {<typeparamref name="T" />}, asynchronously returns result or defaultValue, optionally invokes error callback on exception
        /// </summary>
        /// <typeparam name="T">return value type</typeparam>
        /// <param name="func">function that should be called</param>
        /// <param name="defaultValue">default (reserve) value if an exception is catch</param>
        /// <param name="onError">action, that could be called if there is an error arise</param>
        /// <returns>awaitable execution <typeparamref name="T"/> on success or defaultValue on failure</returns>
        public static async Task<T> TryOrDefault<T>(
            Func<Task<T>> func,
            [AllowNull] T defaultValue,
            Action<Exception>? onError = null)
        {
            try
            {
                // A synchronous throw from func(), before it returns a task, is also caught here.
                // After ConfigureAwait(false), onError may run off the caller's context.
                return await func().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }

            return defaultValue;
        }

        /// <summary>
        /// Determines whether the specified <paramref name="exception"/> is cancellation requested exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>
        ///   <c>true</c> if the specified <paramref name="exception"/> is cancellation requested exception; otherwise, <c>false</c>.
        /// </returns>
        [Pure]
        public static bool IsCanceledException(this Exception exception)
        {
            // Only one AggregateException level is inspected, so a nested AggregateException makes
            // the result false.
            var result = exception is TaskCanceledException || exception is OperationCanceledException;

            if (result is false && exception is AggregateException aggregateException)
            {
                // All inner exceptions must be cancellations. An aggregate with no inner
                // exceptions yields true.
                result = aggregateException
                    .InnerExceptions
                    .All(e => e is TaskCanceledException || e is OperationCanceledException);
            }

            return result;
        }

        /// <summary>
        /// Searches nested aggregates depth-first and returns the first match. When T is
        /// AggregateException, the aggregate itself matches before its contents.
        /// </summary>
        [Pure]
        public static bool TryGetExceptionOfType<T>(this Exception exception, [MaybeNullWhen(false)]out T result)
            where T : Exception
        {
            result = default;
            var compareResult = exception is T;

            if (compareResult is false && exception is AggregateException aggregate)
            {
                foreach (var item in aggregate.InnerExceptions)
                {
                    compareResult = TryGetExceptionOfType(item, out result);
                    if (compareResult)
                    {
                        break;
                    }
                }
            }
            else if (compareResult)
            {
                result = (T)exception;
            }

            return compareResult;
        }

        /// <summary>
        /// Nested aggregates are checked recursively. With allMatches, every inner exception must
        /// match, and an empty aggregate gives true. Otherwise one match is enough, and an empty
        /// aggregate gives false.
        /// </summary>
        [Pure]
        public static bool IsExceptionOfType<T>(this Exception exception, bool allMatches = false)
            where T : Exception
        {
            var result = exception is T;

            if (result is false && exception is AggregateException aggregate)
            {
                result = allMatches
                    ? aggregate.InnerExceptions.All(e => IsExceptionOfType<T>(e))
                    : aggregate.InnerExceptions.Any(e => IsExceptionOfType<T>(e));
            }

            return result;
        }

        /// <summary>
        /// Same rules as the single-type overload; matching either T1 or T2 counts.
        /// </summary>
        [Pure]
        public static bool IsExceptionOfType<T1, T2>(this Exception exception, bool allMatches = false)
            where T1 : Exception
            where T2 : Exception
        {
            var result = exception is T1 || exception is T2;

            if (result is false && exception is AggregateException aggregate)
            {
                result = allMatches
                    ? aggregate.InnerExceptions.All(e => IsExceptionOfType<T1, T2>(e))
                    : aggregate.InnerExceptions.Any(e => IsExceptionOfType<T1, T2>(e));
            }

            return result;
        }

        /// <summary>
        /// Same rules; matching any of the three types counts.
        /// </summary>
        [Pure]
        public static bool IsExceptionOfType<T1, T2, T3>(this Exception exception, bool allMatches = false)
            where T1 : Exception
            where T2 : Exception
            where T3 : Exception
        {
            var result = exception is T1 || exception is T2 || exception is T3;

            if (result is false && exception is AggregateException aggregate)
            {
                result = allMatches
                    ? aggregate.InnerExceptions.All(e => IsExceptionOfType<T1, T2, T3>(e))
                    : aggregate.InnerExceptions.Any(e => IsExceptionOfType<T1, T2, T3>(e));
            }

            return result;
        }

        /// <summary>
        /// Same rules; matching any of the four types counts.
        /// </summary>
        [Pure]
        public static bool IsExceptionOfType<T1, T2, T3, T4>(this Exception exception, bool allMatches = false)
            where T1 : Exception
            where T2 : Exception
            where T3 : Exception
            where T4 : Exception
        {
            var result = exception is T1 || exception is T2 || exception is T3 || exception is T4;

            if (result is false && exception is AggregateException aggregate)
            {
                result = allMatches
                    ? aggregate.InnerExceptions.All(e => IsExceptionOfType<T1, T2, T3, T4>(e))
                    : aggregate.InnerExceptions.Any(e => IsExceptionOfType<T1, T2, T3, T4>(e));
            }

            return result;
        }

        /// <summary>
        /// Same rules; matching any of the five types counts.
        /// </summary>
        [Pure]
        public static bool IsExceptionOfType<T1, T2, T3, T4, T5>(this Exception exception, bool allMatches = false)
            where T1 : Exception
            where T2 : Exception
            where T3 : Exception
            where T4 : Exception
            where T5 : Exception
        {
            var result = exception is T1 || exception is T2 || exception is T3 || exception is T4 || exception is T5;

            if (result is false && exception is AggregateException aggregate)
            {
                result = allMatches
                    ? aggregate.InnerExceptions.All(e => IsExceptionOfType<T1, T2, T3, T4, T5>(e))
                    : aggregate.InnerExceptions.Any(e => IsExceptionOfType<T1, T2, T3, T4, T5>(e));
            }

            return result;
        }
    }
}
