/*
 * Writes a file as independently compressed 16 MiB chunks behind a CompressedFileMetadata header
 * and reads such files back, either whole or into a stream. Compression runs two long-running
 * tasks. A reader copies each chunk and queues a ParallelCompressor for it. A writer takes them in
 * order, writes a placeholder header, then the chunk data, and rewrites the header with the real
 * algorithms and sizes. The writer finishing, or either task failing, settles mCompletion, which
 * Wait and Completion expose. The static readers parse the header, read chunk bytes in file order
 * and decompress each chunk on its own task.
 */
using Melnoro.Core;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Melnoro.Compression
{
    public class ParallelFileCompressor : IDisposable
    {
        public string TargetFile { get; private set; }
        public FileInfo SourceFile { get; private set; }
        /// <summary>
        /// Bounded to 4: Add blocks the reader while four compressors are queued, which limits how
        /// far reading runs ahead of writing.
        /// </summary>
        BlockingCollection<ParallelCompressor> mPendingCompressions = new BlockingCollection<ParallelCompressor>(4);
        readonly TaskCompletionSource<bool> mCompletion = new TaskCompletionSource<bool>();
        readonly Action<ParallelFileCompressor> mOnComplete;
        readonly CompressedFileMetadata mMetadata;
        /// <summary>
        /// Exactly 2^24 bytes, so a full chunk stored with None has a size whose three low bytes
        /// are 0, which the metadata reader maps back to the chunk size.
        /// </summary>
        const int ChunkSize = 16 * 1024 * 1024; // 16MB

        public ParallelFileCompressor(string sourceFile, string targetFile, Action<ParallelFileCompressor> onComplete = null)
        {
            SourceFile = new FileInfo(sourceFile);
            TargetFile = targetFile;
            mOnComplete = onComplete;
            // The table size and the read length both come from this FileInfo's Length, so the
            // writer takes exactly one compressor per table entry.
            mMetadata = new CompressedFileMetadata(ChunkSize, SourceFile.Length);
            // Work starts in the constructor; if the reader throws, Fail runs, so the exception is
            // not lost.
            Task t = new Task(QueueCompressionTasks, TaskCreationOptions.LongRunning);
            t.ContinueWith(Fail, TaskContinuationOptions.OnlyOnFaulted);
            t.Start();
        }

        /// <summary>
        /// A background task that throws ends the adding, so the other task stops too, and hands
        /// its exception to Wait and Completion instead of leaving them blocked.
        /// </summary>
        void Fail(Task failed)
        {
            // After CompleteAdding, a writer waiting in Take on the empty queue throws and reaches
            // Fail as well, and a further Add by the reader also throws.
            mPendingCompressions.CompleteAdding();
            // TrySetException is used because both tasks may fail and only the first exception is
            // kept; it does nothing if the writer has already set the result.
            mCompletion.TrySetException(failed.Exception.InnerExceptions);
        }

        public void Wait()
        {
            // Task.Wait rethrows a stored exception inside an AggregateException.
            mCompletion.Task.Wait();
        }

        public Task Completion()
        {
            return mCompletion.Task;
        }

        public void Dispose()
        {
            // Nulling the field makes a second Dispose call do nothing.
            if (mPendingCompressions != null)
            {
                mPendingCompressions.Dispose();
                mPendingCompressions = null;
            }
        }

        void QueueCompressionTasks()
        {
            using (var file = SourceFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The writer starts only after the source has opened, so a missing source makes
                // the reader fail before the target file is created.
                Task t = new Task(WriteFileTask, TaskCreationOptions.LongRunning);
                t.ContinueWith(Fail, TaskContinuationOptions.OnlyOnFaulted);
                t.Start();

                file.ProcessBlockRead(SourceFile.Length, data =>
                    {
                        // Copied so each ParallelCompressor owns its input while its tasks run and
                        // can return it as the uncompressed fallback.
                        byte[] newData = new byte[data.Length];
                        Array.Copy(data, newData, data.Length);
                        mPendingCompressions.Add(new ParallelCompressor(newData));
                        return true;
                    }, mMetadata.ChunkSize);
            }
        }

        void WriteFileTask()
        {
            using (var compressedData = File.Open(TargetFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                // The first write reserves room for the header with placeholder entries; every
                // entry is a fixed 4 bytes, so the final header has the same length.
                mMetadata.Write(compressedData);
                for (int i = 0; i < mMetadata.Count; i++)
                {
                    // pull off the front of the queue, this specifies the order/hierarchy the chunks get written in
                    // and also makes sure all tasks are complete before this file is completed.
                    var compressor = mPendingCompressions.Take();
                    // Reading Algorithm blocks until all of this chunk's compressions have
                    // finished.
                    mMetadata[i].Algorithm = compressor.Algorithm;
                    mMetadata[i].CompressedSize = compressor.CompressedData.Length;
                    compressedData.Write(compressor.CompressedData, 0, compressor.CompressedData.Length);
                }
                compressedData.Flush();

                // write back metadata to beginning of file.
                compressedData.Seek(0, SeekOrigin.Begin);
                // The rewrite exactly covers the placeholders, because the header length depends
                // only on the chunk count.
                mMetadata.Write(compressedData);
                compressedData.Flush();
            }
            // The callback runs before completion is signalled, so Wait returns only after it; if
            // it throws, the writer task fails and Fail records that exception.
            mOnComplete?.Invoke(this);
            mCompletion.SetResult(true);
        }

        public static byte[] Decompress(string compressedFile)
        {
            using (var compressedData = File.Open(compressedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var meta = CompressedFileMetadata.Read(compressedData);
                // The whole output is allocated up front, and each task writes its own disjoint
                // slice, so the tasks need no locking.
                byte[] result = new byte[meta.UncompressedSize];
                Task[] tasks = new Task[meta.Count];
                for (int i = 0; i < meta.Count; i++)
                {
                    var chunk = meta[i];
                    // Chunk bytes are read on this thread in file order, because the chunks lie
                    // back to back; only decompression runs in parallel.
                    byte[] buffer = new byte[chunk.CompressedSize];
                    int position = 0;
                    compressedData.ProcessRead(chunk.CompressedSize, data =>
                        {
                            Array.Copy(data, 0, buffer, position, data.Length);
                            position += data.Length;
                            return true;
                        });

                    int index = i; // copy the loop variable so the closure below captures this iteration's index.
                    Task t = new Task(() =>
                        {
                            // Widened to long before multiplying, so index 200 at 16 MiB (about
                            // 3.4 GB) does not overflow int.
                            long offset = meta.ChunkSize;
                            offset *= index;
                            // The last chunk is shorter: 40 MiB of output with 16 MiB chunks
                            // leaves 8 MiB for index 2.
                            long size = Math.Min(meta.ChunkSize, result.Length - offset);
                            if (!Algorithms.Decompress(chunk.Algorithm, buffer, 0, (ulong)buffer.Length, result, (ulong)offset, (ulong)size))
                                throw new InvalidDataException($"Chunk {index} of '{compressedFile}' does not decompress.");
                        }, TaskCreationOptions.LongRunning);
                    tasks[i] = t;
                    t.Start();
                }
                // A chunk that fails to decompress surfaces here inside an AggregateException.
                Task.WaitAll(tasks);
                return result;
            }
        }

        public static void DecompressTo(string compressedFile, Stream target)
        {
            using (var source = File.Open(compressedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var meta = CompressedFileMetadata.Read(source);
                // At most three chunk tasks wait unconsumed, which bounds memory while the loop
                // below writes.
                using (BlockingCollection<Task<byte[]>> tasks = new BlockingCollection<Task<byte[]>>(3))
                {
                    // The producer reads and starts chunks on its own task while this thread
                    // writes finished chunks in order.
                    Task parent = new Task(() =>
                        {
                            for (int i = 0; i < meta.Count; i++)
                            {
                                var chunk = meta[i];
                                byte[] compressedData = new byte[chunk.CompressedSize];
                                int position = 0;
                                source.ProcessRead(chunk.CompressedSize, data =>
                                {
                                    Array.Copy(data, 0, compressedData, position, data.Length);
                                    position += data.Length;
                                    return true;
                                });

                                int index = i; // copy the loop variable so the closure below captures this iteration's index.
                                Task<byte[]> t = new Task<byte[]>(() =>
                                {
                                    long offset = meta.ChunkSize;
                                    offset *= index;
                                    // Computes the slice length as Decompress does, but each chunk
                                    // gets its own buffer because the output goes straight to
                                    // target.
                                    long size = Math.Min(meta.ChunkSize, meta.UncompressedSize - offset);
                                    byte[] decompressedData = new byte[size];
                                    if (!Algorithms.Decompress(chunk.Algorithm, compressedData, 0, (ulong)compressedData.Length, decompressedData, 0, (ulong)size))
                                        throw new InvalidDataException($"Chunk {index} of '{compressedFile}' does not decompress.");
                                    return decompressedData;
                                }, TaskCreationOptions.LongRunning);
                                t.Start();
                                // Added in chunk order, so Take below yields chunks in file order
                                // even when they finish out of order.
                                tasks.Add(t);
                            }
                        }, TaskCreationOptions.LongRunning);
                    // A chunk that can't be read, in a cut file say, reaches the loop below as a
                    // failed task, so Take does not wait for chunks that never come.
                    parent.ContinueWith(failed => tasks.Add(Task.FromException<byte[]>(failed.Exception.InnerException)), TaskContinuationOptions.OnlyOnFaulted);
                    parent.Start();

                    for (int i = 0; i < meta.Count; i++)
                    {
                        var task = tasks.Take();
                        // Result waits for this chunk and rethrows a decompression or read failure
                        // inside an AggregateException, which ends the copy.
                        var decompressedData = task.Result;
                        target.Write(decompressedData, 0, decompressedData.Length);
                    }
                }
            }
        }
    }
}
