using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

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
}
