namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// The process-wide log. Each line is passed through the annotation chain (AnnotateLink), then
    /// written to the console and to every open FileLog.
    /// </summary>
    public static class Log
    {
        private static readonly object mLock = new object();
        private static readonly List<AnnotateLink> mLinks = new List<AnnotateLink>();
        private static readonly List<FileLog> mFileLogs = new List<FileLog>();

        /// <summary>
        /// 0 leaves Verbose messages out; any other value writes them.
        /// </summary>
        public static uint VerboseLevel { get; set; }

        public static void WriteLine(string format, params object[] args)
        {
            Write(Severity.Info.ToString(), null, format, args);
        }

        public static void WriteLine(Severity severity, string format, params object[] args)
        {
            if (severity == Severity.Verbose && VerboseLevel == 0)
            {
                return;
            }

            string prefix = severity >= Severity.Warn ? severity.ToString().ToUpperInvariant() + ": " : string.Empty;
            Write(severity.ToString(), SeverityColor(severity), format, args, prefix);
        }

        /// <summary>
        /// Writes a message tagged with any enum member: the line starts with the member's
        /// AsString text and is shown in its LogColor.
        /// </summary>
        public static void WriteLine(Enum tag, string format, params object[] args)
        {
            Write(tag.ToString(), EnumHelper.GetLogColor(tag), format, args, tag.AsString() + ": ");
        }

        /// <summary>
        /// Writes each line of a multi-line text.
        /// </summary>
        public static void WriteLines(Severity severity, string text)
        {
            WriteLines(severity, (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'));
        }

        public static void WriteLines(Severity severity, IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                WriteLine(severity, line);
            }
        }

        public static void WriteException(Exception exception)
        {
            WriteException(Severity.Error, exception);
        }

        public static void WriteException(Severity severity, Exception exception)
        {
            WriteLines(severity, exception?.ToString());
        }

        /// <summary>
        /// An annotator that puts the local date and time before the message.
        /// </summary>
        public static string DateTimeAnnotate(string logTag, string messageFormat, string message)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;
        }

        internal static void AddLink(AnnotateLink link)
        {
            lock (mLock)
            {
                mLinks.Add(link);
            }
        }

        internal static void AddFileLog(FileLog fileLog)
        {
            lock (mLock)
            {
                mFileLogs.Add(fileLog);
            }
        }

        private static ConsoleColor? SeverityColor(Severity severity)
        {
            switch (severity)
            {
                case Severity.Error:
                    return ConsoleColor.Red;
                case Severity.Warn:
                    return ConsoleColor.Yellow;
                default:
                    return null;
            }
        }

        private static void Write(string logTag, ConsoleColor? color, string format, object[] args, string prefix = "")
        {
            // A call without arguments writes its text as it is, so braces in it need no escaping.
            string message = prefix + (args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
            lock (mLock)
            {
                foreach (AnnotateLink link in mLinks)
                {
                    message = link.Annotator(logTag, format, message);
                }

                if (color.HasValue)
                {
                    Console.ForegroundColor = color.Value;
                    Console.WriteLine(message);
                    Console.ResetColor();
                }
                else
                {
                    Console.WriteLine(message);
                }

                foreach (FileLog fileLog in mFileLogs)
                {
                    fileLog.WriteLine(message);
                }
            }
        }
    }
}
