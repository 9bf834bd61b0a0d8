#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using JetBrains.Annotations;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Melnoro.Artifacts;
using Melnoro.Compression;
using Melnoro.Core;
using Melnoro.Native;

#endregion

namespace Melnoro.Diff
{
	#region Enumerations

	/// <summary>
	/// The individual patchable file operations.
	/// </summary>
	public enum FileOperation
	{
		/// <summary>
		/// The target file should be patched with the supplied file.
		/// </summary>
		Patch,

		/// <summary>
		/// The target file should be replaced wholesale.
		/// </summary>
		NewFile,

		/// <summary>
		/// The file should be treated as a binary blob file and simply copied.
		/// </summary>
		Copy,

		/// <summary>
		/// The source file has been deleted, so the target file no longer contains
		/// this file.
		/// </summary>
		SourceDeleted
	}

	/// <summary>
	/// The available patch/diff algorithms supported.
	/// </summary>
	public enum PatchAlgorithm
	{
		/// <summary>
		/// The BSDiff algorithm (http://www.daemonology.net/bsdiff).
		/// </summary>
		BSDiff
	}

	/// <summary>
	/// An indication of the type of application that is occurring. This allows the host
	/// application to re-direct a file application to somewhere else for patching.
	/// </summary>
	public enum DirectFileUpdateType
	{
		/// <summary>
		/// Update the actual file being managed by Melnoro Update. Under normal circumstances
		/// you wouldn't do this, but rather you'd update a copy of the file that exists within
		/// the "staged updates" folder.
		/// </summary>
		Target
	}

	#endregion

	#region Delegates

	/// <summary>
	/// Allows the host application to direct the update of a file.
	/// </summary>
	/// <param name="type">
	/// The type of application that is occurring.
	/// </param>
	/// <param name="relativePath">
	/// The relative path of the file being updated.
	/// </param>
	/// <param name="targetPath">
	/// The path of the file being written.
	/// </param>
	/// <returns>
	/// <b>true</b> if the update was handled, <b>false</b> if not.
	/// </returns>
	public delegate bool DirectFileUpdate(DirectFileUpdateType type, string relativePath, string targetPath);

	#endregion

	/// <summary>
	/// Basic information about a file.
	/// </summary>
	public class FileInformation
	{
		#region Constructors

		internal FileInformation()
		{
		}

		internal FileInformation(
			[NotNull] FileData data)
		{
			Filename = data.RelativePath;
			Size = data.FileSize;
			Digest = data.VerificationToken.ToPrintable();
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// The full path of the file.
		/// </summary>
		[JsonRequired]
		public string Filename { get; internal set; }

		/// <summary>
		/// The size, in bytes, of the file.
		/// </summary>
		[JsonRequired]
		public long Size { get; internal set; }

		/// <summary>
		/// The printable verification digest of the file.
		/// </summary>
		[JsonRequired]
		public string Digest { get; internal set; }

		#endregion
	}

	/// <summary>
	/// A patch/diff related action that can be performed on a file.
	/// </summary>
	public class PatchAction
	{
		#region Static Public Methods

