namespace Melnoro.Artifacts.Build.V1
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	using Melnoro.Core;


    /// <summary>
    /// An ArtifactFile that is stored in a zipped archive.
    /// </summary>
    internal class ArtifactFileCompressedV1 : ArtifactFileV1
    {
        /// <summary>
        /// A task scheduler for all 'artifact.zip' files. We will use a limited concurrency level task
        /// scheduler to limit the number of tasks that are accessing the same zip archive at the same
        /// time. This is required because the DSR Archive Uploader is using normal opens to load the
        /// 'artifact.zip' archive when there are multiple artifact files, as well. Parallel reads (shares)
        /// are allowed, but writes (the normal open) are not. Without access arbitration, it is possible
        /// that the DSR Archive Uploader will fail with an IO.IOException: the process cannot access the
        /// file.
        /// </summary>
        private static readonly LimitedConcurrencyLevelTaskScheduler DefaultZipScheduler = new LimitedConcurrencyLevelTaskScheduler(1);

        /// <summary>
        /// The storage type.
        /// </summary>
        private bool mIsDefaultZip;

        /// <summary>
        /// The storage type.
        /// </summary>
        public override ArtifactFileStorageType StorageType
        {
            // The same flag also picks the archive name in UpdateSourceFileList and the scheduler
            // in GetTaskScheduler, so the storage type and those choices always agree.
            get { return mIsDefaultZip ? ArtifactFileStorageType.DefaultZip : ArtifactFileStorageType.Zip; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Melnoro.Artifacts.Build.V1.ArtifactFileCompressedV1"/> class.
        /// </summary>
        /// <param name="owner">
        /// The parent storage location.
        /// </param>
        /// <param name="relativePath">
        /// The relative path.
        /// </param>
        /// <param name="fileSize">
        /// The file size.
        /// </param>
        /// <param name="verificationToken">
        /// The verification token.
        /// </param>
        /// <param name="isDefaultZip">
        /// A value indicating whether this ArtifactFile is stored in a default zip file (one zip file per
        /// storage location, instead of a zip file per artifact file.
        /// </param>
        public ArtifactFileCompressedV1(IStorageLocation owner, string relativePath, long fileSize, IVerificationToken verificationToken, bool isDefaultZip)
            : base(owner, relativePath, fileSize, verificationToken)
        {
            mIsDefaultZip = isDefaultZip;

            IsSourceFile = false;
        }

        /// <summary>
        /// Open a stream for reading and return it.
        /// </summary>
        /// <param name="cancellationToken">
        /// The cancellation token which can cause the operation to cancel prematurely.
        /// </param>
        /// <returns>
        /// A <see cref="Stream"/> that can be used to read.
        /// </returns>
        public override Stream OpenRead(CancellationToken? cancellationToken)
        {
			ZipArchive zip = null;
			try
			{
				// Owner must be an ArtifactV1; otherwise the cast yields null and reading ZipCache
				// throws, which the catch logs and rethrows.
				var owner = Owner as ArtifactV1;
				var zipCache = owner.ZipCache;

				// SourceFiles must hold at least one name, so UpdateSourceFileList has to run
				// first; in its sorted order the single archive name comes before any of its
				// parts.
				zip = zipCache.AcquireZipArchive(Owner, Owner[SourceFiles[0]], cancellationToken, mIsDefaultZip);

				// GetEntry returns null when the archive has no entry with this path, and the Open
				// call then throws into the catch below.
				var entry = zip.GetEntry(RelativePath);
				// The wrapper takes over the acquired archive and returns it to the cache only
				// when it is disposed through IDisposable, so callers must dispose the returned
				// stream.
				return new ZipStreamWrapper(entry.Open(), zip, zipCache);
			}
			catch (Exception ex)
			{
				// The plain throw keeps the original stack trace after the failure is logged. An
				// archive already acquired goes back to the cache first.
				if (zip != null)
				{
					(Owner as ArtifactV1).ZipCache.ReleaseZipArchive(zip);
				}

				Log.WriteLine(Severity.Error, "Failed to open the zip entry '{0}' from '{1}'", RelativePath, StorageLocationVirtualization.Combine(Owner, SourceFiles[0]));
				Log.WriteException(ex);
				throw;
			}
        }

        /// <summary>
        /// Update the source file list.
        /// </summary>
        /// <param name="manifestFiles">
        /// The manifest files.
        /// </param>
        /// <remarks>
        /// This is used to handle the case where the zip files are broken into parts. This happens for
        /// some of the larger artifacts for the PS4 where the zip file is around 8GB and so will no longer
        /// fit into memory. Instead, fixed size parts are each compressed and uploaded, and then the
        /// attachments are assembled into one large zip file.
        /// </remarks>
        public override void UpdateSourceFileList(IReadOnlyDictionary<string, ArtifactFileV1> manifestFiles)
        {
            // For example, a file "bin/app.exe" that is not in the default zip is read from
            // "bin/app.exe.zip" or from parts named "bin/app.exe.zip.part_..."; default-zip files
            // all share "Artifact.zip".
            var oneZipName = mIsDefaultZip ? ArtifactV1.ArtifactFileName : RelativePath + ".zip";
            var multipartZipName = oneZipName + ".part_";

            // Matching and ordering ignore case. The exact name is a prefix of every part name, so
            // it sorts first. If nothing matches, SourceFiles is empty and OpenRead fails.
            SourceFiles = manifestFiles.Keys
                .Where(path => path.Equals(oneZipName, StringComparison.InvariantCultureIgnoreCase) || path.StartsWith(multipartZipName, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(path => path, StringComparer.InvariantCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Detach from the artifact file storage.
        /// </summary>
        public override void Detach()
        {
            // The cache belongs to the owning ArtifactV1, so this acts on the cache that OpenRead
            // uses for every file of that owner.
            (Owner as ArtifactV1).ZipCache.Cleanup(true);
        }

        /// <summary>
        /// Get the task scheduler for this artifact file.
        /// </summary>
        /// <returns>
        /// A task scheduler.
        /// </returns>
        public override TaskScheduler GetTaskScheduler()
        {
            // The default-zip scheduler is static with a concurrency of one, so tasks for every
            // default-zip file in the process run one at a time. Per-file zips keep the base
            // scheduler.
            return mIsDefaultZip ? DefaultZipScheduler : base.GetTaskScheduler();
        }
    }

    /// <summary>
    /// A class that can be used to wrap the stream returned from the ZipArchiveEntry.Open() method, so
    /// that the zip archive can be disposed when it goes out of scope.
    /// </summary>
    internal class ZipStreamWrapper : Stream, IDisposable
    {
        /// <summary>
        /// The base stream.
        /// </summary>
        private Stream mBase;

        /// <summary>
        /// The zip archive.
        /// </summary>
        private ZipArchive mZip;

        /// <summary>
        /// The zip file cache.
        /// </summary>
        private ArtifactFileZipCache mCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZipStreamWrapper"/> class.
        /// </summary>
        /// <param name="baseStream">
        /// The base stream.
        /// </param>
        /// <param name="archive">
        /// The zip archive.
        /// </param>
        /// <param name="cache">
        /// The zip file cache.
        /// </param>
        public ZipStreamWrapper(Stream baseStream, ZipArchive archive, ArtifactFileZipCache cache)
        {
            mBase = baseStream;
            mZip = archive;
            mCache = cache;
        }

        /// <inheritdoc />
        public override bool CanRead
        {
            get { return mBase.CanRead; }
        }

        /// <inheritdoc />
        public override bool CanSeek
        {
            get { return mBase.CanSeek; }
        }

        /// <inheritdoc />
        public override bool CanTimeout
        {
            get { return mBase.CanTimeout; }
        }

        /// <inheritdoc />
        public override bool CanWrite
        {
            get { return mBase.CanWrite; }
        }

        /// <inheritdoc />
        public override void Close()
        {
            // Close only closes the entry stream; the archive stays acquired until
            // IDisposable.Dispose runs.
            mBase.Close();
        }

        /// <inheritdoc />
        public override long Length
        {
            get { return mBase.Length; }
        }

        /// <inheritdoc />
        public override long Position
        {
            get { return mBase.Position; }

            set { mBase.Position = value; }
        }

        /// <inheritdoc />
        public override int ReadTimeout
        {
            get { return mBase.ReadTimeout; }

            set { mBase.ReadTimeout = value; }
        }

        /// <inheritdoc />
        public override int WriteTimeout
        {
            get { return mBase.WriteTimeout; }

            set { mBase.WriteTimeout = value; }
        }

        /// <summary>
        /// Dispose the stream and release the zip archive back to the zip file cache.
        /// </summary>
        void IDisposable.Dispose()
        {
            // The entry stream is closed first, so the archive goes back to the cache with no
            // entry still open on it.
            Dispose();

            // Release the zip archive back to the zip file cache.
            mCache.ReleaseZipArchive(mZip);
        }

        /// <inheritdoc />
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mBase.BeginRead(buffer, offset, count, callback, state);
        }

        /// <inheritdoc />
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mBase.BeginWrite(buffer, offset, count, callback, state);
        }

        /// <inheritdoc />
        public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
        {
            // Copying goes straight to the entry stream and does not pass through the overrides in
            // this wrapper.
            return mBase.CopyToAsync(destination, bufferSize, cancellationToken);
        }

        /// <inheritdoc />
        public override int EndRead(IAsyncResult asyncResult)
        {
            return mBase.EndRead(asyncResult);
        }

        /// <inheritdoc />
        public override void EndWrite(IAsyncResult asyncResult)
        {
            mBase.EndWrite(asyncResult);
        }

        /// <inheritdoc />
        public override void Flush()
        {
            mBase.Flush();
        }

        /// <inheritdoc />
        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return mBase.FlushAsync(cancellationToken);
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count)
        {
            return mBase.Read(buffer, offset, count);
        }

        /// <inheritdoc />
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return mBase.ReadAsync(buffer, offset, count, cancellationToken);
        }

        /// <inheritdoc />
        public override int ReadByte()
        {
            return mBase.ReadByte();
        }

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin)
        {
            return mBase.Seek(offset, origin);
        }

        /// <inheritdoc />
        public override void SetLength(long value)
        {
            mBase.SetLength(value);
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            mBase.Write(buffer, offset, count);
        }

        /// <inheritdoc />
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return mBase.WriteAsync(buffer, offset, count, cancellationToken);
        }

        /// <inheritdoc />
        public override void WriteByte(byte value)
        {
            mBase.WriteByte(value);
        }
    }
}
