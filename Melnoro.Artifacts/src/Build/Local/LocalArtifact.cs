/*
 * Treats a plain local directory as an artifact. Every file found under RootPath becomes an entry
 * with its on-disk size and the VerificationTokenNone token. The artifact declares that it deploys
 * to every path and has no meta files. Both constructors resolve storage from the path and reject
 * anything that is not LocalStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnoro.Artifacts.Build.Local
{
    public class LocalArtifact : Artifact
    {
        /// <summary>
        /// The base constructor resolves storage with Storage.GetLocation(rootPath) and takes the
        /// name from the path.
        /// </summary>
        public LocalArtifact(string rootPath): base(rootPath)
        {
            if (IOLocation is Melnoro.Core.LocalStorage) return;
            throw new ArgumentException(
                $"The root path must point to a valid local file system (got '{rootPath}').",
                nameof(rootPath));
        }

        /// <summary>
        /// The same check applies, but the artifact takes artifactNameOverride as its name instead
        /// of the path.
        /// </summary>
        public LocalArtifact(string rootPath, string artifactNameOverride)
            : base(artifactNameOverride, rootPath)
        {
            if (IOLocation is Melnoro.Core.LocalStorage) return;
            throw new ArgumentException(
                $"The root path must point to a valid local file system (got '{rootPath}').",
                nameof(rootPath));
        }

        public override IEnumerable<string> DeployedPaths
        {
            get
            {
                // The "**" pattern matches every path, so any local file absent from this
                // directory counts as extraneous during a sync.
                yield return "**";
            }
        }

        /// <summary>
        /// There is no manifest to check, so the directory is always reported as valid.
        /// </summary>
        public override bool IsValid => true;

        /// <summary>
        /// The directory is enumerated recursively again on each access, and files created or
        /// deleted in between change the result.
        /// </summary>
        public override IEnumerable<ArtifactFile> Files =>
            Directory.EnumerateFiles(RootPath, "*", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .Select(file => new ArtifactFileLocal(this,
                    Core.Pathing.GetRelativePath(RootPath, file.FullName), file.Length,
                    VerificationTokenNone.Get));

        public override ArtifactFile this[string relativePath]
        {
            get
            {
                // The path is normalized first, so "/a\b.txt" becomes "a/b.txt" on a '/' system. A
                // missing file, or any exception such as a bad path, yields null.
                try
                {
                    var name = NormalizeRelativePath(relativePath);
                    var fi = new FileInfo(Path.Combine(RootPath, name));
                    if (fi.Exists) return new ArtifactFileLocal(this, name, fi.Length,
                        VerificationTokenNone.Get);
                }
                catch { /* Ignore all failures */ } 

                return null;
            }
        }

        /// <summary>
        /// With no meta files, Copy metrics count only the source files.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, long>> MetaFiles => new KeyValuePair<string, long>[0];
    }

    /// <summary>
    /// Size and token are stored as given, not read from disk. Each entry is both a data and a
    /// source file and has no source file list.
    /// </summary>
    internal class ArtifactFileLocal : ArtifactFile
    {
        public ArtifactFileLocal(
            IStorageLocation owner, 
            string relativePath,
            long fileSize,
            IVerificationToken verificationToken)
        {
            Owner = owner;
            RelativePath = relativePath;
            FileSize = fileSize;
            VerificationToken = verificationToken;
            SourceFiles = new string[0];
            IsDataFile = true;
            IsSourceFile = true;
        }
    }
}