		/// <summary>
		/// Creates a <see cref="PatchAction"/> instance from the supplied <see cref="ParallelDifferencing"/>
		/// instance.
		/// </summary>
		/// <param name="differencing">
		/// The <see cref="ParallelDifferencing"/> instance to turn into a <see cref="PatchAction"/>.
		/// </param>
		/// <param name="patchDirectory">
		///	If not <b>null</b> the patch path of the patch will be relative to the official patch directory
		/// as indicated this parameter. This is primarily useful in installable builds.
		/// </param>
		/// <returns>
		/// A <see cref="PatchAction"/> instance that represents the operation to be performed on a file.
		/// </returns>
		[NotNull]
		public static PatchAction From(
			[NotNull] ParallelDifferencing differencing,
			string patchDirectory)
		{
			// Reading Algorithm, SelectedOldFile or OutputFileName blocks until every job for this
			// file has reported. When no algorithm was chosen, Source, Patch and Algorithm stay
			// null and are left out of the JSON.
			PatchAction retVal = new PatchAction();

			FileData newFile = differencing.NewFile;
			retVal.Target = new FileInformation(newFile);

			// A valid algorithm was selected?
			if (differencing.Algorithm.HasValue)
			{
				// Yep...
				FileData oldFile = differencing.SelectedOldFile;
				string oldRelativePath = oldFile.RelativePath;
				retVal.Source = new FileInformation(oldFile);
				retVal.Operation = FileOperation.Patch;

				// Create the final patch file data information...
				FileData patch = new FileData(
					new FileInfo(differencing.OutputFileName),
					patchDirectory == null ? differencing.OutputFileName : Pathing.GetRelativePath(patchDirectory, differencing.OutputFileName),
					VerificationTokenChunkedMD5.Compute);
				patch.Process().ForEach(task => task.Start());

				retVal.Patch = new FileInformation(patch);
				retVal.Algorithm = differencing.Algorithm;
				// A case-insensitive name comparison decides whether the log also names the old
				// file.
				if (oldFile.RelativePath.Equals(newFile.RelativePath, StringComparison.InvariantCultureIgnoreCase))
					Log.WriteLine("Patch for '{0}' is {1} bytes", newFile.RelativePath, patch.FileSize);
				else
					Log.WriteLine("Patch for '{0}' from '{1}' is {2} bytes", newFile.RelativePath, oldFile.RelativePath, patch.FileSize);
			}
			// Nope... downright replacement...
			else
			{
				Log.WriteLine("A good candidate for patching was not found for '{0}', using the target file.", newFile.RelativePath);
				retVal.Operation = FileOperation.NewFile;
			}

			return retVal;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// The source <see cref="FileInformation"/>, this indicates the source
		/// file this <see cref="PatchAction"/> was differenced from.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public FileInformation Source { get; internal set; }

		/// <summary>
		/// The target <see cref="FileInformation"/>, this indicates the final target
		/// of the action executed.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public FileInformation Target { get; internal set; }

		/// <summary>
		/// The patch <see cref="FileInformation"/>, this indicates the intermediate
		/// file used for patching.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public FileInformation Patch { get; internal set; }

		/// <summary>
		/// The operation that is to be performed.
		/// </summary>
		[JsonRequired]
		[JsonConverter(typeof(StringEnumConverter))]
		public FileOperation Operation { get; internal set; }

		/// <summary>
		/// The algorithm used to transform the source file into the target file.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		[JsonConverter(typeof(StringEnumConverter))]
		public PatchAlgorithm? Algorithm { get; internal set; }

		#endregion
	}

	/// <summary>
	/// Integrated diffing worker, this provides the direct interface into
	/// the diffing routines. Used parallelization and efficient memory scheduling
	/// to provide the specified functionality.
	/// </summary>
	internal class DifferencingWork
	{
		#region Constructors

		public DifferencingWork(
			[NotNull] FileData source,
			[NotNull] FileData target,
			PatchAlgorithm algorithm,
			[NotNull] string patchFile,
			[NotNull] Action<DifferencingWork> onComplete)
		{
			SourceFile = source;
			TargetFile = target;
			Algorithm = algorithm;
			PatchFile = patchFile;
			mOnComplete = onComplete;
			Successful = false;

			// Estimated once here. The scheduler books and later releases this same value, so it
			// must not change after construction.
			mMemoryRequirements = Algorithms.GetDiffMemoryUsage(
						algorithm,
						source.FileSize,
						target.FileSize);
		}

		#endregion

		#region Public Methods

		public void GenerateDiff()
		{
			// Any exception leaves Successful false and removes the partial patch. The callback
			// below still runs, so the owning ParallelDifferencing is always signalled.
			try
			{
				Successful = Algorithms.Diff(Algorithm, SourceFile.FullPath, TargetFile.FullPath, PatchFile);
			}
			catch (Exception e)
			{
				Log.WriteLine(
					Severity.Error,
					"Failed to generate the diff from '{0}' to '{1}' using {2}: {3}",
					SourceFile.RelativePath,
					TargetFile.RelativePath,
					Algorithm.ToString(),
					e.Message);
				Log.WriteException(e);

				Pathing.SafeDelete(PatchFile);
			}

			// Trigger the completion callback...
			mOnComplete(this);
		}

		/// <summary>
		/// This will generate a working set of command-line parameters that can be used to
		/// direct any process into generating this work's differencing.
		/// </summary>
		/// <returns>
		/// A set of working command-line parameters that may be used anywhere XgeConsole is
		/// needed.
		/// </returns>
		[NotNull]
		public string GenerateCommandlineParameters()
		{
			// Paths are quoted so spaces survive, and the algorithm is formatted by name, e.g. "-a
			// BSDiff".
			return String.Format(
				"-o diff -s \"{0}\" -t \"{1}\" -p \"{2}\" -a {3}",
				SourceFile.FullPath,
				TargetFile.FullPath,
				PatchFile,
				Algorithm);
		}

		/// <summary>
		/// Used on the XGE path, where the diff ran elsewhere and Successful was set from the patch
		/// file's existence.
		/// </summary>
		public void RaiseComplete()
		{
			mOnComplete(this);
		}

		#endregion

		#region Member Data

		private readonly Action<DifferencingWork> mOnComplete;

		/// <summary>
		/// The estimated amount of memory required to perform the differencing.
		/// </summary>
		private readonly long mMemoryRequirements;

		private readonly object mSync = new object();

		#endregion

		#region Public Properties

