using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Linq;

using Melnoro.Artifacts;
using Melnoro.Core;

using QuaraDex.Interop;

using ConfigurationStorage = Melnoro.Core.Configuration;
using Melnoro.Diff;
using Melnoro.Net;

namespace QuaraDex
{
    /// <summary>
    /// Manages the local artifact data.
    /// </summary>
    internal static class ArtifactTracker
    {
        private const string                PatcherUI = "PatcherUI";

        /// <summary>
        /// Used for tracking local artifact paths in the registry.
        /// </summary>
        private const string                RegKey_Name = "name";
        /// <summary>
        /// Holds the remote root path the artifact was synced from (see ProcessArtifact), and is
        /// read back as the remote location on refresh.
        /// </summary>
        private const string                RegKey_Location = "location";
        /// <summary>
        /// Written as bool.ToString(). A missing value or one that does not parse reads as a game
        /// artifact.
        /// </summary>
        private const string                RegKey_IsUI = "isUI";

        //
        // Private Types
        //

        /// <summary>
        /// Used to track syncing/doing operations in analytics.
        /// </summary>
        private class ReportSyncOperation : IDisposable
        {
            public bool                     Success { get; set; }

            private Guid                    mId = Guid.NewGuid();
            private string                  mName;
            private Artifact                mArtifact;
            private CancellationToken?      mCancellationToken;

            /// <summary>
            /// Construct and make a start entry in analytics.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="remote"></param>
            /// <param name="cancellationToken"></param>
            /// <param name="type"></param>
            public ReportSyncOperation(string name, Artifact remote, CancellationToken? cancellationToken, string type)
            {
                mName = name;
                mArtifact = remote;
                mCancellationToken = cancellationToken;

                Artifact local = Get(name);
                // -2 means no local artifact is known, and -1 means one exists without a
                // changelist.
                int localCL = -2;
                if (local != null)
                {
                    localCL = local.Changelist.HasValue ? (int)local.Changelist.Value : -1;
                }

                Patcher.Telemetry("patcher_sync_start",
                                  new KeyedEntry("id", mId.ToString()),
                                  new KeyedEntry(RegKey_Name, name),
                                  new KeyedEntry("type", type),
                                  new KeyedEntry("remote_path", remote.RootPath),
                                  new KeyedEntry("current_version", localCL));
            }

            /// <summary>
            /// Report the end time and result of the sync.
            /// </summary>
            public void             Dispose()
            {
                // A failure is reported as "cancelled" only when a token was given and
                // cancellation was requested. Success must be set before disposal or the operation
                // reports as failed or cancelled.
                string result = Success ? "success" : (mCancellationToken.HasValue && mCancellationToken.Value.IsCancellationRequested ? "cancelled" : "failed");

                Patcher.Telemetry("patcher_sync_end",
                                  new KeyedEntry("id", mId.ToString()),
                                  new KeyedEntry(RegKey_Name, mName),
                                  new KeyedEntry("remote_path", mArtifact.RootPath),
                                  new KeyedEntry("status", result));
            }
        }

        internal static event ArtifactProcessesRunningChanged ProcessesRunningChanged;

        internal static void    RaiseProcessesRunningChanged(string name, bool areRunning)
        {
            ProcessesRunningChanged?.Invoke(name, areRunning);
        }

        /// <summary>
        /// This is actually something of a resource file compiled into the executable.
        /// </summary>
        static ArtifactInfo             mPatcherUIResource;

        /// <summary>
        /// Names are matched ignoring case everywhere: here, in the disk scans and in the PatcherUI
        /// checks.
        /// </summary>
        static Dictionary<string, ArtifactInfo>     mArtifacts = new Dictionary<string, ArtifactInfo>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// The local artifact registry configuration, which may be null.
        /// </summary>
        static ConfigurationStorage     mRegistry = null;

        /// <summary>
        /// Blocks pruning from happening on concurrent threads while a cleanup is in progress.
        /// </summary>
        static object                   mCleanupLock = new object();

