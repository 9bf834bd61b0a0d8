/*
 * An exception that maps each duplicated relative path to the artifact files sharing it. Its
 * message lists the names of the owning artifacts, gathered from every group, deduplicated
 * ignoring case and joined with ", ".
 */
namespace Melnoro.Artifacts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Melnoro.Core;

    internal class DuplicateFilesException : MelnoroException
    {
        public Dictionary<string, ArtifactFile[]> DuplicateFiles { get; private set; }

        public DuplicateFilesException(Dictionary<string, ArtifactFile[]> duplicateFiles) :
            base("Duplicate files found between artifacts: " + string.Join(", ", GetInvolvedArtifacts(duplicateFiles)))
        {
            DuplicateFiles = duplicateFiles;
        }

        private static string[] GetInvolvedArtifacts(Dictionary<string, ArtifactFile[]> duplicateFiles)
        {
            return duplicateFiles.Values.SelectMany(artifactFiles => artifactFiles).Select(artifactFile => artifactFile.Owner as Artifact).Select(artifact => artifact.Name).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
        }
    }
}