		/// <summary>
		/// The estimated amount of memory required to perform the differencing.
		/// </summary>
		public long MemoryRequirements
		{
			get
			{
				lock (mSync)
					return mMemoryRequirements;
			}
		}

		/// <summary>
		/// The file being diffed.
		/// </summary>
		[NotNull]
		public FileData SourceFile { get; private set; }

		/// <summary>
		/// The file used to source he difference.
		/// </summary>
		[NotNull]
		public FileData TargetFile { get; private set; }

		/// <summary>
		/// The algorithm to use.
		/// </summary>
		public PatchAlgorithm Algorithm { get; private set; }

		/// <summary>
		/// The output patch file.
		/// </summary>
		[NotNull]
		public string PatchFile { get; private set; }

		/// <summary>
		/// The results of the patches.
		/// </summary>
		public bool Successful { get; internal set; }

		#endregion
	}

	/// <summary>
	/// Differences a new file against a set of candidate source files using parallel processing.
	/// </summary>
	public class ParallelDifferencing
	{
		#region Constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="newFile">
		/// The new/target file name. This is the file that is being diffed against.
		/// </param>
		/// <param name="outputBaseFile">
		/// The base file name for the output patch.
		/// </param>
		/// <param name="candidateSources">
		/// The candidate source files that are to be diffed one-by-one against the output file.
		/// </param>
		public ParallelDifferencing([NotNull] FileData newFile, [NotNull] string outputBaseFile, [NotNull] params FileData[] candidateSources)
		{
			mNewFile = newFile;
			mBaseOutputFileName = outputBaseFile;
			mSelectedDiffFile = null;

			// Increment the semaphore...
			mPendingWork.Add();

			// Each job raises mPendingWork before it is queued and signals it once when its
			// callback runs, so Wait returns only after the compressed copy and every candidate
			// diff have reported. The count is raised first because another thread's scheduling
			// pass may pick up and finish a job at once. The compressed copy enters the comparison
			// with no algorithm and no old file. If it ends up smallest, Algorithm stays null and
			// PatchAction.From emits NewFile.
			ParallelDifferencingEngine.AddParallelCompressor(
				newFile,
				mBaseOutputFileName,
				compressor =>
				{
					UpdateGeneratedDiffInfo(null, null, mBaseOutputFileName, compressor != null);
				});

			for (int i = 0; i < candidateSources.Length; ++i)
			{
				FileData oldFile = candidateSources[i];
				foreach (PatchAlgorithm algorithm in Algorithms.Patching)
				{
					// Gives each candidate and algorithm its own output. For example, candidate 3
					// with BSDiff writes "<base>.0003.BSDiff", while the compressed copy uses the
					// base name itself.
					string outputFile = outputBaseFile + '.' + i.ToString("D4") + '.' + algorithm.ToString();

					// Increment the semaphore...
					mPendingWork.Add();

					ParallelDifferencingEngine.AddDifferencing(
						new DifferencingWork(
							oldFile,
							newFile,
							algorithm,
							outputFile,
							diff =>
							{
								UpdateGeneratedDiffInfo(algorithm, oldFile, outputFile, diff.Successful);
							}));
				}
			}
		}

		#endregion

		#region Event Handlers

		private void UpdateGeneratedDiffInfo([CanBeNull] PatchAlgorithm? algorithm, [CanBeNull] FileData oldFile, [NotNull] string outputFile, bool successful)
		{
			// Keeps only the smallest output on disk. A smaller result deletes the previous
			// winner, any other result is deleted at once, and equal sizes keep the earlier one.
			// mLastFileSize starts at Int64.MaxValue, so the first existing output always wins.
			// Signal runs on every path, which releases the waiting getters. A success that left
			// no output counts as a failure.
			if (successful && File.Exists(outputFile))
			{
				lock (mBaseOutputFileName)
				{
					// Extract the length...
					FileInfo patchInfo = new FileInfo(outputFile);
					Log.WriteLine(Severity.Notice, "Completed diff '{0}' for '{1}' at {2} bytes.", patchInfo.FullName, mNewFile.RelativePath, patchInfo.Length.ToString("N0"));

					// Is this file smaller than one I've already found?
					if (patchInfo.Exists && patchInfo.Length < mLastFileSize)
					{
						if (mLastFileSize != Int64.MaxValue)
							Log.WriteLine(Severity.Notice, "Using diff '{0}' for '{1}', it is {2} bytes smaller.", patchInfo.FullName, mNewFile.RelativePath, (mLastFileSize - patchInfo.Length).ToString("N0"));
						else
							Log.WriteLine(Severity.Notice, "Using diff '{0}' for '{1}', it is the first complete (so far).", patchInfo.FullName, mNewFile.RelativePath);

						// Yeah, so let's remove the last file because it's now bigger than this one...
						if (!String.IsNullOrEmpty(mSelectedDiffFile))
							Pathing.SafeDelete(mSelectedDiffFile);

						// Update the reference info...
						mBestAlgorithm = algorithm;
						mSelectedOldFile = oldFile;
						mSelectedDiffFile = patchInfo.FullName;
						mLastFileSize = patchInfo.Length;
					}
					// Nope... this file isn't as efficient...
					else
					{
						Log.WriteLine(Severity.Notice, "Keeping diff '{0}' for '{1}', it is {2} bytes smaller.", mSelectedDiffFile, mNewFile.RelativePath, (patchInfo.Length - mLastFileSize).ToString("N0"));
						Pathing.SafeDelete(patchInfo.FullName);
					}
				}
			}
			else
			{
				// Toss the output file...
				Pathing.SafeDelete(outputFile);
				Pathing.SafeDelete(outputFile + ".tmp");

				// A failed compression passes no algorithm, and is named as compression.
				Log.WriteLine(Severity.Warning, "Failed to generate diff '{0}' for '{1}' using {2}", outputFile, mNewFile.RelativePath, algorithm?.ToString() ?? "compression");
			}

			// Mask the operation...
			mPendingWork.Signal();
		}

