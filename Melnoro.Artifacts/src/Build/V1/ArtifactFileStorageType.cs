namespace Melnoro.Artifacts.Build.V1
{
    /// <summary>
    /// The requested method of file storage for a file within an Artifact
    /// 
    /// DefaultZip: Reflects on a global setting to determine how this file should be stored.
    ///             
    /// Uncompressed: Do not compress this file, regardless of how the defaults are configured
    /// 
    /// Zip: Do compress this file, regardless of how the defaults are configured
    /// </summary>
    public enum ArtifactFileStorageType
    {
        /// <summary>
        /// Each AsString letter is the member's short text form. Keep the letters distinct so each
        /// maps back to one member.
        /// </summary>
        [Core.AsString("D")]
        DefaultZip,
        [Core.AsString("U")]
        Uncompressed,
        [Core.AsString("Z")]
        Zip,
        [Core.AsString("S")]
        Source
    }
}
