/*
 * Event argument carrying one value of type T, which handlers may replace.
 */
using System;

namespace Utilities.Common.Extensions
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

}