		private void Wait()
		{
			mPendingWork.Handle.WaitOne();
		}

		#endregion

		#region Member Data

		private readonly FileData mNewFile;
		private readonly string mBaseOutputFileName;

		private PatchAlgorithm? mBestAlgorithm;
		private FileData mSelectedOldFile;
		private string mSelectedDiffFile;

		private long mLastFileSize = Int64.MaxValue;
		private readonly ReverseSemaphore mPendingWork = new ReverseSemaphore(0);

		#endregion

		#region Public Properties

		/// <summary>
		/// The algorithm that was actually selected.
		/// </summary>
		[CanBeNull]
		public PatchAlgorithm? Algorithm
		{
			get
			{
				Wait();
				return mBestAlgorithm;
			}
		}

		/// <summary>
		/// The old file that was selected to turn into the new file.
		/// </summary>
		[CanBeNull]
		public FileData SelectedOldFile
		{
			get
			{
				Wait();
				return mSelectedOldFile;
			}
		}

		/// <summary>
		/// The new/target file name being diffed to.
		/// </summary>
		[NotNull]
		public FileData NewFile
		{
			get
			{
				return mNewFile;
			}
		}

		/// <summary>
		/// The output patch file name.
		/// </summary>
		[NotNull]
		public string OutputFileName
		{
			get
			{
				Wait();
				return mSelectedDiffFile;
			}
		}

		#endregion
	}

	/// <summary>
	/// Used to run the <see cref="ParallelDifferencing"/> engine.
	/// </summary>
	public static class ParallelDifferencingEngine
	{
		#region Static Methods

		private static void AddWork(Tuple<long, DifferencingWork, Action<bool>> work)
		{
			// Every access to mPendingWork and the counters goes through mMemoryInUseLock. The
			// list is kept in mComparer's order, which looks at the memory estimate only.
			lock (mMemoryInUseLock)
				mPendingWork.InsertSorted(work, mComparer, true);
		}

		internal static void AddDifferencing(DifferencingWork work)
		{
			long memUsage = work.MemoryRequirements;

			AddWork(
				new Tuple<long, DifferencingWork, Action<bool>>(
					memUsage,
					work,
					isBestFitJob =>
					{
						Log.WriteLine("Generating differences from '{0}' to '{1}'...", work.SourceFile.RelativePath, work.TargetFile.RelativePath);
						work.GenerateDiff();
						WorkComplete(isBestFitJob, work.MemoryRequirements);
					}));
		}

		internal static void AddParallelCompressor(FileData source, string target, [NotNull] Action<ParallelFileCompressor> onComplete)
		{
			// Budgets one copy of the source per compression algorithm; a 100 MB file with three
			// algorithms is budgeted at 300 MB.
			long memUsage = source.FileSize * Enum.GetValues(typeof(CompressionAlgorithm)).Length;

			AddWork(
				new Tuple<long, DifferencingWork, Action<bool>>(
					memUsage,
					null,
					isBestFitJob =>
					{
						// Exceptions are swallowed so WorkComplete below always releases the
						// booked memory and worker slot; a failure still reports, with no
						// compressor, so the output's waiters are released.
						try
						{
							Log.WriteLine("Compressing '{0}' to '{1}'...", source.RelativePath, target);
							ParallelFileCompressor compressor = new ParallelFileCompressor(
								source.FullPath,
								target,
								onComplete);
							Log.WriteLine("Compression of '{0}' to '{1}' complete", source.RelativePath, target);
							compressor.Wait();
						}
						catch
						{
							onComplete(null);
						}

						WorkComplete(isBestFitJob, memUsage);
					}));
		}

