/*
 * Wraps a path string in a value type that compares by ordinal string equality and converts to and
 * from string. It also checks the path, and each of its name segments, against the platform's
 * invalid character sets.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Utilities.Common.Extensions
{
    public readonly struct SystemPath : IEquatable<SystemPath>
    {
        /// <summary>
        /// Built once in the static constructor from the platform's lists and shared by all
        /// instances.
        /// </summary>
        public static readonly HashSet<char> InvalidPathChars;
        public static readonly HashSet<char> InvalidFileNameChars;

        static SystemPath()
        {
            InvalidPathChars = new HashSet<char>(System.IO.Path.GetInvalidPathChars());
            InvalidFileNameChars = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
        }

        public SystemPath(string value) => _value = value;

        public string GetValue() => _value;

        private readonly string _value;

        /// <summary>
        /// The random name comes from Path.GetRandomFileName, so each call gives a different
        /// candidate path; clear passes it to SystemPathExtensions.Delete first.
        /// </summary>
        public static SystemPath CreateRandomTempPath(bool clear = false)
        {
            SystemPath tempPath = System.IO.Path.GetTempPath().AsPath().Combine(System.IO.Path.GetRandomFileName());

            if (clear) { SystemPathExtensions.Delete(tempPath, false); }

            return tempPath;
        }

        /// <summary>
        /// Uses the given fileName as is under the temp folder, so repeated calls with one name
        /// return the same path.
        /// </summary>
        public static SystemPath CreateRandomTempFileName(string fileName, bool clear = false)
        {
            SystemPath tempPath = System.IO.Path.GetTempPath().AsPath().Combine(fileName);

            if (clear) { SystemPathExtensions.Delete(tempPath, false); }

            return tempPath;
        }

        public bool IsValid()
        {
            if (!IsEmpty() && _value.All(x => !InvalidPathChars.Contains(x)))
            {
                return IsValidFileNames(_value);
            }

            return false;
        }

        /// <summary>
        /// Walks up the path with GetDirectoryName, checking each last segment: "dir/sub/file.txt"
        /// checks file.txt, sub, then dir, and stops when GetDirectoryName("dir") returns an empty
        /// string.
        /// </summary>
        private static bool IsValidFileNames(string path)
        {
            bool IsValidName(string p)
            {
                return System.IO.Path.GetFileName(p).All(x => !InvalidFileNameChars.Contains(x));
            }

            while (!string.IsNullOrEmpty(path))
            {
                if (!IsValidName(path)) { return false; }

                path = System.IO.Path.GetDirectoryName(path);
            }

            return true;
        }

        public bool IsEmpty()
        {
            return _value.IsNullOrWhiteSpace();
        }

        public static bool operator ==(SystemPath left, SystemPath right) => left.Equals(right);

        public static bool operator !=(SystemPath left, SystemPath right) => !(left == right);

        public static implicit operator string(SystemPath value) => value._value;

        public static explicit operator SystemPath(string value) => new SystemPath(value);

        /// <summary>
        /// A raw string equal to the value also counts as equal.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is string other ? _value == other
            : obj is SystemPath path && Equals(path);

        public bool Equals(SystemPath other) => _value == other._value;

        public override int GetHashCode() => -1939223833 + EqualityComparer<string>.Default.GetHashCode(_value);

        public override string ToString() => _value;

    }

}
