namespace Melnoro.Core
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Starts programs and URLs.
    /// </summary>
    public static class Run
    {
        /// <summary>
        /// Starts an executable, or opens a URL with ProcessFlags.Url.
        /// </summary>
        /// <param name="workingDirectory">The folder it runs in; null for the current one.</param>
        /// <param name="onOutput">Given each captured line of output; null writes them to the log.</param>
        /// <param name="args">The arguments, each passed as one argument.</param>
        /// <returns>The running process; it throws when the process can't be started.</returns>
        public static IRunningProcess Execute(string workingDirectory, string executableOrUrl, ProcessFlags flags, Action<string> onOutput = null, params string[] args)
        {
            var startInfo = new ProcessStartInfo(executableOrUrl);
            foreach (string arg in args ?? new string[0])
            {
                startInfo.ArgumentList.Add(arg);
            }

            return Start(workingDirectory, startInfo, flags, onOutput);
        }

        /// <summary>
        /// Starts an executable with one preformatted argument string.
        /// </summary>
        public static IRunningProcess ExecuteCompleteArguments(string workingDirectory, string executable, ProcessFlags flags, string arguments)
        {
            return Start(workingDirectory, new ProcessStartInfo(executable, arguments ?? string.Empty), flags, null);
        }

        private static IRunningProcess Start(string workingDirectory, ProcessStartInfo startInfo, ProcessFlags flags, Action<string> onOutput)
        {
            bool shell = (flags & (ProcessFlags.Shell | ProcessFlags.Url)) != 0;
            startInfo.UseShellExecute = shell;
            startInfo.RedirectStandardOutput = !shell && (flags & ProcessFlags.DoNotCaptureStandardOutput) == 0;
            startInfo.RedirectStandardError = !shell && (flags & ProcessFlags.DoNotCaptureStandardError) == 0;
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                startInfo.WorkingDirectory = workingDirectory;
            }

            onOutput = onOutput ?? (line => Log.WriteLine(Severity.Diagnostic, line));
            var process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) onOutput(e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) onOutput(e.Data); };
            Log.WriteLine(Severity.Diagnostic, "Running '{0}' {1}", startInfo.FileName, startInfo.ArgumentList.Count > 0 ? string.Join(" ", startInfo.ArgumentList) : startInfo.Arguments);
            process.Start();
            if (startInfo.RedirectStandardOutput)
            {
                process.BeginOutputReadLine();
            }

            if (startInfo.RedirectStandardError)
            {
                process.BeginErrorReadLine();
            }

            return new RunningProcess(process);
        }

        private sealed class RunningProcess : IRunningProcess
        {
            private readonly Process mProcess;

            public RunningProcess(Process process)
            {
                mProcess = process;
            }

            public int WaitForExit()
            {
                mProcess.WaitForExit();
                return mProcess.ExitCode;
            }
        }
    }
}