		/// <summary>
		/// The budget is the physical memory free when the type initializes, less 1 GiB of
		/// headroom. It is not re-read later.
		/// </summary>
		private static readonly long mAvailableMemoryToUse = (long)MemoryInfo.AvailablePhysicalMemory - 1024 * 1024 * 1024;
		/// <summary>
		/// Leaves one core free, so 8 cores give 7 workers; a single core still gets one.
		/// </summary>
		private static readonly int mDiffWorkerCount = Math.Max(1, Environment.ProcessorCount - 1);
		private static readonly ThreadedWorkers mDiffWorkers = new ThreadedWorkers(mDiffWorkerCount, "Differencers");
		private static readonly object mMemoryInUseLock = new object();
		private static readonly List<Tuple<long, DifferencingWork, Action<bool>>> mPendingWork = new List<Tuple<long, DifferencingWork, Action<bool>>>();
		private static long mMemoryInUse = 0;
		private static ulong mLastReportActivity = 0;
		private static uint mDiffWorkersInUse = 0;
		private static uint mLastReportJobCount = 0;
		private static uint mBestFitWorkerCount = 0;
		private static readonly WorkComparer mComparer = new WorkComparer();

		private class WorkComparer : IComparer<Tuple<long, DifferencingWork, Action<bool>>>
		{
			#region Implementation of IComparer<in Tuple<long,DifferencingWork,Action>>

			public int Compare(Tuple<long, DifferencingWork, Action<bool>> x, Tuple<long, DifferencingWork, Action<bool>> y)
			{
				return x.Item1.CompareTo(y.Item1);
			}

			#endregion
		}

		private static void WorkComplete(bool isBestFitJob, long reduceMemoryUsageBy)
		{
			lock (mMemoryInUseLock)
			{
				--mDiffWorkersInUse;
				// Was this a best fit job? Counted down before the scheduling pass below, which
				// reads both counts.
				if (isBestFitJob)
					--mBestFitWorkerCount;

				// MemoryUpdate takes the same lock again, which a monitor allows on the owning
				// thread. It then runs a scheduling pass, so freed memory is reused at once.
				MemoryUpdate(reduceMemoryUsageBy);
			}
		}

		private static void MemoryUpdate(long reduceUsageBy)
		{
			lock (mMemoryInUseLock)
			{
				mMemoryInUse -= reduceUsageBy;
				Log.WriteLine(Severity.Notice, "An estimated {0} bytes of memory was freed leaving an estimated {1} bytes of memory available for future jobs.", reduceUsageBy.ToString("N0"), (mAvailableMemoryToUse - mMemoryInUse).ToString("N0"));
			}

			// Process the pending work again...
			ProcessWork();
		}

		#endregion

		#region IncrediBuild XGE Support

		/// <summary>
		/// List of candidate locations of the XGE console EXE.
		/// </summary>
		private static readonly string[] XgePaths = new[]
		{
			@"C:\Program Files\Xoreax\IncrediBuild\IbConsole.exe",
			@"C:\Program Files (x86)\Xoreax\IncrediBuild\IbConsole.exe"
		};

		/// <summary>
		/// This data structure is used to communicate with the IncrediBuild thread that executes
		/// differencing tasks.
		/// </summary>
		private class XgeParams
		{
			public string mXgePath;
			public List<Tuple<long, DifferencingWork, Action<bool>>> mXgeWork;
			public TaskCompletionSource<bool> mResult;
		}

		/// <summary>
		/// Locates the path where IncrediBuild XGE is installed.
		/// </summary>
		/// <returns>
		/// The path to the console exe, or <b>null</b> if XGE cannot be found.
		/// </returns>
		[CanBeNull]
		private static string FindXGEPath()
		{
			// Returns the first of the two fixed install paths that exists, else null, which turns
			// XGE off.
			return XgePaths.FirstOrDefault(path => File.Exists(path));
		}

		/// <summary>
		/// Writes an XGE xml command description file.
		/// </summary>
		/// <param name="parms">
		/// The parameters holding the work to be described.
		/// </param>
		/// <param name="targetPath">
		/// The path to the target file to be saved.
		/// </param>
		private static void BuildXgeXml([NotNull] XgeParams parms, [NotNull] string targetPath)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "  ";

			// Get the current assembly's location, for the build tool...
			string targetExe = Assembly.GetEntryAssembly().Location;
			const string projectName = @"MelnoroDiff";

