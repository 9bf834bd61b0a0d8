namespace Melnoro.Core
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// A log file: once created, every line Log writes is appended to it as well.
    /// </summary>
    public sealed class FileLog
    {
        private readonly StreamWriter mWriter;

        private FileLog(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            // Others may read the file while it is written.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            mWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        /// <summary>
        /// Opens the file at path for appending and attaches it to Log.
        /// </summary>
        public static FileLog Create(string path)
        {
            var log = new FileLog(path);
            Log.AddFileLog(log);
            return log;
        }

        internal void WriteLine(string line)
        {
            mWriter.WriteLine(line);
        }
    }
}
