/*
 * Loads a v1 artifact. Construction reads Manifest.txt through LooseFileCache and turns each line
 * into an ArtifactFileV1. It then adds placeholder entries for referenced source files that the
 * manifest did not list, and copies everything into the inherited file table. DeployedPaths.txt is
 * read through a Memoize wrapper and split into comma-separated paths. A failure to read either
 * file is logged as a warning and treated as an empty file.
 */
using System;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Melnoro.Core;
using System.IO;

namespace Melnoro.Artifacts.Build.V1
{
    /// <summary>
    /// Melnoro Artifact v1
    /// 
    /// The v1 artifactFile consists of
    /// - [required] /Manifest.txt:       describes each individual file, where to find it (relative artifactFile path), its MD5 digest, its size and its storage type
    /// - [optional] /DeployedPaths.txt:        identifies a set of deployment paths where the artifactFile is intended to be deployed to.
    /// - [optional] /Artifact.zip:             the default zip of all artifact files marked as being stored in a zip.
    /// </summary>
    internal class ArtifactV1 : ArtifactFileDictionary
    {
        #region ArtifactFileDictionary
        /// <summary>
        /// Sizes are rebuilt from the parsed lines on every read of this property, which fetches
        /// the manifest again. They are not the stored file lengths.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, long>> MetaFiles
        {
            get 
            {
                return new KeyValuePair<string, long>[]
                {
                    new KeyValuePair<string, long>(ManifestFileName, ComputeSizeFromLines(GetManifestLines())),
                    new KeyValuePair<string, long>(DeployedPathFileName, ComputeSizeFromLines(DeployedPaths)),
                };
            }
        }
        private static long ComputeSizeFromLines(IEnumerable<string> lines)
        {
            if(lines == null)
            {
                return 0;
            }
            // Manifest.txt representation
            string manifestText = string.Join("\n", lines);
            return Encoding.UTF8.GetBytes(manifestText).Length;
        }

        public override IEnumerable<string> DeployedPaths { get { return mMemoizedDeployedPaths.Value; } }
        /// <summary>
        /// Wraps GetDeployedPaths. Both constructors create it before ReadManifest runs.
        /// </summary>
        private readonly Memoize<string[]> mMemoizedDeployedPaths;
        #endregion

        private const string DeployedPathFileName = "DeployedPaths.txt";

        internal const string ArtifactFileName = "Artifact.zip";

        internal ArtifactFileZipCache ZipCache { get; private set; } = new ArtifactFileZipCache();

        #region MANIFEST_PARSING
        internal const string ManifestFileName = "Manifest.txt";

        /// <summary>
        /// ExplicitCapture keeps only the named groups. CultureInvariant keeps case-insensitive
        /// matching independent of the current culture.
        /// </summary>
        private static readonly RegexOptions defaultFlags = RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant;

        /// <summary>
        /// An older line is a 32-hex-digit digest, whitespace, a decimal size, whitespace, then a
        /// path that starts with a non-space character and may contain spaces after that.
        /// </summary>
        private static readonly Regex manifestLineV1 = new Regex
        (
          @"^(?<digest>[0-9a-fA-F]{32})\s+"
        + @"(?<size>[0-9]+)\s+"
        + @"(?<path>[^ ].*)$",
          defaultFlags
        );
        /// <summary>
        /// A newer line adds one storage-type character between size and path. The allowed
        /// characters are built from the AsString of every enum value.
        /// </summary>
        private static readonly Regex manifestLineV2 = new Regex
        (
            @"^(?<digest>[0-9a-fA-F]{32})\s+"
        + @"(?<size>[0-9]+)\s+"
        + @"(?<storagetype>[" + GetArtifactFileStorageTypeIDs() + @"])\s+"
        + @"(?<path>[^ ].*)$",
          defaultFlags
        );

        private delegate ArtifactFileV1 FromManifestParser(IStorageLocation artifact, string manifestEntry);
        /// <summary>
        /// Order matters. A newer line also matches the older pattern, with the type character read
        /// as the start of the path, so the newer parser must run first.
        /// </summary>
        private static readonly FromManifestParser[] fromManifestParsers = new FromManifestParser[]
        {
            FromManifestV2,
            FromManifestV1
        };

