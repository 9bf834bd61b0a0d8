/*
 * Compresses one buffer with every algorithm except None at once and keeps the smallest result.
 * The constructor starts one task per algorithm on a shared scheduler with limited concurrency.
 * Each task compresses into a scratch buffer, records stats, and yields output only when it saves
 * at least a sixteenth of the input. Reading Algorithm or CompressedData blocks in Wait until all
 * tasks finish and then picks the winner; if none qualifies, the original bytes stay with
 * algorithm None.
 */
using Melnoro.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melnoro.Compression
{
    public class ParallelCompressor
    {
        static readonly LimitedConcurrencyLevelTaskScheduler CompressionTaskScheduler;
        static readonly CompressionStats mStats;
        CompressionAlgorithm mBestAlgorithm;
        byte[] mCompressedData;
        public CompressionAlgorithm Algorithm
        {
            get
            {
                Wait();
                return mBestAlgorithm;
            }
        }
        public byte[] CompressedData
        {
            get
            {
                Wait();
                return mCompressedData;
            }
        }

        public static CompressionStats CompressionStats
        {
            get
            {
                return mStats;
            }
        }

        static ParallelCompressor()
        {
            mStats = new CompressionStats();
            // Leaves two processors free where possible: with 8 processors up to 6 compressions
            // run at once, and never fewer than 1.
            CompressionTaskScheduler = new LimitedConcurrencyLevelTaskScheduler(Math.Max(1, Environment.ProcessorCount - 2));
        }

        public ParallelCompressor(byte[] uncompressedData)
        {
            // Starts as the input itself, so when no task wins, the data comes back uncompressed
            // and mBestAlgorithm keeps its default, None.
            mCompressedData = uncompressedData;
            long uncompressedSize = uncompressedData.Length;
            foreach (var algorithm in Algorithms.Compression)
            {
                if (algorithm == CompressionAlgorithm.None)
                    continue;

                var task = new Task<Tuple<CompressionAlgorithm, byte[]>>(() =>
                    {
                        // 1 MiB of slack above the input size leaves room for output that grows
                        // the data; for a 16 MiB chunk the scratch buffer is 17 MiB.
                        byte[] target = new byte[uncompressedSize + 1048576];
                        DateTime start = DateTime.Now;
                        ulong compressedSize = Algorithms.Compress(algorithm, uncompressedData, 0, (ulong)uncompressedSize, target, 0, (ulong)target.Length);
                        // A failed compression is recorded as output equal to input, which
                        // CompressionStats counts as incompressible.
                        mStats.AddStat(algorithm, uncompressedSize, (long)(compressedSize == 0 ? (ulong)uncompressedSize : compressedSize), DateTime.Now.Subtract(start));
                        // Demands at least a one-sixteenth saving: for 16000 input bytes the
                        // output must be under 16000 - 1000 = 15000 bytes.
                        if (compressedSize == 0 || compressedSize >= (ulong)(uncompressedSize - (uncompressedSize >> 4)))
                            return null;

                        // Copies the result out at its exact size so the oversized scratch buffer
                        // can be dropped.
                        byte[] buffer = new byte[compressedSize];
                        Array.Copy(target, buffer, (long)compressedSize);
                        return new Tuple<CompressionAlgorithm, byte[]>(algorithm, buffer);
                    }, TaskCreationOptions.LongRunning);
                task.Start(CompressionTaskScheduler);
                mCompressors.Add(task);
            }
        }

        /// <summary>
        /// The field initialiser runs before the constructor body, so the list exists when tasks
        /// are added; Wait sets it to null after collecting, so later reads return at once.
        /// </summary>
        List<Task<Tuple<CompressionAlgorithm, byte[]>>> mCompressors = new List<Task<Tuple<CompressionAlgorithm, byte[]>>>();
        void Wait()
        {
            // Locks the static mStats object shared by every instance, so results are collected
            // once even when several threads read the same compressor; Wait calls on different
            // instances also take turns here.
            lock (mStats)
            {
                if (mCompressors == null)
                    return;

                foreach (var task in mCompressors)
                {
                    // Result blocks until the task ends and rethrows a task exception inside an
                    // AggregateException.
                    var result = task.Result;
                    // Strictly smaller wins, so the smallest output is kept and a tie keeps the
                    // earlier algorithm in enum order.
                    if (result != null && result.Item2.Length < mCompressedData.Length)
                    {
                        mBestAlgorithm = result.Item1;
                        mCompressedData = result.Item2;
                    }
                }
                mCompressors = null;
            }
        }
    }
}
