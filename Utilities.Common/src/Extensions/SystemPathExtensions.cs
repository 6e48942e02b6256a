/*
 * Extension helpers that wrap System.IO path, file and directory calls around SystemPath and
 * return each result as a SystemPath. SystemPath converts to string implicitly, which is how it
 * goes straight into Path, File and Directory methods. The transforms return a SystemPath instead
 * of altering the one given.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Utilities.Common.FileSystemHelpers;

namespace Utilities.Common.Extensions
{
    public static class SystemPathExtensions
    {
        private const string DevicePrefix = @"\\?\";

        public static SystemPath AsPath(this string value) => new SystemPath(value);

        public static SystemPath Combine(this SystemPath path, string other) => Path.Combine(path, other).AsPath();

        public static SystemPath GetDirectoryName(this SystemPath path) => Path.GetDirectoryName(path)!.AsPath();

        /// <summary>
        /// Checks both separator characters, so "a/" on Windows also counts as ending in a
        /// separator.
        /// </summary>
        public static SystemPath EnsureTrailingSlash(this SystemPath path) => EndsWithSeparator(path) ? path : (path + Path.DirectorySeparatorChar).AsPath();

        /// <summary>
        /// Only one trailing character is removed: "a//" becomes "a/".
        /// </summary>
        public static SystemPath CutLastTrailingSlash(this SystemPath path) => EndsWithSeparator(path) ? path.GetValue()[..^1].AsPath() : path;

        public static SystemPath ToDevicePath(this SystemPath path)
        {
            string value = path;

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || value.StartsWith(DevicePrefix, StringComparison.Ordinal))
            {
                return path;
            }

            // "\\server\share" becomes "\\?\UNC\server\share" and "C:\dir" becomes "\\?\C:\dir".
            // Paths that already carry the prefix come back as given, and so does every path off
            // Windows.
            return (value.StartsWith(@"\\", StringComparison.Ordinal) ? DevicePrefix + @"UNC\" + value[2..] : DevicePrefix + value).AsPath();
        }

        public static bool Exists(this SystemPath path) => File.Exists(path) || Directory.Exists(path);

        public static FileInfo ToFileInfo(this SystemPath path) => new FileInfo(path);

        /// <summary>
        /// With throwOnError false, any exception from the delete is swallowed; with true, it
        /// propagates.
        /// </summary>
        public static void Delete(SystemPath path, bool throwOnError)
        {
            try
            {
                FileSystemWalker.Delete(path);
            }
            catch (Exception) when (!throwOnError)
            {
            }
        }

        private static bool EndsWithSeparator(string path) => path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar);
    }

}
