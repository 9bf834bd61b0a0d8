namespace Melnoro.Tests
{
    using System.IO;
    using System.Linq;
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
                Assert.Equal(86194u, artifact.Changelist);

                string local = TestFolder.Create();
                int lastFiles = 0;
                Assert.True(artifact.SyncTo(local, local, (files, filesTotal, bytes, bytesTotal, ok) => lastFiles = files));
                AssertHoldsFiles(local);
                Assert.Equal(3, lastFiles);
                Assert.Equal(BuildName, ArtifactState.GetDeployedArtifacts(local).Single().BaseName);

                File.WriteAllText(TestArtifacts.LocalPath(local, "Game.exe"), "GAME EXECUTABLE");
                File.Delete(TestArtifacts.LocalPath(local, @"bin\engine.dll"));
                File.WriteAllText(Path.Combine(local, "data", "stale.pak"), "left from an old build");
                File.WriteAllText(Path.Combine(local, "kept.ini"), "excluded");

                Assert.True(artifact.SyncTo(local, local, null, null, null, path => path.EndsWith("kept.ini")));
                AssertHoldsFiles(local);
                Assert.False(File.Exists(Path.Combine(local, "data", "stale.pak")));
                Assert.True(File.Exists(Path.Combine(local, "kept.ini")));
            }
        }

        [Fact]
        public void V2SyncsFromServerIntoEmptyFolder()
        {
            using (var server = new TestServer())
            {
                string url = TestArtifacts.Serve(server, TestArtifacts.WriteV2(TestFolder.Create(), TestArtifacts.GameFiles()), "Game/" + BuildName);
                Artifact artifact = Artifact.LoadFrom(url, BuildName);
                Assert.True(artifact.IsValid);

                string local = TestFolder.Create();
                Assert.True(artifact.SyncTo(local));

                AssertHoldsFiles(local);
                Assert.True(artifact.GetLocal(local).FastValidate());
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
                Artifact copy = remote.CopyTo(copyFolder, null, null);

                Assert.Equal(BuildName, copy.OriginalName);
                Assert.True(copy.Verify());
                Assert.True(copy.FastValidate());
                Assert.True(remote.Verify(copyFolder));

                // Same size, other bytes: only the full check sees it.
                File.WriteAllText(TestArtifacts.LocalPath(copyFolder, "Game.exe"), "GAME EXECUTABLE");
                Assert.True(copy.FastValidate());
                Assert.False(Artifact.LoadFrom(copyFolder).Verify());
                Assert.False(remote.Verify(copyFolder));

                File.WriteAllText(TestArtifacts.LocalPath(copyFolder, @"bin\engine.dll"), "short");
                Assert.False(copy.GetLocal(copyFolder).FastValidate());
            }
        }

        [Fact]
        public void RemoveDeployedArtifactsRemovesName()
        {
            string local = TestFolder.Create();
            ArtifactState.UpdateDeployedArtifacts(local, new ArtifactName(BuildName), new ArtifactName("PatcherUI_2018-05-23_23-14-39-34"));

            Assert.True(ArtifactState.RemoveDeployedArtifacts(local, new ArtifactName("Game_2018-06-01_10-00-00_90000")));

            Assert.Equal(new[] { "PatcherUI_2018-05-23_23-14-39-34" }, ArtifactState.GetDeployedArtifacts(local).Select(name => name.OriginalName));
        }

        [Fact]
        public void TokensOfTwoTypesNeverCompareEqual()
        {
            IVerificationToken md5 = new VerificationTokenMD5("9e107d9d372bb6826bd81d3542a419d6");
            IVerificationToken chunked = new VerificationTokenChunkedMD5("189e107d9d372bb6826bd81d3542a419d6");

            Assert.NotEqual(0, md5.CompareTo(chunked));
            Assert.Equal(-System.Math.Sign(md5.CompareTo(chunked)), System.Math.Sign(chunked.CompareTo(md5)));
        }
    }
}
