/*
 * Builds two small file trees on disk, makes a patch between them with Differential.Generate, and
 * checks that Differential.Apply turns the old tree into the new one, both into a fresh folder and
 * in place over the old tree. MakeTrees is called afresh by each test, so the trees and patch are
 * never shared. Read turns a tree into a map from relative path to bytes. Comparing two such maps
 * checks file names, extra or missing files and contents all at once.
 */
namespace Melnoro.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Melnoro.Artifacts;
    using Melnoro.Diff;
    using Xunit;

    public class DiffTests
    {
        /// <summary>
        /// An old and a new build: a changed, a new, a removed and an unchanged file.
        /// </summary>
        private static (string Old, string New, string Patch) MakeTrees()
        {
            string root = TestFolder.Create();
            string oldTree = Path.Combine(root, "old"), newTree = Path.Combine(root, "new");
            // 200,000 bytes whose values cycle through 0..250, large enough that the patch has a
            // real binary difference to encode.
            byte[] engine = Enumerable.Range(0, 200_000).Select(i => (byte)(i % 251)).ToArray();
            Write(oldTree, "bin/engine.dll", engine);
            Write(oldTree, "Game.exe", Encoding.ASCII.GetBytes("unchanged executable"));
            Write(oldTree, "data/removed.pak", Encoding.ASCII.GetBytes("only in the old build"));
            byte[] changed = engine.ToArray();
            changed[1000] ^= 0xff;
            changed = changed.Concat(Encoding.ASCII.GetBytes("appended in the new build")).ToArray();
            Write(newTree, "bin/engine.dll", changed);
            Write(newTree, "Game.exe", Encoding.ASCII.GetBytes("unchanged executable"));
            // "new level " is 10 bytes, so the added file is 30,000 bytes and exists only in the
            // new tree.
            Write(newTree, "data/added.pak", Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("new level ", 3000))));

            string patch = Path.Combine(root, "patch");
            // The patch folder is written here; PatchRebuildsNewTreeInNewFolder checks that it
            // holds PatchSpecification.json.
            Differential.Generate(oldTree, newTree, patch, 4, false);
            return (oldTree, newTree, patch);
        }

        private static void Write(string tree, string relativePath, byte[] data)
        {
            string path = Path.Combine(tree, relativePath);
            // Creates the parent folders first, since the relative paths include subfolders such
            // as bin and data.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private static Dictionary<string, byte[]> Read(string tree)
        {
            // Keys are paths relative to the tree root, so two different roots with the same
            // layout give equal keys.
            return Directory.GetFiles(tree, "*", SearchOption.AllDirectories).ToDictionary(file => Path.GetRelativePath(tree, file), File.ReadAllBytes);
        }

        [Fact]
        public void PatchRebuildsNewTreeInNewFolder()
        {
            var trees = MakeTrees();
            Assert.True(File.Exists(Path.Combine(trees.Patch, "PatchSpecification.json")));

            string rebuilt = Path.Combine(TestFolder.Create(), "rebuilt");
            Differential.Apply(trees.Old, trees.Patch, rebuilt, false, null);

            // The maps must match exactly, so removed.pak must be absent from the rebuilt folder
            // and added.pak present.
            Assert.Equal(Read(trees.New), Read(rebuilt));
        }

        [Fact]
        public void PatchAppliesInPlaceAsTrackerDoes()
        {
            var trees = MakeTrees();
            string unchanged = Path.Combine(trees.Old, "Game.exe");
            File.SetLastWriteTimeUtc(unchanged, new System.DateTime(2018, 5, 23, 0, 0, 0, System.DateTimeKind.Utc));

            // Lists every file under the old tree with chunked MD5 verification tokens; this
            // collection is what the in-place Apply works on.
            FileCollection target = FileCollection.GetFiles(trees.Old, "**", string.Empty, VerificationTokenChunkedMD5.Compute, null, null, null);
            long lastBytes = -1;
            Differential.Apply(target, trees.Patch, null, (files, bytes) => lastBytes = bytes);

            Assert.Equal(Read(trees.New), Read(trees.Old));
            Assert.Equal(new System.DateTime(2018, 5, 23, 0, 0, 0, System.DateTimeKind.Utc), File.GetLastWriteTimeUtc(unchanged));
            Assert.True(lastBytes > 0);
        }
    }
}
