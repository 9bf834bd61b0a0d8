namespace QuaraDex
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using Melnoro.Core;
    using Melnoro.EmbeddedAssemblies;
    using Melnoro.Net;

    //--------------------------------------------------------------
    /// <summary>
    /// The files compiled into the program as manifest resources, read through resource:// paths.
    /// A path's resource is named as the resource:// scheme handler names it: the program's name
    /// and the path, with '.' for each separator, so resource://PatcherUI/index.html is
    /// "QuaraDex.index.html".
    /// </summary>
    class ResourceStorage : UriStorage
    {
        public override int AccessCostFactor => 0;

        //--------------------------------------------------------------
        public override string[] GetDirectories(string path)
        {
            // Always empty, even for a path that has resources below it, because resource names
            // keep no folders.
            return new string[0];
        }

        //--------------------------------------------------------------
        public override void CopyTo(string sourceFile, string localTargetPath, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress)
        {
            // Copying is left to DefaultCopyTo with the same values; note that it takes the
            // progress callback before the cancellation token.
            this.DefaultCopyTo(sourceFile, localTargetPath, expectedFileSize, progress, cancellationToken);
        }

        //--------------------------------------------------------------
        public override bool Exists(string path)
        {
            return GetResource(path) != null;
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Resources are always at hand.
        /// </summary>
        public override void Prime(string file, long expectedFileSize, Action<long> progress, Action onComplete)
        {
            // The progress callback is never called, and a null onComplete is allowed.
            onComplete?.Invoke();
        }

        //--------------------------------------------------------------
        public override Stream OpenRead(string path, CancellationToken? cancellationToken, ref long fileSize)
        {
            // A missing resource gives null, and fileSize then keeps the value the caller passed
            // in.
            Stream stream = GetResource(path)?.GetStream();
            if (stream != null)
            {
                fileSize = stream.Length;
            }

            return stream;
        }

        //--------------------------------------------------------------
        public override void Discard(string path)
        {
        }

        //--------------------------------------------------------------
        private static ResourceInfo GetResource(string path)
        {
            string resourceName = (Assembly.GetExecutingAssembly().GetName().Name + new Uri(path).AbsolutePath).Replace('/', '.').Replace('\\', '.');
            return Resources.GetManifestResourceInfo(resourceName);
        }
    }

    //--------------------------------------------------------------
    class ResourceStorageProvider : StorageProvider
    {
        /// <summary>
        /// A single shared instance is enough, since ResourceStorage keeps no state.
        /// </summary>
        static readonly ResourceStorage mLocation = new ResourceStorage();

        //--------------------------------------------------------------
        public override IStorage GetLocation(string path)
        {
            // A null path, or any path with another scheme, gives null.
            return path != null && path.StartsWith("resource://", StringComparison.InvariantCultureIgnoreCase) ? mLocation : null;
        }
    }
}
