/*
 * Orders and equates ArtifactName values by OriginalName, ignoring case; Default is one shared
 * instance.
 */
namespace Melnoro.Artifacts
{
    using System;
    using System.Collections.Generic;

    public class ArtifactNameReferenceComparer : IEqualityComparer<ArtifactName>, IComparer<ArtifactName>
    {
        public static readonly ArtifactNameReferenceComparer Default = new ArtifactNameReferenceComparer();

        public int Compare(ArtifactName x, ArtifactName y)
        {
            return string.Compare(x.OriginalName, y.OriginalName, true);
        }

        public bool Equals(ArtifactName x, ArtifactName y)
        {
            return string.Equals(x.OriginalName, y.OriginalName, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(ArtifactName obj)
        {
            // Lowercasing before hashing gives names that differ only in case the same hash, as
            // Equals requires.
            return obj.OriginalName.ToLowerInvariant().GetHashCode();
        }
    }
}