			using (XmlWriter writer = XmlWriter.Create(targetPath, settings))
			{
				writer.WriteStartDocument();

				writer.WriteStartElement("BuildSet");
				writer.WriteAttributeString("FormatVersion", "1");

				// Create the environments node...
				// This node includes information about the
				// tools to run and their parameters...(how to pipeline)
				writer.WriteStartElement("Environments");
				writer.WriteStartElement("Environment");
				writer.WriteAttributeString("Name", projectName);

				// The build tools section...
				writer.WriteStartElement("Tools");
				writer.WriteStartElement("Tool");
				writer.WriteAttributeString("Name", "DiffTool");
				// The diff tool is this program's entry assembly, run with the parameters from
				// GenerateCommandlineParameters.
				writer.WriteAttributeString("Path", targetExe);
				writer.WriteAttributeString("SingleInstancePerAgent", "True");
				writer.WriteAttributeString("AllowRestartOnLocal", "False");
				writer.WriteAttributeString("SkipIfProjectFailed", "True");
				writer.WriteAttributeString("AllowRemote", "True");
				writer.WriteEndElement();
				writer.WriteEndElement();

				// The build variables section...
				writer.WriteStartElement("Variables");
				writer.WriteStartElement("Variable");
				writer.WriteAttributeString("Name", "Path");
				writer.WriteAttributeString("Value", Environment.GetEnvironmentVariable("Path"));
				writer.WriteEndElement();
				writer.WriteEndElement();

				// End of the environments...
				writer.WriteEndElement();
				writer.WriteEndElement();

				// Create the project...
				// This node determines what project the tasks will be executed under.
				writer.WriteStartElement("Project");
				writer.WriteAttributeString("Name", projectName);
				writer.WriteAttributeString("Env", projectName);
				writer.WriteAttributeString("WorkingDir", Path.GetDirectoryName(targetExe));

				// Add the tasks...
				for (int i = 0; i < parms.mXgeWork.Count; ++i)
				{
					DifferencingWork work = parms.mXgeWork[i].Item2;
					writer.WriteStartElement("Task");
					writer.WriteAttributeString("Name", i.ToString());
					writer.WriteAttributeString("Tool", "DiffTool");
					// InputFiles holds both paths separated by ';'. Task names are list indexes.
					writer.WriteAttributeString("InputFiles", work.SourceFile.FullPath + ";" + work.TargetFile.FullPath);
					writer.WriteAttributeString("OutputFiles", work.PatchFile);
					writer.WriteAttributeString("Params", work.GenerateCommandlineParameters());
					writer.WriteEndElement();
				}

				// End of project...
				writer.WriteEndElement();

				// End of the build set...
				writer.WriteEndElement();

				writer.WriteEndDocument();
			}
		}

		/// <summary>
		/// Generates a working XGE temporary file path.
		/// </summary>
		/// <returns>
		/// The path to the working XGE temporary file.
		/// </returns>
		[NotNull]
		private static string GetXgeCommandPath()
		{
			// The millisecond timestamp keeps command files from separate runs apart. The file
			// goes in the directory named by TEMP.
			return Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Melnoro.Diff.XGE." + DateTime.Now.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss.fff") + ".xml");
		}

		/// <summary>
		/// The IncrediBuild thread for this differencing worker.
		/// </summary>
		/// <param name="workList">
		/// The work list of pending differencings to be generated.
		/// </param>
		private static void XgeThread(object workList)
		{
			XgeParams parms = workList as XgeParams;

			string xgeXml = GetXgeCommandPath();
			BuildXgeXml(parms, xgeXml);

			IRunningProcess process = Run.Execute(
				Path.GetDirectoryName(parms.mXgePath),
				parms.mXgePath,
				ProcessFlags.DoNotCaptureStandardError,
				null,
				xgeXml,
				"/NoLogo",
				"/ShowAgent",
				"/ShowCmd",
				"/ShowTime",
				"/OpenMonitor",
				"/LogLevel=Detailed");

			int result = process.WaitForExit();

			// Update the work list...
			for (int i = 0; i < parms.mXgeWork.Count; ++i)
			{
				DifferencingWork work = parms.mXgeWork[i].Item2;
				// A job counts as successful when its patch file exists, regardless of the XGE
				// exit code, which only sets the task result. The result is set before the
				// completion callbacks run, so the task can complete while ParallelDifferencing
				// instances are still being signalled.
				work.Successful = File.Exists(work.PatchFile);
			}

			// Set the result...
			parms.mResult.SetResult(result == 0);

			// Notify the work items that their work is complete...
			foreach (Tuple<long, DifferencingWork, Action<bool>> work in parms.mXgeWork)
				work.Item2.RaiseComplete();
		}

		#endregion IncrediBuild XGE Support

