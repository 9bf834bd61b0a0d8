namespace Melnoro.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using CefSharp;
    using Melnoro.Artifacts;
    using Melnoro.Core;
    using Melnoro.Net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using QuaraDex;
    using QuaraDex.CefSchemeHandlers;
    using Xunit;

    /// <summary>
    /// xUnit runs classes of one collection one after another, never in parallel;
    /// TelemetryReachesServerFromSettings writes into the process-wide Configuration.
    /// </summary>
    [Collection(ConfigurationCollection.Name)]
    public class LauncherTests
    {
        private static byte[] Embedded(string file)
        {
            // Goes five folders up from the test output folder to reach the UI source files.
            return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../../QuaraDex/PatcherUI", file));
        }

        /// <summary>
        /// Asks for the url as the browser does: the factory of its registered scheme makes the
        /// handler, which answers once the callback is continued.
        /// </summary>
        private static ResourceHandler Request(string url, string range = null)
        {
            string scheme = new Uri(url).Scheme;
            // Single throws unless exactly one registered scheme handler matches, so a duplicate
            // or missing registration fails here.
            ISchemeHandlerFactory factory = SchemeHandlerFactory.GetSchemeHandlers.Single(custom => custom.SchemeName == scheme).SchemeHandlerFactory;
            var request = new TestRequest(url, range);
            // Browser and frame are passed as null; the handler is built only from the scheme and
            // the request.
            var handler = (ResourceHandler)factory.Create(null, null, scheme, request);
            var callback = new TestCallback();
            // True means the handler took the request; its status, type, headers and stream are
            // read only after the callback is continued.
            Assert.True(handler.ProcessRequestAsync(request, callback));
            Assert.True(callback.Continued.Wait(TimeSpan.FromSeconds(20)));
            return handler;
        }

        private static byte[] Body(ResourceHandler handler)
        {
            using (var body = new MemoryStream())
            {
                // Copies from the stream's current position, so each handler's body is read once.
                handler.Stream.CopyTo(body);
                return body.ToArray();
            }
        }

        [Fact]
        public void ArtifactSchemeServesFilesRangesAndNotFound()
        {
            ResourceHandler page = Request("artifact://PatcherUI/index.html");
            Assert.Equal(200, page.StatusCode);
            Assert.Equal("text/html", page.MimeType);
            Assert.Equal(Embedded("index.html"), Body(page));

            // The range is inclusive, so bytes=10-19 is the ten bytes at offsets 10 to 19,
            // answered with 206 and a Content-Range ending in the full length.
            ResourceHandler part = Request("artifact://PatcherUI/index.html", "bytes=10-19");
            Assert.Equal(206, part.StatusCode);
            Assert.Equal($"bytes 10-19/{Embedded("index.html").Length}", part.Headers["Content-Range"]);
            Assert.Equal(Embedded("index.html").Skip(10).Take(10), Body(part));

            ResourceHandler missing = Request("artifact://PatcherUI/missing.html");
            Assert.Equal(404, missing.StatusCode);
            Assert.Equal(SchemeHandlerFactory.Generic404Response, Body(missing));
        }

        [Fact]
        public void SchemeRequestThatFailsIsCancelled()
        {
            // The delegate always throws, standing for a file that can't be read.
            var handler = new CachingRequestHandler(url => throw new IOException("The file can't be read."));
            var callback = new TestCallback();

            Assert.True(handler.ProcessRequestAsync(new TestRequest("artifact://PatcherUI/unreadable.html"), callback));

            // A failed read must cancel the callback and never continue it, so the browser isn't
            // left waiting.
            Assert.True(callback.Cancelled.Wait(TimeSpan.FromSeconds(20)));
            Assert.False(callback.Continued.IsSet);
        }

        [Fact]
        public void ResourceSchemeServesManifestResources()
        {
            ResourceHandler configuration = Request("resource://PatcherUI/configuration.json");
            Assert.Equal(200, configuration.StatusCode);
            Assert.Equal("application/json", configuration.MimeType);
            Assert.Equal(Embedded("configuration.json"), Body(configuration));

            Assert.Equal(404, Request("resource://PatcherUI/missing.css").StatusCode);
        }

        [Fact]
        public void EmbeddedPatcherUILoadsThroughResourceStorage()
        {
            var patcherUI = ArtifactTracker.Get("PatcherUI");
            Assert.True(patcherUI.IsValid);
            Assert.Equal("PatcherUI_2018-05-23_23-14-39-34", patcherUI.OriginalName);

            // As the window reads the page's configuration.
            IStorage storage = Storage.GetLocation("artifact://PatcherUI/");
            Assert.True(storage.Exists("artifact://PatcherUI/", "index.html"));
            var configuration = JsonConvert.DeserializeObject<UIConfiguration>(storage.ReadAllText("artifact://PatcherUI/configuration.json"));
            // The Game default package must be of Game kind and point to an https location.
            Assert.Equal(2, configuration.WindowDimensions.Length);
            Assert.NotEmpty(configuration.DomainWhitelist);
            Assert.Equal(ArtifactKind.Game, configuration.DefaultPackages["Game"].Kind);
            Assert.StartsWith("https://", configuration.DefaultPackages["Game"].Location);
        }

        [Fact]
        public void TrackerStartKeepsInstalledGameAndDeletesOldBuild()
        {
            // The state checked here is set up before the tests run: the game is Verified and
            // passes fast validation, and the old build folder and unversioned UI folder no longer
            // exist.
            Assert.Equal(LocalArtifactState.Verified, ArtifactTracker.GetState(LauncherFixture.GameKey));
            Assert.True(ArtifactTracker.Get(LauncherFixture.GameKey).FastValidate());
            Assert.False(Directory.Exists(LauncherFixture.OldBuildFolder));
            Assert.False(Directory.Exists(LauncherFixture.UnversionedUIFolder));
            Assert.Equal("PatcherUI_2018-05-23_23-14-39-34", ArtifactTracker.Get("PatcherUI").OriginalName);
        }

        [Fact]
        public void TelemetryReachesServerFromSettings()
        {
            using (var server = new TestServer())
            {
                // Changes the process-wide configuration, and the value stays set after the test
                // ends.
                Configuration.Get()[Patcher.TelemetryEndPointSetting] = server.Root + "events";

                Patcher.Telemetry("patcher_run", new KeyedEntry("result", "started"));

                // Waits up to 20 seconds for the post; its body is JSON with the event name under
                // EventName and each pair as a top-level property.
                Assert.True(server.Posts.TryTake(out var post, TimeSpan.FromSeconds(20)));
                JObject body = JObject.Parse(Encoding.UTF8.GetString(post.Value));
                Assert.Equal("patcher_run", (string)body["EventName"]);
                Assert.Equal("started", (string)body["result"]);
            }
        }

        [Fact]
        public void SelfUpdateMarksAndStartsHelper()
        {
            string newBuild = TestFolder.Create();
            string helper = Path.Combine(newBuild, "PatcherUpdate.exe");
            // A shell script named like the helper writes its first two arguments to a temporary
            // file and then renames it, so arguments.txt only appears once it is complete.
            File.WriteAllText(helper, "#!/bin/sh\nprintf '%s\\n%s\\n' \"$1\" \"$2\" > \"$(dirname \"$0\")/arguments.tmp\"\nmv \"$(dirname \"$0\")/arguments.tmp\" \"$(dirname \"$0\")/arguments.txt\"\n");
            File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // UpdateTo must leave this marker holding the new build's folder; the finally block
            // deletes it so it can't affect later runs.
            string marker = Path.Combine(Constants.ContentDirectory, SelfUpdate.PendingUpdateFileName);
            try
            {
                SelfUpdate.UpdateTo(newBuild);

                Assert.Equal(newBuild, File.ReadAllText(marker));
                string arguments = Path.Combine(newBuild, "arguments.txt");
                var wait = Stopwatch.StartNew();
                // The helper runs on its own, so this polls every 50 ms for up to 20 seconds for
                // its output.
                while (!File.Exists(arguments) && wait.Elapsed < TimeSpan.FromSeconds(20))
                {
                    System.Threading.Thread.Sleep(50);
                }

                // The helper must get the executable directory and then the running process's path
                // as its two arguments.
                Assert.Equal(new[] { Constants.ExecutableDirectory, Environment.ProcessPath }, File.ReadAllLines(arguments));
            }
            finally
            {
                File.Delete(marker);
            }
        }

        [Fact]
        public void GameRunsOnlyFromItsOwnFolder()
        {
            // A unique name keeps this game folder apart from any other in the shared content
            // directory.
            string name = "Game" + Guid.NewGuid().ToString("N");
            string game = Path.Combine(Constants.ContentDirectory, name);
            // The sibling's name starts with the game's name, so a plain prefix match on paths
            // would wrongly count its process.
            string sibling = game + "2";
            try
            {
                using (Process inSibling = StartSleep(sibling))
                using (var info = new ArtifactInfo(name, null, LocalArtifactState.Verified, ArtifactKind.Game, null))
                {
                    // With only the sibling's process running, the game must report no running
                    // processes.
                    Assert.False(info.AreProcessesRunning);
                    using (Process inGame = StartSleep(game))
                    using (var running = new ArtifactInfo(name, null, LocalArtifactState.Verified, ArtifactKind.Game, null))
                    {
                        Assert.True(running.AreProcessesRunning);
                        inGame.Kill();
                    }

                    inSibling.Kill();
                }
            }
            finally
            {
                // Removes both folders even when an assertion fails.
                Pathing.SafeDelete(game);
                Pathing.SafeDelete(sibling);
            }
        }

        private static Process StartSleep(string folder)
        {
            string path = Path.Combine(folder, "sleep");
            Directory.CreateDirectory(folder);
            // A copy of /bin/sleep gives a process whose executable lies inside the chosen folder;
            // this needs a Unix system.
            File.Copy("/bin/sleep", path);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return Process.Start(path, "30");
        }
    }
}
