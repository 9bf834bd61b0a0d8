/*
 * Reads a compressed JSON manifest that describes an artifact as compressed source files cut into
 * chunks and target files assembled from those chunks, then syncs the targets into a local folder.
 * ReadManifest checks the header and passes the bytes to ReadManifestV1. ReadManifestV1
 * decompresses the JSON, builds the source and target objects and links each chunk to its target.
 * SyncTo creates a SyncState, whose constructor queues sources on verify workers. A source whose
 * chunks don't match the local files is primed, decompressed and handed to writer workers, while
 * FileStatus caches per-region results and streams and ProgressTracker folds verify, download and
 * write bytes into one figure.
 */
using Newtonsoft.Json;
using Melnoro.Compression;
using Melnoro.Core;
using Melnoro.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Melnoro.Artifacts.Build.V2
{
	// Artifact V2
	//
	//   Target:  A target file is the file that will be written to on disk for syncing.
	//   Source:  A source file is one that is downloaded from the artifact and is an operational file.
	//   Chunk:   A chunk is a compressed region from a source file that will be decompressed and put at a location in the target file.
	//
	//   File Headers: The manifest is stored as file: "Manifest.bin" and will look something like the following:
	//     [4 bytes] P H X M                                // Magic bytes indicating that this is a manifest
	//     [4 bytes] Int32                                  // The manifest version
	//     [x bytes] STRING (Zero Terminated)               // The compression algorithm used for the manifest
	//     [4 bytes] Int32                                  // The uncompressed size of the manifest
	//     [.bytes]  Compressed UTF8 encoded Json manifest  // Deploy paths, source files with their chunks, target files with their source references
	//
	internal class ArtifactV2 : ArtifactFileDictionary
	{
		/// <summary>
		/// Size of the region covered by one MD5 in a target's chunked verification token, and the
		/// unit of FileStatus state (16,777,216 bytes). A target offset maps to a region by integer
		/// division, so offset 40,000,000 falls in region 2.
		/// </summary>
		private const int VerificationChunkSize = 16 * 1024 * 1024;
		/// <summary>
		/// Compared byte by byte against the first four bytes of the manifest.
		/// </summary>
		private readonly byte[] ManifestMagic = new byte[] { (byte)'P', (byte)'H', (byte)'X', (byte)'M' };
		/// <summary>
		/// Raw manifest bytes, assigned only after a successful parse. MetaFiles reports its
		/// length, so the manifest shows as 0 bytes when it was missing or failed to read.
		/// </summary>
		private byte[] mManifest = new byte[] { };
		internal const string ManifestFileName = "Manifest.bin";

		public override IEnumerable<KeyValuePair<string, long>> MetaFiles => new[]
		{
			new KeyValuePair<string, long>( ManifestFileName, mManifest.Length )
		};

		/// <summary>
		/// Newtonsoft serializes this private field under the name DeployPaths because of the
		/// attribute.
		/// </summary>
		[JsonProperty( PropertyName = "DeployPaths" )]
		private string[] mDeployedPaths = new string[] { };

		public override IEnumerable<string> DeployedPaths => mDeployedPaths;

		/// <summary>
		/// The cache setting is applied before ReadManifest, which does the first read through this
		/// storage. Neither constructor throws for a bad manifest, because ReadManifest catches
		/// every failure and leaves the artifact with no files.
		/// </summary>
		internal ArtifactV2( IStorage location, string rootPath ) : base( location, rootPath )
		{
			IOLocation.CacheSemantics = CacheSemantics.Medium;
			ReadManifest();
		}

		internal ArtifactV2( IStorage location, string artifactName, string rootPath ) : base( location, artifactName, rootPath )
		{
			IOLocation.CacheSemantics = CacheSemantics.Medium;
			ReadManifest();
		}

		/// <summary>
		/// Layout after the 8 bytes of magic and version: an algorithm name ending in a zero byte,
		/// an Int32 uncompressed size, then the compressed JSON. With a 3-byte name, the terminator
		/// is at 11, the size is at 12..15, and the data starts at 16 (terminatorIndex + 5) and
		/// runs to the end of the array.
		/// </summary>
		private void ReadManifestV1( byte[] bytes )
		{
			var terminatorIndex = -1;

			// The scan starts after the magic and version and stops at the first zero byte.
			for ( var i = 8; ( i < bytes.Length ) && ( terminatorIndex < 0 ); ++i )
			{
				if ( bytes[i] == 0 )
				{
					terminatorIndex = i;
				}
			}

			if ( terminatorIndex < 0 )
			{
				throw new Exception( "Failed to extract the compression algorithm from the manifest." );
			}

			// The name excludes the terminator, so a zero byte right at offset 8 gives an empty
			// name, which the next check rejects.
			var algorithmName = Encoding.UTF8.GetString( bytes, 8, ( terminatorIndex - 8 ) );

			if ( string.IsNullOrEmpty( algorithmName ) )
			{
				throw new Exception( "Failed to extract the compression algorithm from the manifest." );
			}

			// A name with no matching CompressionAlgorithm gives no value and is rejected below.
			var algorithm = algorithmName.Parse<CompressionAlgorithm>();

			if ( !algorithm.HasValue )
			{
				throw new Exception( string.Format( "Unsupported compression algorithm: '{0}'", algorithmName ) );
			}

			// The output buffer is sized exactly to the stored uncompressed size.
			var uncompressedSize = BitConverter.ToInt32( bytes, ( terminatorIndex + 1 ) );
			var uncompressedBytes = new byte[uncompressedSize];

			if ( !Algorithms.Decompress( algorithm.Value, bytes, (ulong)( terminatorIndex + 5 ), (ulong)( bytes.Length - terminatorIndex - 5 ), uncompressedBytes, 0, (ulong)uncompressedSize ) )
			{
				throw new Exception( "Failed to decompress the manifest." );
			}

			var decompressedManifest = Encoding.UTF8.GetString( uncompressedBytes );
			var root = JsonConvert.DeserializeObject<JsonRoot>( decompressedManifest );

			mDeployedPaths = root.DeployedPaths.ToArray();

			// Keeps the sources in manifest order because target references address sources by
			// their position in this list. mFiles is keyed by path and does not keep that order.
			var manifestSources = new List<ArtifactFileV2Source>();

			foreach ( var sourceFile in root.SourceFiles )
			{
				var source = new ArtifactFileV2Source( this, sourceFile.RelativePath, sourceFile.FileSize, new VerificationTokenMD5( sourceFile.MD5 ) );

				foreach ( var chunk in sourceFile.Chunks )
				{
					source.AddChunk( chunk );
				}

				manifestSources.Add( source );
				// A later source with the same path replaces the earlier one in mFiles, but both
				// stay in manifestSources, so index references still resolve.
				mFiles[source.RelativePath] = source;
			}

			foreach ( var targetFile in root.TargetFiles )
			{
				// The target's MD5Chunks string becomes a token holding one MD5 per verification
				// region.
				var target = new ArtifactFileV2Target( this, targetFile.RelativePath, targetFile.FileSize, new VerificationTokenChunkedMD5( targetFile.MD5Chunks ) );

				foreach ( var reference in targetFile.SourceReferences )
				{
					// An index that is out of range throws. ReadManifest then catches it and
					// empties the whole artifact instead of keeping a partial one.
					var source = manifestSources[reference.SourceIndex];

					foreach ( var chunkIndex in reference.ChunkIndices )
					{
						var chunk = source.CompressedChunks[chunkIndex];

						// A chunk has a single Target, so if two targets reference the same chunk,
						// the later one wins.
						chunk.Target = target;
						target.Chunks.Add( new KeyValuePair<ArtifactFileV2Source, ArtifactFileV2SourceChunk>( source, chunk ) );
					}
				}

				// The references are grouped by source; the sync looks chunks up by their region, so
				// they are put back in target order.
				target.Chunks.Sort( ( a, b ) => a.Value.TargetOffset.CompareTo( b.Value.TargetOffset ) );

				mFiles[target.RelativePath] = target;
			}
		}

		/// <summary>
		/// A missing manifest is only logged and leaves the artifact empty. Any other failure is
		/// logged, and the files and deploy paths are cleared so no half-read state remains.
		/// </summary>
		private void ReadManifest()
		{
			try
			{
				if ( !StorageLocationVirtualization.Exists( this, ManifestFileName ) )
				{
					Log.WriteLine( Severity.Error, "No manifest was found at: '{0}'", StorageLocationVirtualization.Combine( this, ManifestFileName ) );
					return;
				}

				var fileSize = -1L;
				var bytes = StorageLocationVirtualization.OpenRead( this, ManifestFileName, null, ref fileSize ).ReadAllBytes();

				// Anything shorter than 10 bytes is rejected before the magic and version are
				// read, so those reads at offsets 0..7 cannot run past the end.
				if ( bytes.Length < 10 )
				{
					throw new Exception( string.Format( "Not enough data in the manifest. Only {0} bytes were present.", bytes.Length ) );
				}

				for ( var i = 0; i < ManifestMagic.Length; ++i )
				{
					if ( ManifestMagic[i] != bytes[i] )
					{
						throw new Exception( "The manifest is not valid." );
					}
				}

				// The Int32 at offset 4 selects the parser, and only version 1 is accepted.
				var format = BitConverter.ToInt32( bytes, 4 );

				if ( format == 1 )
				{
					ReadManifestV1( bytes );
				}
				else
				{
					throw new Exception( string.Format( "Unsupported manifest version: {0}", format ) );
				}

				mManifest = bytes;
			}
			catch ( Exception ex )
			{
				Log.WriteLine( Severity.Error, "Failed to read the manifest from '{0}'.", StorageLocationVirtualization.Combine( this, ManifestFileName ) );
				Log.WriteException( ex );

				mFiles.Clear();
				mDeployedPaths = new string[] { };
			}
		}

		/// <summary>
		/// The SyncState constructor queues all the work, Wait blocks until that work is done or
		/// the sync is cancelled, and disposing closes each target's pooled streams. The
		/// deployed-artifact record is then updated with the result of that call.
		/// </summary>
		public override bool SyncTo( string localPath, string findExtraneousFilesPath = null, ArtifactProgressCallback updateProgressCallback = null, CancellationToken? cancellationToken = default(CancellationToken?), Func<ArtifactFile, bool> includeFilter = null, Func<string, bool> extraneousFileExcludeFilter = null )
		{
			using ( var state = new SyncState( this, localPath, updateProgressCallback, cancellationToken, findExtraneousFilesPath, includeFilter, extraneousFileExcludeFilter ) )
			{
				state.Wait();
			}

			return ArtifactState.UpdateDeployedArtifacts( localPath, this );
		}

		/// <summary>
		/// Resolves the target under localPath (the current directory when localPath is empty) and
		/// rejects any path that escapes it. For base C:\sync, "..\x" resolves to C:\x and throws.
		/// The added trailing separator stops C:\sync2\a from passing as being under C:\sync. The
		/// match ignores case. A throw here happens while SyncState builds mTargets, before any
		/// work is queued.
		/// </summary>
		private static FileStatus CreateFileStatus( ArtifactFileV2Target target, string localPath, ProgressTracker progress )
		{
			var basePath = Path.GetFullPath( string.IsNullOrEmpty( localPath ) ? "." : localPath );
			var fullPath = Path.GetFullPath( Path.Combine( basePath, target.RelativePath ) );
			var basePrefix = basePath.EndsWith( Path.DirectorySeparatorChar.ToString() ) || basePath.EndsWith( Path.AltDirectorySeparatorChar.ToString() ) ? basePath : basePath + Path.DirectorySeparatorChar;

			if ( !fullPath.StartsWith( basePrefix, StringComparison.OrdinalIgnoreCase ) )
			{
				throw new InvalidDataException( string.Format( "The target path '{0}' lies outside of '{1}'.", target.RelativePath, basePath ) );
			}

			return new FileStatus( target, fullPath, progress );
		}

		/// <summary>
		/// Shape of the decompressed manifest JSON. FromArtifact builds it from an artifact's
		/// files, giving each source an index in SourceFiles that target references then use.
		/// </summary>
		private class JsonRoot
		{
			public List<JsonSource> SourceFiles = new List<JsonSource>();
			public List<JsonTarget> TargetFiles = new List<JsonTarget>();

			public List<string> DeployedPaths = new List<string>();

			public static JsonRoot FromArtifact( ArtifactV2 source )
			{
				var root = new JsonRoot();
				var fileMap = new Dictionary<ArtifactFileV2Source, int>();
				var sourceFileList = source.Files.OfType<ArtifactFileV2Source>().ToList();

				sourceFileList.Sort();

				// fileMap records each source's position in SourceFiles, the index that JsonTarget
				// references are written with.
				foreach ( var file in sourceFileList )
				{
					var index = root.SourceFiles.Count;

					root.SourceFiles.Add( new JsonSource( file ) );
					fileMap[file] = index;
				}

				var targetFileList = source.Files.OfType<ArtifactFileV2Target>().ToList();

				targetFileList.Sort();

				foreach ( var target in targetFileList )
				{
					root.TargetFiles.Add( JsonTarget.FromArtifactFile( target, fileMap ) );
				}

				root.DeployedPaths.AddRange( source.DeployedPaths );

				return root;
			}
		}

		#region V1 Json

		private class JsonFile
		{
			public JsonFile() { }

			public JsonFile( ArtifactFile source )
			{
				RelativePath = source.RelativePath;
				FileSize = source.FileSize;
			}

			public string RelativePath;
			public long FileSize;
		}

		private class JsonSource : JsonFile
		{
			public JsonSource() { }

			/// <summary>
			/// Chunks are copied in CompressedChunks order, which is the order that chunk indices
			/// in references count against.
			/// </summary>
			public JsonSource( ArtifactFileV2Source source ) : base( source )
			{
				MD5 = source.VerificationToken.ToPrintable();

				Chunks.AddRange( source.CompressedChunks );
			}

			public string MD5;
			public List<ArtifactFileV2SourceChunk> Chunks = new List<ArtifactFileV2SourceChunk>();
		}

		/// <summary>
		/// A SourceIndex into SourceFiles, plus indices into that source's Chunks list.
		/// </summary>
		private class JsonSourceReference
		{
			public int SourceIndex;
			public List<int> ChunkIndices = new List<int>();
		}

		private class JsonTarget : JsonFile
		{
			public JsonTarget() { }

			public JsonTarget( ArtifactFileV2Target source ) : base( source )
			{
				MD5Chunks = source.VerificationToken.ToPrintable();
			}

			public static JsonTarget FromArtifactFile( ArtifactFileV2Target source, IReadOnlyDictionary<ArtifactFileV2Source, int> sourceMap )
			{
				var root = new JsonTarget( source );

				// Chunk indices are grouped under one reference per source, in the order they
				// first appear. Reading sorts target.Chunks back into target order.
				foreach ( var pair in source.Chunks )
				{
					var sourceIndex = sourceMap[pair.Key];
					var chunkIndex = pair.Key.IndexOf( pair.Value );
					var added = false;

					// Linear search for the reference with this source index. For chunks from
					// sources 3, 5, 3 the result is [3: first, third] and [5: second].
					foreach ( var reference in root.SourceReferences )
					{
						if ( reference.SourceIndex == sourceIndex )
						{
							reference.ChunkIndices.Add( chunkIndex );
							added = true;
							break;
						}
					}

					if ( !added )
					{
						var reference = new JsonSourceReference();

						reference.SourceIndex = sourceIndex;
						reference.ChunkIndices.Add( chunkIndex );

						root.SourceReferences.Add( reference );
					}
				}

				return root;
			}

			public string MD5Chunks;
			public List<JsonSourceReference> SourceReferences = new List<JsonSourceReference>();
		}

		#endregion

		#region Sync State

		/// <summary>
		/// Runs one sync. Each source goes through verify, then (when something mismatches) prime
		/// and decompress, then one write per chunk. Every unit of work is counted in
		/// mPendingWorkCount so that Wait can tell when everything has finished.
		/// </summary>
		private class SyncState : IDisposable
		{
			/// <summary>
			/// The worker pools are static, so every SyncState in the process shares them.
			/// </summary>
			private static ThreadedWorkers VerifyThreads = new ThreadedWorkers( 2, "V2 Verify" );
			private static ThreadedWorkers DecompressThreads = new ThreadedWorkers( 2, "V2 Decompress" );
			private static ThreadedWorkers WriterThreads = new ThreadedWorkers( 2, "V2 Writer", 4 );

			/// <summary>
			/// Each Add is matched by one Signal when that unit ends. Wait blocks on its Handle.
			/// </summary>
			readonly ReverseSemaphore mPendingWorkCount = new ReverseSemaphore( 0 );
			/// <summary>
			/// Allows at most six sources to be primed and not yet decompressed. ProcessSource
			/// takes a slot before Prime, and DecompressChunks gives it back after Discard.
			/// </summary>
			readonly Semaphore mAvailableCachedDownloads = new Semaphore( 6, 6 );

			readonly Artifact mArtifact;
			readonly List<ArtifactFile> mSources;
			readonly Dictionary<ArtifactFileV2Target, FileStatus> mTargets;

			readonly string mLocalPath;
			readonly CancellationToken? mCancellationToken;
			readonly ProgressTracker mProgress;
			readonly BlockingCollection<Task> mActiveTasks = new BlockingCollection<Task>();

			readonly Func<string, bool> mExtraneousFileExcludeFilter;

			public SyncState( Artifact artifact, string localPath, ArtifactProgressCallback updateProgressCallback, CancellationToken? cancellationToken, string findExtraneousFilesPath, Func<ArtifactFile, bool> includeFilter, Func<string, bool> extraneousFileExcludeFilter )
			{
				mArtifact = artifact;
				mLocalPath = localPath;
				mCancellationToken = cancellationToken;
				mExtraneousFileExcludeFilter = extraneousFileExcludeFilter;

				// Zero-size files are included so they get truncated, unless includeFilter leaves
				// them out. The list is ordered largest first.
				mSources = mArtifact.Files.Where( file => file.IsSourceFile || ( file.FileSize == 0 && ( ( includeFilter == null ) || includeFilter( file ) ) ) ).OrderByDescending( file => file.FileSize ).ToList();
				// Only these filtered data files get a FileStatus and are written, and the
				// progress total is the sum of their sizes.
				var targets = mArtifact.Files.Where( file => file.IsDataFile ).Where( file => ( includeFilter == null ) || includeFilter( file ) ).OfType<ArtifactFileV2Target>().ToList();
				mProgress = new ProgressTracker( updateProgressCallback, artifact.IOLocation.AccessCostFactor, targets.Sum( file => file.FileSize ), targets.Count );
				mTargets = targets.ToDictionary( file => file, file => CreateFileStatus( file, localPath, mProgress ) );

				ConfigureExtraneousFiles( findExtraneousFilesPath );

				// Scheduling alternates between the source that feeds the most distinct targets
				// and the largest remaining source. With B feeding 5 targets and A being the
				// largest, B goes first and A second. Zero-size data files are not in
				// mostUsefulSources, so they are picked only on the largest-first turns.
				var iterateSources = true;
				var remainingSources = new List<ArtifactFile>( mSources );
				var mostUsefulSources = remainingSources.OfType<ArtifactFileV2Source>().OrderByDescending( file => file.CompressedChunks.Select( chunk => chunk.Target ).Distinct().Count() ).Cast<ArtifactFile>().ToList();

				while ( remainingSources.Count > 0 )
				{
					ArtifactFile selectedSource = null;

					if ( iterateSources && ( mostUsefulSources.Count > 0 ) )
					{
						selectedSource = mostUsefulSources[0];
					}
					else
					{
						selectedSource = remainingSources[0];
					}

					iterateSources = !iterateSources;

					// Removing the pick from both lists keeps any source from being queued twice.
					remainingSources.Remove( selectedSource );
					mostUsefulSources.Remove( selectedSource );

					// The count is raised before the work is queued, so it cannot reach its end
					// state before this unit is counted.
					mPendingWorkCount.Add();
					VerifyThreads.Add( () =>
					{
						ProcessSource( selectedSource );
						mPendingWorkCount.Signal();
					} );
				}
			}

			/// <summary>
			/// Drains mActiveTasks, then blocks until the pending work count signals or the
			/// cancellation token fires, whichever comes first.
			/// </summary>
			public void Wait()
			{
				while ( mActiveTasks.Count > 0 )
				{
					var task = mActiveTasks.Take();

					task.Wait();
				}

				var handles = mCancellationToken.HasValue ? new WaitHandle[] { mPendingWorkCount.Handle, mCancellationToken.Value.WaitHandle } : new WaitHandle[] { mPendingWorkCount.Handle };

				WaitHandle.WaitAny( handles );

				if ( mCancellationToken.HasValue && mCancellationToken.Value.IsCancellationRequested )
				{
					// We don't do progress of 100% if we get cancelled.
				}
				else
				{
					// Mark the sync as completed
					mProgress.Report( -1 );
				}
			}

			/// <summary>
			/// Closes the pooled streams of every target. A FileStatus also disposes itself once
			/// all of its regions match.
			/// </summary>
			public void Dispose()
			{
				foreach ( var pair in mTargets )
				{
					pair.Value.Dispose();
				}
			}

			/// <summary>
			/// Returns the cached state of the region holding the chunk. Otherwise it sizes the
			/// local file to the target size, hashes UncompressedSize bytes at TargetOffset, and
			/// compares the digest with the MD5 of region TargetOffset / 16 MiB. For example,
			/// offset 33,554,432 is region 2. The result is cached. Any exception counts as a
			/// mismatch and is not cached, so the chunk gets rewritten.
			/// </summary>
			private LocalFileStatus GetChunkStatus( ArtifactFileV2SourceChunk chunk )
			{
				var target = chunk.Target;
				var verificationToken = target.VerificationToken as VerificationTokenChunkedMD5;
				FileStatus status = null;

				// Targets left out by includeFilter have no FileStatus. Their chunks count as
				// matched, so they never trigger a download or a write.
				if ( !mTargets.TryGetValue( target, out status ) )
				{
					return LocalFileStatus.Match;
				}

				// First check to see if we've already got the state of the chunk.
				var currentStatus = status.GetState( chunk.TargetOffset );

				if ( currentStatus.HasValue )
				{
					return currentStatus.Value;
				}

				// Lock to preallocate the file handle
				Stream stream = null;

				try
				{
					// We have to lock here to, because if two chunks from the same file are being checked at the same time, the file length could get
					// adjusted while the other thread is writing.
					lock ( target )
					{
						stream = status.AcquireStream();

						// SetLength grows or truncates the file to the target size. Regions past
						// the old length were already marked SizeMismatch by GetInitialState, so
						// they are never hashed.
						if ( stream.Length != target.FileSize )
						{
							stream.SetLength( target.FileSize );
						}
					}

					// We only want to seek, and read the data, because it's highly likely that another chunk has already
					// be checked against the local file, and has already decompressed into the file.
					stream.Position = chunk.TargetOffset;

					byte[] chunkActualMD5 = null;

					using ( var chunkMD5 = new MD5() )
					{
						stream.ProcessRead( chunk.UncompressedSize, ( data ) =>
						{
							chunkMD5.Update( data, 0, data.Length );
							return true;
						}
						, mCancellationToken );

						chunkActualMD5 = chunkMD5.GetDigest();
					}

					var chunkIndex = (int)( chunk.TargetOffset / VerificationChunkSize );
					var chunkExpectedMD5 = verificationToken.MD5s[chunkIndex];
					var matched = chunkActualMD5.SequenceEqual( chunkExpectedMD5 );
					var chunkStatus = matched ? LocalFileStatus.Match : LocalFileStatus.DataMismatch;

					// Cache the result of the chunk data verification
					status.SetState( chunk.TargetOffset, chunkStatus );

					return chunkStatus;
				}
				catch ( Exception ex )
				{
					Log.WriteLine( "Failed to get the chunk state for '{0}' at {1} for {2} bytes", status.LocalFile.FullName, chunk.TargetOffset, chunk.UncompressedSize );
					Log.WriteException( ex );

					return LocalFileStatus.DataMismatch;
				}
				finally
				{
					if ( stream != null )
					{
						status.ReleaseStream( stream );
					}
				}
			}

			/// <summary>
			/// A zero-size data file is just truncated to empty. For a source, each chunk is
			/// checked. The first chunk that doesn't match adds a pending unit, waits for a
			/// download slot, and primes the source, and DecompressChunks is queued once priming
			/// completes. Later mismatching chunks keep going into toUpdate while the download
			/// runs. If every chunk matches, nothing is downloaded.
			/// </summary>
			private void ProcessSource( ArtifactFile sourceFile )
			{
				if ( sourceFile.IsDataFile )
				{
					var target = mTargets[(ArtifactFileV2Target)sourceFile];
					var stream = target.AcquireStream();

					stream.SetLength( 0 );

					target.ReleaseStream( stream );
				}
				else
				{
					var source = sourceFile as ArtifactFileV2Source;
					var toUpdate = new BlockingCollection<ArtifactFileV2SourceChunk>();
					var foundWork = false;
					var lastReported = 0L;
					var syncObject = new object();
					var syncingUncompressedSize = 0L;

					// Iterate over all the compressed chunks in this source and find the ones that need to be synced
					// because they do not match the local state of the target file.
					foreach ( var chunk in source.CompressedChunks )
					{
						var chunkState = GetChunkStatus( chunk );

						if ( chunkState != LocalFileStatus.Match )
						{
							// We have mismatching state for a target chunk - plan to write it.
							lock ( syncObject )
							{
								syncingUncompressedSize += chunk.UncompressedSize;
							}

							toUpdate.Add( chunk );

							if ( !foundWork )
							{
								mPendingWorkCount.Add();

								// Blocks this verify worker while six sources are primed but not
								// yet decompressed.
								mAvailableCachedDownloads.WaitOne();

								// Maps the fraction of the source downloaded onto the bytes being
								// synced. With a 200 MB source, 50 MB primed and 80 MB to sync,
								// endTracking is 20 MB, and only the increase since the last call
								// is added. syncingUncompressedSize can still grow during the
								// download, so the current total is used each time.
								StorageLocationVirtualization.Prime( mArtifact, source.RelativePath, source.FileSize, ( totalWritten ) =>
								{
									var percent = (double)totalWritten;

									percent /= source.FileSize;

									long endTracking;

									lock ( syncObject )
									{
										endTracking = (long)( percent * syncingUncompressedSize );
									}

									mProgress.Add( 0, endTracking - lastReported, 0, false );
									lastReported = endTracking;
								}, () =>
								 {
									 DecompressThreads.Add( () =>
									 {
										 DecompressChunks( source, toUpdate );
									 } );
								 } );
							}

							foundWork = true;
						}
					}

					// Complete working on toUpdate
					if ( foundWork )
					{
						// The null is the end marker that stops DecompressChunks. It is added only
						// after every chunk has been checked.
						toUpdate.Add( null );
					}
				}
			}

			/// <summary>
			/// Reads the whole source into memory, discards the primed copy and frees its slot. It
			/// then takes chunks until the null marker, blocking while ProcessSource is still
			/// checking. Each decompressed chunk goes to a writer with its own pending unit, and
			/// the final Signal matches the Add made in ProcessSource.
			/// </summary>
			private void DecompressChunks( ArtifactFileV2Source source, BlockingCollection<ArtifactFileV2SourceChunk> toUpdate )
			{
				byte[] compressedData = null;

				try
				{
					using ( var sourceStream = source.OpenRead( mCancellationToken ) )
					{
						compressedData = sourceStream.ReadAllBytes();
					}
				}
				catch ( Exception ex )
				{
					// The source's chunks stay unwritten, as for a chunk that fails to decompress,
					// and the slot and the pending count below are still released.
					Log.WriteLine( Severity.Error, "Failed to read '{0}'.", source.RelativePath );
					Log.WriteException( ex );
				}

				// Discard runs before the slot is released, so the semaphore bounds the primed
				// copies.
				StorageLocationVirtualization.Discard( mArtifact, source.RelativePath );

				mAvailableCachedDownloads.Release();

				// Iterate through each chunk we need to decompress and write out.
				while ( true )
				{
					var chunk = toUpdate.Take();

					if ( chunk == null )
					{
						break;
					}

					var target = chunk.Target;
					var status = mTargets[target];

					// Seek in the local file and write out the data
					try
					{
						// Each chunk gets its own buffer, which is handed to the writer task, so
						// concurrent writes share no data.
						var data = new byte[chunk.UncompressedSize];
						var decompressResult = Algorithms.Decompress( chunk.Algorithm, compressedData, (ulong)chunk.SourceOffset, (ulong)chunk.CompressedSize, data, 0, (ulong)chunk.UncompressedSize );

						// We've decompressed the chunk aggressively - which means that we would have already had to read data to get to this point.
						// In most cases we shouldn't fail to decompress data.
						if ( !decompressResult )
						{
							Log.WriteLine( Severity.Error, "Failed to decompress data from '{0}' at {1} for {2} bytes using {3} for '{4}'",
								source.RelativePath, chunk.SourceOffset, chunk.CompressedSize, chunk.Algorithm.ToString(), status.LocalFile.FullName );

							// The chunk keeps its mismatch state, so its region never reaches
							// Match and the file is not counted as completed.
							continue;
						}

						mPendingWorkCount.Add();

						WriterThreads.Add( () =>
						{
							WriteChunk( source, status, chunk, data );

							mPendingWorkCount.Signal();
						} );
					}
					catch ( Exception ex )
					{
						Log.WriteLine( Severity.Error, "Failed to decompress data from '{0}' at {1} for {2} bytes using {3} for '{4}'.",
							source.RelativePath, chunk.SourceOffset, chunk.CompressedSize, chunk.Algorithm.ToString(), status.LocalFile.FullName );

						Log.WriteException( ex );
					}
				}

				mPendingWorkCount.Signal();
			}

			/// <summary>
			/// Borrows a pooled stream, writes the chunk at its target offset and flushes. The
			/// region is marked Match only after the write succeeds, so a failed write leaves it
			/// mismatched.
			/// </summary>
			private void WriteChunk( ArtifactFile source, FileStatus status, ArtifactFileV2SourceChunk chunk, byte[] data )
			{
				var wroteChunk = false;
				Stream stream = null;

				try
				{
					stream = status.AcquireStream();

					stream.Position = chunk.TargetOffset;
					stream.Write( data, 0, (int)chunk.UncompressedSize );
					stream.Flush();
					wroteChunk = true;
				}
				catch ( Exception ex )
				{
					Log.WriteLine( Severity.Error, "Failed to write data from '{0}' at {1} for {2} bytes using {3} to '{4}' at {5} for {6} bytes.",
						source.RelativePath, chunk.SourceOffset, chunk.CompressedSize, chunk.Algorithm.ToString(), status.LocalFile.FullName, chunk.TargetOffset, chunk.UncompressedSize );

					Log.WriteException( ex );
				}
				finally
				{
					if ( stream != null )
					{
						status.ReleaseStream( stream );
					}

					if ( wroteChunk )
					{
						// Mark this chunk as now matched.
						status.SetState( chunk.TargetOffset, LocalFileStatus.Match );
					}
				}
			}

			/// <summary>
			/// Only files reported as NotInArtifact are deleted, and the exclude filter can keep
			/// any of them by returning true. A failed delete is only a warning. The callback
			/// returns true for every status.
			/// </summary>
			private bool ExtraneousFileCallback( LocalFileStatus status, ArtifactFile artifactFile, string localTarget, CancellationToken? cancellationToken )
			{
				// Delete the file if it's not deployed.
				if ( status == LocalFileStatus.NotInArtifact )
				{
					try
					{
						// See if we were asked to exclude this extraneous file from deletion.
						if ( ( mExtraneousFileExcludeFilter == null ) || !mExtraneousFileExcludeFilter( localTarget ) )
						{
							Pathing.SafeDelete( localTarget );
						}
					}
					catch ( Exception ex )
					{
						Log.WriteLine( Severity.Warning, "Failed to delete \"{0}\": {1}", localTarget, ex.Message );
					}
				}

				return true;
			}

			/// <summary>
			/// Runs only when a search path is given. It is called in the constructor after
			/// mTargets is built, so the scan sees only the filtered targets, and it runs alongside
			/// the source work.
			/// </summary>
			private void ConfigureExtraneousFiles( string findExtraneousFilesPath )
			{
				var extraneousFileTask = !string.IsNullOrEmpty( findExtraneousFilesPath ) ? ArtifactSync.FindLocalFilesNotInArtifact( new[] { mArtifact }, mTargets.Keys, mLocalPath, findExtraneousFilesPath, ExtraneousFileCallback, mCancellationToken ) : null;
				var tasks = new List<Task>();

				if ( extraneousFileTask != null )
				{
					mPendingWorkCount.Add();

					// Signal runs before clean.Result is read, so the pending count drops even
					// when the scan task failed.
					var extraneousFileCheckTask = extraneousFileTask.ContinueWith( clean =>
					{
						mPendingWorkCount.Signal();

						return clean.Result;
					} );

					tasks.Add( extraneousFileCheckTask );
				}
			}
		}

		#endregion

		#region File Status

		/// <summary>
		/// Tracks one target file: a nullable state per verification region (null means not yet
		/// checked), a pool of open streams, and counters for unmatched and mismatched regions. The
		/// constructor creates the directory and preloads the states already known from the file's
		/// existence and length.
		/// </summary>
		private class FileStatus : IDisposable
		{
			public readonly LocalFileStatus?[] ChunkStatus;
			private readonly Queue<Stream> mActiveStreams = new Queue<Stream>();
			public readonly int ChunkSize;
			private readonly ArtifactFileV2Target mArtifactFile;
			/// <summary>
			/// Counts regions not yet at Match. Reaching zero logs the file as up to date or
			/// updated and closes the pooled streams.
			/// </summary>
			private int chunksRemaining;

			public FileInfo LocalFile { get; private set; }

			readonly ProgressTracker mProgress;
			private int mMismatchedChunks;

			public FileStatus( ArtifactFileV2Target artifactFile, string localFilePath, ProgressTracker progress )
			{
				mArtifactFile = artifactFile;

				ChunkSize = VerificationChunkSize;
				// Rounds up, so 40,000,000 bytes gives 3 regions and a zero-size file gives none.
				var chunksExpected = (int)( ( artifactFile.FileSize + ChunkSize - 1 ) / ChunkSize );

				chunksRemaining = chunksExpected;
				LocalFile = new FileInfo( localFilePath );
				ChunkStatus = new LocalFileStatus?[chunksExpected];
				mProgress = progress;

				var directoryName = Path.GetDirectoryName( LocalFile.FullName );

				if ( !Directory.Exists( directoryName ) )
				{
					Directory.CreateDirectory( directoryName );
				}

				// Fill up the chunk status array
				GetInitialState();
			}

			public void SetState( long position, LocalFileStatus status )
			{
				var chunkIndex = (int)( position / ChunkSize );

				SetStateAt( chunkIndex, status );
			}

			/// <summary>
			/// A first non-Match state adds the region's bytes as verified and counts a mismatch. A
			/// move to Match from null or a mismatch decrements the remaining count. The region's
			/// size is read from the index-th entry of the target's Chunks, which ReadManifestV1
			/// sorted by target offset.
			/// </summary>
			public void SetStateAt( int index, LocalFileStatus status )
			{
				if ( status != LocalFileStatus.Match )
				{
					if ( ChunkStatus[index] == null )
					{
						mProgress.Add( mArtifactFile.Chunks[index].Value.UncompressedSize, 0, 0, false );

						Interlocked.Increment( ref mMismatchedChunks );
					}
				}
				else if ( status == LocalFileStatus.Match )
				{
					if ( ( ChunkStatus[index] == null ) || ( ChunkStatus[index] != LocalFileStatus.Match ) )
					{
						var fileCompleted = false;

						if ( Interlocked.Decrement( ref chunksRemaining ) == 0 )
						{
							fileCompleted = true;

							if ( mMismatchedChunks == 0 )
							{
								Log.WriteLine( "Up to date: '{0}' for {1} bytes.", LocalFile.FullName, mArtifactFile.FileSize );
							}
							else
							{
								Log.WriteLine( "Updated: '{0}' for {1} bytes.", LocalFile.FullName, mArtifactFile.FileSize );
							}

							Dispose();
						}

						var chunkWriteSize = mArtifactFile.Chunks[index].Value.UncompressedSize;
						// A region that goes straight from unchecked to Match counts as verified,
						// downloaded and written in one step. One that mismatched before already
						// counted its verify bytes and got download bytes from the prime callback,
						// so only the write is added.
						var initialWriteSize = ( ChunkStatus[index] == null ) ? chunkWriteSize : 0;

						mProgress.Add( initialWriteSize, initialWriteSize, chunkWriteSize, fileCompleted );
					}
				}

				ChunkStatus[index] = status;
			}

			public LocalFileStatus? GetState( long position )
			{
				var chunkIndex = (int)( position / ChunkSize );

				return ChunkStatus[chunkIndex];
			}

			/// <summary>
			/// A missing file marks every region Missing. Otherwise the read-only flag is cleared
			/// so the file can be opened for writing, and each region from the local length on is
			/// marked SizeMismatch. For 20,000,000 of 40,000,000 bytes, positions 20,000,000 and
			/// 36,777,216 mark regions 1 and 2, and region 0 stays unchecked.
			/// </summary>
			private void GetInitialState()
			{
				if ( !LocalFile.Exists )
				{
					for ( var i = 0; i < ChunkStatus.Length; ++i )
					{
						SetStateAt( i, LocalFileStatus.Missing );
					}
				}
				else
				{
					var attributes = LocalFile.Attributes;

					if ( attributes.HasFlag( FileAttributes.ReadOnly ) )
					{
						LocalFile.Attributes = attributes & ~FileAttributes.ReadOnly;
					}

					var actualSize = LocalFile.Length;

					for ( var position = actualSize; position < mArtifactFile.FileSize; position += ChunkSize )
					{
						// The local file is not long enough for this chunk, it is clear that the chunk data doesn't match, no need to seek or read.
						SetState( position, LocalFileStatus.SizeMismatch );
					}
				}
			}

			/// <summary>
			/// Reuses a pooled stream when one is free, otherwise opens a new handle with ReadWrite
			/// sharing so several workers can hold the same file. Callers return it through
			/// ReleaseStream.
			/// </summary>
			public Stream AcquireStream()
			{
				lock ( mActiveStreams )
				{
					if ( mActiveStreams.Count > 0 )
					{
						return mActiveStreams.Dequeue();
					}

					return LocalFile.Open( FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite );
				}
			}

			public void ReleaseStream( Stream stream )
			{
				lock ( mActiveStreams )
				{
					mActiveStreams.Enqueue( stream );
				}
			}

			/// <summary>
			/// Disposes only the streams sitting in the pool, not ones currently borrowed.
			/// </summary>
			public void Dispose()
			{
				foreach ( var stream in mActiveStreams )
				{
					stream.Dispose();
				}

				mActiveStreams.Clear();
			}
		}

		#endregion

		#region Progress

		/// <summary>
		/// Weights verify bytes by 5, write bytes by 10 and download bytes by the storage access
		/// cost times 10, then averages them. The callback fires only when the figure crosses a new
		/// 1/10,000 step or a file completes.
		/// </summary>
		private class ProgressTracker
		{
			private readonly ArtifactProgressCallback mUpdateProgressCallback;
			private const int SyncProgressVerifyIndex = 0;
			private const int SyncProgressDownloadIndex = 1;
			private const int SyncProgressWriteIndex = 2;
			private const int SyncProgressVerifyFactor = 5;
			private readonly int SyncProgressDownloadFactor;
			private const int SyncProgressWriteFactor = 10;
			private readonly long mTotalSize;
			private readonly int mTotalFiles;
			private int mCompletedFiles;
			private readonly long[] mTotalSyncedBytes = new long[] { 0, 0, 0 };
			private int mLastReportFactor = -1;
			private readonly int reportFactor = 10000;

			public ProgressTracker( ArtifactProgressCallback updateProgressCallback, int downloadFactor, long totalSize, int totalFiles )
			{
				mUpdateProgressCallback = updateProgressCallback;
				SyncProgressDownloadFactor = downloadFactor * SyncProgressWriteFactor;
				mTotalSize = totalSize;
				mTotalFiles = totalFiles;

				Report( 0 );
			}

			/// <summary>
			/// Buckets the total into ten-thousandths of mTotalSize. For 250,000 of 1,000,000 bytes
			/// the step is 2,500, and a repeat of the last step is suppressed.
			/// </summary>
			private bool ReportProgress( long newTotal )
			{
				var totalFactored = (double)( newTotal * reportFactor );

				totalFactored /= mTotalSize;

				var factor = (int)totalFactored;

				if ( mLastReportFactor == factor )
				{
					return false;
				}

				mLastReportFactor = factor;

				return true;
			}

			public void Add( long verifyToAdd, long downloadToAdd, long writeToAdd, bool fileCompleted )
			{
				// Without a callback nothing is accumulated, including completed files.
				if ( mUpdateProgressCallback == null )
				{
					return;
				}

				lock ( this )
				{
					mTotalSyncedBytes[SyncProgressVerifyIndex] += verifyToAdd;
					mTotalSyncedBytes[SyncProgressDownloadIndex] += downloadToAdd;
					mTotalSyncedBytes[SyncProgressWriteIndex] += writeToAdd;

					// With a download weight of 20, 100 verify, 50 download and 50 write bytes
					// give (500 + 1000 + 500) / 35 = 57 after integer division.
					var factoredTotal = mTotalSyncedBytes[SyncProgressVerifyIndex] * SyncProgressVerifyFactor + mTotalSyncedBytes[SyncProgressDownloadIndex] * SyncProgressDownloadFactor + mTotalSyncedBytes[SyncProgressWriteIndex] * SyncProgressWriteFactor;

					factoredTotal /= ( SyncProgressVerifyFactor + SyncProgressDownloadFactor + SyncProgressWriteFactor );

					if ( factoredTotal < 0 )
					{
						factoredTotal = 0;
					}

					// The total is held below mTotalSize, so only Report(-1) shows full
					// completion.
					if ( factoredTotal > mTotalSize )
					{
						factoredTotal = mTotalSize - 1;
					}

					factoredTotal = Math.Min( factoredTotal, mTotalSize - 1 );

					mCompletedFiles += fileCompleted ? 1 : 0;

					if ( fileCompleted || ReportProgress( factoredTotal ) )
					{
						Report( factoredTotal );
					}
				}
			}

			/// <summary>
			/// A negative total reports the full size, which Wait uses to mark the sync as
			/// completed.
			/// </summary>
			public void Report( long newTotal = -1 )
			{
				mUpdateProgressCallback?.Invoke( mCompletedFiles, mTotalFiles, newTotal < 0 ? mTotalSize : newTotal, mTotalSize, true );
			}
		}

		#endregion
	}
}
