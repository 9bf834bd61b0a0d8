using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System;
using System.Linq;
using Melnoro.Artifacts.Build;
using Melnoro.Artifacts.Build.Local;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
    public interface IStorageLocation 
    {
        Core.IStorage IOLocation { get; }

        string RootPath { get; }
        bool IsValid { get; }
        IEnumerable<ArtifactFile> Files { get; }
        ArtifactFile this[string relativePath] { get; }
    }

    /// <summary>
    /// Pairs an algorithm name with a binary value. Verify reads a stream and also hands back the
    /// token it computed.
    /// </summary>
    public interface IVerificationToken
    {
        string Algorithm { get; }
        bool EqualTo(IVerificationToken other);
        int CompareTo(IVerificationToken other);
        IReadOnlyList<byte> ToBinary();
        bool Verify(Stream stream, out IVerificationToken computed, CancellationToken? cancellationToken = null);
    }
    /// <summary>
    /// A build: named files in a storage (IOLocation) under RootPath, described by a manifest.
    /// </summary>
    public abstract class Artifact : ArtifactName, IStorageLocation
    {
        protected Artifact(IStorage location, string buildPath) : base(buildPath)
        {
            IOLocation = location;
            RootPath = buildPath;
        }

        protected Artifact(IStorage location, string artifactName, string buildPath) : base(artifactName)
        {
            IOLocation = location;
            RootPath = buildPath;
        }

        protected Artifact(string buildPath) : this(Storage.GetLocation(buildPath), buildPath)
        {
        }

        protected Artifact(string artifactName, string buildPath) : this(Storage.GetLocation(buildPath), artifactName, buildPath)
        {
        }

        public IStorage IOLocation { get; }

        public string RootPath { get; }

        public abstract IEnumerable<ArtifactFile> Files { get; }

        public abstract bool IsValid { get; }

        public abstract ArtifactFile this[string relativePath] { get; }

        /// <summary>
        /// Ant patterns of the local paths this build deploys to; local files matching them that
        /// the build lacks are extraneous.
        /// </summary>
        public abstract IEnumerable<string> DeployedPaths { get; }

        /// <summary>
        /// The files that describe the build, such as its manifest, with their sizes.
        /// </summary>
        public abstract IEnumerable<KeyValuePair<string, long>> MetaFiles { get; }

        /// <summary>
        /// Makes the local folder hold this build: each file that is missing or differs is copied
        /// from the artifact, local files under findExtraneousFilesPath that the build deploys to
        /// but lacks are deleted unless excluded, and the build is recorded in the folder's
        /// CurrentArtifact.txt.
        /// </summary>
        /// <returns>Whether every file was synced.</returns>
        public virtual bool SyncTo(string localPath, string findExtraneousFilesPath = null, ArtifactProgressCallback updateProgressCallback = null, CancellationToken? cancellationToken = null, Func<ArtifactFile, bool> includeFilter = null, Func<string, bool> extraneousFileExcludeFilter = null)
        {
            Directory.CreateDirectory(localPath);
            var processor = new SyncProcessor(ArtifactExtensions.SyncLocal, updateProgressCallback)
            {
                IncludeFileFilter = includeFilter,
                ExtraneousFileExcludeFilter = extraneousFileExcludeFilter,
            };

            return processor.CompareLocal(localPath, findExtraneousFilesPath, cancellationToken, this) && ArtifactState.UpdateDeployedArtifacts(localPath, this);
        }

        /// <summary>
        /// Loads the artifact at path, V2 before V1; null when there is none. With no name given,
        /// the name recorded in the folder's CurrentArtifact.txt is used.
        /// </summary>
        public static Artifact LoadFrom(string path, string artifactName = null)
        {
            IStorage location = Storage.GetLocation(path);
            if (location == null)
            {
                return null;
            }

            if (artifactName == null)
            {
                string current = location.ReadAllText(location.Combine(path, ArtifactState.CurrentArtifactFileName));
                artifactName = current?.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
            }

            return ArtifactBuild.LoadFrom(location, path, artifactName);
        }

        /// <summary>
        /// This build's data files as they are deployed in a local folder.
        /// </summary>
        public Artifact GetLocal(string localPath)
        {
            return new DeployedArtifact(this, localPath);
        }

        /// <summary>
        /// The files and bytes of one kind of work on this build: Copy, its source and meta files;
        /// Sync, the source files it downloads; Verify, its data files.
        /// </summary>
        public ArtifactMetrics GetMetrics(ArtifactMetricType type)
        {
            var sizes = type == ArtifactMetricType.Verify ? this.GetDataFiles().Select(file => file.FileSize).ToList() : this.GetSourceFiles().Select(file => file.FileSize).ToList();
            if (type == ArtifactMetricType.Copy)
            {
                sizes.AddRange(MetaFiles.Select(metaFile => metaFile.Value));
            }

            return new ArtifactMetrics { FileCount = sizes.Count, TotalBytes = sizes.Sum() };
        }

        /// <summary>
        /// Relative paths use this machine's separator, whichever a manifest wrote, with no leading
        /// separator.
        /// </summary>
        protected internal static string NormalizeRelativePath(string relativePath)
        {
            return relativePath?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// An artifact's data files in a local folder, with their recorded sizes and tokens.
        /// </summary>
        private sealed class DeployedArtifact : ArtifactFileDictionary
        {
            private readonly Artifact mSource;

            public DeployedArtifact(Artifact source, string localPath) : base(LocalStorage.Get, source.OriginalName, localPath)
            {
                mSource = source;
                foreach (ArtifactFile file in source.GetDataFiles())
                {
                    mFiles[file.RelativePath] = new ArtifactFileLocal(this, file.RelativePath, file.FileSize, file.VerificationToken);
                }
            }

            public override IEnumerable<string> DeployedPaths => mSource.DeployedPaths;

            public override IEnumerable<KeyValuePair<string, long>> MetaFiles => new KeyValuePair<string, long>[0];
        }
    }

    public class ArtifactMetrics
    {
        public int FileCount { get; set; }

        public long TotalBytes { get; set; }
    }
}
