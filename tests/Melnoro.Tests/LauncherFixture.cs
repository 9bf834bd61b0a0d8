namespace Melnoro.Tests
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using CefSharp;
    using Melnoro.Artifacts;
    using Melnoro.Core;
    using QuaraDex;

    /// <summary>
    /// The launcher's storages as Patcher.Initialize registers them, with settings in a file of
    /// the tests' own and a game installed at an earlier run, then ArtifactTracker's start.
    /// </summary>
    public class LauncherFixture : IDisposable
    {
        /// <summary>
        /// The game's package key; its builds are named after it, as the shipped "Game" is.
        /// </summary>
        public static readonly string GameKey = "Game" + Guid.NewGuid().ToString("N");

        public static readonly string GameFolder = Path.Combine(Constants.ContentDirectory, GameKey);

        /// <summary>
        /// A folder left by an older build of the game, which the tracker's start deletes.
        /// </summary>
        public static readonly string OldBuildFolder = GameFolder + "_2018-01-02_10-00-00_80000";

        /// <summary>
        /// A registered PatcherUI build whose name has no changelist, which the tracker's start
        /// deletes in favour of the embedded one.
        /// </summary>
        public static readonly string UnversionedUIFolder = Path.Combine(Constants.ContentDirectory, "PatcherUI" + Guid.NewGuid().ToString("N"));

        public LauncherFixture()
        {
            Configuration.FilePath = Path.Combine(TestFolder.Create(), "Configuration.json");
            Storage.RegisterProvider(new ArtifactStorageProvider());
            Storage.RegisterProvider(new ResourceStorageProvider());

            // As ArtifactTracker.ProcessArtifact installs and registers a game.
            Artifact build = Artifact.LoadFrom(TestArtifacts.WriteV1(Path.Combine(TestFolder.Create(), GameKey + "_2018-05-23_23-38-13_86194"), TestArtifacts.GameFiles()));
            build.SyncTo(GameFolder);
            Configuration game = Configuration.Get("Artifacts").GetSubKey(GameKey);
            game["name"] = build.BaseName;
            game["location"] = build.RootPath;
            game["isUI"] = false.ToString();
            Directory.CreateDirectory(OldBuildFolder);
            TestArtifacts.WriteV1(UnversionedUIFolder, TestArtifacts.GameFiles());
            ArtifactState.UpdateDeployedArtifacts(UnversionedUIFolder, new ArtifactName("PatcherUI"));
            Configuration ui = Configuration.Get("Artifacts").GetSubKey("PatcherUI");
            ui["name"] = Path.GetFileName(UnversionedUIFolder);
            ui["isUI"] = true.ToString();

            RuntimeHelpers.RunClassConstructor(typeof(ArtifactTracker).TypeHandle);
        }

        public void Dispose()
        {
            Pathing.SafeDelete(GameFolder);
            Pathing.SafeDelete(OldBuildFolder);
            Pathing.SafeDelete(UnversionedUIFolder);
        }
    }

    internal class TestRequest : IRequest
    {
        public TestRequest(string url, string range = null)
        {
            Url = url;
            if (range != null)
            {
                Headers.Add("Range", range);
            }
        }

        public string Url { get; }

        public TransitionType TransitionType => TransitionType.Explicit;

        public System.Collections.Specialized.NameValueCollection Headers { get; } = new System.Collections.Specialized.NameValueCollection();
    }

    internal class TestCallback : ICallback
    {
        public ManualResetEventSlim Continued { get; } = new ManualResetEventSlim();

        public ManualResetEventSlim Cancelled { get; } = new ManualResetEventSlim();

        public void Continue()
        {
            Continued.Set();
        }

        public void Cancel()
        {
            Cancelled.Set();
        }
    }
}
