/*
 * Tests for FileSystemWalker against a real tree built under the temp folder for each test. They
 * cover tree building through caller callbacks, first-level listing, single-entry creation,
 * wildcard and depth-limited enumeration, entry details, deletion and the empty-folder check. Node
 * is a small caller-side tree that the callbacks fill, and Describe flattens it into indented
 * names for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities.Common.FileSystemHelpers;
using Xunit;

namespace Tests
{
    public sealed class FileSystemWalkerTests : IDisposable
    {
        /// <summary>
        /// A fixed UTC write time set on a.txt, so time values can be compared exactly.
        /// </summary>
        private static readonly DateTime WriteTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random root, which
        /// Dispose removes again.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// The tree: a.txt holding the 5 bytes "hello", an empty b.log, sub/c.txt and
        /// sub/deep/d.txt.
        /// </summary>
        public FileSystemWalkerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sub", "deep"));
            File.WriteAllText(Path.Combine(_root, "a.txt"), "hello");
            File.SetLastWriteTimeUtc(Path.Combine(_root, "a.txt"), WriteTime);
            File.WriteAllText(Path.Combine(_root, "b.log"), "");
            File.WriteAllText(Path.Combine(_root, "sub", "c.txt"), "");
            File.WriteAllText(Path.Combine(_root, "sub", "deep", "d.txt"), "");
        }

        public void Dispose()
        {
            // The root may already be gone, because the delete test removes it.
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        private string At(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

        private sealed class Node
        {
            public Node(string path, bool isFolder, long writeTime)
            {
                Path = path;
                IsFolder = isFolder;
                WriteTime = writeTime;
            }

            public string Path { get; }
            public bool IsFolder { get; }
            public long WriteTime { get; }
            public List<Node> Children { get; } = new List<Node>();

            /// <summary>
            /// One line per node, indented one space per level, with folders ending in "/".
            /// Children are sorted ordinally, so the result doesn't depend on the order in which
            /// the walker reports entries.
            /// </summary>
            public IEnumerable<string> Describe(string indent = "") =>
                new[] { indent + System.IO.Path.GetFileName(Path) + (IsFolder ? "/" : "") }
                    .Concat(Children.OrderBy(x => x.Path, StringComparer.Ordinal).SelectMany(x => x.Describe(indent + " ")));
        }

        /// <summary>
        /// Returns the new folder, which the walker then passes back as the parent of that folder's
        /// own entries; the nesting in the Describe result shows this.
        /// </summary>
        private static Node AddFolder(Node parent, string physicalPath, string nodePath, long writeTime)
        {
            var folder = new Node(physicalPath, true, writeTime);
            parent.Children.Add(folder);
            return folder;
        }

        [Fact]
        public void GetEntriesForNodeBuildsTheWholeTreeIntoTheCallersNodes()
        {
            var root = new Node(_root, true, 0);
            var nodePaths = new List<string>();

            // The walker starts nodePath at "node" and extends it with each name below. Both
            // callbacks take the lock before touching nodePaths.
            FileSystemWalker.GetEntriesForNode(root, _root, "node",
                (parent, path, nodePath, time) => { lock (nodePaths) { nodePaths.Add(nodePath); } return AddFolder(parent, path, nodePath, time); },
                (parent, path, nodePath, time) => { lock (nodePaths) { nodePaths.Add(nodePath); parent.Children.Add(new Node(path, false, time)); } },
                default);

            // Files and folders end up under their own folders, down to d.txt three levels deep.
            Assert.Equal(new[] { Path.GetFileName(_root) + "/", " a.txt", " b.log", " sub/", "  c.txt", "  deep/", "   d.txt" }, root.Describe());
            Assert.Contains(Path.Combine("node", "sub", "deep", "d.txt"), nodePaths);
            // Times reach the callbacks as UTC file times, matching the one set on a.txt.
            Assert.Equal(WriteTime.ToFileTimeUtc(), root.Children.Single(x => x.Path == At("a.txt")).WriteTime);
        }

        [Fact]
        public void GetFirstLevelEntriesForNodeSeesOnlyTheFirstLevel()
        {
            var names = new List<string>();

            // names serves as the node. Each callback adds the entry's name, with folders marked
            // by "/", and returns the node.
            FileSystemWalker.GetFirstLevelEntriesForNode(ref names, _root, "node",
                (node, path, nodePath, name, _) => { node.Add(name + "/"); return node; },
                (node, path, nodePath, name, _) => { node.Add(name); return node; });

            // Sorted, because the listing order is not relied on. c.txt and d.txt are absent,
            // since only the root's own entries are reported.
            Assert.Equal(new[] { "a.txt", "b.log", "sub/" }, names.OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void CreateEntityGivesAFolderNodeForAFolderAndAFileNodeForAFile()
        {
            var parent = new Node(_root, true, 0);

            // The same call gives a folder node through the folder callback and a file node
            // through the file callback, depending on what the path is on disk. The file node gets
            // a.txt's write time.
            Node folder = FileSystemWalker.CreateEntity(parent, At("sub") + "/", "sub", AddFolder, (p, path, _, time) => new Node(path, false, time));
            Node file = FileSystemWalker.CreateEntity(parent, At("a.txt"), "a.txt", AddFolder, (p, path, _, time) => new Node(path, false, time));

            Assert.True(folder.IsFolder);
            Assert.False(file.IsFolder);
            Assert.Equal(WriteTime.ToFileTimeUtc(), file.WriteTime);
        }

        [Fact]
        public void EnumerateEntriesMatchesThePatternInEveryFolderWithinTheDepthLimit()
        {
            // Without a limit, every matching file at any depth is found; depth 2 reaches sub but
            // not sub/deep.
            Assert.Equal(new[] { At("a.txt"), At("sub", "c.txt"), At("sub", "deep", "d.txt") },
                FileSystemWalker.EnumerateEntries(_root, "*.txt").OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new[] { At("a.txt"), At("sub", "c.txt") },
                FileSystemWalker.EnumerateEntries(_root, "*.txt", 2).OrderBy(x => x, StringComparer.Ordinal));
            // With no pattern, folders are listed too, each with a trailing "/".
            Assert.Equal(new[] { At("a.txt"), At("b.log"), At("sub") + "/", At("sub", "c.txt"), At("sub", "deep") + "/", At("sub", "deep", "d.txt") },
                FileSystemWalker.EnumerateEntries(_root).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void EnumerateEntriesExFillsOnlyWhatIsAskedAndCountsDepth()
        {
            // The bare call uses its defaults; the other passes depth 1 and all six CreateOptions
            // flags.
            var bare = FileSystemWalker.EnumerateEntriesEx(_root).ToDictionary(x => x.PhysicalPath);
            var full = FileSystemWalker.EnumerateEntriesEx(_root, 1, (CreateOptions)63).ToDictionary(x => x.PhysicalPath);

            Assert.Equal(new[] { At("a.txt"), At("b.log"), At("sub") + "/", At("sub", "c.txt"), At("sub", "deep") + "/", At("sub", "deep", "d.txt") },
                bare.Keys.OrderBy(x => x, StringComparer.Ordinal));
            // Depth counts from 1 at the root's own entries, so d.txt is at 3.
            Assert.Equal(3, bare[At("sub", "deep", "d.txt")].Depth);
            FileSystemItem plain = bare[At("a.txt")];
            // With no options, only the path and the depth are set.
            Assert.Equal((1, null, null, 0L, default(DateTime), default(DateTime), default(DateTime)),
                (plain.Depth, plain.Name, plain.Parent, plain.FileSize, plain.CreationTime, plain.LastAccessTime, plain.LastWriteTime));

            // Depth 1 leaves only a.txt, b.log and sub.
            Assert.Equal(3, full.Count);
            FileSystemItem item = full[At("a.txt")];
            // The name, a Parent ending in "/", the 5-byte size and the set write time are all
            // filled.
            Assert.Equal(("a.txt", _root + "/", 5L, WriteTime), (item.Name, item.Parent, item.FileSize, item.LastWriteTime));
            Assert.NotEqual(default, item.CreationTime);
            Assert.NotEqual(default, item.LastAccessTime);

            // A missing root gives an empty result instead of an error.
            Assert.Empty(FileSystemWalker.EnumerateEntriesEx(At("missing")));
        }

        [Fact]
        public void GetInfoDescribesOneEntry()
        {
            // GetInfo fills only the requested details and reports depth 0.
            FileSystemItem item = FileSystemWalker.GetInfo(At("a.txt"), CreateOptions.Name | CreateOptions.FileSize);

            Assert.Equal((At("a.txt"), "a.txt", 5L, 0), (item.PhysicalPath, item.Name, item.FileSize, item.Depth));
            // A missing path gives a default item, whose PhysicalPath is null.
            Assert.Null(FileSystemWalker.GetInfo(At("missing")).PhysicalPath);
        }

        [Fact]
        public void DeleteRemovesAFileAWholeTreeAndIsQuietForAMissingPath()
        {
            // Delete removes a single file, then the whole remaining tree, and a third call on the
            // now missing root must not throw.
            FileSystemWalker.Delete(At("a.txt"));
            Assert.False(File.Exists(At("a.txt")));

            FileSystemWalker.Delete(_root);
            Assert.False(Directory.Exists(_root));

            FileSystemWalker.Delete(_root);
        }

        [Fact]
        public void IsEmptyFolderTellsEmptyFromNot()
        {
            Directory.CreateDirectory(At("empty"));

            // A new folder is empty, while sub holds c.txt and deep.
            Assert.True(FileSystemWalker.IsEmptyFolder(At("empty")));
            Assert.False(FileSystemWalker.IsEmptyFolder(At("sub")));
        }
    }
}
