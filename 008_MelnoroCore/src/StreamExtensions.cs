namespace Melnoro.Core
{
    using System;
    using System.IO;
    using System.Threading;

    public static class StreamExtensions
    {
        /// <summary>
        /// Reads length bytes and hands them to processor in blocks of at most maxBlockSize, each
        /// array holding exactly the bytes read. Stops early when processor returns false or the
        /// token is cancelled; throws when the stream ends before length bytes.
        /// </summary>
        public static void ProcessRead(this Stream stream, long length, Func<byte[], bool> processor, CancellationToken? cancellationToken = null, int maxBlockSize = 1024 * 1024)
        {
            byte[] buffer = new byte[(int)Math.Min(maxBlockSize, Math.Max(length, 1))];
            long remaining = length;
            while (remaining > 0 && cancellationToken?.IsCancellationRequested != true)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    throw new EndOfStreamException($"The stream ended {remaining} bytes before the {length} bytes expected.");
                }

                remaining -= read;
                byte[] block = buffer;
                if (read != buffer.Length)
                {
                    block = new byte[read];
                    Array.Copy(buffer, block, read);
                }
                else
                {
                    buffer = new byte[buffer.Length];
                }

                if (!processor(block))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Reads length bytes and hands them to processor in blocks of exactly blockSize bytes,
        /// all but the last. The array is reused between calls. Stops early when processor returns
        /// false; throws when the stream ends before length bytes.
        /// </summary>
        public static void ProcessBlockRead(this Stream stream, long length, Func<byte[], bool> processor, int blockSize)
        {
            byte[] buffer = new byte[blockSize];
            long remaining = length;
            while (remaining > 0)
            {
                int size = (int)Math.Min(blockSize, remaining);
                if (size != buffer.Length)
                {
                    buffer = new byte[size];
                }

                stream.ReadExactly(buffer, 0, size);
                remaining -= size;
                if (!processor(buffer))
                {
                    return;
                }
            }
        }
    }
}
