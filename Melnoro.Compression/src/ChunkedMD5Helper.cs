/*
 * Computes one MD5 digest per fixed-size chunk of a file or stream, with an optional callback that
 * receives each digest and its chunk's start offset and can stop the scan. The FileInfo and Stream
 * overloads only pick the length and forward to SerialGetMD5s. SerialGetMD5s feeds the blocks from
 * ProcessRead into a running MD5 and closes a digest whenever chunkSize bytes have been hashed, so
 * chunk edges do not depend on block size. A trailing partial chunk gets its own digest unless the
 * scan was cancelled or stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melnoro.Core;
using Melnoro.Native;

namespace Melnoro.Compression
{
    public static class ChunkedMD5Helper
    {
        public static IReadOnlyList<byte[]> GetMD5s(this FileInfo file, int chunkSize, CancellationToken? cancellationToken, Func<byte[], long, bool> onMD5 = null)
        {
            // FileShare.ReadWrite lets hashing proceed while other handles have the file open for
            // writing; the length used is the FileInfo's.
            using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return stream.GetMD5s(chunkSize, file.Length, cancellationToken, onMD5);
        }

        public static IReadOnlyList<byte[]> GetMD5s(this Stream stream, int chunkSize, CancellationToken? cancellationToken, Func<byte[], long, bool> onMD5 = null)
        {
            return stream.GetMD5s(chunkSize, stream.Length, cancellationToken, onMD5);
        }

        public static IReadOnlyList<byte[]> GetMD5s(this Stream stream, int chunkSize, long length, CancellationToken? cancellationToken, Func<byte[], long, bool> onMD5 = null)
        {
            return stream.SerialGetMD5s(chunkSize, length, cancellationToken, onMD5);
        }

        public static IReadOnlyList<byte[]> SerialGetMD5s(this Stream stream, int chunkSize, long length, CancellationToken? cancellationToken, Func<byte[], long, bool> onMD5 = null)
        {
            var digests = new List<byte[]>();
            MD5 current = new MD5();
            // Counts the bytes already hashed into current; it never exceeds chunkSize.
            int currentPosition = 0;

            // Start offset of the chunk whose digest is reported next; it only advances when a
            // callback exists, the only place it is read.
            long md5StreamOffset = 0;
            bool keepProcessing = true;

            stream.ProcessRead(length, data =>
            {
                int dataPosition = 0;
                // Stops within the block too once the callback has said no.
                while (keepProcessing && dataPosition < data.Length)
                {
                    // Takes just enough bytes to finish the current chunk. Example: chunkSize 10,
                    // 4 bytes already hashed, a 20-byte block: 6 bytes close that chunk, the next
                    // 10 close another, and the last 4 start a third.
                    int toRead = Math.Min(chunkSize - currentPosition, data.Length - dataPosition);
                    current.Update(data, dataPosition, toRead);
                    dataPosition += toRead;
                    currentPosition += toRead;
                    if (currentPosition == chunkSize)
                    {
                        var digest = current.GetDigest();
                        digests.Add(digest);
                        if (onMD5 != null)
                        {
                            keepProcessing = onMD5(digest, md5StreamOffset);
                            md5StreamOffset += chunkSize;
                        }
                        // Each finished MD5 object is disposed before a fresh one starts the next
                        // chunk.
                        current.Dispose();
                        current = new MD5();
                        currentPosition = 0;
                    }
                }
                // Hands false back to ProcessRead once the callback has declined.
                return keepProcessing;
            }, cancellationToken);
            // A trailing partial chunk is still reported: 25 bytes with chunkSize 10 yield three
            // digests, the last over 5 bytes, while an empty stream yields none. The comparison
            // with true also covers a null token.
            if (cancellationToken?.IsCancellationRequested != true && currentPosition != 0 && keepProcessing)
            {
                var digest = current.GetDigest();
                digests.Add(digest);
                if (onMD5 != null)
                {
                    keepProcessing = onMD5(digest, md5StreamOffset);
                    md5StreamOffset += chunkSize;
                }
            }
            current.Dispose();
            return digests;
        }
    }
}
