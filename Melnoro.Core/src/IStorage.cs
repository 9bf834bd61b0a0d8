namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// How a storage keeps what it fetches.
    /// </summary>
    public enum CacheSemantics
    {
        /// <summary>
        /// The storage decides for itself.
        /// </summary>
        Default = 0,
        Medium,
        /// <summary>
        /// Everything is cached in memory.
        /// </summary>
        MemoryMode
    }

    /// <summary>
    /// A place files are read from: a local folder, a web server, an artifact. Paths are full
    /// paths of the storage's own kind.
    /// </summary>
    public interface IStorage
    {
        /// <summary>
        /// How costly a read is, relative to the others: 0 for data at hand, more for a network.
        /// </summary>
        int AccessCostFactor { get; }

        CacheSemantics CacheSemantics { get; set; }

        /// <summary>
        /// Whether files in this location can be executed.
        /// </summary>
        bool CanExecute { get; }

        string Combine(params string[] pathParts);

        string[] GetDirectories(string path);

        string GetBaseFilename(string path);

        string GetDirectoryName(string path);

        /// <summary>
        /// Copies a file to a local path; an expected size of -1 is not checked, a null token
        /// can't cancel, progress gets the running total of bytes copied.
        /// </summary>
        void CopyTo(string sourceFile, string localTargetPath, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress);

        bool Exists(string path);

        /// <summary>
        /// Moves a file to the top of its caching queue; onComplete is called once it is at hand.
        /// </summary>
        void Prime(string file, long expectedFileSize, Action<long> progress, Action onComplete);

        /// <summary>
        /// Opens a file, or gives null when it is missing; fileSize gets the size found.
        /// </summary>
        Stream OpenRead(string path, CancellationToken? cancellationToken, ref long fileSize);

        /// <summary>
        /// Starts a program of this storage; null where that is not supported.
        /// </summary>
        IRunningProcess Execute(string executable, ProcessFlags processFlags, IEnumerable<string> arguments);

        IRunningProcess ExecuteCompleteArguments(string executable, ProcessFlags processFlags, string arguments);

        /// <summary>
        /// Discards the current cache for the specified path.
        /// </summary>
        void Discard(string path);
    }

    /// <summary>
    /// Gives the storage for the paths it handles, and null for others.
    /// </summary>
    public abstract class StorageProvider
    {
        public abstract IStorage GetLocation(string path);
    }

    /// <summary>
    /// Finds the storage of a path among the registered providers.
    /// </summary>
    public static class Storage
    {
        private static readonly List<StorageProvider> mProviders = new List<StorageProvider>();

        public static void RegisterProvider(StorageProvider provider)
        {
            lock (mProviders)
            {
                mProviders.Add(provider);
            }
        }

        /// <summary>
        /// The storage of the first registered provider that handles the path; LocalStorage for a
        /// local path; null for an address no provider handles.
        /// </summary>
        public static IStorage GetLocation(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            lock (mProviders)
            {
                foreach (StorageProvider provider in mProviders)
                {
                    IStorage storage = provider.GetLocation(path);
                    if (storage != null)
                    {
                        return storage;
                    }
                }
            }

            return path.Contains("://") ? null : LocalStorage.Get;
        }
    }
}
