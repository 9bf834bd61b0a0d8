namespace Melnoro.Artifacts.Build.V2
{
    using System.Collections.Generic;
    using System.IO;

    using Newtonsoft.Json;

    using Melnoro.Artifacts.Build.Local;
    using Melnoro.Compression;


    /// <summary>
    /// Describes a chunk within an artifact uploader source file.
    /// </summary>
    internal class ArtifactFileV2SourceChunk
    {
        /// <summary>
        /// The artifact target with which this source chunk is associated. One target can have many chunks which
        /// span the source files.
        /// </summary>
        [JsonIgnore]
        internal ArtifactFileV2Target Target { get; set; }

        /// <summary>
        /// The compression scheme.
        /// </summary>
        [JsonProperty, JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        internal CompressionAlgorithm Algorithm { get; set; }

        /// <summary>
        /// The source offset of this chunk, since this can also be broken out into multiple source files.
        /// </summary>
        [JsonProperty]
        internal long SourceOffset { get; set; }

        /// <summary>
        /// The compressed size of this chunk.
        /// </summary>
        [JsonProperty]
        internal long CompressedSize { get; set; }

        /// <summary>
        /// The target chunk offset (in uncompressed data) of this chunk.
        /// </summary>
        [JsonProperty]
        internal long TargetOffset { get; set; }

        /// <summary>
        /// The uncompressed chunk size of this chunk.
        /// </summary>
        [JsonProperty]
        internal long UncompressedSize { get; set; }
    }

    /// <summary>
    /// An artifact file for uploaded artifacts, current format or V2.
    /// </summary>
    internal class ArtifactFileV2Source : ArtifactFileLocal
    {
        /// <summary>
        /// The source file chunks.
        /// </summary>
        [JsonProperty(PropertyName = "SourceChunks")]
        private List<ArtifactFileV2SourceChunk> mSourceChunks = new List<ArtifactFileV2SourceChunk>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ArtifactFileV2Source"/> class.
        /// </summary>
        internal ArtifactFileV2Source(IStorageLocation owner, string relativePath, long fileSize, IVerificationToken verificationToken)
            : base(owner, relativePath, fileSize, verificationToken)
        {
            IsDataFile = false;

            IsSourceFile = true;
        }

        /// <summary>
        /// Gets the compressed chunks for this artifact file.
        /// </summary>
        internal IReadOnlyList<ArtifactFileV2SourceChunk> CompressedChunks
        {
            // This is the live list, not a copy. Target is excluded from JSON, so chunks read back
            // from JSON have a null Target.
            get { return mSourceChunks; }
        }

        /// <summary>
        /// Add a new chunk to the list of compressed chunks.
        /// </summary>
        internal void AddChunk(ArtifactFileV2SourceChunk chunk)
        {
            // Unlike the overload below, this leaves FileSize and the target's Chunks unchanged
            // and writes no data.
            mSourceChunks.Add(chunk);
        }

        /// <summary>
        /// Add a new chunk to the list of compressed chunks.
        /// </summary>
        internal void AddChunk(ArtifactFileV2Target targetArtifactFile, long targetOffset, long uncompressedSize, CompressionAlgorithm algorithm, byte[] compressedData, Stream sourceStream)
        {
            var chunk = new ArtifactFileV2SourceChunk();
            chunk.Algorithm = algorithm;
            chunk.Target = targetArtifactFile;
            chunk.TargetOffset = targetOffset;
            chunk.UncompressedSize = uncompressedSize;
            chunk.CompressedSize = compressedData.Length;
            // Chunks are laid end to end. For example, compressed sizes of 100 and then 50 give
            // offsets 0 and 100 and a FileSize of 150. The offsets are right only if sourceStream
            // is positioned at FileSize.
            chunk.SourceOffset = FileSize;

            mSourceChunks.Add(chunk);

            // Registering on both sides lets a target find its chunks across several source files.
            targetArtifactFile.Chunks.Add(new KeyValuePair<ArtifactFileV2Source, ArtifactFileV2SourceChunk>(this, chunk));

            // FileSize and both lists are updated before the write, so a failing write still
            // leaves the chunk recorded.
            FileSize += compressedData.Length;
            
            sourceStream.Write(compressedData, 0, compressedData.Length);

            sourceStream.Flush();
        }

        /// <summary>
        /// Compute the index of the source artifact file chunk.
        /// </summary>
        internal int IndexOf(ArtifactFileV2SourceChunk chunk)
        {
            // The chunk type has no Equals override, so this matches by reference and returns -1
            // for a chunk of another source.
            return mSourceChunks.IndexOf(chunk);
        }

        /// <summary>
        /// Compute the MD5 of the artifact file.
        /// </summary>
        internal void ComputeMD5()
        {
            // The checksum covers only what OpenRead returns, so it should run after the last
            // chunk is written and flushed.
            using (var stream = OpenRead(cancellationToken: null))
            {
                VerificationToken = VerificationTokenMD5.Compute(stream, null);
            }
        }
    }
}
