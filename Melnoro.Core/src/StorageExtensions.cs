namespace Melnoro.Core
{
    using System;
    using System.IO;
    using System.Threading;

    public static class StorageExtensions
    {
        /// <summary>
        /// Throws when a file's size is not the one expected; a negative expected size is not
        /// checked. The storage may be null.
        /// </summary>
        public static void VerifyExpectedFileSize(this IStorage storage, string path, long expectedFileSize, long actualFileSize)
        {
            if (expectedFileSize >= 0 && expectedFileSize != actualFileSize)
            {
                throw new InvalidDataException($"The size of '{path}' is {actualFileSize} bytes, where {expectedFileSize} were expected.");
            }
        }

        public static bool Exists(this IStorage storage, string path, string relativePath)
        {
            return storage.Exists(storage.Combine(path, relativePath));
        }

        /// <summary>
        /// The text of a file; null when it is missing, whether the storage gives no stream or throws.
        /// </summary>
        public static string ReadAllText(this IStorage storage, string path)
        {
            try
            {
                using (Stream stream = storage.OpenRead(path, null, out long fileSize))
                {
                    return stream?.ReadAllText();
                }
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens a file of any size; null when it is missing. fileSize gets the size found.
        /// </summary>
        public static Stream OpenRead(this IStorage storage, string path, CancellationToken? cancellationToken, out long fileSize)
        {
            fileSize = -1;
            return storage.OpenRead(path, cancellationToken, ref fileSize);
        }

        /// <summary>
        /// Copies a file to a local path by reading it through the storage.
        /// </summary>
        public static void DefaultCopyTo(this IStorage storage, string sourceFile, string localTargetPath, long expectedFileSize, Action<long> progress, CancellationToken? cancellationToken)
        {
            long fileSize = expectedFileSize;
            using (Stream stream = storage.OpenRead(sourceFile, cancellationToken, ref fileSize))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"'{sourceFile}' was not found.", sourceFile);
                }

                storage.VerifyExpectedFileSize(sourceFile, expectedFileSize, fileSize);
                stream.CopyTo(localTargetPath, fileSize, progress, cancellationToken);
            }
        }
    }
}
