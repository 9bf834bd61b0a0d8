using System.IO;
using System.Threading;
using System;

namespace Melnoro.Net
{
    // represents a file, either on disk or in memory
    public interface ICachedFileInfo
    {
        DateTime ExpiresOn { get; }

        /// <summary>
        /// Gets a stream from this file. It takes expectedLength by ref, so callers must pass a
        /// variable.
        /// </summary>
        Stream GetStream (ref long expectedLength, CancellationToken? cancellationToken);
    }
}
