/*
 * Event argument carrying one value of type T, fixed at construction.
 */
using System;

namespace Utilities.Common.Extensions
{
    public class ReadOnlyEventArgs<T> : EventArgs
    {
        public ReadOnlyEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

}
