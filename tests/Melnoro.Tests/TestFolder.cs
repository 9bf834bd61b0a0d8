namespace Melnoro.Tests
{
    using System;
    using System.IO;

    /// <summary>
    /// A new empty folder of the test's own under the temporary folder.
    /// </summary>
    internal static class TestFolder
    {
        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "melnoro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
