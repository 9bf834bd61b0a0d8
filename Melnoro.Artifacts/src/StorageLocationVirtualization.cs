using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// Provides helper methods that forward file operations of an <see cref="IStorageLocation"/> to its IO location.
	/// </summary>
	public static class StorageLocationVirtualization
	{
		/// <returns> Whether files in this location can be executed. </returns>
		public static bool CanExecute(this IStorageLocation location)
		{
			return location.IOLocation.CanExecute;
		}

		/// <param name="path"> The file whose parent or owning directory is required </param>
		/// <returns> The base owning directory of a file or a directory. </returns>
		public static string GetDirectoryName(this IStorageLocation location, string path)
		{
			// Unlike the path-based members below, the path goes through unchanged and is not
			// combined with RootPath.
			return location.IOLocation.GetDirectoryName(path);
		}

		/// <param name="path"> The file whose basic file is required </param>
		/// <returns> The base file name w/o extension. </returns>
		public static string GetBaseFilename(this IStorageLocation location, string path)
		{
			// The path goes through unchanged and is not combined with RootPath.
			return location.IOLocation.GetBaseFilename(path);
		}

		/// <returns>
		/// Combines the root path of this location with the given relative path to get a potentially existing file-
		/// system location.
		/// </returns>
		public static string Combine(this IStorageLocation location, params string[] pathParts)
		{
			// The root path goes first. For example, RootPath "C:\drop" with parts "bin" and
			// "a.dll" passes ("C:\drop", "bin", "a.dll") to the IO location. With no parts, only
			// the root is passed.
			var newPart = new string[pathParts.Length + 1];
			newPart[0] = location.RootPath;
			if (pathParts.Length != 0)
				Array.Copy(pathParts, 0, newPart, 1, pathParts.Length);

			return location.IOLocation.Combine(newPart);
		}

		/// <summary>
		/// Determines whether the given file or artifact exists in this owner.
		/// </summary>
		/// <param name="location"> The archive to query </param>
		/// <param name="path"> The path to an artifact or a file in this archive </param>
		/// <returns> Whether the given file exists </returns>
		public static bool Exists(this IStorageLocation location, string path)
		{
			// The registered file is checked first. The IO location is queried only when none is
			// registered, using the path rooted at RootPath.
			return location[path] != null || location.IOLocation.Exists(location.Combine(path));
		}

		/// <summary>
		/// Copies the file specified from this <see cref="IStorageLocation"/> to the local path specified
		/// </summary>
		/// <param name="location"></param>
		/// <param name="sourceFile"> The file path to copy.</param>
		/// <param name="localTargetPath"> The destination path where we will copy to. This must be a fully qualified path.</param>
		/// <param name="expectedFileSize"> The expected file size. Specify -1 to specify not to check file size</param>
		/// <param name="cancellationToken"> Cancellation token. Specify null if copy should not be allowed to stop.</param>
		/// <param name="processed"> Optional progress indicating callback.</param>
		public static void CopyTo(this IStorageLocation location, string sourceFile, string localTargetPath, long expectedFileSize, CancellationToken? cancellationToken, Action<long> processed = null)
		{
			// Only the source is rooted at RootPath. The target is passed as given, so it must
			// already be fully qualified.
			location.IOLocation.CopyTo(location.Combine(sourceFile), localTargetPath, expectedFileSize, cancellationToken, processed);
		}

		/// <summary>
		/// Tries to move a file file to the top of its respective priority caching queue so that it is prioritizes for storage.
		/// </summary>
		/// <param name="location"> The archive in which to find the file </param>
		/// <param name="file"> The relative path under which the file is stored </param>
		/// <param name="expectedFileSize"> The expected file size. Specify -1 to specify not to check file size</param>
		/// <param name="progress"> Progress notification callbacks. </param>
		/// <param name="onComplete"> Callback on completion. </param>
		public static void Prime(this IStorageLocation location, string file, long expectedFileSize, Action<long> progress, Action onComplete)
		{
			// The file path is rooted at RootPath. The size, progress and completion callbacks go
			// to the IO location unchanged.
			location.IOLocation.Prime(location.Combine(file), expectedFileSize, progress, onComplete);
		}

		/// <summary>
		/// Opens the named file for reading at our known relative path
		/// </summary>
		/// <param name="location"></param>
		/// <param name="path"> Represents the path to the file to open, relative to this location</param>
		/// <param name="cancellationToken">Cancellation token; set to OperationCanceledException when cancel</param>
		/// <param name="fileSize">File size will be set here to be the length of the file</param>
		/// <returns> Returns a stream that can be read from </returns>
		public static Stream OpenRead(this IStorageLocation location, string path, CancellationToken? cancellationToken, ref long fileSize)
		{
			// The path is rooted at RootPath first. The IO location is what sets fileSize.
			return location.IOLocation.OpenRead(location.Combine(path), cancellationToken, ref fileSize);
		}

		/// <summary>
		/// Discards the file at the given path within this location.
		/// </summary>
		/// <param name="location"></param>
		/// <param name="path"> The path to the file to discard, relative to this location. </param>
		public static void Discard(this IStorageLocation location, string path)
		{
			// The path is rooted at RootPath, so a relative path never reaches the IO location
			// unrooted.
			location.IOLocation.Discard(location.Combine(path));
		}

		/// <summary>
		/// Executes the given executable within this location's path space
		/// </summary>
		/// <param name="location"></param>
		/// <param name="executable">The path to the file to execute.</param>
		/// <param name="processFlags">Some miscellaneous Windows process creation flags.</param>
		/// <param name="arguments">The arguments to pass to this executable.</param>
		/// <returns>IRunningProcess and its output reading streams.</returns>
		public static IRunningProcess Execute(this IStorageLocation location, string executable, ProcessFlags processFlags, IEnumerable<string> arguments)
		{
			// Only the executable path is rooted at RootPath. The arguments are passed as given.
			return location.IOLocation.Execute(location.Combine(executable), processFlags, arguments);
		}

		/// <summary>
		/// Executes the given executable within this location's path space
		/// </summary>
		/// <param name="location"></param>
		/// <param name="executable">The path to the file to execute.</param>
		/// <param name="processFlags">Some miscellaneous Windows process creation flags.</param>
		/// <param name="arguments">The arguments to pass to this executable.</param>
		/// <returns>IRunningProcess and its output reading streams.</returns>
		public static IRunningProcess ExecuteCompleteArguments(this IStorageLocation location, string executable, ProcessFlags processFlags, string arguments)
		{
			// The arguments go through as one preformatted string. Only the executable path is
			// rooted at RootPath.
			return location.IOLocation.ExecuteCompleteArguments(location.Combine(executable), processFlags, arguments);
		}
	}
}
