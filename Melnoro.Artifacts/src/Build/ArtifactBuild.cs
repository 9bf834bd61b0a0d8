/*
 * Finds which artifact layout exists under a base path and builds the reader for it. A layout
 * counts as present when storage holds its manifest file name. The V2 check runs before the V1
 * check, so a path holding both manifests loads as V2. LoadFrom returns null when neither manifest
 * exists, so callers must handle a missing artifact.
 */
using Melnoro.Core;

namespace Melnoro.Artifacts.Build
{
    public static class ArtifactBuild
    {
        private static bool ArtifactExistsV1(IStorage location, string basePath)
        {
            return location.Exists(basePath, V1.ArtifactV1.ManifestFileName);
        }

        private static bool ArtifactExistsV2(IStorage location, string basePath)
        {
            return location.Exists(basePath, V2.ArtifactV2.ManifestFileName);
        }

        internal static bool ContainsArtifact(string basePath)
        {
            IStorage location = Storage.GetLocation(basePath);
            // When Storage.GetLocation finds no location for the path, the answer is false and
            // nothing else is checked.
            return location != null && location.ContainsArtifact(basePath);
        }

        internal static bool ContainsArtifact(IStorage location, string basePath)
        {
            return ArtifactExistsV2(location, basePath) || ArtifactExistsV1(location, basePath);
        }

        internal static Artifact LoadFrom(IStorage location, string basePath, string artifactName = null)
        {
            if(ArtifactExistsV2(location, basePath))
            {
                // A null or empty name uses the constructor without a name.
                if(!string.IsNullOrEmpty(artifactName))
                {
                    return new V2.ArtifactV2(location, artifactName, basePath);
                }
                return new V2.ArtifactV2(location, basePath);
            }
            else if(ArtifactExistsV1(location, basePath))
            {
                if(!string.IsNullOrEmpty(artifactName))
                {
                    return new V1.ArtifactV1(location, artifactName, basePath);
                }
                return new V1.ArtifactV1(location, basePath);
            }

            // Neither manifest was found at the location.
            return null;
        }
    }
}
