/*
 * Builds and applies directory-level patches. Generate scans an old and a new tree with chunked
 * MD5 tokens, records unchanged files as Copy and removed ones as SourceDeleted, runs the
 * differencing engine for the rest, and writes all actions as JSON into the patch directory. The
 * Apply overloads read that JSON back. One updates a single directory in place, staging verified
 * sources under a .sources folder and falling back to a caller-supplied download for files it
 * cannot patch; the other builds a separate new directory from an old one. Work runs on a shared
 * static worker pool and on tasks, each counted in a ReverseSemaphore that Apply waits on, while
 * running file and byte totals are reported through a callback under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using Melnoro.Artifacts;
using Melnoro.Core;
using Melnoro.Native;
using Melnoro.Compression;

namespace Melnoro.Diff
{
    public static class Differential
    {
        /// <summary>
        /// Name of the JSON action list that Generate writes at the root of the patch directory and
        /// both Apply overloads read back as UTF-8.
        /// </summary>
        private const string PatchFileName = "PatchSpecification.json";

        /// <summary>
        /// One worker pool shared by every call in the process; patch and new-file work from both
        /// Apply flavours is queued here, while downloads run on their own long-running tasks.
        /// </summary>
        private static ThreadedWorkers mWorkers = new ThreadedWorkers(1, "Differential Patcher", -1, 0);


        /// <summary>
        /// Scans with the same pattern and chunked MD5 tokens used everywhere else in this class,
        /// so the resulting tokens can be compared with the digests stored in patch actions.
        /// </summary>
        public static FileCollection EnumerateFiles(string dir)
        {
            // Creating a missing directory lets a fresh output location be scanned as an empty
            // collection instead of failing.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return FileCollection.GetFiles(dir, "**", String.Empty, VerificationTokenChunkedMD5.Compute, null, null, null);
        }


        /// <summary>
        /// Scans the target tree and hands the possibly unfinished collection to the in-place
        /// overload, which waits for it only after reading the JSON.
        /// </summary>
        public static void Apply(string targetDirectory, string patchDirectory, DirectFileUpdate updateFileDirect, Action<int, long> onPatchComplete)
        {
            var target = FileCollection.GetFiles(targetDirectory, "**", String.Empty, VerificationTokenChunkedMD5.Compute, null, null, null);
            Apply(target, patchDirectory, updateFileDirect, onPatchComplete);
        }

        /// <summary>
        /// Updates one directory in place, and the order of steps matters: up-to-date targets are
        /// dropped first, then Patch sources are verified and staged, downloads start, patches run,
        /// the staging folder is removed, and only then are deletions and new files handled.
        /// </summary>
        public static void Apply(FileCollection target, string patchDirectory, DirectFileUpdate updateFileDirect, Action<int, long> onPatchComplete)
        {
            var serializedPatch = File.ReadAllText(Path.Combine(patchDirectory, PatchFileName), System.Text.Encoding.UTF8);
            var rawPatches = JsonConvert.DeserializeObject<List<PatchAction>>(serializedPatch);

            // The collection fills in the background; reading the JSON first lets the two overlap,
            // but the dictionary below needs the finished scan.
            target.WaitForCompletion();

            // An initial (0, 0) report is made before any file is counted.
            onPatchComplete?.Invoke(0, 0);

            // Keys ignore case, matching how relative paths are compared throughout; if two
            // scanned paths differ only in case, the last one wins.
            var filesByRelativePath = new Dictionary<string, FileData>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var f in target)
            {
                filesByRelativePath[f.RelativePath] = f;
            }

            object updateLock = new object();
            int completedFiles = 0;
            long completedBytes = 0;

            //
            // Filter already patched files
            //
            for (int i = rawPatches.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so RemoveAt can drop the current entry without shifting
                // entries not yet visited.
                var patch = rawPatches[i];

                // Actions without a Target, such as deletions, stay in the list for the final
                // loop.
                if (patch.Target != null)
                {
                    FileData existing = null;
                    if (filesByRelativePath.TryGetValue(patch.Target.Filename, out existing))
                    {
                        // A target counts as done only when both size and digest match; a file of
                        // the right size with other content is still patched, downloaded or
                        // recreated.
                        if (existing.FileSize == patch.Target.Size &&
                            existing.VerificationToken.EqualTo(patch.Target.Digest))
                        {
                            completedFiles++;
                            completedBytes += existing.FileSize;
                            rawPatches.RemoveAt(i);

                            // No lock is taken here because no worker or task has been started
                            // yet.
                            onPatchComplete?.Invoke(completedFiles, completedBytes);
                            Log.WriteLine("Up to date: '{0}'", existing.FullPath);
                        }
                    }
                }
            }

            //
            // Execute producing target files from sources first with strong hashes 
            // in cases where a source file is damaged or does not match the expected
            // source hash, but we have the matching target hash already, we can 
            // potentially save a download
            //

            var pendingTasks = new ReverseSemaphore(0);

            // The staging folder lives inside the target tree, so files left there by an earlier
            // interrupted run appear in the scan under '.sources' and are reused if they still
            // match.
            var sourcesDir = ".sources";
            var stagingDir = Path.Combine(target.BasePath, sourcesDir);

            // Only Patch actions need a source; after the next loop this working list holds
            // exactly the patches that will run from the staging folder.
            var tempPatches = rawPatches.Where((action) => action.Operation == FileOperation.Patch).ToList();
            var downloadQueue = new List<PatchAction>();
            var targetsToDownload = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var appliedPatches = new HashSet<PatchAction>();

            // Backwards again so RemoveAt is safe. For each patch the staged copy is checked
            // first; if it is missing or stale, the live file is checked instead.
            for (int i = tempPatches.Count - 1; i >= 0; i--)
            {
                var patch = tempPatches[i];

                if (appliedPatches.Contains(patch))
                {
                    continue;
                }

                FileData source = null;
                if (!filesByRelativePath.TryGetValue(Path.Combine(sourcesDir, patch.Source.Filename), out source) ||
                    source.FileSize != patch.Source.Size ||
                    !source.VerificationToken.EqualTo(patch.Source.Digest))
                {
                    var existingPath = CombineWithin(stagingDir, patch.Source.Filename);
                    // A stale staged copy is removed so it cannot pass for a valid source, and so
                    // the staging step below writes into a free path.
                    Pathing.SafeDelete(existingPath);

                    FileData liveSource = null;
                    if (filesByRelativePath.TryGetValue(patch.Source.Filename, out liveSource) &&
                        liveSource.FileSize == patch.Source.Size &&
                        liveSource.VerificationToken.EqualTo(patch.Source.Digest))
                    {
                        // A valid live source is scheduled for staging, and the patch stays in the
                        // working list.
                        appliedPatches.Add(patch);
                    }
                    else
                    {
                        // With no valid source anywhere, the target must be fetched whole; the
                        // patch leaves the working list so it is not also attempted from a missing
                        // source.
                        downloadQueue.Add(patch);
                        targetsToDownload.Add(patch.Target.Filename);
                        tempPatches.RemoveAt(i);

                        Log.WriteLine("Source/Target mismatch requires a download for '{0}'", patch.Target.Filename);
                    }
                }
            }

            // Stages verified sources, smallest targets first. This finishes on this thread before
            // any download starts, because a download may overwrite a live file that is also the
            // source of another patch.
            foreach (var action in appliedPatches.OrderBy(action => action.Target.Size))
            {
                // Both paths go through CombineWithin, so a source name escaping its tree throws
                // before anything is copied.
                var preservePath = CombineWithin(stagingDir, action.Source.Filename);
                var file = CombineWithin(target.BasePath, action.Source.Filename);

                // When the source itself will be replaced by a download, File.Copy makes an
                // independent copy that the replacement cannot change; the stale staged file was
                // deleted earlier, which matters because File.Copy without overwrite fails on an
                // existing file.
                if (targetsToDownload.Contains(action.Source.Filename))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(preservePath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(preservePath));

                    Log.WriteLine("Copying source file '{0}' to '{1}' as the source file is getting replaced via download.", file, preservePath);
                    File.Copy(file, preservePath);
                }
                else
                {
                    Pathing.LinkOrCopy(file, preservePath);
                }
            }

            // Starting the largest downloads first lets the longest transfers overlap most with
            // the patching that follows.
            foreach (var download in downloadQueue.OrderByDescending(dl => dl.Target.Size))
            {
                var targetPath = CombineWithin(target.BasePath, download.Target.Filename);

                // Without a download callback nothing is fetched; the file is only logged and
                // counted as complete.
                if (updateFileDirect != null)
                {
                    Task downloadTask = new Task(() =>
                    {
                        try
                        {
                            // The callback returns whether the file was written; a false result
                            // and an exception are both logged as errors without stopping Apply,
                            // and neither counts toward progress.
                            if (updateFileDirect(DirectFileUpdateType.Target, download.Target.Filename, targetPath))
                            {
                                Log.WriteLine("Downloaded '{0}'.", targetPath);

                                // Downloads and patch workers run concurrently, so the counters
                                // and the callback are serialized through updateLock.
                                lock (updateLock)
                                {
                                    completedFiles++;
                                    completedBytes += download.Target.Size;
                                    onPatchComplete?.Invoke(completedFiles, completedBytes);
                                }
                            }
                            else
                            {
                                Log.WriteLine(Severity.Error, "Failed to download '{0}'!", targetPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A callback that throws is reported as a failed download too.
                            Log.WriteLine(Severity.Error, "Failed to download '{0}'!", targetPath);
                            Log.WriteException(ex);
                        }
                        finally
                        {
                            // Signalling in finally keeps the pending count balanced even when the
                            // callback throws.
                            pendingTasks.Signal();
                        }

                    }, TaskCreationOptions.LongRunning);

                    // Add is called before Start so the task's Signal can never run ahead of its
                    // matching Add.
                    pendingTasks.Add();
                    downloadTask.Start();
                }
                else
                {
                    Log.WriteLine(Severity.Warning, "Relying on post patch validation of files to update '{0}' as it did not match the source or target.",
                        targetPath);

                    lock (updateLock)
                    {
                        completedFiles++;
                        completedBytes += download.Target.Size;
                        onPatchComplete?.Invoke(completedFiles, completedBytes);
                    }
                }
            }

            //
            // Now execute the normal patching operation where the source files are pristine
            //

            var patchTasks = new ReverseSemaphore(0);
            // Each remaining patch reads its source from the staging folder, not the live tree, so
            // a target written over another patch's live source cannot change that patch's input.
            foreach (var patch in tempPatches)
            {
                var sourcePath = CombineWithin(stagingDir, patch.Source.Filename);
                // CombineWithin throws here for any JSON file name that resolves outside its base,
                // before the work is queued.
                var targetPath = CombineWithin(target.BasePath, patch.Target.Filename);

                Action work = () =>
                {
                    try
                    {
                        // Any existing target is removed and its directory created, so the patch
                        // writes a fresh file.
                        if (File.Exists(targetPath))
                            File.Delete(targetPath);

                        if (!Directory.Exists(Path.GetDirectoryName(targetPath)))
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

                        // Algorithm is nullable; Value throws InvalidOperationException if a Patch
                        // action carries none.
                        Algorithms.Patch(patch.Algorithm.Value, sourcePath, CombineWithin(patchDirectory, patch.Patch.Filename), targetPath);
                        Log.WriteLine("Patched '{0}' to '{1}'.", sourcePath, targetPath);

                        lock (updateLock)
                        {
                            completedFiles++;
                            completedBytes += patch.Target.Size;
                            onPatchComplete?.Invoke(completedFiles, completedBytes);
                        }
                    }
                    finally
                    {
                        // There is no catch: a failing patch is not counted, but finally still
                        // signals so the wait below can finish.
                        patchTasks.Signal();
                    }
                };

                patchTasks.Add();

                mWorkers.Add(work);
            }

            // Only the patch workers are awaited here; downloads may still be running, and they
            // write only target paths without reading the staging folder.
            patchTasks.Handle.WaitOne();

            // Every staged source has been consumed once the patch workers finish, so the whole
            // staging folder is deleted.
            Pathing.SafeDelete(stagingDir);

            // Only SourceDeleted and NewFile actions are acted on here; Patch actions were handled
            // above.
            foreach (var action in rawPatches)
            {
                if (action.Operation == FileOperation.SourceDeleted)
                {
                    // Deletions happen synchronously on this thread, while new files are queued to
                    // the pool.
                    Pathing.SafeDelete(CombineWithin(target.BasePath, action.Source.Filename));
                }
                else if (action.Operation == FileOperation.NewFile)
                {
                    // The compressed payload is read from the patch directory under the target's
                    // relative path and decompressed into a freshly created target file.
                    Action work = () =>
                    {
                        try
                        {
                            var targetPath = CombineWithin(target.BasePath, action.Target.Filename);

                            if (File.Exists(targetPath))
                                File.Delete(targetPath);

                            if (!Directory.Exists(Path.GetDirectoryName(targetPath)))
                                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

                            using (var outStream = File.Open(targetPath, FileMode.Create, FileAccess.Write))
                            {
                                ParallelFileCompressor.DecompressTo(CombineWithin(patchDirectory, action.Target.Filename), outStream);
                            }
                            Log.WriteLine("Created '{0}'.", targetPath);

                            lock (updateLock)
                            {
                                completedFiles++;
                                completedBytes += action.Target.Size;
                                onPatchComplete?.Invoke(completedFiles, completedBytes);
                            }
                        }
                        finally
                        {
                            // Shares pendingTasks with the downloads, so the final wait covers
                            // both.
                            pendingTasks.Signal();
                        }
                    };

                    pendingTasks.Add();
                    mWorkers.Add(work);
                }
            }

            // Returns only after every download task and new-file worker has signalled.
            pendingTasks.Handle.WaitOne();
        }

        /// <summary>
        /// Builds a new directory from an old one and the patch; EnumerateFiles creates the new
        /// directory if it is missing before scanning it.
        /// </summary>
        public static void Apply(string oldDirectory, string patchDirectory, string newDirectory, bool copyUnmatchedFilesFromSource, Action<int, long> onPatchComplete)
        {
            var newFiles = EnumerateFiles(newDirectory);
            Apply(oldDirectory, patchDirectory, newFiles, copyUnmatchedFilesFromSource, onPatchComplete);
        }

        /// <summary>
        /// Unlike the in-place overload, nothing is staged or downloaded: each action is run by
        /// ExecutePatchAction, reading from the old tree and writing into the new one.
        /// </summary>
        public static void Apply(string oldDirectory, string patchDirectory, FileCollection newFiles, bool copyUnmatchedFilesFromSource, Action<int, long> onPatchComplete)
        {
            var serializedPatch = File.ReadAllText(Path.Combine(patchDirectory, PatchFileName), System.Text.Encoding.UTF8);
            var rawPatches = JsonConvert.DeserializeObject<List<PatchAction>>(serializedPatch);

            onPatchComplete?.Invoke(0, 0);
            // Both scans run in the background, and each is awaited just before its dictionary is
            // built.
            var oldFiles = FileCollection.GetFiles(oldDirectory, "**", String.Empty, VerificationTokenChunkedMD5.Compute, null, null, null);

            Log.WriteLine("Scanning the old directory: {0}", oldDirectory);
            var oldFilesByRelativePath = new Dictionary<string, FileData>(StringComparer.InvariantCultureIgnoreCase);

            Log.WriteLine("Scanning the new directory: {0}", newFiles.BasePath);
            var newFilesByRelativePath = new Dictionary<string, FileData>(StringComparer.InvariantCultureIgnoreCase);

            oldFiles.WaitForCompletion();
            foreach (var f in oldFiles)
            {
                oldFilesByRelativePath[f.RelativePath] = f;
            }

            newFiles.WaitForCompletion();
            foreach (var f in newFiles)
            {
                newFilesByRelativePath[f.RelativePath] = f;
            }

            ReverseSemaphore patchTasks = new ReverseSemaphore(0);
            long totalBytesPatched = 0;
            int totalFilesPatched = 0;
            object progressUpdateLock = new object();

            // Starts with every old relative path; each action's source and target names are
            // struck out, and whatever remains is an old file that no action mentions.
            var notPreserved = new HashSet<string>(oldFilesByRelativePath.Keys, StringComparer.InvariantCultureIgnoreCase);
            // Actions are queued grouped in the order of FileOperation's values.
            foreach (var action in rawPatches.OrderBy(patch => patch.Operation))
            {
                FileData oldFile = null;
                FileData newFile = null;

                if (action.Source != null)
                {
                    notPreserved.Remove(action.Source.Filename);
                    // TryGetValue leaves oldFile null when the file is absent, which
                    // ExecutePatchAction reports as an error for Copy and Patch.
                    oldFilesByRelativePath.TryGetValue(action.Source.Filename, out oldFile);
                }

                if (action.Target != null)
                {
                    notPreserved.Remove(action.Target.Filename);
                    newFilesByRelativePath.TryGetValue(action.Target.Filename, out newFile);
                }

                // oldFile, newFile and the foreach variable are fresh on each iteration, so each
                // queued lambda sees its own action and files.
                Action work = () =>
                {
                    try
                    {
                        bool executed = ExecutePatchAction(patchDirectory, oldDirectory, newFiles.BasePath, action, oldFile, newFile);
                        if (executed)
                        {
                            lock (progressUpdateLock)
                            {
                                totalFilesPatched++;
                                // Target is dereferenced only when ExecutePatchAction returned
                                // true, which it never does for SourceDeleted, the kind of action
                                // Generate writes without a Target.
                                totalBytesPatched += action.Target.Size;

                                onPatchComplete?.Invoke(totalFilesPatched, totalBytesPatched);
                            }
                        }
                    }
                    finally
                    {
                        patchTasks.Signal();
                    }
                };

                patchTasks.Add();

                mWorkers.Add(work);
            }

            if (copyUnmatchedFilesFromSource)
            {
                // Unmentioned old files are linked or copied on this thread while the workers are
                // still running.
                foreach (var preserved in notPreserved)
                {
                    var source = Path.Combine(oldDirectory, preserved);
                    var target = Path.Combine(newFiles.BasePath, preserved);

                    Pathing.LinkOrCopy(source, target);
                    Log.WriteLine("Preserved '{0}' to '{1}'.", source, target);
                }
            }

            // Waits for every queued action; preserved files were already handled synchronously
            // above.
            patchTasks.Handle.WaitOne();
        }

        /// <summary>
        /// Joins a base directory and a relative path from the patch, rejecting results that escape
        /// the base. The base gets exactly one trailing separator, so for base C:\data the path
        /// C:\data2\x fails the case-insensitive prefix test while C:\data\x passes, and ..\x
        /// resolves to C:\x and throws. The combined path is returned as built, not the normalized
        /// full path.
        /// </summary>
        private static string CombineWithin(string baseDirectory, string relativePath)
        {
            var combined = Path.Combine(baseDirectory, relativePath);
            // An empty base is treated as the current directory, since GetFullPath rejects an
            // empty string.
            var fullBase = Path.GetFullPath(String.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(String.IsNullOrEmpty(combined) ? "." : combined);
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(String.Format("The path '{0}' lies outside of '{1}'.", relativePath, baseDirectory));
            return combined;
        }

        /// <summary>
        /// Returns true when the target was produced or already up to date. Returns false for
        /// SourceDeleted, which is not counted as progress, and for a Copy or Patch whose source
        /// is missing. The up-to-date check is skipped for deletions.
        /// </summary>
        private static bool ExecutePatchAction(string patchDirectory, string oldDirectory, string newDirectory, PatchAction action, FileData oldFile, FileData newFile)
        {
            // The shortcut applies only when a file already exists in the new tree with the
            // expected size and digest; such a target counts as done without touching the old
            // tree.
            if (newFile != null)
            {
                if (action.Operation != FileOperation.SourceDeleted)
                {
                    if (newFile.FileSize == action.Target.Size &&
                        newFile.VerificationToken.EqualTo(action.Target.Digest))
                    {
                        Log.WriteLine("The target file '{0}' is up to date!", newFile.FullPath);
                        return true;
                    }
                }
            }

            // A source or target name that escapes its directory throws here, before any file
            // operation.
            var oldPath = action.Source == null ? null : CombineWithin(oldDirectory, action.Source.Filename);
            var newPath = action.Target == null ? null : CombineWithin(newDirectory, action.Target.Filename);

            switch (action.Operation)
            {
                case FileOperation.Copy:
                {
                    if (oldFile == null)
                    {
                        Log.WriteLine(Severity.Error, "The source file '{0}' does not exist to copy to '{1}'!",
                            oldPath, newPath);
                        return false;
                    }

                    if (oldFile.FileSize != action.Source.Size ||
                        !oldFile.VerificationToken.EqualTo(action.Source.Digest))
                    {
                        Log.WriteLine(Severity.Error, "The source file '{0}' does not match the expected source to copy to '{1}'!",
                            oldPath, newPath);
                    }

                    Pathing.LinkOrCopy(oldPath, newPath);
                }
                // This return ends the Copy case; only SourceDeleted reaches the break and the
                // final return false.
                return true;
                case FileOperation.NewFile:
                {
                    // Follows the same sequence as the in-place new-file worker: remove any
                    // existing file, ensure the directory exists, then decompress from the patch
                    // directory.
                    if (File.Exists(newPath))
                        File.Delete(newPath);

                    if (!Directory.Exists(Path.GetDirectoryName(newPath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(newPath));

                    using (var outStream = File.Open(newPath, FileMode.Create, FileAccess.Write))
                    {
                        ParallelFileCompressor.DecompressTo(CombineWithin(patchDirectory, action.Target.Filename), outStream);
                    }
                    Log.WriteLine("Created '{0}'.", newPath);
                    return true;
                }
                case FileOperation.Patch:
                {
                    if (oldFile == null)
                    {
                        Log.WriteLine(Severity.Error, "The source file '{0}' does not exist to copy to '{1}'!",
                            oldPath, newPath);
                        return false;
                    }

                    if (oldFile.FileSize != action.Source.Size ||
                        !oldFile.VerificationToken.EqualTo(action.Source.Digest))
                    {
                        Log.WriteLine(Severity.Error, "The source file '{0}' does not match the expected source to copy to '{1}'!",
                            oldPath, newPath);
                    }

                    if (File.Exists(newPath))
                        File.Delete(newPath);

                    if (!Directory.Exists(Path.GetDirectoryName(newPath)))
                        Directory.CreateDirectory(Path.GetDirectoryName(newPath));

                    // Reads oldPath straight from the old tree; source and target trees differ
                    // here, so no staging is needed.
                    Algorithms.Patch(action.Algorithm.Value, oldPath, CombineWithin(patchDirectory, action.Patch.Filename), newPath);
                    Log.WriteLine("Patched '{0}' to '{1}'.", oldPath, newPath);
                    return true;
                }
                case FileOperation.SourceDeleted:
                {
                    // Deletion targets the new tree under the removed source's name; if no such
                    // file exists, nothing happens.
                    var pathToRemove = CombineWithin(newDirectory, action.Source.Filename);
                    if (File.Exists(pathToRemove))
                    {
                        File.Delete(pathToRemove);
                        Log.WriteLine("Deleted '{0}'.", pathToRemove);
                    }

                }
                break;
            }

            return false;
        }


        /// <summary>
        /// Compares two trees and writes the patch. Unchanged files become Copy, removed files
        /// become SourceDeleted, and each changed or new file becomes one differencing job whose
        /// result PatchAction.From turns into an action. The patch directory is wiped first, so any
        /// earlier output there is lost.
        /// </summary>
        public static IEnumerable<PatchAction> Generate(string oldDirectory, string newDirectory, string patchDirectory, int maxSourcesForUnmatchedTargets, bool useIncrediBuildXGE)
        {
            var oldFiles = FileCollection.GetFiles(oldDirectory, "**", String.Empty, VerificationTokenChunkedMD5.Compute, null, null, null);
            var newFiles = FileCollection.GetFiles(newDirectory, "**", String.Empty, VerificationTokenChunkedMD5.Compute, null, null, null);

            var ret = new List<PatchAction>();

            Log.WriteLine("Scanning the old directory: {0}", oldDirectory);
            var oldFilesByRelativePath = new Dictionary<string, FileData>(StringComparer.InvariantCultureIgnoreCase);

            Log.WriteLine("Scanning the new directory: {0}", newDirectory);
            var newFilesByRelativePath = new Dictionary<string, FileData>(StringComparer.InvariantCultureIgnoreCase);

            if (Directory.Exists(patchDirectory))
                Pathing.SafeDelete(patchDirectory);

            // Old files are bucketed by exact size in key order, as the input to candidate
            // selection for new files.
            var oldFilesBySize = new SortedDictionary<long, List<FileData>>();

            oldFiles.WaitForCompletion();
            foreach (var f in oldFiles)
            {
                var sizeMapping = oldFilesBySize.FindOrAdd(f.FileSize, () => new List<FileData>());
                sizeMapping.Add(f);

                oldFilesByRelativePath[f.RelativePath] = f;
            }

            newFiles.WaitForCompletion();

            var filesToDifference = new Dictionary<FileData, ParallelDifferencing>();

            // Largest new files come first. newFilesByRelativePath is filled as the loop goes, so
            // when candidates are picked it holds only new files already visited, each at least as
            // large as the current one.
            foreach (var f in newFiles.OrderByDescending(file => file.FileSize))
            {
                newFilesByRelativePath[f.RelativePath] = f;

                var newFilePath = Path.Combine(patchDirectory, f.RelativePath);
                var newFileDir = Path.GetDirectoryName(newFilePath);

                FileData oldFile = null;
                // A path absent from the old tree is matched against old files of similar size
                // instead of a same-named file.
                if (!oldFilesByRelativePath.TryGetValue(f.RelativePath, out oldFile))
                {
                    if (!Directory.Exists(newFileDir))
                        Directory.CreateDirectory(newFileDir);

                    var oldFilesToDifference = FindCandidateSourcesForDifferencing(f, oldFilesBySize, newFilesByRelativePath);
                    // Negative indicates unlimited
                    if (maxSourcesForUnmatchedTargets >= 0)
                    {
                        // Candidates arrive largest first, so the limit keeps the largest ones; a
                        // limit of zero leaves none.
                        oldFilesToDifference = oldFilesToDifference.Take(maxSourcesForUnmatchedTargets).ToArray();
                    }

                    Log.WriteLine("The file '{0}' is new, found {1} candidate source files to compare against...", f.RelativePath, oldFilesToDifference.Length);

                    var work = new ParallelDifferencing(f, newFilePath, oldFilesToDifference);
                    filesToDifference[f] = work;
                }
                else
                {
                    // Only the token is compared here, not the size; equal tokens make the file a
                    // plain Copy with no differencing job.
                    if (oldFile.VerificationToken.EqualTo(f.VerificationToken))
                    {
                        Log.WriteLine("The file '{0}' is unchanged.", f.RelativePath);
                        var rec = new PatchAction();
                        rec.Source = new FileInformation(oldFile);
                        rec.Target = new FileInformation(f);
                        rec.Operation = FileOperation.Copy;

                        ret.Add(rec);
                        continue;
                    }

                    if (!Directory.Exists(newFileDir))
                        Directory.CreateDirectory(newFileDir);

                    Log.WriteLine("The file '{0}' has changed, generating differences...", f.RelativePath);
                    // A changed file is differenced against its same-named old version only.
                    var work = new ParallelDifferencing(f, newFilePath, new FileData[] { oldFile });
                    filesToDifference[f] = work;
                }
            }

            // Runs after the new-file loop, so the dictionary is complete; old paths missing from
            // it become SourceDeleted actions with no Target.
            foreach (var f in oldFiles)
            {
                if (!newFilesByRelativePath.ContainsKey(f.RelativePath))
                {
                    Log.WriteLine("The file '{0}' has been removed.", f.RelativePath);
                    var rec = new PatchAction();
                    rec.Source = new FileInformation(f);
                    rec.Operation = FileOperation.SourceDeleted;

                    ret.Add(rec);
                    continue;
                }
            }

            // Reading Result waits for the differencing run; false aborts before the JSON file is
            // written.
            var differencingTask = ParallelDifferencingEngine.ProcessWork(useIncrediBuildXGE);

            if (!differencingTask.Result)
                throw new Exception("Differencing failed, please check the logs!");

            // Builds one action per differenced file from its finished differencing result and the
            // patch directory.
            foreach (var pair in filesToDifference)
            {
                var differences = pair.Value;

                var patchRecord = PatchAction.From(differences, patchDirectory);
                ret.Add(patchRecord);
            }


            // Strictly for display
            ret.Sort((a, b) =>
            {
                // Entries without a Target, the deletions, sort before all others by source name;
                // the rest sort by target name, both ignoring case.
                if (a.Target == null && b.Target == null)
                {
                    return String.Compare(a.Source.Filename, b.Source.Filename, true);
                }
                else if (a.Target == null)
                {
                    return -1;
                }
                else if (b.Target == null)
                {
                    return 1;
                }
                else
                {
                    return String.Compare(a.Target.Filename, b.Target.Filename, true);
                }
            });

            // The written list includes Copy actions for unchanged files, which the in-place Apply
            // uses to recognise targets that are already up to date.
            string recordsJson = JsonConvert.SerializeObject(ret, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(Path.Combine(patchDirectory, PatchFileName), recordsJson, System.Text.Encoding.UTF8);

            var stats = BSPatchNative.GetStats();
            int maxStatNameLength = stats.Max(stat => stat.Name.Length);
            Log.WriteLine("Diff stats:");
            foreach (var stat in stats)
            {
                // Names are right-aligned to the longest name, and N0 formats the values with
                // group separators.
                Log.WriteLine("{0}: {1}", stat.Name.PadLeft(maxStatNameLength), stat.Stat.ToString("N0"));
            }
            return ret;
        }

        /// <summary>
        /// Treats FileData objects as equal by relative path, ignoring case, so Except can compare
        /// old files against new ones by name alone.
        /// </summary>
        private class FileDataRelativePathComparer : IEqualityComparer<FileData>
        {
            public static readonly FileDataRelativePathComparer Get = new FileDataRelativePathComparer();

            public bool Equals(FileData x, FileData y)
            {
                return x.RelativePath.Equals(y.RelativePath, StringComparison.InvariantCultureIgnoreCase);
            }

            public int GetHashCode(FileData obj)
            {
                // Lower-casing before hashing keeps the hash equal for paths that Equals treats as
                // equal, as Except requires.
                return obj.RelativePath.ToLowerInvariant().GetHashCode();
            }
        }

        /// <summary>
        /// Picks old files to difference a brand-new file against. Example: a 1000-byte new file
        /// gives a threshold of 500, and with old sizes 400, 600, 1000 and 5000 the candidates are
        /// the 5000, 1000 and 600-byte files in that order. Old files whose path belongs to an
        /// already visited new file are dropped, unless that would drop them all.
        /// </summary>
        private static FileData[] FindCandidateSourcesForDifferencing(FileData newFile, SortedDictionary<long, List<FileData>> oldFileSizeMapping, IDictionary<string, FileData> newFileMapping)
        {
            var exactMatch = oldFileSizeMapping.Where((pair) => pair.Key == newFile.FileSize);
            // Half the new size, computed by shift; old files at least this big are candidates,
            // which includes the exact-size matches.
            var smallerThreshold = newFile.FileSize >> 1;

            var biggerFiles = oldFileSizeMapping.Where((pair) => pair.Key >= smallerThreshold);

            var smallerFiles = oldFileSizeMapping.Where((pair) => pair.Key > newFile.FileSize && pair.Key * 2 < newFile.FileSize).OrderBy((pair) => pair.Key).Take(4);

            // Union removes buckets picked by more than one query before they are flattened;
            // ordering largest first puts the biggest sources at the front, which is what the
            // caller's limit keeps.
            var fileList = exactMatch.Union(biggerFiles).Union(smallerFiles).SelectMany((pair) => pair.Value).OrderByDescending(file => file.FileSize).ToArray();

            //
            // See if we have copies of other new files already as they can serve as sources for difference operations
            // rejecting files that match a new file's relative path.
            //
            var intersect = fileList.Except(newFileMapping.Values, FileDataRelativePathComparer.Get).ToArray();
            // An empty result after exclusion falls back to the full list, so a new file still
            // gets sources whenever any old file passed the size test.
            if (intersect.Length > 0)
                return intersect;

            return fileList;
        }
    }
}
