/*
 * Checks the two Core file operations the self-update copy job relies on: DirectorySync copying a
 * folder tree over an existing one with counts and byte progress, and SafeDelete removing a tree
 * with read-only files or a path that doesn't exist.
 */
namespace Melnoro.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Melnoro.Core;
    using Xunit;

    /// <summary>
    /// The Core members PatcherUpdate's copy job runs through.
    /// </summary>
    public class PathingTests
    {
        [Fact]
        public void DirectorySyncCopiesTreeAndReportsBytes()
        {
            string root = TestFolder.Create();
            string source = Path.Combine(root, "New");
            string target = Path.Combine(root, "Old");
            Directory.CreateDirectory(Path.Combine(source, "bin"));
            File.WriteAllText(Path.Combine(source, "QuaraDex.exe"), "new launcher");
            // 3,000,000 bytes whose values wrap through 0..255; its size makes several progress
            // reports likely.
            File.WriteAllBytes(Path.Combine(source, "bin", "lib.dll"), Enumerable.Range(0, 3_000_000).Select(i => (byte)i).ToArray());
            Directory.CreateDirectory(target);
            // The old file is longer and read-only, so the copy must overwrite a read-only file
            // and leave no old bytes past the new content.
            File.WriteAllText(Path.Combine(target, "QuaraDex.exe"), "old launcher, longer than the new one");
            File.SetAttributes(Path.Combine(target, "QuaraDex.exe"), FileAttributes.ReadOnly);

            int files = 0;
            long total = 0;
            var reports = new List<long>();
            // Returns true on failure; the first callback gets the file count and total bytes, the
            // second each progress report.
            bool failed = Pathing.DirectorySync(source, target, true, (count, bytes) => { files = count; total = bytes; }, reports.Add);

            Assert.False(failed);
            Assert.Equal(2, files);
            // 12 bytes of "new launcher" plus 3,000,000 bytes of lib.dll gives 3,000,012.
            Assert.Equal(3_000_012, total);
            Assert.Equal(total, reports.Last());
            Assert.True(reports.Count > 2);
            Assert.Equal("new launcher", File.ReadAllText(Path.Combine(target, "QuaraDex.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "bin", "lib.dll")), File.ReadAllBytes(Path.Combine(target, "bin", "lib.dll")));

            // A missing source folder reports failure.
            Assert.True(Pathing.DirectorySync(Path.Combine(root, "Missing"), target, true, null, null));
        }

        [Fact]
        public void SafeDeleteRemovesTreesAndAllowsMissingPaths()
        {
            string root = TestFolder.Create();
            string tree = Path.Combine(root, "Game");
            Directory.CreateDirectory(Path.Combine(tree, "Saved"));
            string locked = Path.Combine(tree, "Saved", "settings.ini");
            File.WriteAllText(locked, "x");
            // A read-only file deep in the tree must not stop the delete.
            File.SetAttributes(locked, FileAttributes.ReadOnly);

            Pathing.SafeDelete(tree);
            // A path that was never there must not throw.
            Pathing.SafeDelete(Path.Combine(root, "never-there.tmp"));

            Assert.False(Directory.Exists(tree));
        }
    }
}
