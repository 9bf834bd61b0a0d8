/*
 * Starts the WPF self-update process. It sets up thread-id and date/time log annotation and a file
 * log, then logs the process id and arguments. With no arguments it shuts down with exit code 1.
 * Otherwise it starts process monitoring and shows MainWindow, passing the first argument as the
 * target directory and the optional second as an app to launch afterwards.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Melnoro.Core;

namespace PatcherUpdate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Goes two levels up from the executable's path. For example,
        /// C:\X\Patcher\Update\PatcherUpdate.exe gives C:\X\Patcher.
        /// </summary>
        private static readonly string ContentDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        private static readonly string SelfUpdateLog = Path.Combine(ContentDirectory, "self-update.log");
        /// <summary>
        /// Recomputed on each access. MainWindow deletes this file after a successful copy.
        /// </summary>
        internal static string UpdateInfoFile => Path.Combine(ContentDirectory, "PendingPatcherUpdate.txt");

        private static AnnotateLink mDateTimeAnnotator = null;
        private static AnnotateLink mThreadAnnotator = null;
        private static FileLog mFileLog = null;
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Prefixes each message with the managed thread id padded to three digits, such as
            // "T007: ".
            mThreadAnnotator = new AnnotateLink((logTag, messageFormat, message) => $"T{Thread.CurrentThread.ManagedThreadId:D3}: {message}");
            mDateTimeAnnotator = new AnnotateLink(Log.DateTimeAnnotate);
            mFileLog = FileLog.Create(SelfUpdateLog);

            Log.WriteLine("Running the patcher self-update (pid={0}) from: '{1}'", Process.GetCurrentProcess().Id, Assembly.GetEntryAssembly().Location);
            Log.WriteLine("Commandline parameters ({0}): ", e.Args.Length);
            Log.WriteLines(Severity.Info, e.Args.Select(line => $"  {line}"));
            if (e.Args.Length == 0)
            {
                Log.WriteLine(Severity.Error, "Not enough arguments: at least the target directory to copy this one to is required.");
                this.Shutdown(1);
                return;
            }
            
            // Started before the window exists, because MainWindow's update thread waits for this
            // initialization to complete before scanning processes.
            ProcessMonitoring.InitializeProcessMonitoring();
            string targetDir = e.Args[0];
            string launchApp = e.Args.Length > 1 ? e.Args[1] : null;

            var mainWindow = new MainWindow(targetDir, launchApp);
            mainWindow.Show();
        }
    }
}
