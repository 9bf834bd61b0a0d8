/*
 * Checks that the path is not empty, then returns the free disk space for that path as reported by
 * Pathing.
 */
namespace QuaraDex.Interop
{
    using Melnoro.Core;
    using System;

    static class Native
    {
        internal static UInt64 GetDiskFreeSpace(String path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new ArgumentException(@"The path cannot be empty or null", nameof(path));
            }

            return Pathing.GetDiskFreeSpace(path);
        }
    }
}