		/// <summary>
		/// Processes pending work on other worker threads.
		/// </summary>
		/// <param name="useIncrediBuildXGE">
		/// If <b>true</b> IncrediBuild XGE is used to parallelize the workload.
		/// </param>
		/// <returns>
		/// A task that will be complete when the work processing is done.
		/// </returns>
		public static Task<bool> ProcessWork(bool useIncrediBuildXGE)
		{
			TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();

			string xgePath = null;
			if (useIncrediBuildXGE)
			{
				// Locate XGE and enable it if it's found...
				xgePath = FindXGEPath();
				if (String.IsNullOrEmpty(xgePath))
					useIncrediBuildXGE = false;
			}

			// Use IncrediBuild?
			if (useIncrediBuildXGE)
			{
				long xgeMemoryEstimate = 0;
				int xgeIndex = 0;

				int xgeCount;
				List<Tuple<long, DifferencingWork, Action<bool>>> xgeWork = null;

				lock (mMemoryInUseLock)
				{
					// Locate all of the low-complexity jobs, we'll be passing those off
					// to IncrediBuild to run in an extremely efficient manner...
					xgeCount = mPendingWork.Count - 1;
					for (; xgeCount >= 0; --xgeCount)
					{
						Tuple<long, DifferencingWork, Action<bool>> work = mPendingWork[xgeCount];
						if (work.Item2 != null)
						{
							// The scan stops once another diff job would exceed mDiffWorkerCount -
							// 2 counted jobs or the memory budget. With 8 cores that is 7 workers
							// and a limit of 5 jobs. Compressor entries (null Item2) are skipped
							// and always stay local.
							if (work.Item1 + xgeMemoryEstimate > mAvailableMemoryToUse || xgeIndex + 1 > (mDiffWorkerCount - 2))
								break;

							xgeMemoryEstimate += work.Item1;
							++xgeIndex;
						}
					}

					++xgeCount;
					xgeWork = mPendingWork
						.Take(xgeCount)
						.Where(job => job.Item2 != null)
						.Reverse()
						.ToList();

					// Dispatch the tasks to IncrediBuild...
					if (xgeWork.Count > 3)
					{
						// With fewer than four diff jobs, everything stays local. Jobs handed to
						// XGE are removed by reference so the local scheduler never runs them too.
						// They never book memory here, and their completion goes through
						// RaiseComplete rather than WorkComplete.
						HashSet<DifferencingWork> toRemove = xgeWork.Select(job => job.Item2).ToHashSet();
						mPendingWork.RemoveAll(job => job.Item2 != null && toRemove.Contains(job.Item2));

						// Start a thread to process all these jobs on XGE...
						Thread thread = new Thread(XgeThread) { IsBackground = true, Name = "XGE Thread" };
						thread.Start(
							new XgeParams
							{
								mXgePath = xgePath,
								mXgeWork = xgeWork,
								mResult = completion
							});
					}
					else
					{
						Log.WriteLine("Not enough work to justify running IncrediBuild for differencing tasks.");
						completion.SetResult(true);
					}
				}
			}
			else
				completion.SetResult(true);

			// Perform normal work processing...
			ProcessWork();

			// Without XGE, or with too little work for it, the task is already complete; otherwise
			// it completes when XgeThread sets it. Local dispatch starts before returning either
			// way.
			return completion.Task;
		}

