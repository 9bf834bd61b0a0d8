/*
 * Describes one file inside an artifact (its owning storage location, relative path, size and
 * verification token) and reads its contents through that owner. OpenRead resolves the path
 * against the owner and checks the reported size, and ProcessDataBlocks and CopyTo build on it and
 * dispose the stream afterwards. Equality and ordering both combine the case-insensitive path, the
 * size and the token.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	public class ArtifactFile : IEquatable<ArtifactFile>, IComparable<ArtifactFile>
	{
		/// <summary>
		/// One instance is shared by every ArtifactFile and built with a concurrency limit of 2, so
		/// work queued through GetTaskScheduler is throttled across all files unless a subclass
		/// overrides it.
		/// </summary>
		static readonly LimitedConcurrencyLevelTaskScheduler SharedScheduler = new LimitedConcurrencyLevelTaskScheduler(2);

		public IStorageLocation Owner { get; internal set; }
		public IVerificationToken VerificationToken { get; internal set; }
		public Int64 FileSize { get; internal set; }
		/// <summary>
		/// Kept with this machine's separator, so it combines with local folders and matches the
		/// owner's lookups.
		/// </summary>
		public String RelativePath { get { return mRelativePath; } internal set { mRelativePath = Artifact.NormalizeRelativePath(value); } }
		private String mRelativePath;
		public IReadOnlyList<String> SourceFiles { get; internal set; }
		public Boolean IsDataFile { get; internal set; }
		public Boolean IsSourceFile { get; internal set; }

        public virtual Stream OpenRead(CancellationToken? cancellationToken)
        {
            if (this.Owner == null) throw new NullReferenceException("The owner of the artifact file cannot be null!");
			var fileSize = this.FileSize;
			// FileSize is passed by ref so the virtualization layer can report the size it
			// actually found, and any difference from the recorded size throws instead of
			// returning the stream.
			var stream = StorageLocationVirtualization.OpenRead(this.Owner, this.RelativePath, cancellationToken, ref fileSize);
			if (stream == null)
				throw new FileNotFoundException(String.Format("The artifact file was not found for artifact at \"{0}\"", this.Owner.RootPath), this.RelativePath);
			else if (fileSize != this.FileSize)
				throw new Exception(String.Format("The file size for '{0}' in artifact '{1}' doesn't match. Expected {2}, got {3}.", this.RelativePath, this.Owner.RootPath, this.FileSize, fileSize));
			else
				return stream;
        }

		public virtual void ProcessDataBlocks(Func<Byte[], Boolean> processor, CancellationToken? cancellationToken, int maxBlockSize = 1024 * 1024)
		{
			// Going through OpenRead means the owner and size checks run before any block is read,
			// and the using block disposes the stream even if the processor throws.
			using (var stream = this.OpenRead(cancellationToken))
			{
				stream.ProcessRead(this.FileSize, processor, cancellationToken, maxBlockSize);
			}
		}

		public virtual void CopyTo(String localTargetFile, Action<Int64> progress, CancellationToken? cancellationToken)
		{
			using (var stream = this.OpenRead(cancellationToken))
			{
				stream.CopyTo(localTargetFile, this.FileSize, progress, cancellationToken);
			}
		}

		public virtual void Detach() { }

		public virtual TaskScheduler GetTaskScheduler()
		{
			return ArtifactFile.SharedScheduler;
		}

		public override bool Equals(object other)
		{
			return this.Equals(other as ArtifactFile);
		}

		public override int GetHashCode()
		{
			// Without case, as Equals compares the paths.
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.RelativePath);
		}

		public bool Equals(ArtifactFile other)
		{
			if (this == null && other == null)
				return true;
			if (this == null || other == null)
				return false;
			return String.Compare(this.RelativePath, other.RelativePath, true) == 0 && this.FileSize == other.FileSize && this.VerificationToken.EqualTo(other.VerificationToken);
		}

		public int CompareTo(ArtifactFile other)
		{
			// The weights let the path dominate because 8 outweighs 4 + 2: path -1, size +1 and
			// token +1 give -8 + 4 + 2 = -2, so the path still decides, and size matters only when
			// the paths are equal.
			return
				8 * Math.Sign(String.Compare(this.RelativePath, other.RelativePath, true)) +
				4 * Math.Sign(this.FileSize.CompareTo(other.FileSize)) +
				2 * Math.Sign(this.VerificationToken.CompareTo(other.VerificationToken));
		}
	}
}
