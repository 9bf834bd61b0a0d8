/*
 * Checks that Run.Execute hands back a process whose exit code can be awaited, and that
 * ProcessMonitoring finds only processes whose executable lies in the given folder. Monitoring
 * must be initialized and its initialization waited for before the query.
 */
namespace Melnoro.Tests
{
    using System.Diagnostics;
    using System.IO;
    using Melnoro.Core;
    using Xunit;

    public class ProcessTests
    {
        [Fact]
        public void ExecuteGivesExitCode()
        {
            // sh prints a line and exits with 3, which WaitForExit must return.
            IRunningProcess process = Run.Execute(null, "sh", ProcessFlags.None, null, "-c", "echo working; exit 3");

            Assert.Equal(3, process.WaitForExit());
        }

        [Fact]
        public void ProcessesInFolderLeaveSiblingFolderOut()
        {
            string root = TestFolder.Create();
            string app = CopySleep(root, "App");
            string sibling = CopySleep(root, "App2");
            ProcessMonitoring.InitializeProcessMonitoring();
            // Waits until initialization completes so both processes started below can be found.
            ProcessMonitoring.WaitForInitializationComplete();

            using (Process inApp = Process.Start(app, "30"))
            using (Process inSibling = Process.Start(sibling, "30"))
            {
                try
                {
                    // As PatcherUpdate asks: the folder with a trailing separator.
                    var running = ProcessMonitoring.GetProcessesExecutingIn(Path.Combine(root, "App") + Path.DirectorySeparatorChar);

                    // The result maps process ids to executable paths, and App2 shares the App
                    // prefix yet must be left out.
                    Assert.Equal(app, running[inApp.Id]);
                    Assert.False(running.ContainsKey(inSibling.Id));
                }
                finally
                {
                    inApp.Kill();
                    inSibling.Kill();
                }
            }
        }

        private static string CopySleep(string root, string folder)
        {
            string path = Path.Combine(root, folder, "sleep");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Copying /bin/sleep into the folder gives a process whose executable path lies in
            // that folder; this needs a Unix system.
            File.Copy("/bin/sleep", path);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }
    }
}
