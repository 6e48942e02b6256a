using System;
using System.Collections.Generic;

namespace Utilities.Common.Extensions
{
    /// <summary>
    /// Adapts a two-argument predicate into an IEqualityComparer; the predicate alone decides
    /// equality.
    /// </summary>
    public sealed class AnonymousEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;

        public AnonymousEqualityComparer(Func<T, T, bool> equals)
        {
            _equals = equals;
        }

        /// <summary>
        /// Nulls are passed straight to the predicate, so it must handle them itself.
        /// </summary>
        public bool Equals(T? x, T? y) => _equals(x!, y!);

        // The function can't tell which items it calls equal, so every item shares one hash and only Equals decides.
        public int GetHashCode(T obj) => 0;
    }

}
