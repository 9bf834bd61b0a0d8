/*
 * Holds one file's full path, relative path and size, and computes its verification token later
 * through a task made by Process. Process creates that task without starting it, so a caller must
 * start it (FileCollection does so on a scheduler limited to two workers). Process must run, and
 * its task must be started, before VerificationToken is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// File data immutable object. When constructed it gathers data about the file:
	///   * File size
	///   * Verification token
	/// </summary>
	public class FileData
	{
		#region FullPath

		public string FullPath { get; private set; }

		#endregion

		#region RelativePath

		public string RelativePath { get; private set; }

		#endregion

		#region FileSize

		/// <summary>
		/// Comes from the FileInfo length at construction and is not read again, so later changes
		/// to the file are not reflected.
		/// </summary>
		public long FileSize { get; private set; }

		#endregion

		#region VerificationToken

		private Task<IVerificationToken> mVerificationTokenTask;
		private VerificationTokenCompute mVerificationTokenCompute;

		public IVerificationToken VerificationToken
		{
			// Result blocks until hashing finishes, and rethrows any failure of the compute
			// delegate wrapped in an AggregateException.
			get { return mVerificationTokenTask.Result; }
		}
		#endregion

		public FileData(string fullPath, long fileSize, string relativePath, VerificationTokenCompute verificationTokenCompute)
		{
			FullPath = fullPath;
			FileSize = fileSize;
			RelativePath = relativePath;
			mVerificationTokenCompute = verificationTokenCompute;
		}

		public FileData(FileInfo info, string relativePath, VerificationTokenCompute verificationTokenCompute)
			: this(info.FullName, info.Length, relativePath, verificationTokenCompute)
		{
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", MessageId = "Melnoro.Artifacts.LimitedConcurrencyLevelTaskScheduler.#ctor(System.Int32)"), SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", MessageId = "limitedScheduler"), SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", MessageId = "limitedScheduler")]
		public virtual IEnumerable<Task> Process()
		{
			try
			{
				// Schedule reading the stream of the file to compute its token.
				mVerificationTokenTask = new Task<IVerificationToken>(() =>
				{
					// FileShare.ReadWrite lets hashing proceed while other handles have the file
					// open for writing. The stream is disposed as soon as the compute delegate
					// returns.
					using (FileStream fileStream = File.Open(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						return mVerificationTokenCompute(fileStream, null); // We don't want the task to react to cancellation requests.
				}, TaskCreationOptions.LongRunning);

				return new Task[] { mVerificationTokenTask };
			}
			catch (Exception ex)
			{
				// Only the creation of the task is covered here. Errors during hashing surface
				// later, from the task itself.
				Log.WriteLine(Severity.Error, "Failed to process \"{0}\"", FullPath);
				Log.WriteException(ex);
				throw;
			}
		}

		internal Stream OpenRead()
		{
			// Unlike the hashing stream, FileShare.Read here refuses to open while another handle
			// is writing.
			return File.Open(FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		}
	}
}
