/*
 * Immutable snapshot of one file-system entry: its path, its nesting depth and its optional
 * details. PhysicalPath is the only required text, and Name and Parent may be null. The tests show
 * the walker leaves the name, parent, times and size at their defaults unless CreateOptions asks
 * for them. Depth is 1 for entries directly under the walked folder and 0 from GetInfo.
 */
using System;

namespace Utilities.Common.FileSystemHelpers
{
    public readonly struct FileSystemItem
    {
        public FileSystemItem(int depth, string? parent, string physicalPath, string? name, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, long fileSize)
        {
            Depth = depth;
            Parent = parent;
            PhysicalPath = physicalPath;
            Name = name;
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            LastWriteTime = lastWriteTime;
            FileSize = fileSize;
        }

        public int Depth { get; }

        public string? Parent { get; }

        public string PhysicalPath { get; }

        public string? Name { get; }

        public DateTime CreationTime { get; }

        public DateTime LastAccessTime { get; }

        public DateTime LastWriteTime { get; }

        public long FileSize { get; }
    }
}
