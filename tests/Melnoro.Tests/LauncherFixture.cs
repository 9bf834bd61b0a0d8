namespace Melnoro.Tests
{
    using System.IO;
    using System.Threading;
    using CefSharp;
    using Melnoro.Core;
    using QuaraDex;

    /// <summary>
    /// The launcher's storages as Patcher.Initialize registers them, with settings in a file of
    /// the tests' own, before anything touches ArtifactTracker.
    /// </summary>
    public class LauncherFixture
    {
        public LauncherFixture()
        {
            Configuration.FilePath = Path.Combine(TestFolder.Create(), "Configuration.json");
            Storage.RegisterProvider(new ArtifactStorageProvider());
            Storage.RegisterProvider(new ResourceStorageProvider());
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

        public void Continue()
        {
            Continued.Set();
        }
    }
}