        /// <summary>
        /// The embedded UI must be loaded before the refresh, because refreshing compares any local
        /// PatcherUI against its changelist. The registry must be loaded before the refresh because
        /// the refresh reads it.
        /// </summary>
        static ArtifactTracker()
        {
            Artifact patcherUI = Artifact.LoadFrom("resource://" + PatcherUI, Constants.PatcherUI_InternalVersion);

            mPatcherUIResource = new ArtifactInfo(PatcherUI, patcherUI, LocalArtifactState.Verified, ArtifactKind.UI, null);
            mRegistry = ConfigurationStorage.Get("Artifacts");

            RefreshLocalArtifacts();
        }

        /// <summary>
        /// Detach the given artifact by deleting its key in the registry.
        /// 
        /// This doesn't delete the directory it points to.
        /// </summary>
        /// <param name="name"></param>
        private static void Detach(string name)
        {
            // Set with a null artifact removes the in-memory entry and detaches the artifact it
            // held.
            mRegistry.DeleteKey(name);

            Set(name, null, LocalArtifactState.RequiresRepair, ArtifactKind.Game, null);
        }

        /// <summary>
        /// Log that the given artifact name is stale and should be deleted, then delete it.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="name"></param>
        /// <param name="localPath"></param>
        private static void Clean(string message, string name, string localPath)
        {
            Log.WriteLine(message, name, localPath);
            // The folder is deleted before the registry key, so a key never outlives its content
            // through this path.
            Pathing.SafeDelete(localPath);
            Detach(name);
        }

