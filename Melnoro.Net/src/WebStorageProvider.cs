/*
 * Hands out a WebStorage for http, https and file URLs. All of them share one download directory,
 * which is emptied when the provider is constructed.
 */
using System;
using System.IO;
using Melnoro.Core;

namespace Melnoro.Net
{
    public class WebStorageProvider : StorageProvider
    {
        public string DefaultDownloadDirectory { get; private set; }

        public WebStorageProvider(string defaultDownloadDirectory)
        {
            DefaultDownloadDirectory = defaultDownloadDirectory;
            // Files left in the directory are deleted at construction. Any deletion error is
            // ignored, and the directory is then recreated if it is gone.
            if (Directory.Exists(defaultDownloadDirectory))
            {
                try
                {
                    Pathing.SafeDelete(defaultDownloadDirectory);
                }
                catch
                {
                }
            }
            if (!Directory.Exists(defaultDownloadDirectory))
            {
                Directory.CreateDirectory(defaultDownloadDirectory);
            }
        }

        // Factory
        public override IStorage GetLocation(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // The scheme check ignores case. Each match returns a new WebStorage, and every other
            // path gets null.
            if (path.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) ||
                path.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase) ||
                path.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
            {
                return new WebStorage(DefaultDownloadDirectory);
            }

            return null;
        }
    }
}
