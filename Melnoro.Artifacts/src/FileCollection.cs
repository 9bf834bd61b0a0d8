using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// Given the root path for a deployable artifact, recursively retrieves all files and directories.
	/// </summary>
	public class FileCollection : IReadOnlyList<FileData>, IDisposable
	{
		#region BasePath

		public string BasePath { get; private set; }

		#endregion

		#region DeployPaths

		public IEnumerable<string> DeployPaths { get; private set; }

		#endregion

		private static readonly Type[] FileDataConstructorParamTypes = new Type[] { typeof(string), typeof(string) };
		/// <summary>
		/// At most this many token computations run at once.
		/// </summary>
		private static readonly int NumberOfConcurrentProcessors = 2; // Hashing is resource-intensive, so don't swamp the system.

		private List<FileData> mFiles;
		private Task[] mWork;
		private Task mComplete;

		public int Count
		{
			get { return mFiles.Count; }
		}

		public FileData this[int index]
		{
			get { return mFiles[index]; }
		}

		public void Dispose()
		{
			// mComplete is a continuation that runs whether the tasks succeed or fail, so waiting
			// here does not rethrow token errors. Those surface when VerificationToken is read.
			WaitForCompletion();
		}

		/// <param name="excludeAntPaths"> May be null </param>
		public static FileCollection GetFiles(string path, string includeAntPaths, string excludeAntPaths, VerificationTokenCompute verificationTokenCompute, Func<string, bool> includeFilter, Action<int, long> onEnumerated = null, Action<int, long> onComputed = null)
		{
			return GetFiles(path, includeAntPaths, excludeAntPaths, new Regex[0], verificationTokenCompute, includeFilter, onEnumerated, onComputed);
		}

		/// <param name="excludeAntPaths"> May be null </param>
		[SuppressMessage("Microsoft.Concurrency", "CA8001:AvoidCodeWithEnvironmentDependentBehavior"), SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "Melnoro.Core.Log.WriteLine(System.String,System.Object[])", Justification="Not localizing yet."), SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", MessageId = "limitedScheduler")]
		public static FileCollection GetFiles(string path, string includeAntPaths, string excludeAntPaths, IEnumerable<Regex> additionalExclusions, VerificationTokenCompute verificationTokenCompute, Func<string, bool> includeFilter, Action<int, long> onEnumerated = null, Action<int, long> onComputed = null)
		{
			FileCollection collection = new FileCollection();

			collection.BasePath = path;
			collection.DeployPaths = AntPaths.Split(includeAntPaths, ',');
			var includePaths = AntPaths.AntPathsAsRegex(collection.DeployPaths).ToArray();
			var excludePaths = AntPaths.AntPathsAsRegex(AntPaths.Split(excludeAntPaths, ',')).Concat(additionalExclusions).ToArray();

			Log.WriteLine("Searching \"{0}\" for files...", path);

			// Compute the token from our stream while wrapping the computation; this is tricky because
			// the log must remain synchronized externally, while our hashing must be thread-safe, and
			// the progress update/callback must ensure we're only updating from one thread at a time.
			object sync = new object();
			int filesProcessed = 0;
			long bytesProcessed = 0;
			VerificationTokenCompute tokenCompute = verificationTokenCompute;
			if (onComputed != null)
			{
				tokenCompute = (stream, cancellationToken) =>
				{
					var token = verificationTokenCompute(stream, cancellationToken);
					// Up to two computations can finish together, so the counters and callback are
					// serialized. For example, files of 100 and 50 bytes report (1, 100) and then
					// (2, 150), in completion order.
					lock(sync)
						onComputed(++filesProcessed, bytesProcessed += stream.Length);
					return token;
				};
			}

			// Get files.
			var searchDirectory = new DirectoryInfo(path);
			// PLINQ without AsOrdered leaves mFiles in no particular order. A file is kept only if
			// some include pattern matches its relative path, no exclude pattern matches, and
			// includeFilter (when given) accepts its full path.
			collection.mFiles = (from localFile in searchDirectory.EnumerateFiles("*", SearchOption.AllDirectories).AsParallel()
													 select new FileData(localFile, Pathing.GetRelativePath(path, localFile.FullName), tokenCompute))
				.Where(instance => includePaths.Where(re => re.IsMatch(instance.RelativePath)).Any() &&
													!excludePaths.Where(re => re.IsMatch(instance.RelativePath)).Any())
				.Where(instance => includeFilter == null || includeFilter(Path.Combine(path, instance.RelativePath))).ToList();

			Log.WriteLine("Searching of \"{0}\" complete. {1} files were found.", path, collection.mFiles.Count);
			if (onEnumerated != null)
				onEnumerated(collection.mFiles.Count, collection.mFiles.Sum(file => file.FileSize));

			Log.WriteLine("Computing metadata...");

			// Begin processing, limiting the level of concurrency.
			collection.mWork = collection.mFiles.SelectMany(file => file.Process()).ToArray();
			// The continuation is attached before any task starts, and it runs once all tasks have
			// finished.
			collection.mComplete = Task.WhenAll(collection.mWork).ContinueWith(task => Log.WriteLine("Computing metadata complete."));

			var limitedScheduler = new LimitedConcurrencyLevelTaskScheduler(NumberOfConcurrentProcessors);
			// The tasks were created unstarted, so none of them runs until it is started here on
			// the limited scheduler.
			collection.mWork.ForEach(worker => worker.Start(limitedScheduler));

			return collection;
		}

		/// <summary>
		/// Joins onto all still processing data and waits until they are completed.
		/// </summary>
		public void WaitForCompletion()
		{
			mComplete.Wait();
		}

		public IEnumerator<FileData> GetEnumerator()
		{
			return ((IEnumerable<FileData>)mFiles).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.IEnumerable)mFiles).GetEnumerator();
		}
	}
}
