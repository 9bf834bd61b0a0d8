/*
 * LocalStorage serves IStorage from the machine's own file system. Each path passed in goes
 * through Normalize first, so paths written with backslashes also work where the separator is '/'.
 * CopyTo reads the file back through OpenRead via DefaultCopyTo. Prime and Discard do no caching
 * work, and Execute hands the program to Run with its own folder as working directory.
 */
namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// The local file system. Paths written with either separator are read on every machine.
    /// </summary>
    public class LocalStorage : IStorage
    {
        /// <summary>
        /// The one shared instance, so a CacheSemantics set through Get is seen by every caller of
        /// Get.
        /// </summary>
        public static LocalStorage Get { get; } = new LocalStorage();

        public int AccessCostFactor => 1;

        public CacheSemantics CacheSemantics { get; set; }

        public bool CanExecute => true;

        public string Combine(params string[] pathParts)
        {
            // Each part is normalized before joining: on Linux, "a\b" and "c" give "a/b/c".
            return Path.Combine(pathParts.Select(Normalize).ToArray());
        }

        public string[] GetDirectories(string path)
        {
            // Only the folder names are returned, not full paths.
            return Directory.GetDirectories(Normalize(path)).Select(Path.GetFileName).ToArray();
        }

        public string GetBaseFilename(string path)
        {
            // Trimming a trailing separator first makes "dir/sub/" give "sub" instead of an empty
            // name.
            return Path.GetFileName(Path.TrimEndingDirectorySeparator(Normalize(path)));
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(Normalize(path));
        }

        public void CopyTo(string sourceFile, string localTargetPath, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress)
        {
            this.DefaultCopyTo(sourceFile, localTargetPath, expectedFileSize, progress, cancellationToken);
        }

        public bool Exists(string path)
        {
            return File.Exists(Normalize(path)) || Directory.Exists(Normalize(path));
        }

        /// <summary>
        /// A local file is always at hand: onComplete is called at once.
        /// </summary>
        public void Prime(string file, long expectedFileSize, Action<long> progress, Action onComplete)
        {
            onComplete?.Invoke();
        }

        public Stream OpenRead(string path, CancellationToken? cancellationToken, ref long fileSize)
        {
            var file = new FileInfo(Normalize(path));
            // A missing file gives null rather than an exception, and fileSize keeps the caller's
            // value.
            if (!file.Exists)
            {
                return null;
            }

            // On success the caller's expected size is replaced by the real length.
            fileSize = file.Length;
            return file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Starts the program in its own folder.
        /// </summary>
        public IRunningProcess Execute(string executable, ProcessFlags processFlags, IEnumerable<string> arguments)
        {
            executable = Normalize(executable);
            // The path is normalized before GetDirectoryName, because on Linux an unconverted
            // "tools\x.exe" has no separator and gives an empty folder.
            return Run.Execute(Path.GetDirectoryName(executable), executable, processFlags, null, arguments?.ToArray());
        }

        public IRunningProcess ExecuteCompleteArguments(string executable, ProcessFlags processFlags, string arguments)
        {
            executable = Normalize(executable);
            return Run.ExecuteCompleteArguments(Path.GetDirectoryName(executable), executable, processFlags, arguments);
        }

        /// <summary>
        /// Nothing is cached for local files.
        /// </summary>
        public void Discard(string path)
        {
        }

        /// <summary>
        /// Turns the separators of a path, manifests write backslashes, into this machine's.
        /// </summary>
        private static string Normalize(string path)
        {
            // On Windows the path comes back unchanged; elsewhere each backslash becomes the
            // separator. A null path stays null.
            return Path.DirectorySeparatorChar == '\\' ? path : path?.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
