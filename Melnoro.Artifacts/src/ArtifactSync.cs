namespace Melnoro.Artifacts
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    using Melnoro.Core;

    /// <summary>
    /// Checks local files against artifact contents and hands each file's status to a processor.
    /// </summary>
    internal static class ArtifactSync
    {
        /// <summary>
        /// Each thread pulls files from processor.GetNextFile until it returns null, so GetNextFile
        /// must be callable from several threads at once.
        /// </summary>
        private const int ActiveVerificationThreads = 2;

        /// <summary>
        /// Searches the local file system for files that do not match artifact paths.
        /// </summary>
        internal static Task<bool> FindLocalFilesNotInArtifact(
            this IEnumerable<Artifact> artifacts,
            IEnumerable<ArtifactFile> artifactFiles,
            string localPath,
            string findExtraneousLocalFilesSearchPath,
            ProcessExtraneousFile processor,
            CancellationToken? cancellationToken)
        {
            // Create some options for the search for extraneous local files:
            var parallelOptions = new ParallelOptions();
            // At most three local files are examined at the same time.
            parallelOptions.MaxDegreeOfParallelism = 3;

            // This occurs asynchronicly in another thread for performance reasons:
            return Task.Run<bool>(() =>
            {
                var successful = true;
                // Relative paths are matched ignoring case. A local file whose path equals any
                // artifact file's path is never reported as extraneous.
                var artifactFileSet = new HashSet<string>(artifactFiles.Select(artifactFile => artifactFile.RelativePath), StringComparer.InvariantCultureIgnoreCase);
                var options = RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant;
                // Anything under a "Saved" directory segment, with either slash style, is never
                // reported.
                var skipMatcher = new Regex(".*[/\\\\]Saved[/\\\\].*", options);
                var deployMatchers = AntPaths.AntPathsAsRegex(artifacts.GetDeployedPaths()).ToArray();

                Log.WriteLine("Searching for files not in the artifact that match these search patterns:");
                foreach (var ant in artifacts.GetDeployedPaths().Select(ant => AntPaths.AntPathToRegexString(ant)))
                {
                    Log.WriteLine("  Extraneous file criteria: {0}", ant);
                }

                Parallel.ForEach(Directory.EnumerateFiles(findExtraneousLocalFilesSearchPath, "*", SearchOption.AllDirectories), parallelOptions, localFile =>
                {
                    if (!(cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested))
                    {
                        var relativePath = Pathing.GetRelativePath(localPath, localFile);

                        // A file is reported only if it is not under Saved, matches at least one
                        // deployed-path pattern, and is not part of the artifact.
                        if (skipMatcher.IsMatch(relativePath) || !deployMatchers.Where(regex => regex.IsMatch(relativePath)).Any() || artifactFileSet.Contains(relativePath))
                        {
                            return;
                        }

                        // The local file does not exist in the artifacts and was deployed by one, so treat it like an extraneous file to delete:
                        var processed = processor(LocalFileStatus.NotInArtifact, null, localFile, cancellationToken);
                        // Parallel bodies share "successful", so updates are serialized by locking
                        // on the localPath string object.
                        lock (localPath)
                        {
                            successful = processed && successful;
                        }
                    }
                    else
                    {
                        // After cancellation the remaining files are still enumerated but skipped,
                        // and the whole search counts as failed.
                        lock (localPath)
                        {
                            successful = false;
                        }
                    }
                });
                return successful;
            });
        }

        public static bool CompareLocal(this IArtifactProcessor processor, string localPath, string findExtraneousLocalFilesSearchPath, params Artifact[] artifacts)
        {
            return CompareLocal(processor, localPath, findExtraneousLocalFilesSearchPath, default(CancellationToken?), artifacts);
        }

        public static bool CompareLocal(this IArtifactProcessor processor, string localPath, string findExtraneousLocalFilesSearchPath, IEnumerable<Artifact> artifacts)
        {
            return CompareLocal(processor, localPath, findExtraneousLocalFilesSearchPath, default(CancellationToken?), artifacts);
        }

        public static bool CompareLocal(this IArtifactProcessor processor, string localPath, string findExtraneousLocalFilesSearchPath, CancellationToken? cancellationToken, params Artifact[] artifacts)
        {
            return CompareLocal(processor, localPath, findExtraneousLocalFilesSearchPath, cancellationToken, (IEnumerable<Artifact>)artifacts);
        }

        /// <summary>
        /// Searches a local directory to find files that exist in <paramref name="artifacts"/>.
        /// </summary>
        public static bool CompareLocal(this IArtifactProcessor processor, string localPath, string findExtraneousLocalFilesSearchPath, CancellationToken? cancellationToken, IEnumerable<Artifact> artifacts)
        {
            // Get all the files up front so they can be ordered by size:
            var allArtifactFiles = artifacts.VerifyUniqueDataFiles().ToList();
            var artifactFiles = allArtifactFiles.Where(file => processor.IncludeFileFilter == null || processor.IncludeFileFilter(file)).ToList();

            // Create a task that will handle searching for a ) the local files not verify are extraneous and b) find deployed paths that don't exist in the artifact:
            Task<bool> extraneousTask = null;
            // The extraneous search runs only when a search path is given, and it runs alongside
            // verification. Files left out by the include filter are still the artifact's, so
            // they are never extraneous.
            if (!string.IsNullOrEmpty(findExtraneousLocalFilesSearchPath))
            {
                extraneousTask = FindLocalFilesNotInArtifact(artifacts, allArtifactFiles, localPath, findExtraneousLocalFilesSearchPath, processor.Process, cancellationToken);
            }

            var failedArtifacts = new List<Artifact>();
            // OnStart receives the full filtered list before any thread starts pulling files.
            processor.OnStart(artifactFiles);

            // Verify all the artifact files on multiple threads:
            var verificationThreads = new List<Thread>();
            for (var i = 0; i < ActiveVerificationThreads; i++)
            {
                var verificationThread = new Thread((_) =>
                {
                    for (var artifactFile = processor.GetNextFile(); artifactFile != null; artifactFile = processor.GetNextFile())
                    {
                        if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
                        {
                            // A cancelled thread stops pulling files. The file it pulled counts as
                            // failed, so a cancelled run never reports success.
                            lock (failedArtifacts)
                            {
                                failedArtifacts.Add(artifactFile.Owner as Artifact);
                            }

                            return;
                        }

                        ProcessorTask(artifactFile, localPath, failedArtifacts, processor, cancellationToken);
                    }
                });
                verificationThread.Name = "Artifact Verification Thread #" + i.ToString();
                // Background threads do not keep the process alive if it shuts down while they are
                // running.
                verificationThread.IsBackground = true;
                verificationThread.Start();
                verificationThreads.Add(verificationThread);
            }

            // Wait for all the threads to finish:
            foreach (var verifyThread in verificationThreads)
            {
                verifyThread.Join();
            }

            // One last opportunity to process anything that's queued up:
            processor.WaitForCompletion();

            if (extraneousTask != null && !extraneousTask.IsCompleted)
            {
                Log.WriteLine("Sync is complete, waiting for the search for extraneous files to complete.");
            }

            // Reading Result blocks until the extraneous search finishes, and it rethrows any
            // failure from that search wrapped in an AggregateException.
            var result = failedArtifacts.Count == 0 && (extraneousTask == null || extraneousTask.Result);
            // OnComplete is called even when the run failed. Its return value can only turn a
            // successful result into a failure.
            return processor.OnComplete(result, !string.IsNullOrEmpty(findExtraneousLocalFilesSearchPath), localPath, artifacts) && result;
        }

        private static void ProcessorTask(ArtifactFile artifactFile, string localPath, List<Artifact> failedArtifacts, IArtifactProcessor processor, CancellationToken? cancellationToken)
        {
            var localTarget = Path.Combine(localPath, artifactFile.RelativePath);
            var fileStatus = GetFileStatus(artifactFile, localTarget, cancellationToken);
            if (processor.Process(fileStatus, artifactFile, localTarget, cancellationToken) == false)
            {
                // Both verification threads append here. The same artifact may be added more than
                // once, but only the count is checked.
                lock (failedArtifacts)
                {
                    failedArtifacts.Add(artifactFile.Owner as Artifact);
                }
            }
        }

        /// <summary>
        /// Checks run from cheapest to most expensive: existence, then size, then a full checksum
        /// only when the sizes agree.
        /// </summary>
        private static LocalFileStatus GetFileStatus(ArtifactFile artifactFile, string localTarget, CancellationToken? cancellationToken)
        {
            // Does the directory and file exist?
            if (!File.Exists(localTarget))
            {
                return LocalFileStatus.Missing;
            }

            // Get the file size and compare:
            var fileInfo = new FileInfo(localTarget);
            if (artifactFile.FileSize != fileInfo.Length)
            {
                return LocalFileStatus.SizeMismatch;
            }

            // If the even lengths don't verify we'll expend the effort to make sure the actual data is equal:
            IVerificationToken verifyToken;
            if (!artifactFile.VerificationToken.Verify(fileInfo, out verifyToken, cancellationToken))
            {
                return LocalFileStatus.DataMismatch;
            }

            return LocalFileStatus.Match;
        }

        /// <summary>
        /// For NotInArtifact reports, artifactFile is passed as null.
        /// </summary>
        internal delegate bool ProcessExtraneousFile(LocalFileStatus fileStatus, ArtifactFile artifactFile, string localTarget, CancellationToken? cancellationToken);
    }
}
