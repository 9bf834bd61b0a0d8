/*
 * Hands out files to verify, largest first. GetNextFile returns null once the queue is empty
 * instead of waiting.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Melnoro.Artifacts
{
    internal class VerifyArtifactFileQueue
    {
        public VerifyArtifactFileQueue(IEnumerable<ArtifactFile> files)
        {
            List<ArtifactFile> fileList = files.ToList();
            // Comparing b with a sorts in descending order. Math.Sign turns the long difference
            // into the -1, 0 or 1 that the comparer must return.
            fileList.Sort(((a, b) => Math.Sign(b.FileSize - a.FileSize)));

            foreach(ArtifactFile file in fileList)
            {
                mQueue.Add(file);
            }
        }

        public ArtifactFile GetNextFile()
        {
            ArtifactFile file = null;
            mQueue.TryTake(out file);
            return file;
        }

        /// <summary>
        /// BlockingCollection defaults to a first-in, first-out queue, so files come out in the
        /// sorted order.
        /// </summary>
        private BlockingCollection<ArtifactFile> mQueue = new BlockingCollection<ArtifactFile>();
    }
}
