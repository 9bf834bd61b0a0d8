/*
 * Delegate reporting, for a named artifact, whether its processes are running.
 */
using Melnoro.Artifacts;
using Melnoro.UI;

namespace QuaraDex
{
    internal delegate void ArtifactProcessesRunningChanged(string name, bool areRunning);
}