        /// <summary>
        /// Refreshes a single local artifact by loading the local and remote artifacts, and validating the local one.
        /// 
        /// If it is invalid, it's flagged in the UI as requiring a repair.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="artifactName"></param>
        /// <param name="remoteArtifactPath"></param>
        /// <param name="kind"></param>
        private static void RefreshLocalArtifact(string name, string artifactName, string remoteArtifactPath, ArtifactKind kind)
        {
            Artifact localArtifact = null;
            string localArtifactPath = null;

            // UI artifacts are fully loaded and verified from their own folder. Any failure
            // deletes the folder and the registry entry, so the next sync copies a fresh build.
            if (kind == ArtifactKind.UI)
            {
                localArtifactPath = Path.Combine(Constants.ContentDirectory, artifactName);
                localArtifact = Artifact.LoadFrom(localArtifactPath, null);

                if (localArtifact == null || !localArtifact.IsValid)
                {
                    Clean("The artifact for '{0}' at '{1}' is not valid! Deleting...", name, localArtifactPath);
                    return;
                }

                if (!localArtifact.Verify())
                {
                    Clean("The artifact for '{0}' at '{1}' failed verification! Deleting...", name, localArtifactPath);
                    return;
                }

                // A local PatcherUI with no changelist, or one equal to or below the embedded one,
                // is deleted, so the embedded resource is used instead.
                if (string.Equals(name, PatcherUI, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (mPatcherUIResource.Artifact.Changelist.HasValue && mPatcherUIResource.Artifact.Changelist.Value >= localArtifact.Changelist.GetValueOrDefault())
                    {
                        Clean("The artifact for '{0}' at '{1}' is older than the embedded UI. Deleting...", name, localArtifactPath);
                        return;
                    }
                }
            }
            else
            {
                // When the remote description cannot be read, the entry is left as it was rather
                // than marked broken.
                Artifact remoteArtifact = Artifact.LoadFrom(remoteArtifactPath, null);
                if (remoteArtifact == null || !remoteArtifact.IsValid)
                {
                    Log.WriteLine(Severity.Warn, "Failed to retrieve the artifact information from '{0}', skipping update.", remoteArtifactPath);
                    return;
                }

                localArtifactPath = Path.Combine(Constants.ContentDirectory, name);
                localArtifact = remoteArtifact.GetLocal(localArtifactPath);

                // A failed fast check keeps the files and marks the entry RequiresRepair, so a
                // later patch or sync can reuse what is already on disk.
                if (!localArtifact.FastValidate())
                {
                    Log.WriteLine(Severity.Warn, "The artifact for '{0}' at '{1}' is not valid! Detaching (content is kept to facilitate repair and update)...", name, localArtifactPath);
                    Set(name, localArtifact, LocalArtifactState.RequiresRepair, kind, remoteArtifactPath);
                    return;
                }
            }

            Set(name, localArtifact, LocalArtifactState.Verified, kind, remoteArtifactPath);
        }

        public static void RemovePatchPaths(string basePath)
        {
            // Trailing separators are trimmed so the parent and folder name split correctly. For
            // example, "C:\Content\Game\" gives parent "C:\Content" and the patterns "Game.old*",
            // "Game.patch" and "Game.patched".
            while (basePath.EndsWith("\\") || basePath.EndsWith("/"))
            {
                basePath = basePath.Substring(0, basePath.Length - 1);
            }

            // Only one cleanup runs at a time.
            lock (mCleanupLock)
            {
                bool retry = true;
                // Any failed delete waits a second and reruns the whole scan. The loop ends only
                // after a pass with no failures.
                while (retry)
                {
                    retry = false;

                    foreach (string pattern in new string[] { ".old*", ".patch", ".patched" })
                    {
                        foreach (string target in Directory.EnumerateDirectories(Path.GetDirectoryName(basePath), Path.GetFileName(basePath) + pattern, SearchOption.TopDirectoryOnly))
                        {
                            try
                            {
                                Pathing.SafeDelete(target);
                            }
                            catch
                            {
                                System.Threading.Thread.Sleep(1000); //Wait a sec for handles to be closed....
                                retry = true;
                            }
                        }
                    }
                }
            }
        }

        private static void RefreshLocalArtifact(string name, ConfigurationStorage artifactKey)
        {
            string remoteLocation = artifactKey[RegKey_Location];
            string artifactName = artifactKey[RegKey_Name];
            string isUI = artifactKey[RegKey_IsUI];
            bool parsed;
            // Only a value that parses as true selects UI.
            bool ui = !string.IsNullOrEmpty(isUI) && bool.TryParse(isUI, out parsed) && parsed;

            RefreshLocalArtifact(name, artifactName, remoteLocation, ui ? ArtifactKind.UI : ArtifactKind.Game);
        }

        /// <summary>
        /// Reload the local artifacts from the registry and delete old artifact directories.
        /// </summary>
        private static void RefreshLocalArtifacts()
        {
            // With no content directory, every in-memory entry is dropped and nothing on disk is
            // touched.
            string contentDir = null;

            //Detach all of the active artifacts
            lock (mArtifacts)
            {
                contentDir = Constants.ContentDirectory;

                if (string.IsNullOrEmpty(contentDir))
                {
                    mArtifacts.Clear();
                    return;
                }

                foreach (var kvp in mArtifacts)
                {
                    kvp.Value.Artifact.DetachAll();
                }
            }

            // This runs outside the lock, because each refresh calls Set, which takes the lock
            // itself.
            foreach(ConfigurationStorage artifactKey in mRegistry.GetSubKeys())
            {
                // The last segment of the subkey path is the artifact name.
                string name = Path.GetFileName(artifactKey.KeyPath);

                RefreshLocalArtifact(name, artifactKey);
            }

            if (Directory.Exists(contentDir))
            {
                HashSet<string> registeredNames;
                HashSet<string> registeredBaseNames;
                HashSet<string> registeredInstallPaths;

                lock(mArtifacts)
                {
                    // A folder on disk is deleted when its Name belongs to a registered artifact
                    // but its BaseName matches none, unless it is a registered entry's install
                    // folder. This removes builds that are no longer registered.
                    registeredNames = mArtifacts.Values.Select((artifact) => { return artifact.Artifact.Name; }).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                    registeredBaseNames = mArtifacts.Values.Select((artifact) => { return artifact.Artifact.BaseName; }).ToHashSet(StringComparer.InvariantCultureIgnoreCase); 
                    registeredInstallPaths = mArtifacts.Values.Select((artifact) => { return artifact.InstallPath; }).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                }

                IEnumerable<string> artifactsOnDisk = Directory.EnumerateDirectories(contentDir);

                foreach (string artifactOnDisk in artifactsOnDisk)
                {
                    ArtifactName nameOnDisk = new ArtifactName(artifactOnDisk);

                    if (registeredNames.Contains(nameOnDisk.Name) && !registeredBaseNames.Contains(nameOnDisk.BaseName) && !registeredInstallPaths.Contains(artifactOnDisk))
                    {
                        string path = Path.Combine(contentDir, artifactOnDisk);

                        Log.WriteLine("Deleting old artifact: '{0}'", path);
                        
                        // A folder still in use is left for a later start.
                        try
                        {
                            Directory.Delete(path, true);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine(Severity.Warn, "Failed to delete the directory '{0}': {1}", path, ex.Message);
                        }
                    }
                }
            }
        }

        //
        // Public API
        //

        /// <summary>
        /// Enumerate over the local artifacts.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<KeyValuePair<string, ArtifactInfo>> GetEnumerable()
        {
            // Callers get a snapshot and can iterate it without holding the lock.
            Dictionary<string, ArtifactInfo> artifacts = new Dictionary<string, ArtifactInfo>(StringComparer.InvariantCultureIgnoreCase);
            
            lock (mArtifacts)
            {
                foreach (var kvp in mArtifacts)
                {
                    artifacts.Add(kvp.Key, kvp.Value);
                }

                // The embedded UI is listed only when no local PatcherUI is registered.
                if (!artifacts.ContainsKey(PatcherUI))
                {
                    artifacts.Add(PatcherUI, mPatcherUIResource);
                }

                return artifacts;
            }
        }

        /// <summary>
        /// Return the default install directory for the specified package name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetDefaultInstallDirectory(string name)
        {
            var config = App.Get.Window.Configuration;
            // Returns null when there is no configuration, no entry for the name, or a null entry.
            if (config == null || config.DefaultPackages == null)
            {
                return null;
            }

            PackageLocation packageLoc = null;
            if (!config.DefaultPackages.TryGetValue(name, out packageLoc))
            {
                return null;
            }

            if (packageLoc == null)
            {
                return null;
            }

            return Path.Combine(Constants.ContentDirectory, name);
        }
        
        /// <summary>
        /// This must agree with ArtifactInfo.InstallPath. Games use the package name, and other
        /// kinds use the artifact base name.
        /// </summary>
        public static string GetInstallDirectory(ArtifactKind kind, string name, ArtifactName artifactName)
        {
            if (kind == ArtifactKind.Game)
            {
                return Path.Combine(Constants.ContentDirectory, name);
            }

            return Path.Combine(Constants.ContentDirectory, artifactName.BaseName);
        }

        public static ArtifactInfo GetInfo(string name)
        {
            lock (mArtifacts)
            {
                ArtifactInfo info = null;
                if (mArtifacts.TryGetValue(name, out info))
                {
                    return info;
                }
            }

            // A registered PatcherUI takes precedence over the embedded one. The fallback needs no
            // lock because it is set only in the static constructor.
            if (name.Equals(PatcherUI, StringComparison.InvariantCultureIgnoreCase))
            {
                return mPatcherUIResource;
            }

            return null;
        }

        /// <summary>
        /// Get the local artifact.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Artifact Get(string name)
        {
            return GetInfo(name)?.Artifact;
        }

        /// <summary>
        /// Get the verification state of the artifact.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static LocalArtifactState GetState(string name)
        {
            ArtifactInfo info = GetInfo(name);
            if (info != null)
            {
                return info.State;
            }

            // Unknown names report Missing rather than null.
            return LocalArtifactState.Missing;
        }

        /// <summary>
        /// Get the local artifact and relative path for the given URI.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static Tuple<Artifact, string> GetByUri(string url)
        {
            Uri uri = new Uri(url);

            Artifact artifact = Get(uri.DnsSafeHost);
            if (artifact == null)
            {
                Log.WriteLine(Severity.Warn, "Could not find the artifact for: '{0}'.", url);
                return null;
            }

            string path = uri.GetComponents(UriComponents.Path, UriFormat.Unescaped);
            // A url with no path after the host returns null.
            if (path.Length == 0)
            {
                Log.WriteLine(Severity.Warn, "Could not parse the path for: '{0}'.", url);
                return null;
            }
            
            return new Tuple<Artifact, string>(artifact, path);
        }

        public static ArtifactFile GetArtifactFile(string url)
        {
            var tuple = GetByUri(url);
            if (tuple == null)
            {
                return null;
            }
            
            return tuple.Item1[tuple.Item2];
        }

        /// <summary>
        /// Clear the local artifact cache. Exposed publicly for debug tooling.
        /// </summary>
        /// <param name="artifactNames"></param>
        public static void ClearLocalArtifacts(IEnumerable<string> artifactNames)
        {
            //
            // Clear our registry entries
            //
            foreach (string name in mRegistry.GetSubKeyNames())
            {
                mRegistry.DeleteKey(name);
            }

            string contentDir = null;

            //
            // Clear our in-process representations
            //
            lock(mArtifacts)
            {
                contentDir = Constants.ContentDirectory;

                // If there is no content directory, the registry is already cleared but the
                // in-memory entries stay.
                if (string.IsNullOrEmpty(contentDir))
                {
                    return;
                }

                foreach (var kvp in mArtifacts)
                {
                    kvp.Value.Artifact.DetachAll();
                }

                mArtifacts.Clear();
            }

            //
            // Clear our on-disk representations
            //
            var toRemove = new HashSet<string>(artifactNames, StringComparer.InvariantCultureIgnoreCase);

            // Only folders whose parsed Name is in the list are deleted. Failures are logged and
            // the scan continues.
            foreach (string dirName in Directory.EnumerateDirectories(contentDir))
            {
                ArtifactName name = new ArtifactName(dirName);
                if (!toRemove.Contains(name.Name))
                {
                    continue;
                }

                try
                {
                    Log.WriteLine("Deleting '{0}'...", dirName);
                    Directory.Delete(dirName, true);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(Severity.Warn, "Failed to delete the directory '{0}': {1}", dirName, ex.Message);
                }
            }
        }
        
        //
        // Internal Syncing
        //

        private static bool ProcessUIArtifact(string name, string context, Artifact artifact, CancellationToken? cancellationToken)
        {
            // UI builds are copied whole as a single progress stage. Errors are logged and return
            // false, and Success is set only after the copy returns.
            using (var completionTracker = new ReportSyncOperation(name, artifact, cancellationToken, "copy"))
            {
                string destination = GetInstallDirectory(ArtifactKind.UI, name, artifact);
                try
                {
                    using (var progressTracker = new Interop.ProgressTracker())
                    {
                        var callback = progressTracker.AddStage(1, 1, context);

                        artifact.CopyTo(destination, cancellationToken, callback);

                        completionTracker.Success = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(Severity.Error, "Failed to download '{0}' to '{1}'.", artifact.RootPath, destination);
                    Log.WriteException(ex);
                }

                return completionTracker.Success;
            }
        }

        /// <summary>
        /// Get the patch artifact from the current artifact to the given one, or null if a full install is needed.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="kind"></param>
        /// <param name="current"></param>
        /// <param name="artifact"></param>
        /// <returns>The patch artifact, or null.</returns>
        internal static Artifact GetPatchArtifact(string name, ArtifactKind kind, ArtifactName current, Artifact artifact)
        {
            // Returns null for non-game kinds, when there is no current build, when the install
            // folder is missing, or when the base names already match. This is the same guard
            // ProcessArtifact uses before patching. The patch can also be null when it is not
            // found remotely.
            if (kind != ArtifactKind.Game)
            {
                return null; //We can only patch the game
            }

            string targetDirectory = GetInstallDirectory(ArtifactKind.Game, name, artifact);

            if (current == null ||
                !Directory.Exists(targetDirectory) ||
                current.BaseName.Equals(artifact.BaseName, StringComparison.InvariantCultureIgnoreCase))
            {
                //We are doing a full install.
                return null;
            }


            return GetPatchArtifact(current, artifact).Item1;
        }

        private static Tuple<Artifact, string> GetPatchArtifact(ArtifactName current, Artifact artifact)
        {
            IStorage io = artifact.IOLocation;
            // Patches sit in a "Patches" folder beside the target's root, named
            // "<currentBase>_to_<targetBase>". For example, current "B1" and target "B2" give
            // "Patches/B1_to_B2".
            var patchDir = io.Combine(io.GetDirectoryName(artifact.RootPath), "Patches", current.BaseName + "_to_" + artifact.BaseName);

            Artifact patchArtifact = Artifact.LoadFrom(patchDir, null);

            return new Tuple<Artifact, string>(patchArtifact, patchDir);
        }

        /// <summary>
        /// Update the given file during a patch phase, using artifact redirection if needed.
        /// </summary>
        /// <param name="artifact"></param>
        /// <param name="updateType"></param>
        /// <param name="relativePath"></param>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        private static bool UpdateFileDuringPatch(Artifact artifact, CancellationToken? cancellationToken,  DirectFileUpdateType updateType, string relativePath, string targetPath)
        {
            // Always returns true. A file absent from the artifact is only logged, and only source
            // files are copied.
            var file = artifact[relativePath];
            if (file == null)
            {
                Log.WriteLine("The requested file '{0}' does not exist in the artifact '{1}'", relativePath, artifact.BaseName);
            }
            else if (file.IsSourceFile)
            {
                file.CopyTo(targetPath, null, cancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Attempt to patch an general artifact directory, using the patch artifact. If one does not exist, or the patch fails to hash-verify the result, return false.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="context"></param>
        /// <param name="targetDir"></param>
        /// <param name="current"></param>
        /// <param name="artifact"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>True if the patch was successful.</returns>
        private static bool AttemptPatchArtifact(string name, string context, string targetDir, ArtifactName current, Artifact artifact, CancellationToken? cancellationToken)
        {
            try
            {
                var tuple = GetPatchArtifact(current, artifact);
                Artifact patchArtifact = tuple.Item1;
                string patchDir = tuple.Item2;

                // A missing or invalid patch returns false so the caller falls back to a full
                // sync. The finally block still runs the cleanup.
                if (patchArtifact == null || !patchArtifact.IsValid)
                {
                    Log.WriteLine(Severity.Warn, "No patch from '{0}' to '{1}' was found at: '{2}', doing a full install.", current.BaseName, artifact.BaseName, patchDir);
                    return false;
                }

                using (var completionTracker = new ReportSyncOperation(name, artifact, cancellationToken, "patch"))
                {
                    using (var progressTracker = new Interop.ProgressTracker())
                    {
                        // Get our two metric sets - metrics for our patch artifact and the baseline artifacts

                        Artifact    remoteArtifact = Artifact.LoadFrom(GetInfo(name).RemoteLocation, null);
                        FileCollection targetFileList = null;
                        object sync = new object();
                        
                        // Download progress is weighted by the patch size, while apply and verify
                        // are weighted by the full target build.
                        ArtifactMetrics patchMetrics = patchArtifact.GetMetrics(Melnoro.Artifacts.ArtifactMetricType.Sync);
                        ArtifactMetrics targetMetrics = artifact.GetMetrics(Melnoro.Artifacts.ArtifactMetricType.Verify);

                        // Construct our progress stages (which means each discreet stage of our patch operation KNOWS what %-complete it is)

                        var downloadPatchCallback = progressTracker.AddStage(patchMetrics, "scan_and_download");
                        var applyPatchCallback    = progressTracker.AddStage(targetMetrics, "apply_patch");
                        var verifyResultCallback  = progressTracker.AddStage(targetMetrics, "verify_result");
                        ArtifactProgressCallback scanCallback = null;

                        // Scan the target directory, waiting until all of its files have been enumerated.

                        using (var enumeratedHandle = new ManualResetEvent(false))
                        {
                            int scanTotalFiles = 0;
                            long scanTotalBytes = 0;

                            // Every file under the install folder is hashed with chunked MD5. This
                            // list is the input the differential patch is applied against.
                            targetFileList = FileCollection.GetFiles(targetDir, "**", string.Empty, VerificationTokenChunkedMD5.Compute, null,
                                (totalFiles, totalBytes) =>
                                {
                                    lock (sync)
                                    {
                                        scanTotalFiles = totalFiles;
                                        scanTotalBytes = totalBytes;
                                        // The scan stage is added only once the totals are known.
                                        // Progress reports that arrive before then are dropped.
                                        scanCallback = progressTracker.AddStage(totalFiles, totalBytes, "scan_and_download");
                                    }

                                    enumeratedHandle.Set();
                                },
                                (progressFiles, progressBytes) =>
                                {
                                    lock (sync)
                                    {
                                        var callback = scanCallback;
                                        if (callback == null)
                                        {
                                            return;
                                        }

                                        callback(progressFiles, scanTotalFiles, progressBytes, scanTotalBytes, true);
                                    }
                                });

                            // This blocks only until enumeration reports totals. Hashing continues
                            // while the patch downloads, and WaitForCompletion below joins it
                            // before the patch is applied.
                            enumeratedHandle.WaitOne();
                        }

                        // The patch is staged in a sibling "<targetDir>.patch" folder, which
                        // RemovePatchPaths deletes afterwards.
                        string localPatchDir = targetDir + ".patch";
                        DateTime start = DateTime.Now;


                        patchArtifact.SyncTo(localPatchDir, localPatchDir, downloadPatchCallback, cancellationToken, null, null);
                        Log.WriteLine("Patching: Downloading patch completed in {0}", DateTime.Now.Subtract(start));

                        targetFileList.WaitForCompletion();
                        progressTracker.AdvanceStage("apply_patch");
                        
                        start = DateTime.Now;
                        Differential.Apply(targetFileList, localPatchDir, null, (filesCompleted, bytesCompleted) =>
                        {
                            applyPatchCallback(filesCompleted, targetMetrics.FileCount, bytesCompleted, targetMetrics.TotalBytes, true);
                        });

                        Log.WriteLine("Patching: Patching from '{0}' to '{1}' completed in {2}", current.Changelist, artifact.Changelist, DateTime.Now.Subtract(start));
                        progressTracker.AdvanceStage("verify_result");
                        
                        start = DateTime.Now;
                        // A full sync over the patched folder checks the result and corrects any
                        // file the patch left wrong. Its result alone decides success.
                        completionTracker.Success = artifact.SyncTo(targetDir, targetDir, verifyResultCallback, cancellationToken, null, null);

                        Log.WriteLine("Patching: Verifying target completed in {0}", DateTime.Now.Subtract(start));

                        return completionTracker.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
                return false;
            }
            finally
            {
                // Leftover ".patch", ".patched" and ".old*" siblings are removed on every exit,
                // including failures and the no-patch return.
                RemovePatchPaths(targetDir);
            }
        }

        /// <summary>
        /// Handle a sync-style operation.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="context"></param>
        /// <param name="targetDir"></param>
        /// <param name="artifact"></param>
        /// <param name="operation"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private static bool SyncArtifact(string name, string context, string targetDir, Artifact artifact, PackageOperation operation, CancellationToken? cancellationToken)
        {
            using (var completionTracker = new ReportSyncOperation(name, artifact, cancellationToken, "sync"))
            {
                using (var progressTracker = new Interop.ProgressTracker())
                {
                    var compatCallback = progressTracker.AddStage(1, 1, context);

                    // A fresh install starts from an empty folder, so the sync writes every file.
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }

                    completionTracker.Success = artifact.SyncTo(targetDir, targetDir, compatCallback, cancellationToken, null, null);
                    return completionTracker.Success;
                }
            }
        }

        /**
         * @brief Process the given artifact (stage or patch). 
         * 
         * @param name the name of the artifact. Example: "DauntlessWin64"
         * @param context the progress context.
         * @param current the current local ArtifactName
         * @param artifact the remote Artifact.
         * @param operation the operation (Sync, Stage, Patch, Repair)
         * @param kind the kind of artifact (Game, UI)
         * @param cancellationToken the token to cancel the operation.
         * @param onDownload the callback to make when the artifact has been downloaded (but not verified).
         */
        public static void ProcessArtifact(string name, string context, ArtifactName current, Artifact artifact, PackageOperation operation, ArtifactKind kind, CancellationToken? cancellationToken, Action<bool> onDownload)
        {
            bool result = false;
            try
            {
                // If the Kind of this artifact is 'UI', we ALWAYS download it fully as it's very small.
                if (kind == ArtifactKind.UI)
                {
                    // The return still runs the finally block, so UI copies are recorded and
                    // reported like game syncs.
                    result = ProcessUIArtifact(name, context, artifact, cancellationToken);
                    return;
                }

                // We're going to work with this directory now.
                string targetDir = GetInstallDirectory(kind, name, artifact);

                // Attempt to patch if possible (intelligently)
                if (current != null &&
                    Directory.Exists(targetDir) &&
                    !current.BaseName.Equals(artifact.BaseName, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = AttemptPatchArtifact(name, context, targetDir, current, artifact, cancellationToken);
                }

                // Fallback to syncing (inefficiently)
                if (!result)
                {
                    result = SyncArtifact(name, context, targetDir, artifact, operation, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }
            finally
            {
                ConfigurationStorage subKey = null;
                
                // The registry is written only after a successful operation. A failure keeps the
                // old entry pointing at the previous build.
                if (result && kind != ArtifactKind.None)
                {
                    subKey = mRegistry.GetSubKey(name);
                    subKey[RegKey_Name] = artifact.BaseName;
                    subKey[RegKey_Location] = artifact.RootPath;
                    subKey[RegKey_IsUI] = (kind == ArtifactKind.UI).ToString();
                }

                // Mark this entry as not-stale, synchronously.
                // We must do so synchrnously, otherwise UI operations that assume you're up-to-date will fail.
                onDownload(result);

                // The same condition as above guarantees subKey is set here. Reloading from the
                // registry makes the in-memory entry match what was just written.
                if (result && kind != ArtifactKind.None)
                {
                    RefreshLocalArtifact(name, subKey);
                }
            }
        }

        /// <summary>
        /// Set the given artifact (info) by the artifact name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="artifact"></param>
        /// <param name="state"></param>
        private static void Set(string name, Artifact artifact, LocalArtifactState state, ArtifactKind kind, string remoteLocation)
        {
            lock (mArtifacts)
            {
                ArtifactInfo existing = null;
                mArtifacts.TryGetValue(name, out existing);

                // A null artifact removes the entry.
                if (artifact == null)
                {
                    mArtifacts.Remove(name);
                }
                else
                {
                    // Same artifact object and state: nothing to do.
                    if (existing != null && existing.Artifact == artifact && existing.State == state)
                    {
                        return; // No Change
                    }

                    // Same artifact object with a new state: the existing info is updated in
                    // place, so its process tracking is kept. Returning here also skips the
                    // DetachAll below, so the artifact still in use stays attached.
                    if (existing != null && existing.Artifact == artifact)
                    {
                        existing.State = state;
                        return;
                    }

                    mArtifacts[name] = new ArtifactInfo(name, artifact, state, kind, remoteLocation);
                }

                // The replaced artifact is detached only after the new info is stored.
                if (existing != null && existing.Artifact != null)
                {
                    existing.Artifact.DetachAll();
                }
            }
        }
    }
}
