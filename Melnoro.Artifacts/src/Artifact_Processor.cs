/*
 * Declares the types shared by the artifact copy, sync and verify code. These are the progress
 * callback, the local file status and per-file operation result enums, the delegates that process,
 * verify or sync a single file, the metric kinds and the processor interface. The enum members
 * carry Core attributes that give each value a console log color and, for some, display text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Core = Melnoro.Core;

namespace Melnoro.Artifacts
{
    /// <summary>
    /// Reports running file and byte counts against their totals, together with a success flag.
    /// </summary>
    public delegate void ArtifactProgressCallback(
        int filesProcessed, int filesTotal,
        long bytesProcessed, long bytesTotal,
        bool successStatus);

    /// <summary>
    /// NotInArtifact is shown as "Deletable" because it marks a local file that the artifact lacks.
    /// Done has no log color.
    /// </summary>
    public enum LocalFileStatus
    {
        [Melnoro.Core.LogColor(ConsoleColor.Green), Melnoro.Core.AsString("Up to Date")]
        Match,
        [Melnoro.Core.LogColor(ConsoleColor.Red), Melnoro.Core.AsString("Missing")]
        Missing,
        [Melnoro.Core.LogColor(ConsoleColor.Red), Melnoro.Core.AsString("Size Mismatch")]
        SizeMismatch,
        [Melnoro.Core.LogColor(ConsoleColor.Red), Melnoro.Core.AsString("Data Mismatch")]
        DataMismatch,
        [Melnoro.Core.LogColor(ConsoleColor.Yellow), Melnoro.Core.AsString("Deletable")]
        NotInArtifact,
        [Melnoro.Core.AsString("Done")]
        Done
    }

    internal enum FileOperationResult
    {
        [Core.LogColor(ConsoleColor.Green)]
        Updated,
        [Core.LogColor(ConsoleColor.Yellow)]
        Deleted,
        [Core.LogColor(ConsoleColor.Red), Core.AsString("Copy Failure")]
        CopyFailure
    }

    /// <summary>
    /// Takes the file's status, its artifact entry and the local path it maps to, and returns
    /// whether handling succeeded.
    /// </summary>
    internal delegate bool ProcessArtifactFile(
        LocalFileStatus status, ArtifactFile artifactFile, string localTarget);

    /// <summary>
    /// Reads the stream to produce a token. The cancellation token is nullable, so callers may pass
    /// none.
    /// </summary>
    public delegate IVerificationToken VerificationTokenCompute(Stream stream, CancellationToken? token);

    public delegate void SyncArtifactFile(
        ArtifactFile file,
        string target,
        CancellationToken? cancellationToken,
        Action<long> progress
    );

    /// <summary>
    /// In Artifact.GetMetrics, Copy counts source files plus meta files, Sync counts source files,
    /// and Verify counts data files.
    /// </summary>
    public enum ArtifactMetricType
    {
        Copy,
        Sync,
        Verify
    }

    /// <summary>
    /// IncludeFileFilter picks which artifact files take part. ExtraneousFileExcludeFilter spares
    /// matching local paths from removal as extraneous.
    /// </summary>
    internal interface IArtifactProcessor
    {
        Func<ArtifactFile, bool> IncludeFileFilter { get; set; }

        Func<string, bool> ExtraneousFileExcludeFilter { get; set; }


        void OnStart(IEnumerable<ArtifactFile> files);
        ArtifactFile GetNextFile();
        bool Process(LocalFileStatus status, ArtifactFile artifactFile, string localTarget, 
            CancellationToken? cancellationToken);
        void WaitForCompletion();
        bool OnComplete(
            bool successful, 
            bool clean, 
            string localPath, 
            IEnumerable<Artifact> artifacts);
    }
}
