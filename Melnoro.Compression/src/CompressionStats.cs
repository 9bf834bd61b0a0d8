/*
 * Accumulates per-algorithm totals of input bytes, output bytes, incompressible runs and time
 * spent, and logs them at verbose level. AddStat updates one algorithm's totals under a lock on
 * the stats array and logs each algorithm at most about once a minute. ReportAllStats logs every
 * algorithm except None unconditionally.
 */
using System;
using Melnoro.Core;

namespace Melnoro.Compression
{
    public class CompressionStats
    {
        class StatInfo
        {
            public long UncompressedSize;
            public long CompressedSize;
            public int UncompressibleInstances;
            public TimeSpan Duration = TimeSpan.Zero;
            public DateTime LastReport = DateTime.MinValue;
        }
        /// <summary>
        /// Indexed by the enum's integer value; one slot is created for every value in
        /// Algorithms.Compression.
        /// </summary>
        StatInfo[] mStats;

        public CompressionStats()
        {
            mStats = new StatInfo[Algorithms.Compression.Length];
            foreach (var algorithm in Algorithms.Compression)
            {
                mStats[(int)algorithm] = new StatInfo();
            }
        }

        public void AddStat(CompressionAlgorithm algorithm, long uncompressedSize, long compressedSize, TimeSpan timeSpent)
        {
            StatInfo stat = null;
            lock (mStats)
            {
                stat = mStats[(int)algorithm];
                // Equal sizes mean no gain (ParallelCompressor passes the input size on failure);
                // such runs only raise the counter, so byte totals and the ratio cover successful
                // runs only.
                if (uncompressedSize == compressedSize)
                    ++stat.UncompressibleInstances;
                else
                {
                    stat.UncompressedSize += uncompressedSize;
                    stat.CompressedSize += compressedSize;
                }
                stat.Duration += timeSpent;
                ReportStat(algorithm, stat, false);
            }
        }

        private static void ReportStat(CompressionAlgorithm algorithm, StatInfo stat, bool force)
        {
            DateTime now = DateTime.Now;
            // Without force, a report follows only when more than a minute has passed since the
            // last one; LastReport starting at MinValue makes the first call log.
            if (force || now.Subtract(stat.LastReport).TotalMinutes > 1.0)
            {
                double percent = stat.CompressedSize;
                // Ratio is compressed over uncompressed, e.g. 25 over 100 prints 25%; dividing by
                // 1 when nothing succeeded prints 0% instead of NaN.
                percent /= (stat.UncompressedSize == 0 ? 1 : stat.UncompressedSize);
                Log.WriteLine(Severity.Verbose, $"Stats for {algorithm}: Uncompressed={stat.UncompressedSize.ToString("N0")}, Compressed={stat.CompressedSize.ToString("N0")}, Ratio={percent.ToString("P")}, Failed={stat.UncompressibleInstances}, Time={stat.Duration.ToString()}");
                stat.LastReport = now;
            }
        }

        public void ReportAllStats()
        {
            lock (mStats)
            {
                for (int i = 0; i < Algorithms.Compression.Length; i++)
                {
                    if (Algorithms.Compression[i] == CompressionAlgorithm.None)
                        continue;

                    ReportStat(Algorithms.Compression[i], mStats[i], true);
                }
            }
        }
    }
}
