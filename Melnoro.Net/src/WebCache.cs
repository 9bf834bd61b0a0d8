/*
 * Keeps a process-wide cache of remote files, keyed by URL without regard to case, with each file
 * held in memory or in a local file. QueueFileForDownload creates or reuses an entry. If the entry
 * is not freshly cached, it records the callback and starts at most one WebDownloader request per
 * entry, whose chunks go to WebDownloadProcessor. When the download ends or fails,
 * UpdateCacheState or UpdateCacheStateError sets the entry's state, then takes and runs its
 * callbacks outside the lock. A background thread removes expired entries and their local files
 * every minute. Locking on the dictionary guards both the dictionary and each entry's state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melnoro.Core;

namespace Melnoro.Net
{
	public class WebCache
	{
		/// <summary>
		/// Entries start Queued and become Downloading once a request is issued. They end Cached or
		/// Error, and an Error entry is retried the next time it is queued.
		/// </summary>
		private enum CacheFileState
		{
			Cached,
			Queued,
			Downloading,
			Error,
		}

		private class CachedFileInfoDetailed : ICachedFileInfo
		{
			public string SourceFile;
			public CacheFileState State;
			public DateTime ExpiresOn { get; set; }
			public byte[] Data;
			public String LocalFile;
			/// <summary>
			/// Callbacks waiting for the current download; the list is swapped for a new one under
			/// the lock when the download ends.
			/// </summary>
			public List<Action<CachedFileInfoDetailed>> OnComplete = new List<Action<CachedFileInfoDetailed>>();

			/// <summary>
			/// Running byte total, passed to Progress after each chunk.
			/// </summary>
			private long mWritten = 0;
			private Stream mTargetStream;

			public event Action<long> Progress;
			public void ReportProgress(long totalBytesWritten)
			{
				Progress?.Invoke(totalBytesWritten);
			}

			/// <summary>
			/// Serves memory data when present and otherwise the local file, and throws when the
			/// entry has neither. In the memory case, expectedLength is checked against the data
			/// size and then set to it.
			/// </summary>
			public Stream GetStream(ref long expectedLength, CancellationToken? cancellationToken)
			{
				if (Data == null && string.IsNullOrEmpty(LocalFile) == true)
				{
					Log.WriteLine(Severity.Error, "There previously was an error caching remote file '{0}'.", SourceFile);
					throw new FileNotFoundException("The cached file was not found.", SourceFile);
				}

				if (Data == null)
				{
					Log.WriteLine(Severity.None, "Using cached remote file '{0}' to local file '{1}' (expires on: {2})", SourceFile, LocalFile, ExpiresOn);

					return LocalStorage.Get.OpenRead(LocalFile, cancellationToken, ref expectedLength);
				}

				Log.WriteLine(Severity.None, "Using cached remote file '{0}' to memory (expires on: {1})", SourceFile, ExpiresOn);

				Core.StorageExtensions.VerifyExpectedFileSize(null, SourceFile + " (in memory)", expectedLength, Data.Length);
				expectedLength = Data.Length;
				return new MemoryStream(Data);
			}

			/// <summary>
			/// Called once per downloaded chunk. A non-null chunk is appended to the target, and a
			/// null chunk that is not the failure signal finalizes the entry. The method always
			/// returns true.
			/// </summary>
			public bool WebDownloadProcessor(byte[] sourceData, long totalLength, DateTime? expiry)
			{
				// Null data with a total of -1 and no expiry means the file is missing or its
				// download failed: what was written of it is dropped.
				if (sourceData == null && totalLength < 0 && !expiry.HasValue)
				{
					mTargetStream?.Dispose();
					mTargetStream = null;
					mWritten = 0;
					if (!string.IsNullOrEmpty(LocalFile))
					{
						Pathing.SafeDelete(LocalFile);
					}

					WebCache.UpdateCacheStateError(this, SourceFile);
					return true;
				}

				// Setup the target if needed.
				if (string.IsNullOrEmpty(LocalFile) == true)
				{
					// The target opens on the first call: a MemoryStream when there is no local
					// file, otherwise the file itself.
					if (mTargetStream == null)
					{
						Log.WriteLine(Severity.None, "Caching remote file '{0}' to memory...", SourceFile);
						mTargetStream = new MemoryStream();
					}
				}
				else
				{
					if (mTargetStream == null)
					{
						Log.WriteLine(Severity.None, "Caching remote file '{0}' to '{1}'...", SourceFile, LocalFile);
						// FileMode.Create truncates any earlier copy of the file.
						mTargetStream = File.Open(LocalFile, FileMode.Create, FileAccess.Write);
					}
				}

				// Update the target if needed.
				if (sourceData != null)
				{
					mTargetStream.Write(sourceData, 0, sourceData.Length);
					mWritten += sourceData.Length;
					ReportProgress(mWritten);
				}
				else
				{
					// The end of the download.
					mWritten = 0;
					if (string.IsNullOrEmpty(LocalFile) == true)
					{
						// Copy the internal buffer into an accessible array.
						MemoryStream memTarget = mTargetStream as MemoryStream;
						Data = new byte[memTarget.Length];
						// GetBuffer can be longer than the written data, so only Length bytes are
						// copied.
						Array.Copy(memTarget.GetBuffer(), Data, memTarget.Length);
					}

					// Close the target.
					if (mTargetStream != null)
					{
						mTargetStream.Close();
						mTargetStream.Dispose();
						mTargetStream = null;
					}

					// Without a server expiry, the entry stays valid for one hour.
					DateTime expiresOn = expiry.HasValue ? expiry.Value : DateTime.Now.AddHours(1.0);

					// For a file-backed entry Data stays null, so GetStream reads the local file.
					WebCache.UpdateCacheState(this, SourceFile, Data, expiresOn);
				}

				return true;
			}
		}

		private static Dictionary<string, CachedFileInfoDetailed> mWebFileCache;
		private static BlockingCollection<KeyValuePair<string, long>> mDownloadQueue;

		static WebCache()
		{
			// URLs differing only in case share one entry.
			mWebFileCache = new Dictionary<string, CachedFileInfoDetailed>(StringComparer.InvariantCultureIgnoreCase);
			mDownloadQueue = new BlockingCollection<KeyValuePair<string, long>>();

			Thread scavengerThread = new Thread(ScavengerThread);
			scavengerThread.Name = "Web Cache Scavenger Thread";
			scavengerThread.IsBackground = true;
			scavengerThread.Start();
		}

		/// <summary>
		/// Setting ExpiresOn to now lets the scavenger drop the failed entry on its next pass.
		/// Callbacks run outside the lock, and a callback that queues the same URL again adds
		/// itself to the fresh list.
		/// </summary>
		private static void UpdateCacheStateError(CachedFileInfoDetailed fileInfo, string url)
		{
			List<Action<CachedFileInfoDetailed>> copyOfOnComplete = null;
			lock (mWebFileCache)
			{
				Log.WriteLine(Severity.Error, "Failed to cache the remote file '{0}'.", url);
				fileInfo.State = CacheFileState.Error;
				fileInfo.ExpiresOn = DateTime.Now;
				copyOfOnComplete = fileInfo.OnComplete;
				fileInfo.OnComplete = new List<Action<CachedFileInfoDetailed>>();
			}
			foreach (var caller in copyOfOnComplete)
			{
				caller(fileInfo);
			}
		}

		/// <summary>
		/// Same hand-off as the error path: state and data are set under the lock, and the waiting
		/// callbacks run after it is released.
		/// </summary>
		private static void UpdateCacheState(CachedFileInfoDetailed fileInfo, string url, byte[] data, DateTime expiresOn)
		{
			List<Action<CachedFileInfoDetailed>> copyOfOnComplete = null;
			lock (mWebFileCache)
			{
				fileInfo.State = CacheFileState.Cached;
				fileInfo.Data = data;
				fileInfo.ExpiresOn = expiresOn;
				copyOfOnComplete = fileInfo.OnComplete;
				fileInfo.OnComplete = new List<Action<CachedFileInfoDetailed>>();
			}
			foreach (var caller in copyOfOnComplete)
			{
				caller(fileInfo);
			}
		}

		/// <summary>
		/// Each minute, removes entries that are neither Queued nor Downloading and have passed
		/// their expiry. If deleting an entry's local file throws, the entry stays and is tried
		/// again on the next pass.
		/// </summary>
		private static void ScavengerThread()
		{
			while (true)
			{
				lock (mWebFileCache)
				{
					DateTime now = DateTime.Now;
					List<string> keysToDelete = new List<string>();

					foreach (var kvp in mWebFileCache)
					{
						CachedFileInfoDetailed fileInfo = kvp.Value;

						if (fileInfo.State != CacheFileState.Downloading && fileInfo.State != CacheFileState.Queued && now > fileInfo.ExpiresOn)
						{
							if (string.IsNullOrEmpty(fileInfo.LocalFile) == false)
							{
								try
								{
									if (File.Exists(fileInfo.LocalFile) == true)
									{
										File.Delete(fileInfo.LocalFile);
									}
								}
								catch
								{
									// swallow and move on.
									continue;
								}
							}

							keysToDelete.Add(kvp.Key);
						}
					}
					foreach (var key in keysToDelete)
					{
						mWebFileCache.Remove(key);
					}
				}
				Thread.Sleep(60000);
			}
		}

		/// <summary>
		/// Removes only the dictionary entry, leaving any local file on disk. An entry that is
		/// still downloading is kept and a warning is logged.
		/// </summary>
		public static void Discard(string url)
		{
			lock (mWebFileCache)
			{
				CachedFileInfoDetailed fileInfo = null;
				if (mWebFileCache.TryGetValue(url, out fileInfo) == false)
				{
					return;
				}

				if (fileInfo.State == CacheFileState.Downloading)
				{
					Log.WriteLine(Severity.Warning, "Could not discard the cached data for '{0}', it is still downloading.", url);
					return;
				}

				mWebFileCache.Remove(url);
			}
		}

		/// <summary>
		/// Like Discard for every entry: downloading entries stay, and local files are left on
		/// disk.
		/// </summary>
		public static void Clear()
		{
			lock (mWebFileCache)
			{
				List<string> keysToRemove = new List<string>(mWebFileCache.Keys);
				foreach (string key in keysToRemove)
				{
					CachedFileInfoDetailed fileInfo = null;

					if (mWebFileCache.TryGetValue(key, out fileInfo) == false)
					{
						continue;
					}

					if (fileInfo.State == CacheFileState.Downloading)
					{
						continue;
					}

					mWebFileCache.Remove(key);
				}
			}
		}

		/// <param name="url">A fully qualified URL to the remote file to download.</param>
		/// <param name="fileSize">An exact file size to validate the remote file against. Set to 0 for no validation.</param>
		/// <param name="localFile">An optional file path to cache the contents of the remote file to.</param>
		/// <param name="progress">An optional progress method to call when data has been downloaded.</param>
		/// <param name="onComplete">A required method to call when the download has completed or an error occurs.</param>
		public static void QueueFileForDownload(string url, long fileSize, string localFile, Action<long> progress, Action<ICachedFileInfo> onComplete)
		{
			// A new entry starts Queued with ExpiresOn set to now. Its progress handler is
			// attached only when the entry is created, so later callers' handlers are not added.
			CachedFileInfoDetailed fileInfo = null;
			lock (mWebFileCache)
			{
				if (mWebFileCache.TryGetValue(url, out fileInfo) == false)
				{
					fileInfo = new CachedFileInfoDetailed();
					fileInfo.SourceFile = url;
					fileInfo.State = CacheFileState.Queued;
					if (string.IsNullOrEmpty(localFile) == false)
					{
						string localDirectory = Path.GetDirectoryName(localFile);
						if (Directory.Exists(localDirectory) == false)
						{
							// Creates any missing parent directories as well.
							Directory.CreateDirectory(localDirectory);
						}
						fileInfo.LocalFile = localFile;
					}
					fileInfo.ExpiresOn = DateTime.Now;
					if (progress != null)
					{
						fileInfo.Progress += progress;
					}
					mWebFileCache[url] = fileInfo;
				}

				if (fileInfo.State == CacheFileState.Cached)
				{
					// Requeue this file if the cache has expired, or there are neither contents in memory nor a local file on disk.
					if (DateTime.Now > fileInfo.ExpiresOn || (fileInfo.Data == null && File.Exists(fileInfo.LocalFile) == false))
					{
						fileInfo.State = CacheFileState.Queued;
					}
				}

				if (fileInfo.State == CacheFileState.Error)
				{
					// Retry it!
					fileInfo.State = CacheFileState.Queued;
				}

				if (fileInfo.State != CacheFileState.Cached)
				{
					if (onComplete != null)
					{
						fileInfo.OnComplete.Add(onComplete);
					}

					// Concurrent callers for the same URL share one download, and each callback is
					// run when it ends. The request is queued while the lock is held.
					if (fileInfo.State != CacheFileState.Downloading)
					{
						fileInfo.State = CacheFileState.Downloading;
						WebDownloader.QueueRequest(url, fileSize, fileInfo.WebDownloadProcessor);
					}
					return;
				}
			}

			// Intentionally left outside the lock in case it does something that can change our cached file infos.
			onComplete(fileInfo);
		}
	}
}
