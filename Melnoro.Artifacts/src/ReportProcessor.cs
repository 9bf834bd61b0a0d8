using System;
using System.Collections.Generic;
using System.Threading;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// A processor meant to be used to verify the files against the artifacts.
	/// </summary>
	public class ReportProcessor : IArtifactProcessor
	{
		#region ExtraneousFileExcludeFilter

		/// <summary>
		/// Gets or sets a filter for excluding files from for check on extraneous files with respect to existing artifacts.
		/// This should be provided when we want to check artifacts for extraneous files which some of them may be
		/// excluded from for ArtifactBuild.
		/// </summary>
		public Func<string, bool> ExtraneousFileExcludeFilter { get; set; }
		#endregion

		#region IncludeFileFilter

		/// <summary>
		/// Gets or sets the include file filter.
		/// </summary>
		/// <value>
		/// The include file filter.
		/// </value>
		public Func<ArtifactFile, bool> IncludeFileFilter { get; set; }
		#endregion

		#region MismatchesFound

		/// <summary>
		/// Only ever set to true, so once set it stays true for the life of this instance,
		/// including across later OnStart calls.
		/// </summary>
		public bool MismatchesFound { get; private set; }
		#endregion

		private VerifyArtifactFileQueue mVerificationQueue;
		public void OnStart(IEnumerable<ArtifactFile> files)
		{
			// OnStart must run before GetNextFile, because the queue does not exist until then.
			mVerificationQueue = new VerifyArtifactFileQueue(files);
		}

		public ArtifactFile GetNextFile()
		{
			return mVerificationQueue.GetNextFile();
		}

		public bool Process(LocalFileStatus status, ArtifactFile artifactFile, string localTarget, CancellationToken? cancellationToken)
		{
			Log.WriteLine(status, "\"{0}\"", localTarget);

			// Track whether the artifact has any file that doesn't match what it represents.
			switch (status)
			{
				// Any other status leaves the flag unchanged.
				case LocalFileStatus.Missing:
				case LocalFileStatus.SizeMismatch:
				case LocalFileStatus.DataMismatch:
					MismatchesFound = true;
					break;
			}

			// The result is always true, whatever the status, so processing continues past
			// mismatches.
			return true;
		}


		public void WaitForCompletion()
		{
			// Nothing to do.
		}

		public bool OnComplete(bool successful, bool clean, string localPath, IEnumerable<Artifact> artifacts)
		{
			// The result is true whatever the outcome.
			return true;
		}
	}
}
