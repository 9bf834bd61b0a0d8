namespace Melnoro.Core
{
    using System;

    /// <summary>
    /// How Run starts a process.
    /// </summary>
    [Flags]
    public enum ProcessFlags
    {
        None = 0,
        /// <summary>
        /// The process writes to this process's standard output instead of a captured stream.
        /// </summary>
        DoNotCaptureStandardOutput = 1,
        DoNotCaptureStandardError = 2,
        NoCapture = DoNotCaptureStandardOutput | DoNotCaptureStandardError,
        /// <summary>
        /// Started through the shell, as a double click would; nothing is captured.
        /// </summary>
        Shell = 4,
        /// <summary>
        /// The executable is a URL, opened in the default browser through the shell.
        /// </summary>
        Url = 8
    }

    /// <summary>
    /// A process started by Run.
    /// </summary>
    public interface IRunningProcess
    {
        /// <summary>
        /// Waits for the process to end, and for its captured output to be read.
        /// </summary>
        /// <returns>The exit code.</returns>
        int WaitForExit();
    }
}
