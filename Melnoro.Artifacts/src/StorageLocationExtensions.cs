using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// Provides extension methods for an <see cref="IStorageLocation"/> to analyze its contents.
	/// </summary>
	public static class StorageLocationExtensions
	{
		/// <summary>
		/// Calls <see cref="ArtifactFile.Detach"/> on every <see cref="ArtifactFile"/> instance which is currently part
		/// of this storage.
		/// </summary>
		public static void DetachAll(this IStorageLocation storage)
		{
			foreach (var artifactFile in storage.Files)
				artifactFile.Detach();
		}

		/// <summary>
		/// Calls <see cref="ArtifactFile.OpenRead"/> on the <see cref="ArtifactFile"/> with the given relative path,
		/// <b>or</b>, if there is no such file, to <see cref="StorageLocationVirtualization.OpenRead"/>
		/// for the same path.
		/// </summary>
		/// <param name="owner"> The archive in which to find the file </param>
		/// <param name="relativePath"> The relative path under which the file is stored </param>
		/// <returns> An open read stream from the first matching object </returns>
		public static Stream GetLooseFile(this IStorageLocation owner, string relativePath)
		{
			// A file registered in the storage takes precedence. Only paths the indexer does not
			// know fall through to the IO location.
			var file = owner[relativePath];

			if (file != null)
				return file.OpenRead(null);

			// The size reported by the IO location is not used here.
			long fileSize = -1;
			return StorageLocationVirtualization.OpenRead(owner, relativePath, null, ref fileSize);
		}



		/// <summary>
		/// Finds all <see cref="ArtifactFile"/>s which are considered source files.
		/// </summary>
		public static IEnumerable<ArtifactFile> GetSourceFiles(this IStorageLocation owner)
		{
			return owner.Files.Where(file => file.IsSourceFile);
		}

		/// <summary>
		/// Finds all <see cref="ArtifactFile"/>s which are considered data files.
		/// </summary>
		public static IEnumerable<ArtifactFile> GetDataFiles(this IStorageLocation owner)
		{
			return owner.Files.Where(file => file.IsDataFile);
		}

		/// <summary>
		/// Collects all <see cref="IStorageLocation.Files"/> of   the given artifacts, disregarding whether they still
		/// exist, and ensures that no two located data files exist at the same relative path.
		/// </summary>
		/// <param name="storageLocations"> The data artifacts to examine </param>
		/// <returns> All located data files </returns>
		/// <exception cref="DuplicateFilesException">
		/// If any two data files use the same relative path. In this case no validation of the artifacts is performed,
		/// and the enumeration will immediately raise this exception without returning any files.
		/// </exception>
		[SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Melnoro.Core.Log.WriteLine(Melnoro.Core.Severity,System.String,System.Object[])", Justification="Not localizing yet."), SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", MessageId = "sources")]
		public static IEnumerable<ArtifactFile> VerifyUniqueDataFiles(this IEnumerable<IStorageLocation> storageLocations)
		{
			// Grouping ignores case, so "bin/A.dll" and "BIN/a.dll" count as one path and
			// conflict.
			var filesByPath = storageLocations.SelectMany(artifact => artifact.GetDataFiles())
				.GroupBy(artifactFile => artifactFile.RelativePath, StringComparer.InvariantCultureIgnoreCase)
				.ToDictionary(grouping => grouping.Key, grouping => grouping.ToArray());

			// Filter out the conflicts.
			var pathConflicts = filesByPath.Where(fileSet => fileSet.Value.Length > 1).ToDictionary(fileSet => fileSet.Key, fileSet => fileSet.Value);
			// The method is not an iterator, so the exception is thrown by the call itself, before
			// any file is returned.
			if (pathConflicts.Count > 0)
				throw new DuplicateFilesException(pathConflicts);

			// Each array holds exactly one file at this point, so every data file is returned
			// once. The order follows the dictionary and is not defined.
			return filesByPath.Values.SelectMany(set => set);
		}

		/// <returns> Whether the given artifact is "compressed locally" -- that is, whether the artifact is actually empty and
		/// merely pointing at some off-target storage, and/or whether the artifact is not yet ready for use. </returns>
		public static bool IsCompressedLocally(this IStorageLocation storageLocation, out bool allSourcesAreVerifiable)
		{
			var sources = storageLocation.GetSourceFiles().ToArray();
			// True when there are no sources. Otherwise every source needs a non-negative size and
			// a token that is neither null nor VerificationTokenNone.
			allSourcesAreVerifiable = sources.All(source => source.FileSize >= 0 && source.VerificationToken != null &&
																											 source.VerificationToken != VerificationTokenNone.Get);

			// Required paths are source paths that no data file covers (case-insensitive). For
			// example, sources a.dll and b.dll with data file a.dll leave b.dll, and the result is
			// true only if b.dll exists in the location.
			var requiredFiles = sources.Select(source => source.RelativePath).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
			foreach (var data in storageLocation.GetDataFiles())
				requiredFiles.Remove(data.RelativePath);

			// Whether we need any of our source files for this artifact to check out.
			return requiredFiles.Any(relativePath => storageLocation.Exists(relativePath));
		}
	}
}
