using System.IO;
using System.Threading;
using System;

namespace Melnoro.Net
{
    // represents a file, either on disk or in memory
    public interface ICachedFileInfo
    {
        /// <summary>
        /// GetStream takes expectedLength by ref, so callers must pass a variable.
        /// </summary>
        DateTime ExpiresOn { get; }

        // get a stream from this file.
        Stream GetStream (ref long expectedLength, CancellationToken? cancellationToken);
    }
}
