/*
 * Builds a queue of target artifact files and tracks, for each source file, which targets still
 * depend on it. Consumers pull targets with GetNextFile and report back through UpdateState. If a
 * target needs an update, each of its sources is primed on its owner location, and OnTargetReady
 * fires when priming completes. Otherwise the target is dropped from every source's pending list,
 * and sources left with no pending targets are removed. mSyncLock guards the source map between
 * UpdateState and the prime progress callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Melnoro.Artifacts
{
	internal class SyncArtifactFileQueue
	{
		public event Action<ArtifactFile> OnTargetReady;
		public event Action<ArtifactFile, IEnumerable<ArtifactFile>, long> PrimeProgress;
		private readonly BlockingCollection<ArtifactFile> mQueue = new BlockingCollection<ArtifactFile>();
		private Dictionary<ArtifactFile, List<ArtifactFile>> mSourceToTargetMap = new Dictionary<ArtifactFile, List<ArtifactFile>>();
		private object mSyncLock = new object();

		public SyncArtifactFileQueue(IEnumerable<ArtifactFile> files)
		{
			// Inverts target-to-sources into source-to-targets groups. BytesMetric is the source's
			// own size when positive, otherwise the sum of its targets' sizes; a source of size 0
			// with targets of 10 and 30 bytes scores 40.
			var sourceToTargetOrdered = (from targetFile in files
																	 from source in targetFile.GetSourceArtifactFiles()
																	 select new { Source = source, Target = targetFile })
				.GroupBy(map => map.Source, map => map.Target)
				.Select(group => new
				{
					Source = group.Key,
					BytesMetric = group.Key.FileSize > 0 ? group.Key.FileSize : group.Sum(pair => pair.FileSize),
					Targets = group.Select(pair => pair).ToList()
				}).ToList();

			// Sorts into descending order; Math.Sign reduces the long difference to -1, 0 or 1 for
			// the comparison.
			sourceToTargetOrdered.Sort((a, b) => Math.Sign(b.BytesMetric - a.BytesMetric));

			// A target shared by several sources is queued only once, at the position of its first
			// and largest-scoring source.
			HashSet<ArtifactFile> finished = new HashSet<ArtifactFile>();
			foreach (var entry in sourceToTargetOrdered)
			{
				// make sure that we download the targets in order of decreasing size.
				var targets = entry.Targets;
				targets.Sort((a, b) => Math.Sign(b.FileSize - a.FileSize));

				mSourceToTargetMap.Add(entry.Source, targets);
				foreach (var target in targets)
				{
					if (!finished.Contains(target))
					{
						mQueue.Add(target);
						finished.Add(target);
					}
				}
			}
		}

		public ArtifactFile GetNextFile()
		{
			ArtifactFile artifactFile;
			// TryTake does not wait: it returns null as soon as the queue is empty.
			mQueue.TryTake(out artifactFile);
			return artifactFile;
		}

		[SuppressMessage("Microsoft.Usage", "CA2219:DoNotRaiseExceptionsInExceptionClauses")]
		public void UpdateState(ArtifactFile target, bool requiresUpdate)
		{
			List<ArtifactFile> shouldUpdate = new List<ArtifactFile>();
			lock (mSyncLock)
			{
				foreach (var sourceLocationFile in target.GetSourceArtifactFiles())
				{
					var targets = mSourceToTargetMap[sourceLocationFile];

					// A target needing an update keeps its place in every list. Otherwise it is
					// removed, and a source is collected once nothing else waits on it.
					if (requiresUpdate)
						shouldUpdate.Add(sourceLocationFile);
					else
					{
						targets.Remove(target);

						if (targets.Count == 0)
							shouldUpdate.Add(sourceLocationFile);
					}
				}

				if (!requiresUpdate)
					shouldUpdate.ForEach(sourceArtifactFile => mSourceToTargetMap.Remove(sourceArtifactFile));
			}

			if (requiresUpdate)
			{
				foreach (var source in shouldUpdate)
				{
					// Priming runs outside the lock. For a target with two sources, OnTargetReady
					// fires twice, once per source.
					source.Owner.Prime(source.RelativePath, source.FileSize, totalProgress =>
					{
						List<ArtifactFile> targets = null;
						lock (mSyncLock)
							targets = mSourceToTargetMap[source].ToList();

						PrimeProgress?.Invoke(source, targets, totalProgress);
					}, () => OnTargetReady(target));
				}
			}
		}
	}
}
