namespace Melnoro.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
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
                byte[] data = new byte[3 * 1024 * 1024 + 17];
                new Random(3).NextBytes(data);
                server.Files["/Game/data.pak"] = data;
                server.CutShort["/Game/data.pak"] = true;
                string url = server.Root + "Game/data.pak";

                IStorage storage = Storage.GetLocation(url);
                Assert.IsType<WebStorage>(storage);
                Assert.IsType<LocalStorage>(Storage.GetLocation(TestFolder.Create()));

                long size = -1;
                using (Stream stream = storage.OpenRead(url, null, ref size))
                {
                    Assert.Equal(data.Length, size);
                    Assert.Equal(data, stream.ReadAllBytes());
                }

                // The cut answer was resumed where it broke off.
                Assert.Contains(server.Ranges, range => range.StartsWith("bytes=") && range != "bytes=0-");

                string copy = Path.Combine(TestFolder.Create(), "copy", "data.pak");
                long progress = 0;
                storage.CopyTo(url, copy, data.Length, null, bytes => progress = bytes);
                Assert.Equal(data, File.ReadAllBytes(copy));
                Assert.Equal(data.Length, progress);

                long missingSize = -1;
                Assert.Null(storage.OpenRead(server.Root + "Game/missing.pak", null, ref missingSize));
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

                Assert.Equal(new[] { server.Root + "Game/Production/Game-2018-05-23_86194" }, paths);

                // A build published later is seen at once, as the server forbids caching.
                server.Files["/Game/Production/package.json"] = Encoding.UTF8.GetBytes(
                    "{ \"Current\": [ { \"Kind\": \"Remote\", \"Path\": \"Game-2018-06-01_86500\" } ] }");
                Assert.Equal(new[] { server.Root + "Game/Production/Game-2018-06-01_86500" },
                             PackageDetails.GetResolvedPaths(server.Root + "Game/Production/package.json"));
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
                Assert.Equal("/events", post.Key);
                JObject body = JObject.Parse(Encoding.UTF8.GetString(post.Value));
                Assert.Equal("patcher_run", (string)body["EventName"]);
                Assert.Equal("game", (string)body["application"]);
                Assert.Equal("started", (string)body["result"]);
            }
        }
    }
}
