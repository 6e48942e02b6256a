/*
 * Treats enum values as int bit flags: it tests, compares, sets and clears bits by unboxing both
 * operands to int. Only enums whose underlying type is int pass the cast.
 */
namespace Utilities.Common.Extensions
{
    using System;

    public static class EnumExtensions
    {
        public static bool Has<T>(this Enum type, T value)
        {
            try
            {
                // True when every bit of value is set in type, e.g. 6 (110) and 2 (010): 6 & 2 =
                // 2, so true. A zero value always passes.
                return ((int)(object)type & (int)(object)value) == (int)(object)value;
            }
            catch
            {
                // A failed cast, such as an enum with a non-int underlying type, reports false
                // instead of throwing; Is does the same.
                return false;
            }
        }

        public static bool Is<T>(this Enum type, T value)
        {
            try
            {
                return (int)(object)type == (int)(object)value;
            }
            catch
            {
                return false;
            }
        }

        public static T Add<T>(this Enum type, T value)
        {
            try
            {
                // The combined int is boxed and unboxed as T, e.g. 4 | 1 gives 5 as T; cast
                // failures are rethrown as ArgumentException wrapping the original error.
                return (T)(object)((int)(object)type | (int)(object)value);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Could not append value from enumerated type '{typeof(T).Name}'.", ex);
            }
        }

        public static T Remove<T>(this Enum type, T value)
        {
            try
            {
                return (T)(object)((int)(object)type & ~(int)(object)value);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Could not remove value from enumerated type '{typeof(T).Name}'.", ex);
            }
        }
    }
}
