using System.Runtime.ConstrainedExecution;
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
    /// ArtifactFileRawV1 is a v1 artifactFile stored as a loose file, either uncompressed data or a source file.
    /// </summary>
    internal class ArtifactFileRawV1 : ArtifactFileV1
    {
        #region ArtifactFile
        public override ArtifactFileStorageType StorageType
        {
            get
            {
                // This mirrors Create: a non-data raw file is Source, so the storage type
                // round-trips.
                if(!IsDataFile)
                {
                    return ArtifactFileStorageType.Source;
                }
                return ArtifactFileStorageType.Uncompressed;
            }
        }
        #endregion

        /// <summary>
        /// isDataFile is true for Uncompressed entries. It is false for Source entries and for
        /// source files that ArtifactV1 adds when the manifest does not list them.
        /// </summary>
        public ArtifactFileRawV1(IStorageLocation owner, string relativePath, long fileSize, IVerificationToken verificationToken, bool isDataFile) : base(owner, relativePath, fileSize, verificationToken)
        {
            IsDataFile = isDataFile;
        }
    }
}
