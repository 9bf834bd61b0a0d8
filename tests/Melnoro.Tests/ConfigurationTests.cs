namespace Melnoro.Tests
{
    using System.IO;
    using Melnoro.Core;
    using Xunit;

    [Collection(ConfigurationCollection.Name)]
    public class ConfigurationTests
    {
        [Fact]
        public void KeysAndValuesLastAcrossReloadAndDelete()
        {
            string file = Path.Combine(TestFolder.Create(), "Configuration.json");
            Configuration.FilePath = file;
            Configuration.Get()["VerboseLogging"] = "True";
            Configuration game = Configuration.Get("Artifacts").GetSubKey("Game");
            game["location"] = @"C:\Games\Game";
            Configuration.Get("Artifacts").GetSubKey("PatcherUI")["isUI"] = "True";

            // Loaded again from the file.
            Configuration.FilePath = file;
            Configuration artifacts = Configuration.Get("Artifacts");
            Assert.Equal("True", Configuration.Get()["VerboseLogging"]);
            Assert.Equal(new[] { "Game", "PatcherUI" }, artifacts.GetSubKeyNames());
            Assert.Equal("Artifacts/Game", artifacts.GetSubKey("game").KeyPath);
            Assert.Equal(@"C:\Games\Game", artifacts.GetSubKey("Game")["location"]);
            Assert.Null(artifacts.GetSubKey("Game")["name"]);

            foreach (string name in artifacts.GetSubKeyNames())
            {
                artifacts.DeleteKey(name);
            }

            Configuration.FilePath = file;
            Assert.Empty(Configuration.Get("Artifacts").GetSubKeys());
        }
    }

    /// <summary>
    /// The tests that point Configuration at a file of their own, which they can't do at once,
    /// and those of the launcher, whose ArtifactTracker reads it once.
    /// </summary>
    [CollectionDefinition(Name)]
    public class ConfigurationCollection : ICollectionFixture<LauncherFixture>
    {
        public const string Name = "Configuration";
    }
}
