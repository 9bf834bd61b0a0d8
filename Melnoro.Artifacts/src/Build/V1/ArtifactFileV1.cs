using System;
using System.Runtime.ConstrainedExecution;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

using Melnoro.Core;
using Melnoro.Compression;
using Melnoro.Artifacts.Build.Local;

namespace Melnoro.Artifacts.Build.V1
{
    /// <summary>
    /// Melnoro Artifact File v1
    /// 
    /// ArtifactFileV1 implements a common form of logic needed to deal with an artifactFile in this style.
    /// </summary>
    internal abstract class ArtifactFileV1 : ArtifactFileLocal
    {
        public ArtifactFileV1(IStorageLocation owner, string relativePath, long fileSize, IVerificationToken verificationToken) : base(owner, relativePath, fileSize, verificationToken) { }

        /// <summary>
        /// In many cases listing off information about adjacent files can be helpful for a file's representation. 
        /// This call is provided for all concrete implementations of ArtifactFile to override and leverage context for the best representation possible.
        /// </summary>
        /// <param name="manifestFiles">The files in this artifactFile's manifest. All decorators of the same artifactFile will have same list.</param>
        public virtual void UpdateSourceFileList(IReadOnlyDictionary<string, ArtifactFileV1> manifestFiles)
        {
        }

        /// <summary>
        /// Uncompressed and Source map to raw files, and DefaultZip and Zip map to compressed
        /// files. Within each pair, the entries differ only by the flag passed.
        /// </summary>
        public static ArtifactFileV1 Create(ArtifactFileStorageType storageType, IStorageLocation owner, string relativePath, long fileSize, IVerificationToken verificationToken)
        {
            switch(storageType)
            {
                case ArtifactFileStorageType.Uncompressed:
                    return new ArtifactFileRawV1(owner, relativePath, fileSize, verificationToken, true);
                case ArtifactFileStorageType.Source:
                    return new ArtifactFileRawV1(owner, relativePath, fileSize, verificationToken, false);
                case ArtifactFileStorageType.DefaultZip:
                    return new ArtifactFileCompressedV1(owner, relativePath, fileSize, verificationToken, true);
                case ArtifactFileStorageType.Zip:
                    return new ArtifactFileCompressedV1(owner, relativePath, fileSize, verificationToken, false);
                default:
                    // Any other enum value throws an ArgumentException.
                    throw new ArgumentException(string.Format("The manifest tag '{0}' was not recognized. Only [D]efaultZip, [S]ource, [U]ncompressed, and [Z]ip are supported.", storageType.ToString()));
            }
        }

        public static ArtifactFileV1 Create(ArtifactFileStorageType storageType, IStorageLocation owner, FileData data)
        {
            // Same mapping, taking path, size and token from the FileData.
            return Create(storageType, owner, data.RelativePath, data.FileSize, data.VerificationToken);
        }

        /// <summary>
        /// The storage type of this file / the files it represents
        /// </summary>
        public abstract ArtifactFileStorageType StorageType { get; }
    }
}