        private static string GetArtifactFileStorageTypeIDs()
        {
            string allowedTypes = string.Empty;
            foreach(ArtifactFileStorageType type in System.Enum.GetValues(typeof(ArtifactFileStorageType)))
            {
                allowedTypes += type.AsString();
            }
            return allowedTypes;
        }
        /// <summary>
        /// Returns null when no format matches. ReadManifest drops such lines without reporting
        /// them.
        /// </summary>
        private static ArtifactFileV1 FromManifest(IStorageLocation owner, string manifestEntry)
        {
            foreach(FromManifestParser parser in fromManifestParsers)
            {
                ArtifactFileV1 file = parser(owner, manifestEntry);
                if(file != null)
                {
                    return file;
                }
            }
            return null;
        }
        private static ArtifactFileV1 FromManifestV2(IStorageLocation owner, string manifestEntry)
        {
            Match matchResult = manifestLineV2.Match(manifestEntry);
            if(!matchResult.Success)
            {
                return null;
            }

            string path = matchResult.Groups["path"].Value;
            // The size group has no length limit, so a run of digits too large for a long throws
            // OverflowException out of the constructor.
            long size = long.Parse(matchResult.Groups["size"].Value);
            VerificationTokenMD5 md5 = new VerificationTokenMD5(matchResult.Groups["digest"].Value);

            string storageStr = matchResult.Groups["storagetype"].Value;
            ArtifactFileStorageType? storageType = EnumHelper.Parse<ArtifactFileStorageType>(storageStr);
            if(!storageType.HasValue)
            {
                // An unparsable type character throws instead of falling back to the older format.
                throw new Exception("The storage type of \"" + storageStr + "\" is invalid! Expected one of [D]efaultZip, [U]ncompressed, [Z]ip, or [S]ource.");
            }
            return ArtifactFileV1.Create(storageType.Value, owner, path, size, md5);
        }
        private static ArtifactFileV1 FromManifestV1(IStorageLocation owner, string manifestEntry)
        {
            Match matchResult = manifestLineV1.Match(manifestEntry);
            if(!matchResult.Success)
            {
                return null;
            }

            string path = matchResult.Groups["path"].Value;
            long size = long.Parse(matchResult.Groups["size"].Value);
            VerificationTokenMD5 md5 = new VerificationTokenMD5(matchResult.Groups["digest"].Value);

            // Older lines have no type field. Each one becomes DefaultZip when Artifact.zip exists
            // at the owner and Uncompressed otherwise, and this check runs once per line.
            ArtifactFileStorageType storageType = StorageLocationVirtualization.Exists(owner, ArtifactFileName) ? ArtifactFileStorageType.DefaultZip : ArtifactFileStorageType.Uncompressed;

            return ArtifactFileV1.Create(storageType, owner, path, size, md5);
        }
        #endregion

        #region INITIALIZATION
        /// <summary>
        /// Because the manifest is parsed here, a bad storage type or an oversized number fails
        /// construction. Read errors do not, since GetManifestLines catches them.
        /// </summary>
        internal ArtifactV1(IStorage location, string rootPath) : base(location, rootPath)
        {
            mMemoizedDeployedPaths = new Memoize<string[]>(GetDeployedPaths);
            ReadManifest();
        }

        internal ArtifactV1(IStorage location, string artifactName, string rootPath) : base(location, artifactName, rootPath)
        {
            mMemoizedDeployedPaths = new Memoize<string[]>(GetDeployedPaths);
            ReadManifest();
        }

        private string[] GetDeployedPaths()
        {
            try
            {
                string[] lines = LooseFileCache.GetLooseFile(this, DeployedPathFileName, ((System.IO.Stream stream) =>
                {
                    // A null stream means the file is absent, which counts as having no deployment
                    // paths.
                    if(stream == null)
                    {
                        return new string[0];
                    }
                    return stream.ReadAllLines();
                }));
                if(lines == null || lines.Length == 0)
                {
                    return new string[0];
                }
                // A line may hold several paths separated by ',' and all of them are flattened
                // into one array.
                return lines.SelectMany(line => AntPaths.Split(line, ',')).ToArray();
            }
            catch(Exception e)
            {
                // The error is logged and an empty list returned, so a broken DeployedPaths.txt
                // never fails the artifact.
                Log.WriteLine(Severity.Warning, "Failed to read from '{0}'", StorageLocationVirtualization.Combine(this, DeployedPathFileName));
                Log.WriteException(e);
                return new string[0];
            }
        }

        /// <summary>
        /// Returns an empty array when the manifest is missing or cannot be read. Both ReadManifest
        /// and MetaFiles call this.
        /// </summary>
        private string[] GetManifestLines()
        {
            try
            {
                return LooseFileCache.GetLooseFile(this, ManifestFileName, ((Stream stream) =>
                {
                    if(stream == null)
                    {
                        return new string[0];
                    }
                    return stream.ReadAllLines();
                }));
            }
            catch(Exception e)
            {
                Log.WriteLine(Severity.Warning, "Failed to read from '{0}'", StorageLocationVirtualization.Combine(this, ManifestFileName));
                Log.WriteException(e);
                return new string[0];
            }
        }

        private void ReadManifest()
        {
            string[] manifestLines = GetManifestLines();

            // An empty manifest file is a valid artifactFile; it means the publication is valid, but had no resources to stage
            if(manifestLines == null || manifestLines.Length == 0)
            {
                return;
            }

            // ToDictionary throws ArgumentException when two valid lines name the same path, even
            // if only the letter case differs.
            Dictionary<string, ArtifactFileV1> probableFiles = manifestLines.Select(line => FromManifest(this, line))
                .Where(entry => entry != null)
                .ToDictionary(file => file.RelativePath, StringComparer.InvariantCultureIgnoreCase);

            // The values are snapshotted with ToList because the loop adds placeholders to
            // probableFiles. Those placeholders are not visited by this loop.
            foreach(ArtifactFileV1 file in probableFiles.Values.ToList())
            {
                // Each file gets the whole parsed set before its SourceFiles is read, so its
                // source list can depend on the other entries.
                file.UpdateSourceFileList(probableFiles);
                foreach(string sourceFile in file.SourceFiles)
                {
                    if(!probableFiles.ContainsKey(sourceFile))
                    {
                        // An unlisted source gets size -1, no verification and Source storage.
                        ArtifactFileV1 sourceData = new ArtifactFileRawV1(this, sourceFile, -1, VerificationTokenNone.Get, false);
                        probableFiles[sourceFile] = sourceData;
                    }
                }
            }

            // The keys are copied into mFiles, which compares case-insensitively like
            // probableFiles.
            foreach(var pair in probableFiles)
            {
                mFiles[pair.Key] = pair.Value;
            }
        }
        #endregion

    }
}
