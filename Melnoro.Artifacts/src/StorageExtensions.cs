using System.IO;
using System.Threading;
using Melnoro.Artifacts.Build;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// Provides helper methods for reading from an <see cref="IStorage"/> and looking up artifacts in it.
	/// </summary>
	public static class StorageExtensions
	{
		/// <summary>
		/// Opens the named file for reading at our known relative path
		/// </summary>
		/// <param name="location">Target location to find our file</param>
		/// <param name="path"> Represents the path to the file to open. Must be a fully qualified path</param>
		/// <param name="cancellationToken">Cancellation token; set to OperationCanceledException when cancel</param>
		/// <returns> Returns a stream that can be read from </returns>
		public static Stream OpenRead(this IStorage location, string path, CancellationToken? cancellationToken)
		{
			// The size reported through the ref argument is discarded; -1 only gives the variable
			// a value so it can be passed by ref.
			long fileSize = -1;
			return location.OpenRead(path, cancellationToken, ref fileSize);
		}

		/// <summary>
		/// Return the whether an artifact exist at given path.
		/// </summary>
		public static bool ContainsArtifact(this IStorage location, string path)
		{
			return ArtifactBuild.ContainsArtifact(location, path);
		}

		/// <summary>
		/// Return the whether an artifact exist at given path.
		/// </summary>
		public static bool ContainsArtifact(this ArtifactName artifactName)
		{
			// Only the artifact's OriginalName is passed on, so the lookup does not involve any
			// storage location.
			return ArtifactBuild.ContainsArtifact(artifactName.OriginalName);
		}
	}
}
