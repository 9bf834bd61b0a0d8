/*
 * Presents remote URLs as a storage location whose reads go through WebCache downloads. Prime and
 * OpenRead queue a file with WebCache and decide, per file, whether to cache it in memory or in a
 * GUID-named file under the download directory. OpenRead blocks until that download completes or
 * the token is cancelled. Existence checks, listings and local copies are delegated to
 * WebUtilities.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Melnoro.Core;

namespace Melnoro.Net
{
    public class WebStorage : UriStorage
    {
        /// <summary>
        /// Static, so every constructed instance resets it to its own default, and a replacement
        /// set here applies to all instances.
        /// </summary>
        public static ShouldCacheToMemory ShouldCacheToMemory;
        private string mDownloadDirectory;

        public WebStorage(string downloadDirectory)
        {
            mDownloadDirectory = downloadDirectory;
            ShouldCacheToMemory = DefaultShouldCacheToMemory;
        }

        /// <summary>
        /// 2 &lt;&lt; 20 is 2,097,152 bytes, so a file of 1,500,000 bytes goes to memory. An
        /// unknown size (-1) goes to memory only in memory mode or when the URL contains .json or
        /// .txt.
        /// </summary>
        private bool DefaultShouldCacheToMemory(string url, long expectedFileSize)
        {
            // Always cache to memory in memory cache mode, otherwise cache small files and json/txt files
            return CacheSemantics == CacheSemantics.MemoryMode ||
                (expectedFileSize >= 0 && expectedFileSize <= 2 << 20 /* 2MB */) ||
                (url.ToLowerInvariant().Contains(".json") || url.ToLowerInvariant().Contains(".txt"));
        }

        /// <summary>
        /// Unlike the constructor, this also creates the directory when it is missing.
        /// </summary>
        public void SetDownloadDirectory(string path)
        {
            mDownloadDirectory = path;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        public override int AccessCostFactor => 10;

        public override bool Exists(string path)
        {
            return WebUtilities.Exists(path);
        }

        private class LsJsonEntry
        {
            public bool isdir = false;
            public string name = string.Empty;
        }

        public override string[] GetDirectories(string path)
        {
            var json = WebUtilities.GetJsonData<LsJsonEntry[]>(path, null, false);
            // Parses the location's JSON listing and keeps only the names of entries flagged
            // isdir.
            return json.Where(file => file.isdir).Select(file => file.name).ToArray();
        }

        public override void CopyTo(string sourceFile, string localTargetPath, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress)
        {
            WebUtilities.CopyLocal(sourceFile, localTargetPath, expectedFileSize, cancellationToken, progress);
        }

        /// <summary>
        /// Null tells WebCache to keep the file in memory. Otherwise a new GUID gives each download
        /// its own file name.
        /// </summary>
        private string GetLocalFilePath(string sourceFile, long expectedFileSize)
        {
            // In memory mode cache to memory
            if (CacheSemantics == CacheSemantics.MemoryMode || ShouldCacheToMemory(sourceFile, expectedFileSize))
            {
                return null;
            }

            return Path.Combine(mDownloadDirectory, Guid.NewGuid().ToString());
        }

        public override void Prime(string file, long expectedFileSize, Action<long> progress, Action onComplete)
        {
            // The cached file info is dropped; onComplete only signals that the download ended.
            WebCache.QueueFileForDownload(file, expectedFileSize, GetLocalFilePath(file, expectedFileSize), progress, (fileInfo) => { onComplete?.Invoke(); });
        }

        public override Stream OpenRead(string path, CancellationToken? cancellationToken, ref long fileSize)
        {
            ICachedFileInfo info = null;
            // Disposed only once set: after a cancellation the download still sets it when it ends.
            var onCompleteEvent = new ManualResetEvent(false);
            WebCache.QueueFileForDownload(path, fileSize, GetLocalFilePath(path, fileSize), null, (fileInfo) =>
            {
                info = fileInfo;
                onCompleteEvent.Set();
            });

            var waitHandles = new WaitHandle[cancellationToken == null ? 1 : 2];
            waitHandles[0] = onCompleteEvent;
            if (cancellationToken != null)
            {
                waitHandles[1] = cancellationToken.Value.WaitHandle;
            }

            // WaitAny returns the lowest signalled index, so a download that has completed wins
            // over a cancellation that arrives at the same time.
            var handled = WaitHandle.WaitAny(waitHandles);
            if (handled == 0)
            {
                onCompleteEvent.Dispose();
                return info.GetStream(ref fileSize, cancellationToken);
            }

            // Only a cancellation reaches this point.
            throw new OperationCanceledException();
        }

        public override void Discard(string path)
        {
            WebCache.Discard(path);
        }
    }
}
