namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Runs the tasks queued to it in order, at most maxDegreeOfParallelism at once, on thread pool
    /// threads that it holds only while it has work.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// The scheduler whose queue the current thread is working through, if any.
        /// </summary>
        [ThreadStatic]
        private static LimitedConcurrencyLevelTaskScheduler mWorkingFor;

        private readonly LinkedList<Task> mQueue = new LinkedList<Task>();
        private readonly int mMaxDegreeOfParallelism;
        private int mWorkers;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism), "At least one task must be able to run.");
            }

            mMaxDegreeOfParallelism = maxDegreeOfParallelism;
        }

        public override int MaximumConcurrencyLevel => mMaxDegreeOfParallelism;

        protected override void QueueTask(Task task)
        {
            lock (mQueue)
            {
                mQueue.AddLast(task);
                if (mWorkers == mMaxDegreeOfParallelism)
                {
                    return;
                }

                mWorkers++;
            }

            ThreadPool.UnsafeQueueUserWorkItem(_ => WorkThroughQueue(), null);
        }

        private void WorkThroughQueue()
        {
            mWorkingFor = this;
            try
            {
                while (true)
                {
                    Task next;
                    lock (mQueue)
                    {
                        if (mQueue.Count == 0)
                        {
                            mWorkers--;
                            return;
                        }

                        next = mQueue.First.Value;
                        mQueue.RemoveFirst();
                    }

                    TryExecuteTask(next);
                }
            }
            finally
            {
                mWorkingFor = null;
            }
        }

        /// <summary>
        /// A task waited on by one of this scheduler's own tasks runs inline, within the limit.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            if (mWorkingFor != this || (taskWasPreviouslyQueued && !TryDequeue(task)))
            {
                return false;
            }

            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (mQueue)
            {
                return mQueue.Remove(task);
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (mQueue)
            {
                return mQueue.ToArray();
            }
        }
    }
}
