/*
 * Tests artifacts end to end against a local test server. They cover syncing the v1 and v2 layouts
 * into a folder and repairing it, copying and verifying, the record of deployed artifact names,
 * and how verification tokens and artifact files compare. The static constructor registers a web
 * storage provider once, before any test runs, and it downloads into a "!download!" folder inside
 * a new test folder. AssertHoldsFiles compares every file from TestArtifacts.GameFiles byte for
 * byte with the copy found in a folder.
 */
namespace Melnoro.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Melnoro.Artifacts;
    using Melnoro.Core;
    using Melnoro.Net;
    using Xunit;

    public class ArtifactTests
    {
        private const string BuildName = "Game_2018-05-23_23-38-13_86194";

        static ArtifactTests()
        {
            Storage.RegisterProvider(new WebStorageProvider(Path.Combine(TestFolder.Create(), "!download!")));
        }

        private static void AssertHoldsFiles(string folder)
        {
            foreach (var file in TestArtifacts.GameFiles())
            {
                // Only the expected files are checked; any extra files in the folder are left to
                // the test itself to check.
                Assert.Equal(file.Value, File.ReadAllBytes(TestArtifacts.LocalPath(folder, file.Key)));
            }
        }

        [Fact]
        public void V1SyncsFromServerAndRepairsFolder()
        {
            using (var server = new TestServer())
            {
                string url = TestArtifacts.Serve(server, TestArtifacts.WriteV1(TestFolder.Create(), TestArtifacts.GameFiles()), "Game/" + BuildName);
                Artifact artifact = Artifact.LoadFrom(url);
                Assert.True(artifact.IsValid);
                // The changelist matches the number at the end of the build name the artifact is
                // served under.
                Assert.Equal(86194u, artifact.Changelist);

                string local = TestFolder.Create();
                int lastFiles = 0;
                // OnComplete reports progress once more after all syncs have finished, so the last
                // call captured here carries the final count of processed files.
                Assert.True(artifact.SyncTo(local, local, (files, filesTotal, bytes, bytesTotal, ok) => lastFiles = files));
                AssertHoldsFiles(local);
                Assert.Equal(3, lastFiles);
                // The sync records the artifact's name as deployed in the folder.
                Assert.Equal(BuildName, ArtifactState.GetDeployedArtifacts(local).Single().BaseName);

                // The damage to repair: a changed file, a deleted file, an extraneous file, and a
                // file that the exclude filter is meant to keep.
                File.WriteAllText(TestArtifacts.LocalPath(local, "Game.exe"), "GAME EXECUTABLE");
                File.Delete(TestArtifacts.LocalPath(local, @"bin\engine.dll"));
                File.WriteAllText(Path.Combine(local, "data", "stale.pak"), "left from an old build");
                File.WriteAllText(Path.Combine(local, "kept.ini"), "excluded");

                // The sixth argument is the exclude filter for extraneous files. This sync must
                // restore the changed and deleted files, delete stale.pak and leave kept.ini in
                // place.
                Assert.True(artifact.SyncTo(local, local, null, null, null, path => path.EndsWith("kept.ini")));
                AssertHoldsFiles(local);
                Assert.False(File.Exists(Path.Combine(local, "data", "stale.pak")));
                Assert.True(File.Exists(Path.Combine(local, "kept.ini")));

                // A file the include filter leaves out is still the build's, not extraneous.
                Assert.True(artifact.SyncTo(local, local, null, null, file => !file.RelativePath.EndsWith("Game.exe")));
                // Game.exe still holds the right bytes after this sync, even though the include
                // filter left it out.
                AssertHoldsFiles(local);
            }
        }

        [Fact]
        public void V2SyncsFromServerIntoEmptyFolder()
        {
            using (var server = new TestServer())
            {
                var files = TestArtifacts.GameFiles();
                // A zero-byte file checks that empty files are still created, as the test confirms
                // further down.
                files["empty.sav"] = new byte[0];
                string url = TestArtifacts.Serve(server, TestArtifacts.WriteV2(TestFolder.Create(), files), "Game/" + BuildName);
                Artifact artifact = Artifact.LoadFrom(url, BuildName);
                Assert.True(artifact.IsValid);

                string local = TestFolder.Create();
                Assert.True(artifact.SyncTo(local));

                AssertHoldsFiles(local);
                Assert.Empty(File.ReadAllBytes(Path.Combine(local, "empty.sav")));
                // FastValidate passes after a full sync; CopyLoadsAgainAndVerifyTellsDamage shows
                // that it misses a change that keeps the file's size.
                Assert.True(artifact.GetLocal(local).FastValidate());

                // The include filter leaves out the empty file, and a source the server lacks
                // leaves its files unwritten: both syncs end.
                string filtered = TestFolder.Create();
                // Running the sync inside Task.Run with a 30-second Wait turns a hang into a
                // failed assertion instead of a stuck test run. The fifth argument is the include
                // filter, and it leaves out empty.sav.
                Assert.True(Task.Run(() => artifact.SyncTo(filtered, null, null, null, file => file.FileSize > 0)).Wait(TimeSpan.FromSeconds(30)));
                AssertHoldsFiles(filtered);
                Assert.False(File.Exists(Path.Combine(filtered, "empty.sav")));

                // Once its entry is gone from the server's file map, Source.blob can no longer be
                // downloaded.
                server.Files.TryRemove("/Game/" + BuildName + "/Source.blob", out _);
                Artifact unserved = Artifact.LoadFrom(url, BuildName);
                string incomplete = TestFolder.Create();
                Assert.True(Task.Run(() => unserved.SyncTo(incomplete)).Wait(TimeSpan.FromSeconds(30)));
                Assert.False(unserved.GetLocal(incomplete).FastValidate());
            }
        }

        [Fact]
        public void CopyLoadsAgainAndVerifyTellsDamage()
        {
            using (var server = new TestServer())
            {
                string url = TestArtifacts.Serve(server, TestArtifacts.WriteV1(TestFolder.Create(), TestArtifacts.GameFiles()), "Game/" + BuildName);
                string copyFolder = TestFolder.Create();

                Artifact remote = Artifact.LoadFrom(url);
                // The copy is an artifact in the new folder that keeps the build's original name.
                Artifact copy = remote.CopyTo(copyFolder, null, null);

                Assert.Equal(BuildName, copy.OriginalName);
                Assert.True(copy.Verify());
                Assert.True(copy.FastValidate());
                // Verify checks the full contents, here of the copy folder against the remote
                // artifact, while FastValidate is the cheaper check.
                Assert.True(remote.Verify(copyFolder));

                // Same size, other bytes: only the full check sees it.
                File.WriteAllText(TestArtifacts.LocalPath(copyFolder, "Game.exe"), "GAME EXECUTABLE");
                Assert.True(copy.FastValidate());
                Assert.False(Artifact.LoadFrom(copyFolder).Verify());
                Assert.False(remote.Verify(copyFolder));

                File.WriteAllText(TestArtifacts.LocalPath(copyFolder, @"bin\engine.dll"), "short");
                // "short" changes the file's size, so even the fast check fails.
                Assert.False(copy.GetLocal(copyFolder).FastValidate());
            }
        }

        [Fact]
        public void RemoveDeployedArtifactsRemovesName()
        {
            string local = TestFolder.Create();
            ArtifactState.UpdateDeployedArtifacts(local, new ArtifactName(BuildName), new ArtifactName("PatcherUI_2018-05-23_23-14-39-34"));

            // Removal matches the recorded Game build even though the name given differs in date
            // and changelist, and the PatcherUI entry stays.
            Assert.True(ArtifactState.RemoveDeployedArtifacts(local, new ArtifactName("Game_2018-06-01_10-00-00_90000")));

            Assert.Equal(new[] { "PatcherUI_2018-05-23_23-14-39-34" }, ArtifactState.GetDeployedArtifacts(local).Select(name => name.OriginalName));
        }

        [Fact]
        public void TokensOfTwoTypesNeverCompareEqual()
        {
            IVerificationToken md5 = new VerificationTokenMD5("9e107d9d372bb6826bd81d3542a419d6");
            // Its string is the MD5 token's hex after a two-character prefix, the same form that
            // ChunkedTokenRefusesStreamWithMoreChunks builds.
            IVerificationToken chunked = new VerificationTokenChunkedMD5("189e107d9d372bb6826bd81d3542a419d6");

            Assert.NotEqual(0, md5.CompareTo(chunked));
            // Besides being unequal, the two orders must give opposite signs, so sorting mixed
            // tokens stays consistent.
            Assert.Equal(-System.Math.Sign(md5.CompareTo(chunked)), System.Math.Sign(chunked.CompareTo(md5)));
        }

        [Fact]
        public void ChunkedTokenRefusesStreamWithMoreChunks()
        {
            // ChunkSize + 10 bytes make two chunks, a full one and a 10-byte tail. The token lists
            // only the first chunk's MD5, so Verify fails and the computed token holds two MD5s.
            byte[] data = new byte[VerificationTokenChunkedMD5.ChunkSize + 10];
            var token = new VerificationTokenChunkedMD5("18" + System.Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(data.AsSpan(0, VerificationTokenChunkedMD5.ChunkSize))));

            Assert.False(token.Verify(new MemoryStream(data), out IVerificationToken computed));
            Assert.Equal(2, ((VerificationTokenChunkedMD5)computed).MD5s.Count);
        }

        [Fact]
        public void FilesEqualInAnyCaseHashAlike()
        {
            var files = TestArtifacts.GameFiles();
            ArtifactFile lower = Artifact.LoadFrom(TestArtifacts.WriteV1(TestFolder.Create(), files))["Game.exe"];
            // The same bytes under an upper-case path; the equality and set checks below show that
            // ArtifactFile equality and hashing ignore the case of the path.
            ArtifactFile upper = Artifact.LoadFrom(TestArtifacts.WriteV1(TestFolder.Create(), new Dictionary<string, byte[]> { ["GAME.EXE"] = files["Game.exe"] }))["GAME.EXE"];

            Assert.Equal(lower, upper);
            Assert.Contains(upper, new HashSet<ArtifactFile> { lower });
        }
    }
}
