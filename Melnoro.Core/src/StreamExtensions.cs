namespace Melnoro.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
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

        /// <summary>
        /// Reads to the end of the stream, handing each block read to processor, until it returns
        /// false.
        /// </summary>
        public static void ProcessRead(this Stream stream, Func<byte[], bool> processor)
        {
            byte[] buffer = new byte[64 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                byte[] block = new byte[read];
                Array.Copy(buffer, block, read);
                if (!processor(block))
                {
                    return;
                }
            }
        }

        public static byte[] ReadAllBytes(this Stream stream)
        {
            return stream.ReadAllBytes(64 * 1024, null, null);
        }

        /// <summary>
        /// Reads to the end of the stream in blocks of blockSize; progress gets the running total.
        /// Throws when the token is cancelled.
        /// </summary>
        public static byte[] ReadAllBytes(this Stream stream, int blockSize, CancellationToken? cancellationToken, Action<long> progress)
        {
            using (var result = new MemoryStream())
            {
                byte[] buffer = new byte[blockSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    result.Write(buffer, 0, read);
                    progress?.Invoke(result.Length);
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// The rest of the stream as text, UTF-8 unless it starts with another byte order mark.
        /// </summary>
        public static string ReadAllText(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        public static string[] ReadAllLines(this Stream stream)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Copies length bytes, or the rest of the stream for a negative length, to a local file,
        /// creating its folder; progress gets the running total. Throws when cancelled.
        /// </summary>
        public static void CopyTo(this Stream stream, string localTargetFile, long length, Action<long> progress, CancellationToken? cancellationToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localTargetFile)));
            using (var target = new FileStream(localTargetFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                long written = 0;
                Func<byte[], bool> write = data =>
                {
                    target.Write(data, 0, data.Length);
                    written += data.Length;
                    progress?.Invoke(written);
                    return cancellationToken?.IsCancellationRequested != true;
                };
                if (length < 0)
                {
                    stream.ProcessRead(write);
                }
                else
                {
                    stream.ProcessRead(length, write, cancellationToken);
                }
            }

            cancellationToken?.ThrowIfCancellationRequested();
        }
    }
}
