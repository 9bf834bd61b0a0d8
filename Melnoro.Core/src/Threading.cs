namespace Melnoro.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// A named pool of background threads that run the work added to it, in order.
    /// </summary>
    public class ThreadedWorkers
    {
        private readonly BlockingCollection<Action> mWork;

        /// <param name="threads">How many threads run the work.</param>
        /// <param name="name">The threads' name, followed by their number.</param>
        /// <param name="maxQueued">How much work may wait before Add blocks; -1 for no limit.</param>
        /// <param name="maxStackSize">The threads' stack size; 0 for the default.</param>
        public ThreadedWorkers(int threads, string name, int maxQueued = -1, int maxStackSize = 0)
        {
            mWork = maxQueued > 0 ? new BlockingCollection<Action>(maxQueued) : new BlockingCollection<Action>();
            for (int i = 0; i < threads; i++)
            {
                new Thread(RunWork, maxStackSize) { IsBackground = true, Name = $"{name} {i + 1}" }.Start();
            }
        }

        public void Add(Action work)
        {
            mWork.Add(work);
        }

        private void RunWork()
        {
            foreach (Action work in mWork.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    // The thread goes on with the next work.
                    Log.WriteLine(Severity.Error, "Work on '{0}' failed: {1}", Thread.CurrentThread.Name, ex.Message);
                    Log.WriteException(ex);
                }
            }
        }
    }

    /// <summary>
    /// Counts pending work: Add raises the count, Signal lowers it, and Handle is set while the
    /// count is 0, at the start too. The count can rise again from 0.
    /// </summary>
    public class ReverseSemaphore
    {
        private readonly ManualResetEvent mHandle;
        private int mCount;

        public ReverseSemaphore(int initial)
        {
            mCount = initial;
            mHandle = new ManualResetEvent(initial == 0);
        }

        public WaitHandle Handle => mHandle;

        public void Add()
        {
            lock (mHandle)
            {
                if (mCount++ == 0)
                {
                    mHandle.Reset();
                }
            }
        }

        public void Signal()
        {
            lock (mHandle)
            {
                if (--mCount == 0)
                {
                    mHandle.Set();
                }
            }
        }
    }

    /// <summary>
    /// A value computed on first access, once.
    /// </summary>
    public class Memoize<T>
    {
        private readonly Lazy<T> mValue;

        public Memoize(Func<T> compute)
        {
            mValue = new Lazy<T>(compute, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public T Value => mValue.Value;
    }
}
