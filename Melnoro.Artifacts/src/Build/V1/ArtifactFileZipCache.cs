/*
 * Keeps opened read-only zip archives for reuse, keyed by the archive's relative path.
 * AcquireZipArchive takes an idle archive out of its list or opens a new one, and callers must
 * hand each archive back through ReleaseZipArchive. Release puts pooled archives back with a new
 * timestamp and disposes plain ones. A delayed task then disposes archives that have been idle for
 * over a minute. The dictionary and the pending-task field are only touched while holding the lock
 * on mZipCache.
 */
using System;
using System.IO.Compression;
using Melnoro.Core;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Melnoro.Artifacts.Build.V1
{
    /// <summary>
    /// A cache of ZipArchives
    /// </summary>
    internal class ArtifactFileZipCache : IDisposable
    {
        /// <summary>
        /// Pooled archives are this subclass so they can carry their key and last-use time, and
        /// release tells them apart by type.
        /// </summary>
        private class ZipCacheEntry : ZipArchive
        {
            public ZipCacheEntry(IStorageLocation location, CancellationToken? cancellationToken, ArtifactFile zipSource) 
                : base(zipSource.OpenRead(cancellationToken), ZipArchiveMode.Read)
            {
                FilePath = zipSource.RelativePath;
                LastAccessed = DateTime.Now;
            }

            public string FilePath { get; private set; }
            public DateTime LastAccessed { get; set; }
        }

        /// <summary>
        /// Each list holds only idle archives for one path. An archive that has been handed out is
        /// in no list until it is released.
        /// </summary>
        private readonly Dictionary<string, List<ZipCacheEntry>> mZipCache = new Dictionary<string, List<ZipCacheEntry>>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Null means no cleanup is pending. ScheduleCleanup sets it and Cleanup clears it.
        /// </summary>
        private Task mCleanupTask = null;

        public ZipArchive AcquireZipArchive(IStorageLocation location, ArtifactFile zipFile, CancellationToken? cancellationToken, bool cache)
        {
            lock(mZipCache)
            {
                List<ZipCacheEntry> list = null;
                if(mZipCache.TryGetValue(zipFile.RelativePath, out list) && list.Count > 0)
                {
                    ZipCacheEntry entry = list[0];
                    // Removing the entry means no two callers ever share one archive. A new
                    // archive is opened after the lock is released.
                    list.RemoveAt(0);
                    return entry;
                }
            }

            // This flag only picks the kind of new archive. An idle pooled archive is returned
            // above whatever its value.
            if(cache)
            {
                return new ZipCacheEntry(location, cancellationToken, zipFile);
            }
            else
            {
                // A damaged archive throws while its directory is read; its stream is closed then.
                var stream = zipFile.OpenRead(cancellationToken);
                try
                {
                    return new ZipArchive(stream, ZipArchiveMode.Read);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
        }

        public void ReleaseZipArchive(ZipArchive archive)
        {
            ZipCacheEntry entry = archive as ZipCacheEntry;
            // A plain ZipArchive came from the uncached branch and is closed instead of pooled.
            if(entry == null)
            {
                archive.Dispose();
                return;
            }

            // Idle time is counted from the last release, not from when the archive was opened.
            entry.LastAccessed = DateTime.Now;
            lock(mZipCache)
            {
                List<ZipCacheEntry> list = null;
                if(!mZipCache.TryGetValue(entry.FilePath, out list))
                {
                    list = new List<ZipCacheEntry>();
                    mZipCache[entry.FilePath] = list;
                }
                list.Add(entry);

                ScheduleCleanup();
            }
        }

        private void ScheduleCleanup()
        {
            if(mCleanupTask == null)
            {
                // Cleanup runs on the thread pool after 60000 ms and takes the lock itself.
                // ScheduleCleanup is only called while the lock is held.
                mCleanupTask = Task.Delay(60000).ContinueWith((_) => { Cleanup(); });
            }
        }

        public void Cleanup(bool force = false)
        {
            lock(mZipCache)
            {
                // .Add() in ReleaseZipArchive might schedule a new cleanup while we are in the process of cleaning up
                mCleanupTask = null;

                // The cutoff is one minute before now. An archive released 50 seconds ago
                // survives, and one released 61 seconds ago is disposed.
                DateTime cutOff = DateTime.Now.Subtract(new TimeSpan(0, 1, 0));

                CleanupInternal(cutOff, force);

                // Cleanup reschedules itself while anything is left, so remaining archives are
                // disposed once they have been idle long enough.
                if(mZipCache.Count > 0)
                {
                    ScheduleCleanup();
                }
            }
        }

        private void CleanupInternal(DateTime cutOff, bool force)
        {
            // Empty keys are removed after the loop because changing a dictionary while
            // enumerating it throws.
            List<string> emptyKeys = new List<string>();
            foreach(KeyValuePair<string, List<ZipCacheEntry>> pair in mZipCache)
            {
                // Walking backward keeps RemoveAt from shifting entries that have not been visited
                // yet.
                for(int i = pair.Value.Count - 1; i >= 0; --i)
                {
                    ZipCacheEntry entry = pair.Value[i];
                    if(force || entry.LastAccessed < cutOff)
                    {
                        pair.Value.RemoveAt(i);
                        entry.Dispose();
                    }
                }
                if(pair.Value.Count == 0)
                {
                    emptyKeys.Add(pair.Key);
                }
            }

            foreach(string key in emptyKeys)
            {
                mZipCache.Remove(key);
            }
        }

        public void Dispose()
        {
            lock(mZipCache)
            {
                // Force with the largest cutoff disposes every pooled archive.
                CleanupInternal(DateTime.MaxValue, true);
            }
        }
    }
}
