/*
 * Combines byte-level progress from several stages into one figure for the main window. AddStage
 * creates a Progress entry and returns its Update method as the callback a download or verify step
 * reports through. A 200 ms timer sums every entry across all stages and reports to the window
 * only when the totals change, labelled with the current stage. The timer is dropped once
 * everything is complete. Locks are always taken with mStages first and then each Progress, and
 * Monitor locks are re-entrant, so Update can reach UpdateUICallback while the caller already
 * holds mStages.
 */
namespace QuaraDex.Interop
{
    using Melnoro.Artifacts;
    using Melnoro.Core;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class ProgressTracker : IDisposable
    {
        private static MainWindow Window { get { return App.Get.Window; } }
        private Dictionary<String, List<Progress>> mStages = new Dictionary<String, List<Progress>>();
        private String mCurrentStage;

        private Int64 mLastCompleted = -1;
        /// <summary>
        /// Starting at -1 means the first callback always reports, even when both sums are 0.
        /// </summary>
        private Int64 mLastTotal = -1;

        public ProgressTracker()
        { }

        private class Progress
        {
            private ProgressTracker Tracker { get; set; }
            public Int64 Completed { get; set; }
            public Int64 Total { get; set; }

            public Progress(ProgressTracker owner)
            {
                Tracker = owner;
            }

            public void Update(Int32 filesProcessed, Int32 filesTotal, Int64 bytesProcessed, Int64 bytesTotal, Boolean succeeded)
            {
                lock (this)
                {
                    Completed = bytesProcessed;
                    Total = bytesTotal;
                }

                // Outside this progress's lock: the callback takes the stages lock and then each
                // progress's, as the timer does.
                if (bytesProcessed == bytesTotal)
                {
                    Tracker.UpdateUICallback(null);
                }
            }
        }

        private Timer mUpdateTimer;

        public void Dispose()
        {
            lock (mStages)
            {
                foreach (var stage in mStages)
                {
                    foreach (var prog in stage.Value)
                    {
                        // Marking every entry complete makes the callback send a final report and
                        // dispose the timer.
                        prog.Completed = prog.Total;
                    }
                }

                UpdateUICallback(null);
            }
        }

        /// <summary>
        /// Sums over all stages, not just the current one. For example, stages of 100 and 300 bytes
        /// with 50 and 0 bytes done report 50 of 400, with the 1 and TimeSpan.MaxValue values used
        /// while the work is unfinished.
        /// </summary>
        private void UpdateUICallback(Object state)
        {
            Int64 completed = 0;
            Int64 total = 0;

            lock (mStages)
            {
                foreach (var stage in mStages)
                {
                    foreach (var prog in stage.Value)
                    {
                        lock (prog)
                        {
                            completed += prog.Completed;
                            total += prog.Total;
                        }
                    }
                }

                if (completed != mLastCompleted
                    || total != mLastTotal)
                {
                    mLastCompleted = completed;
                    mLastTotal = total;

                    Boolean wholeFinished = completed == total;

                    Window.ReportProgress(mCurrentStage, completed, total, wholeFinished ? 0 : 1, wholeFinished ? TimeSpan.Zero : TimeSpan.MaxValue);
                }

                // With no stages, or with all totals at 0, completed equals total, so the timer
                // stops on its first tick. A later AddStage creates a new one.
                if (completed == total
                    && mUpdateTimer != null)
                {
                    mUpdateTimer.Dispose();
                    mUpdateTimer = null;
                }
            }
        }

        public ArtifactProgressCallback AddStage(ArtifactMetrics metrics, String name)
        {
            return AddStage(metrics.FileCount, metrics.TotalBytes, name);
        }

        public ArtifactProgressCallback AddStage(Int32 filesTotal, Int64 bytesTotal, String name)
        {
            lock (mStages)
            {
                // The first stage added becomes the current label until AdvanceStage changes it.
                if (String.IsNullOrEmpty(mCurrentStage))
                {
                    mCurrentStage = name;
                }

                Progress prog = new Progress(this);
                prog.Total = bytesTotal;

                // Repeated calls with the same name add entries to one stage's list, and each
                // entry has its own callback.
                List<Progress> progs = mStages.FindOrAdd(name);
                progs.Add(prog);

                if (mUpdateTimer == null)
                {
                    // The first tick is due at once, and later ticks come every 200 ms.
                    mUpdateTimer = new Timer(UpdateUICallback, null, 0, 200);
                }

                return prog.Update;
            }
        }

        public void AdvanceStage(String newStageName)
        {
            lock (mStages)
            {
                // Every entry of the outgoing stage is forced to complete before the label
                // changes, so that stage no longer counts as outstanding.
                List<Progress> progs = mStages.FindOrAdd(mCurrentStage);
                foreach (var prog in progs)
                {
                    prog.Update(1, 1, prog.Total, prog.Total, true);
                }

                mCurrentStage = newStageName;
            }

            // Called after the lock is released so that the report carries the new stage name.
            UpdateUICallback(null);
        }
    }
}
