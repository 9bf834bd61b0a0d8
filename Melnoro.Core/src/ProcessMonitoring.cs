namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public enum ProcessChangeType
    {
        /// <summary>
        /// A process started; the event gives its executable path.
        /// </summary>
        Add,
        /// <summary>
        /// A process ended; the event gives only its id.
        /// </summary>
        Remove
    }

    public delegate void ProcessChangeHandler(ProcessChangeType type, int id, string path);

    /// <summary>
    /// Watches which processes run and from which executable. A background thread scans the
    /// processes and raises ProcessChangeEvent, on its own thread, as they start and end.
    /// </summary>
    public static class ProcessMonitoring
    {
        private const int ScanIntervalMilliseconds = 500;

        private static readonly object mLock = new object();
        private static readonly ManualResetEvent mInitialized = new ManualResetEvent(false);
        private static Thread mMonitorThread;

        public static event ProcessChangeHandler ProcessChangeEvent;

        /// <summary>
        /// Starts the background scan and returns at once; a second call does nothing.
        /// </summary>
        public static void InitializeProcessMonitoring()
        {
            lock (mLock)
            {
                if (mMonitorThread != null)
                {
                    return;
                }

                mMonitorThread = new Thread(MonitorProcesses) { IsBackground = true, Name = "Process Monitoring" };
                mMonitorThread.Start();
            }
        }

        /// <summary>
        /// Blocks until the first scan of InitializeProcessMonitoring is done.
        /// </summary>
        public static void WaitForInitializationComplete()
        {
            mInitialized.WaitOne();
        }

        /// <summary>
        /// The processes running now whose executable lies in directory (ignoring case): their ids
        /// and executable paths.
        /// </summary>
        public static IDictionary<int, string> GetProcessesExecutingIn(string directory)
        {
            string fullDirectory = Path.GetFullPath(directory);
            return ScanProcesses()
                .Where(pair => pair.Value.StartsWith(fullDirectory, StringComparison.InvariantCultureIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        private static void MonitorProcesses()
        {
            var known = ScanProcesses();
            mInitialized.Set();
            while (true)
            {
                Thread.Sleep(ScanIntervalMilliseconds);
                var current = ScanProcesses();
                foreach (var pair in current.Where(pair => !known.ContainsKey(pair.Key)))
                {
                    ProcessChangeEvent?.Invoke(ProcessChangeType.Add, pair.Key, pair.Value);
                }

                foreach (var pair in known.Where(pair => !current.ContainsKey(pair.Key)))
                {
                    ProcessChangeEvent?.Invoke(ProcessChangeType.Remove, pair.Key, pair.Value);
                }

                known = current;
            }
        }

        /// <summary>
        /// Each process whose executable can be read, with its path; others are passed over.
        /// </summary>
        private static Dictionary<int, string> ScanProcesses()
        {
            var result = new Dictionary<int, string>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    try
                    {
                        string path = GetExecutablePath(process);
                        if (!string.IsNullOrEmpty(path))
                        {
                            result[process.Id] = path;
                        }
                    }
                    catch (Exception)
                    {
                        // Processes of other users, and those that ended meanwhile, can't be read.
                    }
                }
            }

            return result;
        }

        private static string GetExecutablePath(Process process)
        {
            string procLink = $"/proc/{process.Id}/exe";
            if (File.Exists(procLink))
            {
                return File.ResolveLinkTarget(procLink, false)?.FullName;
            }

            return process.MainModule?.FileName;
        }
    }
}
