/*
 * Gives artifact types a shared lookup table of their files, keyed by relative path. Subclasses
 * fill mFiles, and the indexer, Files and IsValid all read from it. Keys compare
 * case-insensitively under the invariant culture, so "Bin/App.dll" and "bin/app.dll" are the same
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;

using Melnoro.Core;
using Melnoro.Artifacts.Build.Local;

namespace Melnoro.Artifacts.Build
{
    /// <summary>
    /// Implements the common logic of Artifact.Files and Artifact[relativePath] that any Artifact implementation that uses a simple ArtifactFile Dictionary of String keys -> ArtifactFile can utilize.
    /// </summary>
    public abstract class ArtifactFileDictionary : Artifact
    {
        #region Artifact
        public override IEnumerable<ArtifactFile> Files { get { return mFiles.Values; } }
        /// <summary>
        /// An artifact whose manifest listed nothing has no entries and so reports invalid.
        /// </summary>
        public override bool IsValid { get { return mFiles.Count > 0; } }
        public override ArtifactFile this[string relativePath]
        {
            get
            {
                // The path is normalized before lookup, so callers may pass any spelling that
                // NormalizeRelativePath maps to a stored key.
                string normalizedPath = NormalizeRelativePath(relativePath);
                ArtifactFile file = null;
                // A path with no entry leaves file null, and null is returned instead of an
                // exception.
                mFiles.TryGetValue(normalizedPath, out file);
                return file;
            }
        }

        #endregion

        protected readonly IDictionary<string, ArtifactFile> mFiles = new Dictionary<string, ArtifactFile>(StringComparer.InvariantCultureIgnoreCase);

        protected ArtifactFileDictionary(IStorage location, string buildPath) : base(location, buildPath) { }
        protected ArtifactFileDictionary(IStorage location, string artifactName, string buildPath) : base(location, artifactName, buildPath) { }
        protected ArtifactFileDictionary(string buildPath) : base(buildPath) { }
        protected ArtifactFileDictionary(string artifactName, string buildPath) : base(artifactName, buildPath) { }
    }
}