		private static void ProcessWork()
		{
			lock (mMemoryInUseLock)
			{
				if (mPendingWork.Count != mLastReportJobCount)
				{
					Log.WriteLine(Severity.Notice, "Parallel Differencer: {0} jobs pending needing roughly {1} bytes of memory.", mPendingWork.Count, mPendingWork.Sum(work => work.Item1).ToString("N0"));
					mLastReportJobCount = (uint)mPendingWork.Count;
				}
			}

			for (; ; )
			{
				Action action = null;

				// Can we find an appropriate job to dispatch?
				lock (mMemoryInUseLock)
				{
					// No work?
					if (mPendingWork.Count == 0 || mDiffWorkersInUse == mDiffWorkerCount)
						break;

					Tuple<long, DifferencingWork, Action<bool>> work = null;
					int i = mPendingWork.Count - 1;
					bool isBestFitJob = false;

					work = mPendingWork[i];
					// Jobs are taken from the end of the list. If that job's estimate exceeds the
					// memory not yet booked, a smaller job further down may run instead as a
					// best-fit job. This is allowed only while best-fit jobs number fewer than a
					// quarter of the regular jobs running: with 8 regular jobs up to 2 may run,
					// and with fewer than 4 regular jobs none may.
					if (work.Item1 > mAvailableMemoryToUse - mMemoryInUse)
					{
						// If we're already best-fitting too much, then there's no point in starting
						// another best-fit job...
						if (mBestFitWorkerCount < ((mDiffWorkersInUse - mBestFitWorkerCount) >> 2))
						{
							// No room for this, scan the list for something that does...
							for (; i >= 0; --i)
							{
								work = mPendingWork[i];
								if (work.Item1 <= mAvailableMemoryToUse - mMemoryInUse)
								{
									isBestFitJob = true;
									++mBestFitWorkerCount;
									break;
								}
							}

							// If nothing was found... bail...
							if (i < 0)
								break;
						}
						else
							break;
					}

					// Found it... dispatch it on a worker thread...
					action = () => work.Item3(isBestFitJob);
					// i is either the last index or the best-fit index found above. Memory and a
					// worker slot are booked under the lock before the job is queued, so a
					// concurrent pass cannot hand out the same capacity. WorkComplete later
					// returns exactly Item1.
					mPendingWork.RemoveAt(i);
					mMemoryInUse += work.Item1;
					++mDiffWorkersInUse;

					Log.WriteLine(Severity.Notice, "Scheduled a {0}job using an estimated {1} bytes of memory leaving an estimated {2} bytes of memory free.", isBestFitJob ? "best-fit " : String.Empty, work.Item1.ToString("N0"), (mAvailableMemoryToUse - mMemoryInUse).ToString("N0"));
				}

				// Reached only with action set, since every path that leaves it null breaks out of
				// the loop.
				mDiffWorkers.Add(action);
			}

			lock (mMemoryInUseLock)
			{
				// Packs the pending count into the upper 32 bits, regular jobs into bits 16 to 31
				// and best-fit jobs into the low 16 bits, so one compare detects any change. For
				// example, 5 pending, 3 regular and 1 best-fit give 0x0000000500030001.
				unchecked
				{
					// Report activity if anything's running...
					ulong state = (ulong)mPendingWork.Count;
					state <<= 32;
					state |= (ulong)(mDiffWorkersInUse - mBestFitWorkerCount) << 16;
					state |= mBestFitWorkerCount;

					if (state != mLastReportActivity)
					{
						Log.WriteLine(Severity.Notice, "{0} pending jobs, {1} regular jobs running, {2} best-fit jobs running.", mPendingWork.Count, mDiffWorkersInUse - mBestFitWorkerCount, mBestFitWorkerCount);
						mLastReportActivity = state;
					}
				}
			}
		}

	}

	/// <summary>
	/// An XDelta handling/wrapping class.
	/// </summary>
	static class XDelta
	{
		#region Static Public Methods

		/// <summary>
		/// Generates the differences between two files.
		/// </summary>
		/// <param name="oldFile">
		/// The old file to patch+to diff from.
		/// </param>
		/// <param name="newFile">
		/// The new file to diff to.
		/// </param>
		/// <param name="outputPatchFile">
		/// The target patch file to be generated.
		/// </param>
		/// <returns>
		/// <b>true</b> if the operation was a success, <b>false</b> if not.
		/// </returns>
		public static bool Diff(
			[NotNull] string oldFile,
			[NotNull] string newFile,
			[NotNull] string outputPatchFile)
		{
			if (String.IsNullOrEmpty(XDeltaExe))
				return false;

			// -e = generate a patch file, -9 = ultra-high level compression, -S djw = use the djw secondary compressor...
			IRunningProcess process = Run.Execute(null, XDeltaExe, ProcessFlags.DoNotCaptureStandardOutput, null, "-e", "-9", "-S", "djw", "-vfs", oldFile, newFile, outputPatchFile);
			int result = process.WaitForExit();

			if (result != 0)
				Log.WriteLine(Severity.Warning, "XDelta: Failed to generate a diff from '{0}' to '{1}'.", oldFile, newFile);

			return result == 0;
		}

		/// <summary>
		/// Applies the difference information generated from <see cref="Diff"/> to a binary file.
		/// </summary>
		/// <param name="oldFile">
		/// The original original file.
		/// </param>
		/// <param name="patchFile">
		/// The patch file to apply.
		/// </param>
		/// <param name="outputNewFile">
		/// Where to output the target file.
		/// </param>
		/// <returns>
		/// <b>true</b> if the operation was a success, <b>false</b> if not.
		/// </returns>
		public static bool Patch(
			[NotNull] string oldFile,
			[NotNull] string patchFile,
			[NotNull] string outputNewFile)
		{
			if (String.IsNullOrEmpty(XDeltaExe))
				return false;

			// -d decodes the patch; -vfs is as in Diff.
			IRunningProcess process = Run.Execute(null, XDeltaExe, ProcessFlags.DoNotCaptureStandardOutput, null, "-d", "-vfs", oldFile, patchFile, outputNewFile);
			int result = process.WaitForExit();

			if (result != 0)
				Log.WriteLine(Severity.Error, "XDelta: Failed to patch '{0}' with '{1}' to '{2}'.", oldFile, patchFile, outputNewFile);

			return result == 0;
		}

		#endregion

		/// <summary>
		/// The full path to the xdelta3.exe application.
		/// </summary>
		private static readonly string XDeltaExe;

		static XDelta()
		{
			string binaryPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

			XDeltaExe = Path.Combine(binaryPath, "xdelta3.exe");
			// XDeltaExe is null when xdelta3.exe is not next to the entry assembly, so Diff and
			// Patch return false without starting a process.
			if (!File.Exists(XDeltaExe))
				XDeltaExe = null;
		}
	}
}
