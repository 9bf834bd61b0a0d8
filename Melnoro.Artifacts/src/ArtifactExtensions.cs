/*
 * Extension methods that copy, sync and check artifact data. SyncLocal streams one artifact file's
 * data blocks into a local path, with retries. CopyTo copies an artifact's source and meta files
 * into a directory, writes the current-artifact marker there and loads a new Artifact from it. The
 * Verify overloads check either the stored data or a local directory, using
 * ArtifactSync.CompareLocal with a fresh ReportProcessor for directory checks. FastValidate checks
 * only existence and sizes.
 */
namespace Melnoro.Artifacts
{
    using Core;
    using Native;

    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public static class ArtifactExtensions
    {
        /// <summary>
        /// Default string equality is ordinal, so paths that differ only in case are both kept.
        /// </summary>
        public static IEnumerable<string> GetDeployedPaths(this IEnumerable<Artifact> artifacts)
        {
            return artifacts.SelectMany(artifact => artifact.DeployedPaths).Distinct();
        }

        /// <summary>
        /// Creating the folder and clearing the read-only flag run once, before the retry loop, so
        /// a failure there is logged and rethrown without a retry; progress gets the running byte
        /// count of the current attempt.
        /// </summary>
        public static void SyncLocal(this ArtifactFile file, string target, CancellationToken? cancellationToken, Action<long> progress)
        {
            try
            {
                // Create any sub-folders:
                var fileDir = Path.GetDirectoryName(target);
                if (!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }

                // Get rid of read-only flag for the target file:
                Core.Pathing.ClearReadOnlyFlag(target);
            }
            catch (Exception ex)
            {
                Log.WriteLine(FileOperationResult.CopyFailure, "\"{0}\" to \"{1}\"", file.RelativePath, target);
                Log.WriteException(ex);
                throw;
            }

            // We'll retry up to three times with an expediting pause:
            var pauseMilliseconds = 250;

            // Three attempts with pauses of 250 ms and then 500 ms between them: attempt 1 fails,
            // sleep 250, pause becomes 500; attempt 2 fails, sleep 500; attempt 3 fails, log and
            // rethrow.
            for (var retryCount = 3; retryCount > 0; retryCount--)
            {
                // Declared inside the loop so each attempt counts its bytes from zero.
                long totalWritten = 0;

                if (cancellationToken.HasValue)
                {
                    // This check sits outside the try, so a cancellation here propagates at once
                    // instead of being retried.
                    cancellationToken.Value.ThrowIfCancellationRequested();
                }

                try
                {
                    // File.Create truncates an existing file, so a retry never keeps bytes from a
                    // failed attempt.
                    using (var targetFile = File.Create(target, 65536, FileOptions.SequentialScan))
                    {
                        // Pre-sizes the file to the expected length; the blocks then overwrite it
                        // from offset 0.
                        targetFile.SetLength(file.FileSize);

                        // Each block is appended in the order it arrives, with a block size of
                        // 1048576 bytes (1 MiB) passed in.
                        file.ProcessDataBlocks((data) =>
                        {
                            targetFile.Write(data, 0, data.Length);
                            totalWritten += data.Length;
                            if(progress != null)
                            {
                                progress(totalWritten);
                            }
                            return true;
                        }, cancellationToken, 1048576);
                        targetFile.Flush();
                    }
                }
                catch (Exception ex)
                {
                    // retryCount is 1 only on the third and last attempt.
                    if (retryCount == 1)
                    {
                        Log.WriteLine(FileOperationResult.CopyFailure, "\"{0}\" to \"{1}\"", file.RelativePath, target);
                        Log.WriteException(ex);
                        throw;
                    }
                    else
                    {
                        // Checked before sleeping, so a cancelled sync stops instead of waiting
                        // and trying again.
                        if (cancellationToken.HasValue)
                        {
                            cancellationToken.Value.ThrowIfCancellationRequested();
                        }
                        if(progress != null)
                        {
                            // Reports zero so a listener knows the written count restarts with the
                            // next attempt.
                            progress(0);
                        }
                        Log.WriteLine(Severity.Warning, "Retrying updating \"{0}\" in {1} milliseconds...", target, pauseMilliseconds);
                        System.Threading.Thread.Sleep(pauseMilliseconds);
                        pauseMilliseconds *= 2;
                        continue;
                    }

                }
                // Reached only when the attempt threw nothing.
                break;
            }

            // Logged only after a successful attempt, since the final failure rethrows.
            Log.WriteLine(FileOperationResult.Updated, "\"{0}\"", target);
        }

        /// <summary>
        /// Gets the parent file for which this artifact file is created from.
        /// </summary>
        /// <returns>The parent origin file for this artifact file</returns>
        public static IEnumerable<ArtifactFile> GetSourceArtifactFiles(this ArtifactFile target)
        {
            // The file is its own source only when it is both a data and a source file and lists
            // no sources. Otherwise each SourceFiles name is resolved through the owner's indexer,
            // lazily, when the result is enumerated.
            if (target.IsDataFile && target.IsSourceFile && target.SourceFiles.Count == 0)
            {
                return new ArtifactFile[] { target };
            }

            return target.SourceFiles.Select(source => target.Owner[source]);
        }

        /// <summary>
        /// Duplicates an artifact from one directory to another.
        /// </summary>
        /// <param name="source">The artifact to copy</param>
        /// <param name="targetPath">The path to clone to</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>A new artifact pointing to the new files generated</returns>
        public static Artifact CopyTo(this Artifact source, string targetPath, CancellationToken? cancellationToken, ArtifactProgressCallback progress)
        {
            // Source files are read through the artifact's storage location, while targets are
            // plain file-system paths under targetPath.
            var storageLocation = source.IOLocation;
            var metaFiles = source.MetaFiles.ToArray();
            var sourceFiles = source.GetSourceFiles().ToArray();
            var totalFiles = (sourceFiles.Length + metaFiles.Length);
            // Meta file Values are summed as sizes. Example: source files of 100 and 300 bytes
            // plus a meta file with Value 50 give totalFiles 3 and totalBytes 450.
            var totalBytes = sourceFiles.Sum(sourceFile => sourceFile.FileSize) + metaFiles.Sum(metaFile => metaFile.Value);
            long completedBytes = 0;

            if (progress != null)
            {
                progress(0, totalFiles, 0, totalBytes, true);
            }

            for (var i = 0; i < sourceFiles.Length; i++)
            {
                var sourceFile = sourceFiles[i];
                var sourcePath = storageLocation.Combine(source.RootPath, sourceFile.RelativePath);
                var targetPathForFile = Path.Combine(targetPath, sourceFile.RelativePath);

                Log.WriteLine(Severity.Verbose, "Copying {0} bytes from '{1}' to '{2}'...", sourceFile.FileSize, sourcePath, targetPathForFile);

                // fileBytes holds the last count reported for this file, so a mid-copy report is
                // completedBytes plus fileBytes. Example: after the 100-byte file, 120 bytes into
                // the next one reports 220 of 450.
                long fileBytes = 0;
                storageLocation.CopyTo(sourcePath, targetPathForFile, sourceFile.FileSize, cancellationToken, (bytesProcessed) =>
                {
                    fileBytes = bytesProcessed;
                    if (progress != null)
                    {
                        progress(i, totalFiles, completedBytes + fileBytes, totalBytes, true);
                    }
                });

                // completedBytes grows only by what the callback last reported, so a copy that
                // never reports adds nothing.
                completedBytes += fileBytes;
                if (progress != null)
                {
                    // The completed-file count is i + 1 once file i is done.
                    progress(i + 1, totalFiles, completedBytes, totalBytes, true);
                }
            }

            for (var i = 0; i < metaFiles.Length; i++)
            {
                var metaFile = metaFiles[i];
                var filePath = Path.Combine(targetPath, metaFile.Key);
                Log.WriteLine(Severity.Verbose, "Copying '{0}' to '{1}'...", metaFile, filePath);
                // Meta files go through the artifact's own CopyTo with -1 as the size and no
                // callback, so progress moves by the recorded Value only after each whole meta
                // file.
                source.CopyTo(metaFile.Key, filePath, -1, cancellationToken, null);
                completedBytes += metaFile.Value;
                if (progress != null)
                {
                    // File numbering continues after the source files. With 2 source files, the
                    // first meta file reports 3.
                    progress(sourceFiles.Length + i + 1, totalFiles, completedBytes, totalBytes, true);
                }
            }

            // Add a current artifact file so this artifact will be loaded with the data:
            File.WriteAllLines(Path.Combine(targetPath, ArtifactState.CurrentArtifactFileName), new[] { source.BaseName });

            // The result is loaded from targetPath rather than from source, so its files are the
            // new copies.
            return Artifact.LoadFrom(targetPath, null);
        }

        /// <summary>
        /// Compares localPath against this one artifact, with an extraneous-file search only when
        /// extraneousFilePath is given. The result is true only when the processor recorded no
        /// mismatches; CompareLocal's own return value is ignored.
        /// </summary>
        public static bool Verify(this Artifact artifact, string localPath, string extraneousFilePath = null)
        {
            var processor = new ReportProcessor();

            ArtifactSync.CompareLocal(processor, localPath, extraneousFilePath, artifact);
            return processor.MismatchesFound == false;
        }

        /// <summary>
        /// Verifies the contents of the artifact.
        /// </summary>
        public static bool Verify(this Artifact artifact, CancellationToken? cancellationToken = null)
        {
            bool compressedVersionLocal;
            var compressedLocally = artifact.IsCompressedLocally(out compressedVersionLocal);

            try
            {
                // Make sure we have the entire archive compressed locally, otherwise we have to verify the uncompressed data:
                if (compressedLocally && compressedVersionLocal)
                {
                    var result = true;
                    var artifactStorage = artifact.IOLocation;

                    // We go file by file here because we might be dealing with different types of sources files in the same artifact (ie: mixing IArchived types up):
                    foreach (var sourceFile in artifact.GetSourceFiles())
                    {
                        // Stays -1 unless OpenRead reports a size.
                        long fileSize = -1;

                        try
                        {
                            var artifactPath = artifactStorage.Combine(artifact.RootPath, sourceFile.RelativePath);

                            using (var storageStream = artifactStorage.OpenRead(artifactPath, cancellationToken, out fileSize))
                            {
                                // A null stream counts as a missing file; continue still leaves
                                // the using block.
                                if (storageStream == null)
                                {
                                    Log.WriteLine(LocalFileStatus.Missing, "\"{0}\"", artifactPath);
                                    result = false;
                                    continue;
                                }

                                // Compare lengths:
                                if (fileSize != sourceFile.FileSize)
                                {
                                    Log.WriteLine(LocalFileStatus.SizeMismatch, "\"{0}\"", artifactPath);
                                    result = false;
                                    continue;
                                }

                                // Compare recorded checksums for the file:
                                IVerificationToken verifyToken;
                                // Checksums are compared only after the sizes match, so a size
                                // mismatch never reads the data.
                                if (sourceFile.VerificationToken.Verify(storageStream, out verifyToken, cancellationToken) == false)
                                {
                                    Log.WriteLine(LocalFileStatus.DataMismatch, "\"{0}\"", artifactPath);
                                    result = false;
                                    continue;
                                }

                                Log.WriteLine(LocalFileStatus.Match, "\"{0}\"", artifactPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception for one file is logged and counted as a failure,
                            // including a cancellation exception, and the loop moves on to the
                            // remaining files.
                            Log.WriteLine(Severity.Error, "Failed to validate '{0}' in '{1}': {2}", sourceFile.RelativePath, artifact.Name, ex.Message);
                            Log.WriteException(ex);
                            result = false;
                        }
                    }

                    return result;
                }

                // We either don't have all the pieces, or the pieces that we have, aren't compressed.  We'll verify the uncompressed files:
                var reportProcessor = new ReportProcessor();
                // The fallback checks the uncompressed files under RootPath with no
                // extraneous-file search.
                ArtifactSync.CompareLocal(reportProcessor, artifact.RootPath, null, artifact);
                return reportProcessor.MismatchesFound == false;
            }
            catch (Exception ex)
            {
                // Errors outside the per-file loop yield false instead of propagating.
                Log.WriteLine(Severity.Error, "Failed to verify the data at: '{0}'", artifact.RootPath);
                Log.WriteException(ex);
                return false;
            }
        }

        /// <summary>
        /// This checks only existence and sizes, never checksums, and returns false at the first
        /// failing file. A valid artifact with no files returns true.
        /// </summary>
        public static bool FastValidate(this Artifact artifact)
        {
            if (artifact == null || !artifact.IsValid)
            {
                return false;
            }

            bool isRegularFile = artifact.IOLocation is Melnoro.Core.LocalStorage;
            foreach (var file in artifact.Files)
            {
                // Sizes can be read only for local storage; for other storage, only existence
                // through the artifact is checked.
                if (isRegularFile)
                {
                    try
                    {
                        var fileInfo = new FileInfo(artifact.Combine(file.RelativePath));
                        if (fileInfo == null || !fileInfo.Exists || fileInfo.Length != file.FileSize)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                else if(!artifact.Exists(file.RelativePath))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
