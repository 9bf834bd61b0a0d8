/*
 * Checks the compression, hashing and binary diff code on generated sample text. Every algorithm
 * in Algorithms.Compression must round-trip at buffer offsets, give 0 for a target that is too
 * small, and give false for damaged input. ParallelFileCompressor must round-trip a file of more
 * than one chunk, and must fail rather than hang on an uncreatable target or a damaged file. The
 * MD5 helpers must agree with System.Security.Cryptography, and BSPatchNative must diff and patch
 * files. Sample is seeded, so each run gives the same bytes and a failure repeats.
 */
namespace Melnoro.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Melnoro.Compression;
    using Melnoro.Native;
    using Xunit;

    public class CompressionTests
    {
        private static byte[] Sample(int size, int seed = 1)
        {
            // Compressible, but not a single repeated byte: words with numbers in them.
            var random = new Random(seed);
            var text = new StringBuilder();
            while (text.Length < size)
            {
                // Each word is "chunk ", a number below 1000 and a space, so the text repeats
                // often enough to compress well but still varies from word to word.
                text.Append("chunk ").Append(random.Next(1000)).Append(' ');
            }

            // ASCII gives one byte per character, so the result is exactly size bytes.
            return Encoding.ASCII.GetBytes(text.ToString(0, size));
        }

        [Fact]
        public void EveryAlgorithmRoundTrips()
        {
            byte[] data = Sample(200_000);
            foreach (CompressionAlgorithm algorithm in Algorithms.Compression)
            {
                // The 1024 spare bytes leave room for None, which stores the data unchanged, as
                // the size check below allows; the target offset of 10 checks that offsets are
                // honored.
                byte[] compressed = new byte[data.Length + 1024];
                ulong size = Algorithms.Compress(algorithm, data, 0, (ulong)data.Length, compressed, 10, (ulong)compressed.Length - 10);
                Assert.True(size > 0, algorithm.ToString());
                if (algorithm != CompressionAlgorithm.None)
                {
                    // The sample must shrink to less than half its size with every real algorithm.
                    Assert.True(size < (ulong)data.Length / 2, algorithm.ToString());
                }

                byte[] restored = new byte[data.Length + 5];
                // Decompressing at offset 5 checks output offsets; Skip(5) compares exactly the
                // restored data.
                Assert.True(Algorithms.Decompress(algorithm, compressed, 10, size, restored, 5, (ulong)data.Length), algorithm.ToString());
                Assert.Equal(data, restored.Skip(5));
            }
        }

        [Fact]
        public void SmallTargetGivesZeroAndCorruptInputGivesFalse()
        {
            byte[] data = Sample(50_000);
            foreach (CompressionAlgorithm algorithm in Algorithms.Compression)
            {
                byte[] tooSmall = new byte[100];
                // 100 bytes can't hold 50,000 bytes of this text under any algorithm, so every
                // algorithm, None included, must return 0.
                Assert.Equal(0UL, Algorithms.Compress(algorithm, data, 0, (ulong)data.Length, tooSmall, 0, (ulong)tooSmall.Length));

                byte[] compressed = new byte[data.Length + 1024];
                ulong size = Algorithms.Compress(algorithm, data, 0, (ulong)data.Length, compressed, 0, (ulong)compressed.Length);
                byte[] restored = new byte[data.Length];
                if (algorithm == CompressionAlgorithm.None)
                {
                    // For None, a target one byte shorter than the data must fail.
                    Assert.False(Algorithms.Decompress(algorithm, compressed, 0, size, restored, 0, (ulong)data.Length - 1));
                    continue;
                }

                // Cut short, and garbled in the middle.
                Assert.False(Algorithms.Decompress(algorithm, compressed, 0, size / 2, restored, 0, (ulong)data.Length), algorithm.ToString());
                // XORs 16 bytes with 0x5a, starting a third of the way in; for example, with size
                // 6000 it flips bytes 2000 to 2015.
                for (ulong i = size / 3; i < size / 3 + 16; i++)
                {
                    compressed[i] ^= 0x5a;
                }

                Assert.False(Algorithms.Decompress(algorithm, compressed, 0, size, restored, 0, (ulong)data.Length), algorithm.ToString());
            }

            // Spans whose end lies past the array, however large the length.
            Assert.Throws<ArgumentOutOfRangeException>(() => Common.Validate(data, 1, ulong.MaxValue, data, 0, 1));
            // Here the target span is the one out of range: 1 + ulong.MaxValue wraps to 0 in
            // unchecked ulong arithmetic, and Validate must still throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => Common.Validate(data, 0, 1, data, 1, ulong.MaxValue));
        }

        [Fact]
        public void FileCompressorRoundTripsSeveralChunks()
        {
            string folder = TestFolder.Create();
            string source = Path.Combine(folder, "game.pak");
            string packed = Path.Combine(folder, "game.pak.phxc");
            // A whole 16 MiB chunk and a short last one.
            byte[] data = Sample(16 * 1024 * 1024 + 12345);
            File.WriteAllBytes(source, data);

            // Wait lets the compression finish before the compressor is disposed and the file is
            // read back.
            using (var compressor = new ParallelFileCompressor(source, packed))
            {
                compressor.Wait();
            }

            Assert.True(new FileInfo(packed).Length < data.Length / 2);
            // Decompress returns the whole file as an array, while DecompressTo writes it into a
            // stream; both must give the original data.
            Assert.Equal(data, ParallelFileCompressor.Decompress(packed));
            using (var target = new MemoryStream())
            {
                ParallelFileCompressor.DecompressTo(packed, target);
                Assert.Equal(data, target.ToArray());
            }

            // A target that can't be created, a file cut short and a garbled one end in errors,
            // not in waits or wrong data.
            using (var compressor = new ParallelFileCompressor(source, Path.Combine(folder, "missing", "game.pak.phxc")))
            {
                // The "missing" folder can't be created as a target, so the task must fault, and
                // Wait rethrows the fault. A timeout would make Wait return false without
                // throwing, which would fail ThrowsAny.
                Assert.ThrowsAny<Exception>(() => compressor.Completion().Wait(TimeSpan.FromSeconds(20)));
            }

            byte[] whole = File.ReadAllBytes(packed);
            // The last 1000 bytes are dropped.
            File.WriteAllBytes(packed, whole.Take(whole.Length - 1000).ToArray());
            // Run as a task with a time limit, so a decoder left waiting for the missing bytes
            // fails the test instead of hanging it.
            var cut = System.Threading.Tasks.Task.Run(() => ParallelFileCompressor.DecompressTo(packed, Stream.Null));
            Assert.ThrowsAny<Exception>(() => cut.Wait(TimeSpan.FromSeconds(20)));

            // Garbles the 1000 bytes just before the point where the cut file ended; the full
            // length is then written back.
            for (int i = whole.Length - 2000; i < whole.Length - 1000; i++)
            {
                whole[i] ^= 0x5a;
            }

            File.WriteAllBytes(packed, whole);
            Assert.ThrowsAny<Exception>(() => ParallelFileCompressor.Decompress(packed));
        }

        [Fact]
        public void MD5OfTextAndOfEachChunk()
        {
            byte[] text = Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog");
            Assert.Equal("9e107d9d372bb6826bd81d3542a419d6", Convert.ToHexStringLower(MD5Helper.GetMD5(new MemoryStream(text), null)));

            byte[] data = Sample(2_500_000);
            // 2,500,000 bytes in 1 MiB chunks are 1,048,576 + 1,048,576 + 402,848, so three
            // digests come back and the last one covers a short chunk.
            var digests = ChunkedMD5Helper.GetMD5s(new MemoryStream(data), 1024 * 1024, null);

            Assert.Equal(3, digests.Count);
            for (int chunk = 0; chunk < 3; chunk++)
            {
                byte[] part = data.Skip(chunk * 1024 * 1024).Take(1024 * 1024).ToArray();
                Assert.Equal(System.Security.Cryptography.MD5.HashData(part), digests[chunk]);
            }

            // A callback that says stop at the first of several chunks in one read is not asked again.
            int asked = 0;
            // The callback returns whether to go on: the first call gives false (1 > 1 fails), so
            // exactly one digest comes back, and the count of 1 shows that the other chunks of
            // that read are not reported.
            Assert.Single(ChunkedMD5Helper.GetMD5s(new MemoryStream(data), 1024, null, (digest, offset) => ++asked > 1));
            Assert.Equal(1, asked);
        }

        [Fact]
        public void BSDiffPatchRebuildsNewFile()
        {
            string folder = TestFolder.Create();
            string oldFile = Path.Combine(folder, "old.bin");
            string newFile = Path.Combine(folder, "new.bin");
            byte[] oldData = Sample(300_000, 7);
            // Edits, an insertion and a moved block.
            byte[] newData = oldData.Take(1000).Concat(Encoding.ASCII.GetBytes("inserted text")).Concat(oldData.Skip(150_000)).Concat(oldData.Skip(1000).Take(149_000)).ToArray();
            // newData is 300,013 bytes, and the moved block fills 151,013 to 300,012, so this
            // flips every bit of one byte inside the moved block.
            newData[200_000] ^= 0xff;
            File.WriteAllBytes(oldFile, oldData);
            File.WriteAllBytes(newFile, newData);
            string patch = Path.Combine(folder, "patch");
            string rebuilt = Path.Combine(folder, "rebuilt.bin");
            // The counter is read first so that the three diffs below can be counted; >= allows
            // for other diffs in the same process.
            ulong diffsBefore = BSPatchNative.GetStats().Single(stat => stat.Name == "Diffs").Stat;

            Assert.True(BSPatchNative.Diff(oldFile, newFile, patch));
            Assert.True(BSPatchNative.Patch(oldFile, File.ReadAllBytes(patch), rebuilt));
            Assert.Equal(newData, File.ReadAllBytes(rebuilt));

            using (IDiffPrepInterface prep = BSPatchNative.DiffPrep(oldFile))
            {
                Assert.Equal(oldFile, prep.Filename);
                // A diff made with the prepared old file must be the same as the one made by Diff,
                // which is checked after the block.
                Assert.True(BSPatchNative.DiffWithPrep(prep, newFile, patch + "2"));
                // Diffing the old file against itself must give a patch that rebuilds the old
                // file.
                Assert.True(BSPatchNative.DiffWithPrep(prep, oldFile, patch + "3"));
            }

            Assert.Equal(File.ReadAllBytes(patch), File.ReadAllBytes(patch + "2"));
            Assert.True(BSPatchNative.Patch(oldFile, File.ReadAllBytes(patch + "3"), rebuilt));
            Assert.Equal(oldData, File.ReadAllBytes(rebuilt));
            Assert.True(BSPatchNative.GetStats().Single(stat => stat.Name == "Diffs").Stat >= diffsBefore + 3);

            byte[] corrupt = File.ReadAllBytes(patch);
            // Half a patch must make Patch return false.
            Array.Resize(ref corrupt, corrupt.Length / 2);
            Assert.False(BSPatchNative.Patch(oldFile, corrupt, rebuilt));
        }
    }
}
