/*
 * Walks directory trees through the kernel32 FindFirstFileW, FindNextFile and FindClose calls and
 * hands each entry to caller callbacks, lazy enumerators or a delete routine. Each kernel32-based
 * recursive walker lists a folder by appending "*" to its path, skips the "." and ".." entries,
 * recurses into directories that are not reparse points, treats non-directories as files and
 * passes over directory reparse points. Every search handle is opened inside try and closed in
 * finally, so a recursive walk holds one open handle for each level it is inside. Only
 * GetFirstLevelEntriesForNode, EnumerateEntries and IsEmptyFolder check the platform and fall back
 * to System.IO; the other public methods call kernel32 directly. Where a token is taken, it is
 * checked as a walk starts, which throws, and the kernel32 loops also test it between entries,
 * which stops them without throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using Utilities.Common.Extensions;

namespace Utilities.Common.FileSystemHelpers
{
    public static class FileSystemWalker
    {
        /// <summary>
        /// Value FindFirstFileW returns on failure; each method starts its handle at this value so
        /// that finally calls FindClose only on a handle that was actually opened.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Opens a search and fills in the first entry; the returned handle must later go to
        /// FindClose. With "dir\*" it lists the folder's contents, and with a path and no wildcard
        /// it describes that one entry, which GetInfo and CreateEntity rely on.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATAW lpFindFileData);

        /// <summary>
        /// Moves the search to the next entry and returns false when none remain, which ends every
        /// do-while loop below. With CharSet.Unicode the runtime binds it to the wide-character
        /// export, which matches WIN32_FIND_DATAW.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATAW lpFindFileData);

        /// <summary>
        /// Releases a search handle; called from each finally block and from
        /// SafeFindHandle.ReleaseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Overload that fills WIN32_FIND_DATA by reference and wraps the handle in SafeFindHandle,
        /// so the handle is closed when the wrapper is released rather than in an explicit finally.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, BestFitMapping = false)]
        private static extern SafeFindHandle FindFirstFile(string fileName, ref WIN32_FIND_DATA data);

        /// <summary>
        /// Blittable form of the find record: the name buffers are fixed-size inline structs read
        /// through pointers, so no string is built until cFileName is read.
        /// </summary>
        [Serializable, StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode), BestFitMapping(false)]
        private struct WIN32_FIND_DATA
        {
            /// <summary>
            /// Same bit as FileAttributes.Directory (0x10).
            /// </summary>
            const int FILE_ATTRIBUTE_DIRECTORY = 16;
            internal int dwFileAttributes;
            internal FILETIME ftCreationTime;
            internal FILETIME ftLastAccessTime;
            internal FILETIME ftLastWriteTime;
            internal int nFileSizeHigh;
            internal int nFileSizeLow;
            internal int dwReserved0;
            internal int dwReserved1;
            private WIN32_FIND_DATA.FileNameBuffer _cFileName;
            private WIN32_FIND_DATA.AlternateFileNameBuffer _cAlternateFileName;
            /// <summary>
            /// Pins the inline buffer with fixed and copies chars up to the first NUL into a new
            /// string, so the pointer stays valid while the copy runs.
            /// </summary>
            internal string cFileName
            {
                get
                {
                    unsafe
                    {
                        fixed (char *namePtr = &this._cFileName.FixedElementField)
                        {
                            return new string(namePtr);
                        }
                    }
                }
            }
            /// <summary>
            /// True only for "." and "..". Trace: "." reads '.', then NUL, and returns true; ".."
            /// reads '.', '.', then NUL, and returns true; ".git" reads '.', then 'g', and returns
            /// false because 'g' is neither NUL nor '.'.
            /// </summary>
            internal bool IsRelativeDirectory
            {
                get
                {
                    unsafe
                    {
                        fixed (char *namePtr = &this._cFileName.FixedElementField)
                        {
                            if (*namePtr != '.')
                                return false;
                            char ch = namePtr[1];
                            if (ch != '\0')
                                return ch == '.' && namePtr[2] == '\0';
                            return true;
                        }
                    }
                }
            }
            /// <summary>
            /// Any entry without the directory bit counts as a file, including reparse points that
            /// are not directories.
            /// </summary>
            internal bool IsFile
            {
                get
                {
                    return (this.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0;
                }
            }
            /// <summary>
            /// Directory bit set and the name is not "." or ".."; unlike the walkers below, this
            /// test ignores the reparse-point bit.
            /// </summary>
            internal bool IsNormalDirectory
            {
                get
                {
                    if ((this.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0)
                        return !this.IsRelativeDirectory;
                    return false;
                }
            }
            /// <summary>
            /// 520 bytes hold 260 UTF-16 chars, the same length as cFileName's SizeConst in
            /// WIN32_FIND_DATAW. FixedElementField is the first char and the rest of the buffer
            /// follows it in memory, which the pointer reads in cFileName and IsRelativeDirectory
            /// depend on.
            /// </summary>
            [UnsafeValueType, StructLayout(LayoutKind.Sequential, Size = 520, CharSet = CharSet.Unicode)]
            public struct FileNameBuffer
            {
                public char FixedElementField;
            }
            /// <summary>
            /// 28 bytes hold 14 UTF-16 chars, matching cAlternateFileName's SizeConst.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Size = 28, CharSet = CharSet.Unicode), UnsafeValueType]
            public struct AlternateFileNameBuffer
            {
                public char FixedElementField;
            }
        }

        /// <summary>
        /// Owns one search handle. SafeHandleZeroOrMinusOneIsInvalid treats 0 and -1 as invalid, so
        /// ReleaseHandle runs only for a handle FindFirstFile actually opened.
        /// </summary>
        [SecurityCritical]
        private sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// The parameterless constructor lets the marshaler create the wrapper for the return
            /// value; passing true makes the wrapper own and release the handle.
            /// </summary>
            [SecurityCritical]
            internal SafeFindHandle()
                : base(true)
            {
            }
            /// <summary>
            /// Returns FindClose's result, which the runtime takes as the outcome of the release.
            /// </summary>
            [SecurityCritical]
            protected override bool ReleaseHandle()
            {
                return FindClose(this.handle);
            }
        }

        /// <summary>
        /// Marshaled form of the native find record. Fields are laid out by position, so their
        /// order and the 260 and 14 char name sizes must stay as they are; the marshaler copies
        /// both names into managed strings on every call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATAW
        {
            /// <summary>
            /// Typed as FileAttributes so the walkers can mask it with Directory and ReparsePoint
            /// directly.
            /// </summary>
            public FileAttributes dwFileAttributes;
            internal FILETIME ftCreationTime;
            internal FILETIME ftLastAccessTime;
            internal FILETIME ftLastWriteTime;
            public int nFileSizeHigh;
            public int nFileSizeLow;
            public int dwReserved0;
            public int dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>
        /// Joins the two 32-bit halves into raw FILETIME ticks, which are 100 ns units since 1601
        /// UTC. The low half is cast to uint first so its top bit is not sign-extended: high 1 and
        /// low 5 give 4294967296 + 5 = 4294967301.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long FILETIMEToInt64(FILETIME time)
        {
            return ((long)time.dwHighDateTime << 32) + (uint)time.dwLowDateTime;
        }

        /// <summary>
        /// Same join as FILETIMEToInt64 but with | instead of +, which gives the same value because
        /// the halves do not overlap; the result is then turned into a UTC DateTime.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static DateTime FILETIMEToDateTimeUtc(FILETIME time)
        {
            return DateTime.FromFileTimeUtc(((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime);
        }

        /// <summary>
        /// Rebuilds the 64-bit size from the signed halves: high 2 and low -1 (0xFFFFFFFF) give 2 *
        /// 4294967296 + 4294967295 = 12884901887. The uint cast stops a large low half from being
        /// subtracted.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long GetFileSize(int high, int low)
        {
            return (uint)low + (high * 4294967296L);
        }

        /// <summary>
        /// Walks the whole tree under physicalPath. Entries of the top folder are reported in order
        /// on the calling thread, and then each of its real subfolders is walked in parallel by
        /// GetEntriesForNodeNonParallel. addFolder gets the parent node, the full physical path,
        /// the combined node path and the raw FILETIME write time, and the node it returns becomes
        /// the parent of that folder's contents. Subtrees run on PLINQ worker threads, so both
        /// callbacks can be called at the same time and must be safe to call that way.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetEntriesForNode<T>(T node, string physicalPath, string nodePath, Func<T, string, string, long, T> addFolder, Action<T, string, string, long> addFile, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Holds each subfolder together with the node addFolder returned for it, so the
            // subfolders can be walked after the top-level listing has finished.
            List<(T folder, string fullPath, string internalPath)> folders = new List<(T folder, string fullPath, string internalPath)>();
            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                // Appending "*" to the slash-terminated path lists the folder's contents rather
                // than the folder itself.
                findHandle = FindFirstFileW(physicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*", out WIN32_FIND_DATAW findData);

                // A failed search, such as one on a missing or unreadable folder, leaves the
                // handle invalid, and the method returns without calling either callback and
                // without raising an error.
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // In a do-while, continue jumps to the loop condition, so a skipped entry
                        // still moves the search to the next one.
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;

                        // fullPath points at the entry on disk; internalPath places the same name
                        // under nodePath, the caller's own path for this node.
                        var fullPath = physicalPath.AsPath().Combine(findData.cFileName);
                        var internalPath = nodePath.AsPath().Combine(findData.cFileName);

                        // Only directories without the reparse-point bit count as folders; a
                        // directory reparse point matches neither branch and is skipped along with
                        // its contents.
                        if ((findData.dwFileAttributes & FileAttributes.Directory) != 0 &&
                           (findData.dwFileAttributes & FileAttributes.ReparsePoint) == 0)
                        {
                            var folder = addFolder.Invoke(node, fullPath, internalPath, FILETIMEToInt64(findData.ftLastWriteTime));
                            folders.Add((folder, fullPath, internalPath));
                        }
                        else if ((findData.dwFileAttributes & FileAttributes.Directory) == 0)
                        {
                            addFile.Invoke(node, fullPath, internalPath, FILETIMEToInt64(findData.ftLastWriteTime));
                        }

                    } while (!cancellationToken.IsCancellationRequested && FindNextFile(findHandle, out findData));

                    // Runs after the listing loop even when that loop ended because of
                    // cancellation; in that case each child walk throws at its first check, and
                    // exceptions from the workers come out of ForAll.
                    folders.AsParallel().ForAll(entity =>
                    {
                        GetEntriesForNodeNonParallel(entity.folder, entity.fullPath, entity.internalPath, addFolder, addFile,
                            cancellationToken);
                    });
                }
            }
            finally
            {
                // Closing here releases the handle even when a callback or a child walk throws.
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Lists only the direct children of physicalPath and threads node through the callbacks.
        /// Each callback gets the current node, the parent's physical and node paths and the bare
        /// entry name, and what it returns replaces node, so the caller's variable ends up holding
        /// the last result. Unlike GetEntriesForNode, nothing combines the paths here; a callback
        /// has to do that itself if it needs them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetFirstLevelEntriesForNode<T>(ref T node, string physicalPath, string nodePath, Func<T, string, string, string, long, T> addFolder, Func<T, string, string, string, long, T> addFile, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Off Windows, System.IO is used instead: all folders are reported before all files,
            // and the time argument is always 0 because no FILETIME is read.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (var folder in Directory.EnumerateDirectories(physicalPath))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    node = addFolder.Invoke(node, physicalPath, nodePath, Path.GetFileName(folder), 0);
                }

                foreach (var file in Directory.EnumerateFiles(physicalPath))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    node = addFile.Invoke(node, physicalPath, nodePath, Path.GetFileName(file), 0);
                }

                return;
            }

            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                // On Windows, folders and files arrive interleaved in the order the search returns
                // them, each with its raw last-write FILETIME.
                findHandle = FindFirstFileW(physicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*", out WIN32_FIND_DATAW findData);

                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        string entryName = findData.cFileName;
                        if (entryName == "." || entryName == "..")
                            continue;

                        if ((findData.dwFileAttributes & FileAttributes.Directory) != 0 &&
                           (findData.dwFileAttributes & FileAttributes.ReparsePoint) == 0)
                        {
                            node = addFolder.Invoke(node, physicalPath, nodePath, entryName, FILETIMEToInt64(findData.ftLastWriteTime));
                        }
                        else if ((findData.dwFileAttributes & FileAttributes.Directory) == 0)
                        {
                            node = addFile.Invoke(node, physicalPath, nodePath, entryName, FILETIMEToInt64(findData.ftLastWriteTime));
                        }
                    } while (!cancellationToken.IsCancellationRequested && FindNextFile(findHandle, out findData));
                }
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Sequential depth-first walk used for each subtree. A folder is reported to addFolder and
        /// then walked completely before the next entry in the current folder is read, and each
        /// level keeps its own search handle open while its children are walked.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void GetEntriesForNodeNonParallel<T>(T node, string physicalPath, string nodePath, Func<T, string, string, long, T> addFolder, Action<T, string, string, long> addFile, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                findHandle = FindFirstFileW(physicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*", out WIN32_FIND_DATAW findData);

                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;

                        var fullPath = physicalPath.AsPath().Combine(findData.cFileName);
                        var internalPath = nodePath.AsPath().Combine(findData.cFileName);

                        if ((findData.dwFileAttributes & FileAttributes.Directory) != 0 &&
                           (findData.dwFileAttributes & FileAttributes.ReparsePoint) == 0)
                        {
                            var folder = addFolder.Invoke(node, fullPath, internalPath,
                                FILETIMEToInt64(findData.ftLastWriteTime));

                            // The child walk uses the node that addFolder returned, so the
                            // folder's files and subfolders attach to it rather than to node.
                            GetEntriesForNodeNonParallel(folder, fullPath, internalPath,
                                addFolder, addFile, cancellationToken);
                        }
                        else if ((findData.dwFileAttributes & FileAttributes.Directory) == 0)
                        {
                            addFile.Invoke(node, fullPath, internalPath, FILETIMEToInt64(findData.ftLastWriteTime));
                        }

                    } while (!cancellationToken.IsCancellationRequested && FindNextFile(findHandle, out findData));
                }
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Lazily yields a FileSystemItem for every file and real folder under physicalPath, each
        /// folder before its contents; the root itself is not yielded. A depthLimit of 1 yields
        /// only direct children, and 0 or a negative value means no limit. options selects which
        /// item fields are filled. Nothing runs, GetInfo included, until the sequence is
        /// enumerated.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<FileSystemItem> EnumerateEntriesEx(string physicalPath, int depthLimit = -1, CreateOptions options = CreateOptions.None, CancellationToken cancellationToken = default)
        {
            // Resolves the root's own entry first; its PhysicalPath is the folder whose children
            // are then listed.
            var rootItem = GetInfo(physicalPath, options);

            // The sequence ends with no items when the root has no physical path.
            if (string.IsNullOrEmpty(rootItem.PhysicalPath))
                yield break;

            foreach (var item in EnumerateEntriesExNonParallel(rootItem, 0, depthLimit, options, cancellationToken))
                yield return item;
        }

        /// <summary>
        /// Describes one path by searching for it without a wildcard, so the result is the entry's
        /// own data. It returns default when the search fails, when the name comes back as "." or
        /// "..", or when the entry is a directory reparse point. The item is built at depth 0 with
        /// no parent, its path rebuilt from the directory part of physicalPath and the name the
        /// search returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static FileSystemItem GetInfo(string physicalPath, CreateOptions options = CreateOptions.None)
        {
            IntPtr handle = INVALID_HANDLE_VALUE;

            try
            {
                handle = FindFirstFileW(physicalPath.AsPath().ToDevicePath(), out WIN32_FIND_DATAW findData);

                if (handle != INVALID_HANDLE_VALUE &&
                    findData.cFileName != "." && findData.cFileName != "..")
                {
                    if (TryCreateFileSystemItem(physicalPath.AsPath().GetDirectoryName(), findData, 0, out var item, out _, options))
                        return item;
                }

                return default;
            }
            finally
            {
                if (handle != INVALID_HANDLE_VALUE)
                {
                    FindClose(handle);
                    handle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Recursive lazy walk behind EnumerateEntriesEx. depth is raised on entry, so direct
        /// children of the root get depth 1. With depthLimit 2, the call for the root (0 to 1) and
        /// the calls for its subfolders (1 to 2) list entries, while a sub-subfolder's call (2 to
        /// 3) stops, so depth-2 folders are yielded but not opened. Each level's handle stays open
        /// until the consumer moves past it or disposes the enumerator, which runs the finally.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static IEnumerable<FileSystemItem> EnumerateEntriesExNonParallel(FileSystemItem root, int depth, int depthLimit, CreateOptions options, CancellationToken cancellationToken)
        {
            depth++;
            if (depthLimit > 0 && depth > depthLimit)
                yield break;

            cancellationToken.ThrowIfCancellationRequested();

            IntPtr findHandle = INVALID_HANDLE_VALUE;

            try
            {
                string entryPath = root.PhysicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*";
                findHandle = FindFirstFileW(entryPath, out WIN32_FIND_DATAW findData);

                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // root.PhysicalPath serves both as the directory that names are combined
                        // onto and as the parent value stored when CreateOptions.Parent is set.
                        // For a directory reparse point TryCreateFileSystemItem returns false, so
                        // the entry is neither yielded nor descended into.
                        if (findData.cFileName != "." && findData.cFileName != ".." && TryCreateFileSystemItem(root.PhysicalPath, findData, depth, out var item, out var isFolder, options, root.PhysicalPath))
                        {
                            yield return item;

                            // Nested items are yielded right after their folder, which gives
                            // pre-order output.
                            if (isFolder)
                            {
                                foreach (var subItem in EnumerateEntriesExNonParallel(item, depth, depthLimit, options, cancellationToken))
                                    yield return subItem;
                            }
                        }
                    } while (!cancellationToken.IsCancellationRequested && FindNextFile(findHandle, out findData));
                }
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Turns one find record into a FileSystemItem and reports whether the entry is a real
        /// folder. It returns false, with item left default, only for directory reparse points;
        /// files and other folders return true. Each optional field is filled only when its
        /// CreateOptions flag is set and otherwise stays default or null.
        /// </summary>
        private static bool TryCreateFileSystemItem(string root, WIN32_FIND_DATAW data, int depth, out FileSystemItem item, out bool isFolder, CreateOptions options, string parent = null)
        {
            isFolder = (data.dwFileAttributes & FileAttributes.Directory) != 0 &&
                       (data.dwFileAttributes & FileAttributes.ReparsePoint) == 0;

            // isFile is true for real folders as well as for files; it only decides whether an
            // item is built.
            bool isFile = isFolder || (data.dwFileAttributes & FileAttributes.Directory) == 0;

            item = default;

            if (isFile)
            {
                var creationTime = (options & CreateOptions.CreationTime) == CreateOptions.CreationTime
                    ? FILETIMEToDateTimeUtc(data.ftCreationTime)
                    : default;
                var lastAccessTime = (options & CreateOptions.LastAccessTime) == CreateOptions.LastAccessTime
                    ? FILETIMEToDateTimeUtc(data.ftLastAccessTime)
                    : default;
                var lastWriteTime = (options & CreateOptions.LastWriteTime) == CreateOptions.LastWriteTime
                    ? FILETIMEToDateTimeUtc(data.ftLastWriteTime)
                    : default;
                var fileSize = (options & CreateOptions.FileSize) == CreateOptions.FileSize
                    ? GetFileSize(data.nFileSizeHigh, data.nFileSizeLow)
                    : default;

                // Folder paths end in a trailing slash and file paths do not, so the two can be
                // told apart from the string alone.
                var entryPath = root.AsPath().Combine(data.cFileName);

                if (isFolder)
                    entryPath = entryPath.EnsureTrailingSlash();

                var name = (options & CreateOptions.Name) == CreateOptions.Name
                    ? Path.GetFileName(data.cFileName)
                    : null;
                var parentName = (options & CreateOptions.Parent) == CreateOptions.Parent
                    ? parent
                    : null;

                item = new FileSystemItem(depth, parentName, entryPath, name, creationTime, lastAccessTime, lastWriteTime, fileSize);
            }

            return isFile;
        }

        /// <summary>
        /// Lazily yields path strings under physicalPath. Windows uses the kernel32 walker with a
        /// Regex, and other platforms use the System.IO walker with the raw pattern. depthLimit
        /// works as in EnumerateEntriesEx: 1 covers direct children, and 0 or less means no limit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<string> EnumerateEntries(string physicalPath, string pattern = null, int depthLimit = -1, CancellationToken cancellationToken = default)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On this branch the wildcard is matched as a Regex. Whether folders are yielded
                // too depends on this result being null, under the rule in
                // EnumerateEntriesNonParallel.
                var parsedPattern = PathEx.WildcardToRegex(pattern, RegexOptions.None);

                foreach (var item in EnumerateEntriesNonParallel(physicalPath, parsedPattern, 0, depthLimit, cancellationToken))
                    yield return item;
            }
            else
            {
                foreach (var item in EnumerateEntriesNonWindows(physicalPath, pattern, 0, depthLimit, cancellationToken))
                    yield return item;
            }
        }

        /// <summary>
        /// System.IO walk used off Windows. For each folder it yields the folder (slash-terminated)
        /// only when pattern is null and then yields its whole subtree. Only after all folders does
        /// it list this level's files, filtered by pattern or by "*". Output order therefore
        /// differs from the Windows walker, and a set pattern still descends into every folder.
        /// </summary>
        public static IEnumerable<string> EnumerateEntriesNonWindows(string path, string pattern, int depth, int depthLimit, CancellationToken cancellationToken)
        {
            // Because && short-circuits, depth is raised only when a limit is set; with no limit
            // it stays 0 and is never used.
            if (depthLimit > 0 && ++depth > depthLimit)
                yield break;

            cancellationToken.ThrowIfCancellationRequested();

            foreach (var folder in Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (pattern == null)
                    yield return folder.AsPath().EnsureTrailingSlash();

                foreach (var subItem in EnumerateEntriesNonWindows(folder, pattern, depth, depthLimit, cancellationToken))
                    yield return subItem;
            }

            foreach (var file in Directory.EnumerateFiles(path, pattern ?? "*", SearchOption.TopDirectoryOnly))
            {
                yield return file;
            }
        }

        /// <summary>
        /// Windows walker: entries come in search order, and each folder is followed at once by its
        /// subtree. The Regex is tested against the bare file name only, never against the folder
        /// part of the path.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static IEnumerable<string> EnumerateEntriesNonParallel(string physicalPath, Regex pattern, int depth, int depthLimit, CancellationToken cancellationToken)
        {
            // With depthLimit 1, the first call raises depth from 0 to 1 and lists; a subfolder's
            // call raises it from 1 to 2 and stops, so direct child folders are still yielded but
            // their contents are not.
            if (depthLimit > 0 && ++depth > depthLimit)
                yield break;

            cancellationToken.ThrowIfCancellationRequested();

            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                findHandle = FindFirstFileW(physicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*", out var findData);

                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;

                        var fullPath = physicalPath.AsPath().Combine(findData.cFileName);

                        if ((findData.dwFileAttributes & FileAttributes.Directory) != 0 &&
                            (findData.dwFileAttributes & FileAttributes.ReparsePoint) == 0)
                        {
                            // A set pattern stops folders from being yielded but not from being
                            // descended into.
                            if (pattern == null)
                                yield return fullPath.EnsureTrailingSlash();

                            foreach (var entry in EnumerateEntriesNonParallel(fullPath, pattern, depth, depthLimit,
                                         cancellationToken))
                                yield return entry;
                        }
                        else if ((findData.dwFileAttributes & FileAttributes.Directory) == 0)
                        {
                            if (pattern != null)
                            {
                                if (pattern.IsMatch(findData.cFileName))
                                    yield return fullPath;
                            }
                            else
                            {
                                yield return fullPath;
                            }
                        }

                    } while (!cancellationToken.IsCancellationRequested && FindNextFile(findHandle, out findData));
                }
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Deletes a file or a directory tree. A file first has its attributes reset to Normal,
        /// which clears read-only so that the delete is allowed. For a directory, DeleteNonParallel
        /// removes the files it finds, and DirectoryInfo.Delete(true) then removes what remains,
        /// such as the emptied folders. Any exception is swallowed when the path no longer exists
        /// afterwards and rethrown otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Delete(string physicalPath, CancellationToken cancellationToken = default)
        {
            try
            {
                var fInfo = new FileInfo(physicalPath);
                fInfo.Refresh();
                if (fInfo.Exists)
                {
                    File.SetAttributes(physicalPath, FileAttributes.Normal);
                    fInfo.Delete();
                    return;
                }

                // Cancellation during this walk can end its loops without an exception, after
                // which the recursive delete below still runs. An exception thrown at the start of
                // a walk goes to the catch below like any other.
                DeleteNonParallel(physicalPath, cancellationToken);

                var info = new DirectoryInfo(physicalPath);
                info.Refresh();
                if (info.Exists)
                    info.Delete(true);
            }
            catch (Exception)
            {
                // Rethrows only when the target is still there, so a path that vanished during the
                // delete counts as deleted.
                if (physicalPath.AsPath().Exists())
                    throw;
            }
        }

        /// <summary>
        /// Recursively deletes every file under physicalPath, clearing its attributes first, and
        /// descends into real subfolders; it removes no directories itself. Each file is checked
        /// with a refreshed FileInfo, so one that is already gone is passed over.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void DeleteNonParallel(string physicalPath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                findHandle = FindFirstFileW(physicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*", out WIN32_FIND_DATAW findData);

                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;

                        var fullPath = physicalPath.AsPath().Combine(findData.cFileName);

                        if ((findData.dwFileAttributes & FileAttributes.Directory) != 0 &&
                           (findData.dwFileAttributes & FileAttributes.ReparsePoint) == 0)
                        {
                            DeleteNonParallel(fullPath, cancellationToken);
                        }
                        else if ((findData.dwFileAttributes & FileAttributes.Directory) == 0)
                        {
                            var fInfo = fullPath.ToFileInfo();
                            fInfo.Refresh();
                            if (fInfo.Exists)
                            {
                                File.SetAttributes(fullPath, FileAttributes.Normal);
                                fInfo.Delete();
                            }
                        }
                    } while (!cancellationToken.IsCancellationRequested && FindNextFile(findHandle, out findData));
                }
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Reports whether a folder has no entries besides "." and "..". On Windows it returns
        /// false at the first other entry and returns true when the search cannot be opened at all,
        /// for example on a missing path. Off Windows it asks System.IO whether any entry exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEmptyFolder(string physicalPath)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return !Directory.EnumerateFileSystemEntries(physicalPath).Any();

            IntPtr findHandle = INVALID_HANDLE_VALUE;
            try
            {
                findHandle = FindFirstFileW(physicalPath.AsPath().EnsureTrailingSlash().ToDevicePath() + "*", out WIN32_FIND_DATAW findData);

                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // continue goes on to FindNextFile, so the loop moves past only "." and
                        // ".."; the first real entry returns.
                        if (findData.cFileName == "." || findData.cFileName == "..")
                            continue;

                        return false;

                    } while (FindNextFile(findHandle, out findData));
                }

                return true;
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// Builds one node for physicalPath by looking up the entry itself: a real folder goes to
        /// createFolder and any non-directory to createFile, each with the entry's raw last-write
        /// FILETIME. If that leaves null, it lists physicalPath\* and, when the listing opens,
        /// calls createFolder. Both callbacks receive the caller's physicalPath and nodePath
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T CreateEntity<T>(T parent, string physicalPath, string nodePath, Func<T, string, string, long, T> createFolder, Func<T, string, string, long, T> createFile)
        {
            T newEntry = default;
            IntPtr findHandle = INVALID_HANDLE_VALUE;

            // Cutting the trailing slash makes the search name the entry itself rather than ask
            // for its contents.
            var devicePath = physicalPath.AsPath().CutLastTrailingSlash().ToDevicePath();

            try
            {
                findHandle = FindFirstFileW(devicePath, out WIN32_FIND_DATAW findData);

                if (findHandle != INVALID_HANDLE_VALUE &&
                    findData.cFileName != "." && findData.cFileName != "..")
                {
                    // A directory reparse point matches neither branch, leaves newEntry null and
                    // so reaches the listing fallback, where it becomes a folder if it can be
                    // listed.
                    if ((findData.dwFileAttributes & FileAttributes.Directory) != 0 &&
                       (findData.dwFileAttributes & FileAttributes.ReparsePoint) == 0)
                    {
                        newEntry = createFolder.Invoke(parent, physicalPath, nodePath,
                            FILETIMEToInt64(findData.ftLastWriteTime));
                    }
                    else if ((findData.dwFileAttributes & FileAttributes.Directory) == 0)
                    {
                        newEntry = createFile.Invoke(parent, physicalPath, nodePath,
                            FILETIMEToInt64(findData.ftLastWriteTime));
                    }
                }
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    FindClose(findHandle);
                    findHandle = INVALID_HANDLE_VALUE;
                }
            }

            // Also runs when a callback itself returned null. When T is a non-nullable value type,
            // default never equals null and the fallback is skipped.
            if (newEntry == null)
            {
                var entryPath = devicePath.EnsureTrailingSlash() + "*";

                try
                {
                    findHandle = FindFirstFileW(entryPath, out WIN32_FIND_DATAW findData);

                    if (findHandle != INVALID_HANDLE_VALUE)
                    {
                        // The time passed here is that of the first entry the listing returns, not
                        // of the folder itself.
                        newEntry = createFolder.Invoke(parent, physicalPath, nodePath,
                            FILETIMEToInt64(findData.ftLastWriteTime));
                    }
                }
                finally
                {
                    if (findHandle != INVALID_HANDLE_VALUE)
                    {
                        FindClose(findHandle);
                        findHandle = INVALID_HANDLE_VALUE;
                    }
                }
            }

            return newEntry;
        }
    }
}
