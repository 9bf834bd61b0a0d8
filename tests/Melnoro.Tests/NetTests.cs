/*
 * Runs the web storage layer against a local TestServer that can be set to cut answers short,
 * ignore ranges, leave out the length, hold a response or forbid caching. The static constructor
 * registers the web storage provider once, and Storage.GetLocation then picks web or local storage
 * by location. The tests cover resumed and restarted downloads, copying with progress, downloads
 * that fail or are cancelled, resolving a package's remote paths, and posting telemetry. Each
 * blocking call is bounded by a timeout so a hang fails the test instead of stopping the run.
 */
namespace Melnoro.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Melnoro.Core;
    using Melnoro.Net;
    using Newtonsoft.Json.Linq;
    using Xunit;

    public class NetTests
    {
        static NetTests()
        {
            // As the launcher registers it at start.
            Storage.RegisterProvider(new WebStorageProvider(Path.Combine(TestFolder.Create(), "!download!")));
        }

        [Fact]
        public void WebStorageReadsResumesAndCopiesServedFile()
        {
            using (var server = new TestServer())
            {
                // 3 × 1,048,576 + 17 = 3,145,745 bytes, filled from seed 3 so every run serves the
                // same data.
                byte[] data = new byte[3 * 1024 * 1024 + 17];
                new Random(3).NextBytes(data);
                server.Files["/Game/data.pak"] = data;
                server.CutShort["/Game/data.pak"] = true;
                string url = server.Root + "Game/data.pak";
                // Cut short too, by a server that then sends the whole file again.
                server.Files["/Game/other.pak"] = data;
                server.CutShort["/Game/other.pak"] = true;
                // This server ignores the Range header and sends the whole file from the start, so
                // the reader must cope with that rather than append it.
                server.IgnoreRange["/Game/other.pak"] = true;

                IStorage storage = Storage.GetLocation(url);
                Assert.IsType<WebStorage>(storage);
                Assert.IsType<LocalStorage>(Storage.GetLocation(TestFolder.Create()));

                // -1 means the size is unknown; OpenRead sets it through the ref parameter, here
                // to 3,145,745.
                long size = -1;
                using (Stream stream = storage.OpenRead(url, null, ref size))
                {
                    Assert.Equal(data.Length, size);
                    Assert.Equal(data, stream.ReadAllBytes());
                }

                // The cut answer was resumed where it broke off.
                Assert.Contains(server.Ranges, range => range.StartsWith("bytes=") && range != "bytes=0-");

                long otherSize = data.Length;
                // Run on another task so the 30-second wait ends the test if the reader loops on
                // the restarted answer.
                var other = Task.Run(() => storage.OpenRead(server.Root + "Game/other.pak", null, ref otherSize).ReadAllBytes());
                Assert.True(other.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(data, other.Result);

                string copy = Path.Combine(TestFolder.Create(), "copy", "data.pak");
                long progress = 0;
                // The last progress report must equal the full length.
                storage.CopyTo(url, copy, data.Length, null, bytes => progress = bytes);
                Assert.Equal(data, File.ReadAllBytes(copy));
                Assert.Equal(data.Length, progress);
                Assert.Equal(data.Length, WebUtilities.CopyLocal(url, copy, data.Length, null, null).Item1);
                // The chunk writer always throws, and that failure must reach the caller.
                Assert.ThrowsAny<Exception>(() => WebUtilities.CopyByteChunks(url, "a full disk", chunk => throw new IOException("disk full"), data.Length, null));

                long missingSize = -1;
                // A file the server doesn't have gives null, not an exception.
                Assert.Null(storage.OpenRead(server.Root + "Game/missing.pak", null, ref missingSize));
            }
        }

        [Fact]
        public void WebStorageEndsFailedDownloads()
        {
            using (var server = new TestServer())
            {
                IStorage storage = Storage.GetLocation(server.Root);

                // Missing although its size is known, and cut short with no length to resume by.
                server.Files["/Game/cut.pak"] = new byte[100_000];
                server.CutShort["/Game/cut.pak"] = true;
                server.NoLength["/Game/cut.pak"] = true;
                var failed = Task.Run(() =>
                {
                    // 3 << 20 is 3,145,728, a known size for a file the server doesn't have; the
                    // cut file has unknown size and no length to resume by, and both reads must
                    // return null.
                    long missingSize = 3 << 20, cutSize = -1;
                    return storage.OpenRead(server.Root + "Game/missing.pak", null, ref missingSize) == null &&
                           storage.OpenRead(server.Root + "Game/cut.pak", null, ref cutSize) == null;
                });
                Assert.True(failed.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(failed.Result);

                // A reader that gave up does not keep the others waiting.
                server.Files["/Game/held.pak"] = new byte[1000];
                var release = new ManualResetEventSlim();
                // The server holds this file's answer until release is set.
                server.Held["/Game/held.pak"] = release;
                long size = 1000;
                // The token is already cancelled, so the read throws OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => storage.OpenRead(server.Root + "Game/held.pak", new CancellationToken(true), ref size));
                var other = new ManualResetEventSlim();
                // A second download of the same file is queued; its callback can only run if the
                // cancelled read didn't leave the download blocked.
                WebCache.QueueFileForDownload(server.Root + "Game/held.pak", 1000, null, null, info => other.Set());
                release.Set();
                Assert.True(other.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void PackageResolvesRemoteLocations()
        {
            using (var server = new TestServer())
            {
                server.Files["/Game/Production/package.json"] = Encoding.UTF8.GetBytes(
                    "{ \"Current\": [ { \"Kind\": \"Remote\", \"Path\": \"Game-2018-05-23_86194\" }, { \"Kind\": \"Relative\", \"Path\": \"ignored\" } ] }");
                server.CacheControl["/Game/Production/package.json"] = "no-cache";

                var paths = PackageDetails.GetResolvedPaths(server.Root + "Game/Production/package.json").ToArray();

                // Only the Remote entry is kept, resolved against the folder holding package.json;
                // the Relative entry is dropped.
                Assert.Equal(new[] { server.Root + "Game/Production/Game-2018-05-23_86194" }, paths);

                // A build published later is seen at once, as the server forbids caching.
                server.Files["/Game/Production/package.json"] = Encoding.UTF8.GetBytes(
                    "{ \"Current\": [ { \"Kind\": \"Remote\", \"Path\": \"Game-2018-06-01_86500\" } ] }");
                Assert.Equal(new[] { server.Root + "Game/Production/Game-2018-06-01_86500" },
                             PackageDetails.GetResolvedPaths(server.Root + "Game/Production/package.json"));
                // A missing package gives an empty sequence, not null or an exception.
                Assert.Empty(PackageDetails.GetResolvedPaths(server.Root + "Game/Production/missing.json"));
            }
        }

        [Fact]
        public void TelemetryPostsEventWithPairs()
        {
            using (var server = new TestServer())
            {
                var telemetry = new Telemetry(server.Root + "events", "token");

                telemetry.ReportPairs("patcher_run", new KeyedEntry("application", "game"), new KeyedEntry("result", "started"));

                Assert.True(server.Posts.TryTake(out var post, TimeSpan.FromSeconds(20)));
                // Post keys are request paths, so the event went to /events.
                Assert.Equal("/events", post.Key);
                JObject body = JObject.Parse(Encoding.UTF8.GetString(post.Value));
                Assert.Equal("patcher_run", (string)body["EventName"]);
                Assert.Equal("game", (string)body["application"]);
                Assert.Equal("started", (string)body["result"]);
            }
        }
    }
}
