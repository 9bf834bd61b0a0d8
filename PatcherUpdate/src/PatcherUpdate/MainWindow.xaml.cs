/*
 * Copies this program's own directory over a target directory on a background thread, driving a
 * progress bar from byte counts. The steps run in a fixed order. First it waits until no process
 * runs from the target, then it syncs the directories. On success it deletes the pending-update
 * file and optionally launches an app. Finally it closes the window and shuts the application down
 * with 0 on success or 3 on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Melnoro.Core;
using Melnoro.UI;
using Run = Melnoro.Core.Run;

namespace PatcherUpdate
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly string mTargetDir;
        private readonly string mLaunchApp;
        /// <summary>
        /// Starts at 1 and is replaced in the constructor by the bar's Maximum as set in XAML; the
        /// progress callback divides by it.
        /// </summary>
        private readonly double mProgressBarMaximum = 1;
        public MainWindow()
        {
            this.InitializeComponent();
            this.Icon = IconHelper.CloneAsImageSource(IconHelper.GetApplicationIcon());
            mProgressBarMaximum = mProgress.Maximum;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so components and mProgressBarMaximum are set
        /// before the fields below.
        /// </summary>
        public MainWindow(string targetDir, string launchApp) : this()
        {
            mTargetDir = targetDir;
            mLaunchApp = launchApp;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A background thread keeps the UI responsive and does not keep the process alive. All
            // UI changes from it go through Marshal.
            var updateThread = new Thread(RunUpdate);
            updateThread.IsBackground = true;
            updateThread.Name = "Update Thread";
            updateThread.Start();
        }

        private void RunUpdate()
        {
            // A file at the target path is removed, so that a directory can take its place.
            if(File.Exists(mTargetDir))
            {
                Pathing.SafeDelete(mTargetDir);
            }

            // Runs before copying, so files are not replaced while programs started from the
            // target are still running.
            WaitForAllProcessesInTargetDirectoryToExit(mTargetDir);
            string copyFrom = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            long totalSize = 0;
            // The result is true on failure. The first callback receives the totals before
            // copying, and the second receives the running byte count.
            bool failed = Pathing.DirectorySync(copyFrom, mTargetDir, true, (fileCount, totalBytes) =>
            {
                totalSize = totalBytes;
                this.Marshal(() =>
                {
                    mProgress.IsIndeterminate = false;
                });
            }, (bytesCopied) =>
            {
                // Normalize the progress amount to the progress bar's maximum.
                double progress = bytesCopied;
                // Scales bytes to the bar's range. For example, with a maximum of 100 and
                // 4,000,000 total bytes, 1,000,000 copied gives 25.
                progress = progress * mProgressBarMaximum / totalSize;

                // Computed on the worker thread and captured by value, so the UI thread shows the
                // amount reported at this moment.
                int toReport = (int)progress;
                this.Marshal(() =>
                {
                    mProgress.Value = toReport;
                });
            });
            if (!failed)
            {
                try
                {
                    // Deleting this file is how the patcher learns no further update is pending,
                    // as the error message below states.
                    Pathing.SafeDelete(App.UpdateInfoFile);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(Severity.Error, "Failed to delete '{0}' which will cause the patcher to think it needs to update again. Message: {1}", App.UpdateInfoFile, ex.Message);
                }
                if (!string.IsNullOrEmpty(mLaunchApp))
                {
                    Run.Execute(null, mLaunchApp, ProcessFlags.Shell);
                }
                Log.WriteLine("Patcher update is complete!");
            }

            // Both calls are queued on the UI thread in order: the window closes first, then
            // shutdown passes exit code 3 on failure or 0 on success.
            this.Marshal(this.Close);
            this.Marshal(() =>
            {
                Application.Current.Shutdown(failed ? 3 : 0);
            });
        }

        private static void WaitForAllProcessesInTargetDirectoryToExit(string target)
        {
            ProcessMonitoring.WaitForInitializationComplete();
            DirectoryInfo targetInfo = new DirectoryInfo(target);
            // FullName resolves a relative target against the current directory, and the appended
            // separator marks the path as a directory.
            string dirPath = $"{targetInfo.FullName}{System.IO.Path.DirectorySeparatorChar}";

            Dictionary<int, string> waitingFor = new Dictionary<int, string>();
            while(true)
            {
                // Skips processes whose file name contains ".vshost." in any case, and keys the
                // rest by process id.
                var runningFromTarget = ProcessMonitoring.GetProcessesExecutingIn(dirPath).Where(pair => !System.IO.Path.GetFileName(pair.Value).ToLowerInvariant().Contains(".vshost.")).ToDictionary(pair => pair.Key, pair => pair.Value);
                foreach (var pair in runningFromTarget)
                {
                    // Each process id is logged once, when it is first seen.
                    if (!waitingFor.ContainsKey(pair.Key))
                    {
                        Log.WriteLine("Waiting for '{0}' to exit...", pair.Value);
                        waitingFor.Add(pair.Key, pair.Value);
                    }
                }

                // Iterates a snapshot, because removing from a dictionary while enumerating it
                // throws.
                foreach (var pair in waitingFor.ToArray())
                {
                    if(!runningFromTarget.ContainsKey(pair.Key))
                    {
                        Log.WriteLine("The process '{0}' has exited.", pair.Value);
                        waitingFor.Remove(pair.Key);
                    }
                }
                // Polls every 100 ms with no timeout, and leaves only when a scan finds no
                // matching process.
                if (runningFromTarget.Count == 0)
                    break;
                Thread.Sleep(100);
            }
        }
    }
}
