namespace Melnoro.Artifacts.Build.V2
{
    using System.Collections.Generic;

    using Melnoro.Artifacts.Build.Local;


    /// <summary>
    /// An artifact file for uploaded artifacts, current format or V2.
    /// </summary>
    internal class ArtifactFileV2Target : ArtifactFileLocal
    {
        /// <summary>
        /// A list of source file chunks that are associated with this target artifact file.
        /// </summary>
        internal List<KeyValuePair<ArtifactFileV2Source, ArtifactFileV2SourceChunk>> Chunks { get; private set; } = new List<KeyValuePair<ArtifactFileV2Source, ArtifactFileV2SourceChunk>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ArtifactFileV2Target"/> class.
        /// </summary>
        internal ArtifactFileV2Target(IStorageLocation owner, string relativePath, long fileSize, IVerificationToken verificationToken)
            : base(owner, relativePath, fileSize, verificationToken)
        {
            // Targets are the readable data files. Their bytes are held as compressed chunks in
            // ArtifactFileV2Source files, and AddChunk there fills Chunks.
            IsDataFile = true;

            IsSourceFile = false;
        }
    }
}
