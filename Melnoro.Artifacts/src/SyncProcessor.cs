/*
 * Makes a local folder match an artifact's files. OnStart counts the files and bytes and builds
 * the queue, whose OnTargetReady event drives OnSourceReady; the caller then takes files from
 * GetNextFile and hands each to Process with its local status. A file not in the artifact is
 * deleted unless the exclude filter keeps it, and a current file is counted done at once. Any
 * other file is counted on mPendingSyncs and then either synced at once or parked until all its
 * sources report ready. Each Add there is matched by a Signal in Sync's finally block,
 * WaitForCompletion waits on the semaphore's handle, and OnComplete reports false if any sync
 * threw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// A processor that makes a local folder match the artifacts: each file that needs it is
	/// synced once its sources are primed, on the file's own task scheduler, and extraneous files
	/// are deleted unless excluded.
	/// </summary>
	internal class SyncProcessor : IArtifactProcessor
	{
		private readonly SyncArtifactFile mSyncFile;
		private readonly ArtifactProgressCallback mProgress;
		/// <summary>
		/// Add in Process and Signal in Sync's finally block pair up for every file that needs a
		/// sync, so a sync that throws still releases its count.
		/// </summary>
		private readonly ReverseSemaphore mPendingSyncs = new ReverseSemaphore(0);
		/// <summary>
		/// Targets still waiting for sources, each with a countdown of how many sources are left;
		/// OnSourceReady removes the entry when the count reaches zero.
		/// </summary>
		private readonly ConcurrentDictionary<ArtifactFile, PendingSync> mWaitingForSources = new ConcurrentDictionary<ArtifactFile, PendingSync>();
		private SyncArtifactFileQueue mQueue;
		private int mFilesTotal;
		private int mFilesProcessed;
		private long mBytesTotal;
		private long mBytesProcessed;
		/// <summary>
		/// Set by any sync that throws and never cleared, so one failure makes OnComplete return
		/// false and every later progress report carry false.
		/// </summary>
		private bool mFailed;

		public SyncProcessor(SyncArtifactFile syncFile, ArtifactProgressCallback progress)
		{
			mSyncFile = syncFile;
			mProgress = progress;
		}

		public Func<ArtifactFile, bool> IncludeFileFilter { get; set; }

		public Func<string, bool> ExtraneousFileExcludeFilter { get; set; }

		public void OnStart(IEnumerable<ArtifactFile> files)
		{
			// Materialized once so the count, the byte sum and the queue all see the same files,
			// even if the sequence is lazy.
			var fileList = files.ToList();
			mFilesTotal = fileList.Count;
			mBytesTotal = fileList.Sum(file => file.FileSize);
			mQueue = new SyncArtifactFileQueue(fileList);
			// Subscribed before any Process call, so no source readiness can be raised before the
			// handler is in place.
			mQueue.OnTargetReady += OnSourceReady;
			ReportProgress();
		}

		public ArtifactFile GetNextFile()
		{
			return mQueue.GetNextFile();
		}

		public bool Process(LocalFileStatus status, ArtifactFile artifactFile, string localTarget, CancellationToken? cancellationToken)
		{
			Log.WriteLine(status, "\"{0}\"", localTarget);
			// Failures to delete are only logged as warnings, and the method still returns true,
			// so one locked extraneous file doesn't stop the sync.
			if (status == LocalFileStatus.NotInArtifact)
			{
				try
				{
					if (ExtraneousFileExcludeFilter == null || !ExtraneousFileExcludeFilter(localTarget))
					{
						Pathing.SafeDelete(localTarget);
						Log.WriteLine(FileOperationResult.Deleted, "\"{0}\"", localTarget);
					}
				}
				catch (Exception ex)
				{
					Log.WriteLine(Severity.Warning, "Failed to delete \"{0}\": {1}", localTarget, ex.Message);
				}

				return true;
			}

			// A file that needs no sync is marked in the queue with false, as Sync does after a
			// sync, and its whole size is counted as processed.
			if (!status.RequiresSync())
			{
				mQueue.UpdateState(artifactFile, false);
				FileDone(artifactFile.FileSize);
				return true;
			}

			// Counted before the sources are primed, so WaitForCompletion can't end before the sync.
			mPendingSyncs.Add();
			// Example: a file with two sources starts with SourcesLeft 2; the first OnSourceReady
			// brings it to 1, and the second brings it to 0 and starts the sync.
			var pending = new PendingSync(localTarget, cancellationToken, artifactFile.GetSourceArtifactFiles().Count());
			if (pending.SourcesLeft == 0)
			{
				StartSync(artifactFile, pending);
				return true;
			}

			// The entry is stored before the queue is told, so any OnTargetReady for this target
			// finds it; OnSourceReady ignores a target that has no entry.
			mWaitingForSources[artifactFile] = pending;
			mQueue.UpdateState(artifactFile, true);
			return true;
		}

		public void WaitForCompletion()
		{
			mPendingSyncs.Handle.WaitOne();
		}

		public bool OnComplete(bool successful, bool clean, string localPath, IEnumerable<Artifact> artifacts)
		{
			ReportProgress();
			return !mFailed;
		}

		/// <summary>
		/// Called once for each source of the target that is primed; the last one starts its sync.
		/// </summary>
		private void OnSourceReady(ArtifactFile target)
		{
			PendingSync pending;
			// Interlocked.Decrement lets sources report on several threads at once; only the call
			// that reaches zero removes the entry and starts the sync, so each entry starts one
			// sync.
			if (mWaitingForSources.TryGetValue(target, out pending) && Interlocked.Decrement(ref pending.SourcesLeft) == 0)
			{
				mWaitingForSources.TryRemove(target, out pending);
				StartSync(target, pending);
			}
		}

		private void StartSync(ArtifactFile file, PendingSync pending)
		{
			// CancellationToken.None means the task always runs once queued; cancellation reaches
			// the sync only through pending.CancellationToken.
			Task.Factory.StartNew(() => Sync(file, pending), CancellationToken.None, TaskCreationOptions.None, file.GetTaskScheduler());
		}

		private void Sync(ArtifactFile file, PendingSync pending)
		{
			// Bytes already added for this file; each callback adds only the difference. Example:
			// callbacks of 100 and then 250 add 100 and 150, and for a 400-byte file the finally
			// block adds the last 150, even if the sync threw.
			long reported = 0;
			try
			{
				mSyncFile(file, pending.LocalTarget, pending.CancellationToken, written =>
				{
					Interlocked.Add(ref mBytesProcessed, written - reported);
					reported = written;
					ReportProgress();
				});
			}
			catch (Exception ex)
			{
				// The sync has logged what failed.
				Log.WriteLine(Severity.Error, "Failed to sync \"{0}\": {1}", pending.LocalTarget, ex.Message);
				mFailed = true;
			}
			finally
			{
				mQueue.UpdateState(file, false);
				FileDone(file.FileSize - reported);
				mPendingSyncs.Signal();
			}
		}

		private void FileDone(long bytesLeft)
		{
			Interlocked.Increment(ref mFilesProcessed);
			Interlocked.Add(ref mBytesProcessed, bytesLeft);
			ReportProgress();
		}

		private void ReportProgress()
		{
			// The counters change on several sync threads, hence the atomic reads; the totals are
			// written only in OnStart.
			mProgress?.Invoke(Volatile.Read(ref mFilesProcessed), mFilesTotal, Interlocked.Read(ref mBytesProcessed), mBytesTotal, !mFailed);
		}

		private class PendingSync
		{
			public readonly string LocalTarget;
			public readonly CancellationToken? CancellationToken;
			/// <summary>
			/// A plain field, because Interlocked.Decrement needs it by reference.
			/// </summary>
			public int SourcesLeft;

			public PendingSync(string localTarget, CancellationToken? cancellationToken, int sourcesLeft)
			{
				LocalTarget = localTarget;
				CancellationToken = cancellationToken;
				SourcesLeft = sourcesLeft;
			}
		}
	}
}
