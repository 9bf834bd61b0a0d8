/*
 * Gates startup on a named mutex: Main returns -1 unless both a unique name and a first-instance
 * callback are set. Otherwise the process that gets the mutex runs the first-instance callback,
 * and later processes run the subsequent-instance callback, or exit with 0 when there is none.
 */
namespace Melnoro.EmbeddedAssemblies
{
    using System;
    using System.Threading;

    internal static class SingleInstance
    {
        private static readonly string mUniqueInstanceName;
        private static readonly Func<string[], int> mOnFirstInstance = null;
        private static readonly Func<string[], int> mOnSubsequentInstance = null;

        private static Mutex mInstanceMutex = null;

        [STAThread]
        internal static int Main(string[] args)
        {
            if (string.IsNullOrEmpty(mUniqueInstanceName) || mOnFirstInstance == null)
            {
                return -1;
            }
            // Holding the mutex in a static field keeps it referenced for the life of the process.
            mInstanceMutex = new Mutex(true, mUniqueInstanceName);
            // A zero timeout makes this a non-blocking test. Because a mutex is reentrant, this
            // succeeds at once when the constructor above already gave this thread ownership.
            if (mInstanceMutex.WaitOne(0, true))
            {
                return mOnFirstInstance(args);
            }

            // On a subsequent instance. If mOnSubsequentInstance is null, exit.
            if (mOnSubsequentInstance == null)
            {
                return 0;
            }

            return mOnSubsequentInstance(args);
        }
    }
}
