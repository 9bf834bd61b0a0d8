/*
 * Keeps a priority-ordered queue of pending content actions (installs, updates, repairs and a self
 * update) that the window displays and the user confirms or cancels. ContentActions guards a
 * shared list with a lock and runs a background thread that waits on an AutoResetEvent. Process
 * sets that event, and it is called by a one-second timer and by every method that changes the
 * queue. On each wake the thread keeps or picks a current action whose priority is User or in the
 * allowed set. It refreshes that action's JavaScript display while the action is unconfirmed, runs
 * Execute once it is confirmed, and removes it once it is cancelled. Subclasses supply the space
 * figures, version strings and the Execute step. ContentAction_PendingOperation packs these into
 * the arguments of one script method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Melnoro.Artifacts;
using Melnoro.Core;
using Melnoro.Diff;
using Melnoro.Net;
using Melnoro.UI;

namespace QuaraDex
{
    abstract class ContentAction
    {
        /// <summary>
        /// Reads the window through App.Get on each access, so it may be null before the window
        /// exists; CallJavascript checks for that.
        /// </summary>
        protected static MainWindow Window
        {
            get
            {
                return App.Get.Window;
            }
        }

        public string Name { get; protected set; }
        public string Operation { get; protected set; }
        /// <summary>
        /// Directory whose free space GetAvailableSpace measures; subclasses may compute it or
        /// refuse to set it.
        /// </summary>
        public virtual string TargetPath { get; set; }
        /// <summary>
        /// Decides position in the ContentActions queue, where lower values sort first, and whether
        /// the scheduler thread may pick the action.
        /// </summary>
        public ActionPriority Priority { get; protected set; }
        
        public bool CanCancel { get; protected set; }
        public bool IsConfirmed { get; private set; }
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Called with false after a normal Execute and with true after a cancellation.
        /// </summary>
        public ActionCompleteCallback OnComplete { get; set; }
        /// <summary>
        /// Script strings stored by Confirm and Cancel; the scheduler thread runs them in the
        /// window when it acts on the confirmation or cancellation.
        /// </summary>
        public string OnConfirmedJavascript { get; private set; }
        public string OnCancelledJavascript { get; private set; }
        /// <summary>
        /// Name of the window script function that CallJavascript calls with the values from
        /// GetMethodArguments.
        /// </summary>
        protected string JavascriptMethod { get; set; }

        /// <summary>
        /// Base Execute only reports completion; subclasses do their work first and then call this.
        /// </summary>
        public virtual void Execute()
        {
            if (OnComplete != null)
                OnComplete(false);
        }

        public virtual void Cancel(string javascriptCallback)
        {
            // When CanCancel is false the call does nothing: the flag stays clear and no callback
            // runs.
            if (CanCancel)
            {
                OnCancelledJavascript = javascriptCallback;
                // Setting the flag does not remove the action from the queue; the scheduler thread
                // removes it once it has picked it as current.
                IsCancelled = true;
                
                if(OnComplete != null)
                    OnComplete(true);
            }
        }

        public virtual void InternalCancel()
        {
            CanCancel = true; // Can't be cancelled externally, but the patcher scheduler can cancel it if it's no longer required. 
            // Passing null means no cancellation script is run afterwards.
            Cancel(null);
        }

        public void Confirm(string javascriptCallback)
        {
            // Example: with 5,000 bytes required and 8,000 free the action is confirmed; with
            // 8,000 and 8,000 only a warning is logged, because the test is strictly less-than.
            long required = GetRequiredSpace();
            long available = GetAvailableSpace();

            if(required < available)
            {
                // Confirming takes the action out of the shared list, so Find no longer returns
                // it. If it is the scheduler's current action, the thread still holds it and
                // executes it on its next wake.
                ContentActions.Remove(this);
                OnConfirmedJavascript = javascriptCallback;
                IsConfirmed = true;
            }
            else
            {
                Log.WriteLine(Severity.Warn, "Could not confirm '{0}' '{1}': not {2} bytes are required and {3} bytes are available in '{4}'. Please clear more space!",
                    this.Operation, this.Name, required, available, this.TargetPath);
            }
        }

        protected long GetAvailableSpace()
        {
            // Free space is queried for TargetPath, so a subclass that moves TargetPath changes
            // which location is measured.
            return (long)QuaraDex.Interop.Native.GetDiskFreeSpace(TargetPath);
        }

        protected abstract long GetRequiredSpace();

        /// <summary>
        /// May be negative when the size is unknown, as the repair action returns -1.
        /// </summary>
        protected abstract long GetEstimatedDownloadSize();

        /// <summary>
        /// Values passed by position to JavascriptMethod, and also joined to detect changes.
        /// </summary>
        protected abstract object[] GetMethodArguments();

        /// <summary>
        /// Joined form of the last arguments sent, so timer ticks with unchanged values do not
        /// resend them.
        /// </summary>
        string mLastArguments;
        public void CallJavascript()
        {
            if(Window != null)
            {
                // Only call if the contents have changed. Not perfect, but should avoid major flickering.
                var newArgs = GetMethodArguments();
                // The comparison uses ToString forms joined by '|', so ["a|b"] and ["a", "b"] both
                // become "a|b" and count as unchanged.
                string newStringArgs = string.Join("|", newArgs);
                if(mLastArguments == null || newStringArgs != mLastArguments)
                {
                    Window.ExecuteScript(JavascriptMethod, GetMethodArguments());
                    mLastArguments = newStringArgs;
                }
            }
        }
    }

    static class ContentActions
    {
        /// <summary>
        /// Pending actions in ascending priority order; this list is also the lock for every static
        /// field here, including the allowed set.
        /// </summary>
        static List<ContentAction> mActions = new List<ContentAction>();
        /// <summary>
        /// Auto-reset, so several Process calls made before the thread wakes collapse into a single
        /// pass.
        /// </summary>
        static System.Threading.AutoResetEvent mTrigger = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Kept in a static field so the periodic timer stays referenced for the life of the class.
        /// </summary>
        static System.Threading.Timer mTimer;
        /// <summary>
        /// Priorities the scheduler may start. It begins empty, so until something is allowed only
        /// User actions run.
        /// </summary>
        static HashSet<ActionPriority> mAllowedActionPriorities = new HashSet<ActionPriority>();

        static ContentActions()
        {
            // Launch the background thread to execute updates on completed content.
            System.Threading.Thread newThread = new System.Threading.Thread(ContentActionThread);
            newThread.Name = "Pending Content Actions Thread";
            newThread.IsBackground = true;
            // A background thread, so it does not keep the process alive at exit.
            newThread.Start();

            // It's required by the javascript side that the action's values are periodically updated via the action method. 
            mTimer = new System.Threading.Timer((_) => { Process(); }, null, 0, 1000);
        }

        /// <summary>
        /// Empties the allowed set and returns it as a comma list, for example "Game,UI", that
        /// ResumeAllowedActionPriorities accepts back; the scheduler is not woken.
        /// </summary>
        public static string ClearAllowedActionPriorities()
        {
            lock (mActions)
            {
                string suspendedActions = string.Join(",", mAllowedActionPriorities);
                Log.WriteLine(Severity.Verbose, "Disabling actions: '{0}'", string.Join("', '", mAllowedActionPriorities));
                mAllowedActionPriorities.Clear();
                return suspendedActions;
            }
        }

        /// <summary>
        /// Allows again each name in a comma list; blank entries are skipped, and
        /// ChangeAllowedActionPriority logs and ignores names it cannot parse.
        /// </summary>
        public static void ResumeAllowedActionPriorities(string suspendedActions)
        {
            if (string.IsNullOrEmpty(suspendedActions))
                return;

            lock (mActions)
            {
                var entries = suspendedActions.Split(',').Select(entry => entry.Trim()).Where(entry => !string.IsNullOrEmpty(entry));
                foreach (string entry in entries)
                {
                    // The lock is already held here; the nested lock in
                    // ChangeAllowedActionPriority is re-entrant on the same thread.
                    ChangeAllowedActionPriority(entry, true);
                }
            }
        }

        public static void ChangeAllowedActionPriority(string name, bool allow)
        {
            // Parsing happens outside the lock, and a name that is not an ActionPriority leaves
            // the set unchanged.
            var val = EnumHelper.Parse<ActionPriority>(name);
            if (!val.HasValue)
            {
                Log.WriteLine(Severity.Warn, "Could not convert '{0}' into one of: '{1}'", name, string.Join("', '", Enum.GetNames(typeof(ActionPriority))));
                return;
            }
            
            lock(mActions)
            {
                if (allow)
                {
                    mAllowedActionPriorities.Add(val.Value);
                    Log.WriteLine(Severity.Verbose, "Enabled action '{0}'", name);
                }
                else
                {
                    mAllowedActionPriorities.Remove(val.Value);
                    Log.WriteLine(Severity.Verbose, "Disabled action '{0}'", name);
                }
            }

            // Wakes the scheduler so a newly allowed action can start without waiting for the
            // timer.
            Process();
        }

        /// <summary>
        /// Inserts before the first action with a strictly higher priority value, so equal
        /// priorities keep arrival order. Example: with priorities [1, 3, 3], adding a 3 appends it
        /// and adding a 2 places it at index 1.
        /// </summary>
        public static void Add(ContentAction action)
        {
            lock (mActions)
            {
                bool inserted = false;
                for (int i = 0; i < mActions.Count; i++ )
                {
                    var current = mActions[i];
                    if(action.Priority < current.Priority)
                    {
                        mActions.Insert(i, action);
                        inserted = true;
                        break;
                    }
                }

                if (!inserted)
                    mActions.Add(action);
            }

            Process();
        }

        // Inserts the actionToInsert before the target action. Used for inserting install after download if required.
        public static void InsertBefore(ContentAction actionToInsert, ContentAction target)
        {
            lock (mActions)
            {
                bool inserted = false;
                for (int i = 0; i < mActions.Count; i++)
                {
                    var check = mActions[i];
                    // Matches by object reference, not by Name and Operation.
                    if(check == target)
                    {
                        mActions.Insert(i, actionToInsert);
                        inserted = true;
                        break;
                    }
                }

                // A target that is gone, for example after it was confirmed or cancelled and
                // removed, causes the new action to be dropped without waking the scheduler.
                if(!inserted)
                {
                    Log.WriteLine(Severity.Warn, "Discarding the action for '{0}' '{1}': The target action to insert before ('{2}' '{3}') wasn't found (possibly cancelled?).", actionToInsert.Operation, actionToInsert.Name, target.Operation, target.Name);
                    return;
                }
            }

            Process();
        }

        /// <summary>
        /// Removing an action that is not queued leaves the list unchanged.
        /// </summary>
        public static void Remove(ContentAction action)
        {
            lock (mActions)
            {
                mActions.Remove(action);
            }

            // Trigger the thread in case the installing operation is still outstanding.
            Process();
        }

        /// <summary>
        /// Returns the first match in queue order, comparing both keys without regard to case; name
        /// and operation must not be null, because Equals is called on them.
        /// </summary>
        public static ContentAction Find(string name, string operation)
        {
            lock (mActions)
            {
                foreach (var action in mActions)
                {
                    if (name.Equals(action.Name, StringComparison.InvariantCultureIgnoreCase) &&
                        operation.Equals(action.Operation, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return action;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// An action that cannot be cancelled ignores the request, but the thread is still woken.
        /// </summary>
        public static void Cancel(string name, string operation, string javascriptCallback)
        {
            var action = Find(name, operation);
            if (action == null)
            {
                Log.WriteLine(Severity.Warn, "Couldn't find the action '{0}' '{1}' to cancel.", operation, name);
                return;
            }

            action.Cancel(javascriptCallback);
            Process();
        }
        /// <summary>
        /// If space is short the action stays queued and unconfirmed, and only a warning is logged.
        /// </summary>
        public static void Confirm(string name, string operation, string javascriptCallback)
        {
            var action = Find(name, operation);
            if (action == null)
            {
                Log.WriteLine(Severity.Warn, "Couldn't find the action '{0}' '{1}' to execute.", operation, name);
                return;
            }

            action.Confirm(javascriptCallback);
            Process();
        }

        /// <summary>
        /// Only signals; the work happens later on the scheduler thread.
        /// </summary>
        public static void Process()
        {
            mTrigger.Set();
        }

        /// <summary>
        /// current persists across wakes: once picked, an unconfirmed action stays current and gets
        /// display refreshes until it is confirmed or cancelled, even if a higher-priority action
        /// arrives.
        /// </summary>
        static void ContentActionThread(object unused)
        {
            ContentAction current = null;

            while(true)
            {
                // Wait for us to hit an update point, then search the pending contents list for something to do.
                mTrigger.WaitOne();

                lock (mActions)
                {
                    if(current != null && current.IsCancelled)
                    {
                        // Remove re-enters the lock on the same thread and sets the trigger, so
                        // the thread runs another pass straight after this one.
                        Remove(current);
                        if(!string.IsNullOrEmpty(current.OnCancelledJavascript))
                            App.Get.Window.ExecuteScript(current.OnCancelledJavascript);

                        current = null;
                    }

                    if (current == null)
                    {
                        // continue inside the lock block still releases the lock before the thread
                        // waits again.
                        if (mActions.Count == 0)
                            continue;

                        // Select the first action (the list is ordered by priority) that is either zero priority or currently allowed.
                        foreach(var check in mActions)
                        {
                            // User-priority actions are picked even when the allowed set is empty.
                            if ((check.Priority == ActionPriority.User) || mAllowedActionPriorities.Contains(check.Priority))
                            {
                                current = check;
                                break;
                            }
                        }

                        // A cancelled pick stays current, so the next wake removes it and runs its
                        // cancellation script.
                        if (current == null || current.IsCancelled)
                            continue;
                    }
                }

                // Execute and the script calls run outside the lock, so other threads can queue,
                // confirm or cancel actions meanwhile.
                try
                {
                    if (current.IsConfirmed)
                    {
                        if (!string.IsNullOrEmpty(current.OnConfirmedJavascript))
                            App.Get.Window.ExecuteScript(current.OnConfirmedJavascript);

                        // Execute runs on this thread, and the next action is chosen only after it
                        // returns.
                        current.Execute();
                        current = null;
                    }
                    else
                    {
                        // An unconfirmed action only has its display refreshed, which
                        // CallJavascript skips when nothing changed.
                        current.CallJavascript();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex);
                    // A confirmed action that failed is dropped too, so it does not run again.
                    if (current.IsConfirmed)
                        current = null;
                }
            }
        }
    }

    /// <summary>
    /// Queues an install or update of one artifact. The target artifact may be replaced until
    /// confirmation, and Execute passes the latest one to the window.
    /// </summary>
    class ContentAction_InstallUpdate : ContentAction_PendingOperation
    {
        readonly string mOriginalPath;
        readonly ArtifactName mCurrent;
        /// <summary>
        /// Guards mTargetArtifact and mPatchArtifact, which the setter can change on another thread
        /// while the scheduler reads them.
        /// </summary>
        readonly object mSync = new object();

        Artifact mTargetArtifact;
        ArtifactKind mKind;

        Artifact mPatchArtifact;

        protected override string OriginalPath
        {
            get
            {
                return mOriginalPath;
            }
        }

        /// <summary>
        /// Returns the same object as TargetArtifact, typed as ArtifactName.
        /// </summary>
        public ArtifactName TargetName
        {
            get
            {
                lock (mSync)
                {
                    return mTargetArtifact;
                }
            }
        }

        public Artifact TargetArtifact
        {
            get
            {
                lock (mSync)
                {
                    return mTargetArtifact;
                }
            }
            set
            {
                lock (mSync)
                {
                    // The setter ignores changes after confirmation, null values and the same
                    // object, so the patch lookup runs only on a real change.
                    if(!IsConfirmed && value != null && value != mTargetArtifact)
                    {
                        mTargetArtifact = value;
                        // Here the patch artifact is looked up for every kind, whereas the
                        // constructor does so only for Game.
                        mPatchArtifact = ArtifactTracker.GetPatchArtifact(Name, mKind, mCurrent, mTargetArtifact);
                    }
                }
            }
        }

        protected override string OriginalVersion
        {
            get
            {
                if (mCurrent == null)
                    return null;

                // An installed version without a changelist shows as null, the same as a fresh
                // install.
                return mCurrent.Changelist.HasValue ? mCurrent.Changelist.Value.ToString() : null;
            }
        }

        protected override string NewVersion
        {
            get
            {
                lock (mSync)
                {
                    // Requires the target artifact to carry a changelist, since Value is read
                    // directly.
                    return mTargetArtifact.Changelist.Value.ToString();
                }
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ContentAction_InstallUpdate(string name, string operation, ArtifactName current, Artifact targetArtifact, ArtifactKind kind)
            : base(name, operation)
        {
            // We need to set the target install path, to full path, then strip off the name for the patcher target. 
            TargetPath = ArtifactTracker.GetInstallDirectory(kind, name, targetArtifact);
            // Falls back to the default directory for the name when the tracker gives none for
            // this kind and artifact.
            TargetPath = TargetPath == null ? ArtifactTracker.GetDefaultInstallDirectory(name) : TargetPath;
            mOriginalPath = current == null ? null : TargetPath;  // we don't want to set the original path for new - otherwise if installing to a path with xyz already there, icky things happen.

            // Not cancellable by the user; only InternalCancel can cancel it.
            CanCancel = false;
            mCurrent = current;
            mTargetArtifact = targetArtifact; // Set the field directly in the c'tor so that the patch artifact isn't looked up through the property setter.
            mKind = kind;
            // The kind decides the priority; an unrecognised kind makes ToPriority throw here.
            Priority = kind.ToPriority();

            if (kind != ArtifactKind.Game)
            {
                // For non-Game kinds the patcher target and the original path become the parent
                // directory, for example "X\Addons\Foo" becomes "X\Addons".
                TargetPath = System.IO.Path.GetDirectoryName(TargetPath);

                if(!string.IsNullOrEmpty(mOriginalPath))
                    mOriginalPath = System.IO.Path.GetDirectoryName(mOriginalPath);
            }

            // If this is a game install, we need to pull the patch on the server if possible and use that.
            if(kind == ArtifactKind.Game)
                mPatchArtifact = ArtifactTracker.GetPatchArtifact(name, kind, current, targetArtifact);
        }

        protected override long GetRequiredSpace()
        {
            lock (mSync)
            {
                // If we're a UI update we've already downloaded the files required, but we have a new requirement to unpack over the top of the old version. For simplicity lets say
                //  we need both the downloads and the unpacked files available until we move the operation forward. 
                if (Priority == ActionPriority.UI)
                {
                    // For UI, downloaded source files and meta files both count; for example, 40
                    // MB of sources and 10 MB of meta give 50 MB.
                    return mTargetArtifact.GetSourceFiles().Sum(file => file.FileSize) + mTargetArtifact.MetaFiles.Sum(meta => meta.Value);
                }

                // Other kinds count only the installed file sizes.
                return mTargetArtifact.Files.Sum(file => file.FileSize);
            }
        }

        protected override long GetEstimatedDownloadSize()
        {
            lock (mSync)
            {
                // With a patch, only the patch's source files count; without one, the full target
                // sources plus meta files count.
                return mPatchArtifact != null ? mPatchArtifact.GetSourceFiles().Sum(file => file.FileSize) :
                    mTargetArtifact.GetSourceFiles().Sum(file => file.FileSize) + mTargetArtifact.MetaFiles.Sum(meta => meta.Value);
            }
        }

        public override void InternalCancel()
        {
            CanCancel = true; // Can't be cancelled externally, but the patcher scheduler can cancel it if it's no longer required. 
            Cancel(null);
        }

        public override void Execute()
        {
            var temp = mTargetArtifact;  // Grab a consistent value of a possibly updating artifact to work with.

            // mCurrent is passed as the installed version, and it is null for a new install.
            Window.UpdateOrRepair(Name, Operation, mCurrent, temp, mKind, PackageOperation.Update);
            base.Execute();
        }
    }

    /// <summary>
    /// Shared base for actions shown through one pending-operation script method; priority defaults
    /// to Game, and subclasses overwrite it in their constructors.
    /// </summary>
    abstract class ContentAction_PendingOperation : ContentAction
    {
        // Provides the name of the thing to install, path and source versions.
        // NOTE: By providing null as the source name you can have a new install, if path and so on are initialised. 
        protected abstract string OriginalPath { get; }
        protected abstract string OriginalVersion { get; }
        protected abstract string NewVersion { get; set; }

        public ContentAction_PendingOperation(string name, string operation)
        {
            Name = name;
            Operation = operation;
            Priority = ActionPriority.Game;
            JavascriptMethod = "patcherShowPendingOperation2";
        }

        /// <summary>
        /// The order follows the script's parameters: name, lower-case operation, original path and
        /// version, target path and version, required and available space, download estimate,
        /// cancellability and a constant false. All values are recomputed on each call, including
        /// the disk query.
        /// </summary>
        protected override object[] GetMethodArguments()
        {
            return new object[]
            {
                Name,
                Operation.ToLowerInvariant(),
                OriginalPath,
                OriginalVersion,
                TargetPath,
                NewVersion,
                GetRequiredSpace(),
                GetAvailableSpace(),
                GetEstimatedDownloadSize(),
                CanCancel,
                false
            };
        }
    }

    /// <summary>
    /// Repairs an installed artifact in place, so the original and target paths and versions are
    /// identical.
    /// </summary>
    class ContentAction_Repair : ContentAction_PendingOperation
    {
        readonly ArtifactInfo mArtifactInfo;
        protected override string OriginalPath
        {
            get
            {
                return mArtifactInfo.InstallPath;
            }
        }

        /// <summary>
        /// Always the install path; setting it throws.
        /// </summary>
        public override string TargetPath
        {
            get
            {
                return mArtifactInfo.InstallPath;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        // NOTE: For any repair that it made it here we already know they have, and are using the only changelist available (via artifact tracker). 
        protected override string OriginalVersion
        {
            get
            {
                return mArtifactInfo.Artifact.Changelist.Value.ToString();
            }
        }

        protected override string NewVersion
        {
            get
            {
                return OriginalVersion;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ContentAction_Repair(string name, string operation, ArtifactInfo artifactInfo, bool required) : base(name, operation)
        {
            CanCancel = !required;
            // A required repair runs only while GameRequired is allowed. An optional one has
            // priority User, so it runs whenever reached regardless of the allowed set, and the
            // user may cancel it.
            Priority = required ? ActionPriority.GameRequired : ActionPriority.User;
            mArtifactInfo = artifactInfo;
        }

        protected override long GetRequiredSpace()
        {
            // Sum of all installed file sizes, which is the space a full reinstall needs.
            return mArtifactInfo.Artifact.Files.Sum(file => file.FileSize);
        }

        /// <summary>
        /// Returns -1, which reaches the script as the download-size argument.
        /// </summary>
        protected override long GetEstimatedDownloadSize()
        {
            // We can't get this from the local copy. 
            return -1;
        }

        public override void Execute()
        {
            var target = Artifact.LoadFrom(mArtifactInfo.RemoteLocation);  // Refresh from remote, then repair our install against it.

            // The installed artifact is the source and the freshly loaded one is the target, with
            // the kind taken from the install info.
            Window.UpdateOrRepair(Name, Operation, mArtifactInfo.Artifact, target, mArtifactInfo.Kind, PackageOperation.Repair);
            base.Execute();
        }
    }

    /// <summary>
    /// Update of the running application itself, shown as "Patcher" "Update"; its version and size
    /// figures are supplied from outside rather than computed.
    /// </summary>
    class ContentAction_SelfUpdate : ContentAction_PendingOperation
    {
        string mCurrentVersion;
        string mNewVersion;
        long mRequiredSpace;
        long mEstimateDownloadSize;

        protected override string OriginalVersion
        {
            get
            {
                return mCurrentVersion;
            }
        }

        protected override string OriginalPath
        {
            get
            {
                return null;
            }
        }

        protected override string NewVersion
        {
            get
            {
                return mNewVersion;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Guards the version and size figures between UpdatePatchInfo and the size getters.
        /// </summary>
        object mSync = new object();

        public ContentAction_SelfUpdate(string version, long requiredSpace, long estimatedDownloadSize, bool simulate = false)
            : base("Patcher", "Update")
        {
            CanCancel = false;
            mCurrentVersion = Patcher.BuildChangelist.ToString();
            // The target is the entry assembly's folder, so free space is measured where the
            // application runs from.
            TargetPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Priority = ActionPriority.Patcher;

            mNewVersion = version;
            mRequiredSpace = requiredSpace;
            mEstimateDownloadSize = estimatedDownloadSize;
        }

        /// <summary>
        /// Newer figures replace the stored ones until confirmation; after that they stay fixed.
        /// </summary>
        public void UpdatePatchInfo(string version, long requiredSpace, long estimatedDownloadSize)
        {
            lock (mSync)
            {
                if (!IsConfirmed)
                {
                    mNewVersion = version;
                    mRequiredSpace = requiredSpace;
                    mEstimateDownloadSize = estimatedDownloadSize;
                }
            }
        }

        protected override long GetRequiredSpace()
        {
            lock (mSync)
            {
                return mRequiredSpace;
            }
        }

        protected override long GetEstimatedDownloadSize()
        {
            lock (mSync)
            {
                return mEstimateDownloadSize;
            }
        }

        public override void Execute()
        {
            Window.Marshal(() =>
            {
            });
        }
    }
}
