namespace Melnoro.Core
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// File and folder operations of the patcher.
    /// </summary>
    public static class Pathing
    {
        private const int CopyBlockSize = 1024 * 1024;

        /// <summary>
        /// Deletes a file or a whole folder tree, read-only files included. A missing path is not
        /// an error; a path that can't be deleted throws.
        /// </summary>
        public static void SafeDelete(string path)
        {
            if (File.Exists(path))
            {
                ClearReadOnlyFlag(path);
                File.Delete(path);
            }
            else if (Directory.Exists(path))
            {
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    ClearReadOnlyFlag(file);
                }

                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// The path of fullPath relative to the basePath folder.
        /// </summary>
        public static string GetRelativePath(string basePath, string fullPath)
        {
            return Path.GetRelativePath(basePath, fullPath);
        }

        /// <summary>
        /// Makes an existing file writable; a missing file is left alone.
        /// </summary>
        public static void ClearReadOnlyFlag(string path)
        {
            var info = new FileInfo(path);
            if (info.Exists && info.IsReadOnly)
            {
                info.IsReadOnly = false;
            }
        }

        /// <summary>
        /// Makes target a hard link to source, or a copy of it where a link can't be made. The
        /// target's folders are created and an existing target is replaced.
        /// </summary>
        public static void LinkOrCopy(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            SafeDelete(target);
            bool linked = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? CreateHardLink(target, source, IntPtr.Zero)
                : link(source, target) == 0;
            if (!linked)
            {
                File.Copy(source, target, true);
            }
        }

        /// <summary>
        /// The bytes free to the user on the volume of path; the path need not exist yet.
        /// </summary>
        public static ulong GetDiskFreeSpace(string path)
        {
            string existing = Path.GetFullPath(path);
            while (!Directory.Exists(existing))
            {
                existing = Path.GetDirectoryName(existing);
            }

            string volume = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Path.GetPathRoot(existing) : existing;
            return (ulong)new DriveInfo(volume).AvailableFreeSpace;
        }

        /// <summary>
        /// Copies the files of source over those of target.
        /// </summary>
        /// <param name="recursive">Whether the files of subfolders are copied too.</param>
        /// <param name="onEnumerated">Given the file count and total bytes before the copy starts.</param>
        /// <param name="progress">Given the bytes copied so far.</param>
        /// <returns>True when the copy failed; the failure is logged.</returns>
        public static bool DirectorySync(string source, string target, bool recursive, Action<int, long> onEnumerated, Action<long> progress)
        {
            try
            {
                var files = new DirectoryInfo(source).GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                onEnumerated?.Invoke(files.Length, files.Sum(file => file.Length));

                long copied = 0;
                var buffer = new byte[CopyBlockSize];
                foreach (FileInfo file in files)
                {
                    string targetFile = Path.Combine(target, Path.GetRelativePath(source, file.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                    ClearReadOnlyFlag(targetFile);
                    using (var input = file.OpenRead())
                    using (var output = new FileStream(targetFile, FileMode.Create, FileAccess.Write))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            copied += read;
                            progress?.Invoke(copied);
                        }
                    }

                    File.SetLastWriteTimeUtc(targetFile, file.LastWriteTimeUtc);
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.WriteLine(Severity.Error, "Failed to copy '{0}' to '{1}': {2}", source, target, ex.Message);
                Log.WriteException(ex);
                return true;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

        [DllImport("libc", SetLastError = true)]
        private static extern int link(string oldPath, string newPath);
    }
}
