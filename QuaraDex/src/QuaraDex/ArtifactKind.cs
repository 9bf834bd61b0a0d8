using Melnoro.Artifacts;
using Melnoro.Net;

namespace QuaraDex
{
    /// <summary>
    /// Implicit values run from 0 to 4, with Unknown last at 4.
    /// </summary>
    internal enum CloseReason
    {
        Button,
        AltF4,
        SelfUpdate,
        EndSession,
        Unknown
    }

	internal enum ArtifactKind
	{
		Patcher,
		UI,
		Game,
		/// <summary>
		/// Not a package the patcher records.
		/// </summary>
		None,
	}


	internal enum LocalArtifactState
	{
		Missing,
		Verified,
		RequiresRepair
	}
}
