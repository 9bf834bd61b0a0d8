/*
 * Every status other than Match is a mismatch. RequiresSync is true only for mismatches that
 * belong to an artifact, so NotInArtifact files never count as needing a sync.
 */
namespace Melnoro.Artifacts
{
    public static class LocalFileStatusExtensions
    {
        public static bool IsMismatch(this LocalFileStatus status)
        {
            return (status != LocalFileStatus.Match);
        }

        public static bool IsMatch(this LocalFileStatus status)
        {
            return status == LocalFileStatus.Match;
        }

        public static bool IsInArtifact(this LocalFileStatus status)
        {
            return status != LocalFileStatus.NotInArtifact;
        }

        public static bool RequiresSync(this LocalFileStatus status)
        {
            return IsInArtifact(status) && IsMismatch(status);
        }
    }
}
