using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnoro.Native
{
	/// <summary>
	/// Owns one native diff-prep block, freed by Dispose or the finalizer.
	/// </summary>
	internal unsafe class DiffPrepState : IDiffPrepInterface, IDisposable
	{
		internal DiffPrepInterface* mInterface;
		internal string mFilename;

		void Cleanup()
		{
			if (mInterface != null)
			{
				NativeMethods.BS_DiffPrepFree(mInterface);

				// Clearing the pointer makes repeated Dispose calls skip the native free.
				mInterface = null;
			}
		}

		public virtual string Filename
		{
			get
			{
				return mFilename;
			}
		}

		~DiffPrepState()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			Cleanup();
		}

		public void Dispose()
		{
			Dispose(true);
			// The block is already freed, so the finalizer need not run.
			GC.SuppressFinalize(this);
		}
	}

	public static class BSPatchNative
	{
		static int mStatCount;
		static string[] mStatNames;

		/// <summary>
		/// Sizes come straight from the native library; these wrappers add no checks.
		/// </summary>
		public static long GetDiffPrepMemoryUsage(long oldFileSize)
		{
			return NativeMethods.BS_GetDiffPrepMemoryUsage(oldFileSize);
		}

		public static long GetDiffGenMemoryUsage(long oldFileSize, long newFileSize)
		{
			return NativeMethods.BS_GetDiffGenMemoryUsage(oldFileSize, newFileSize);
		}

		public static long GetDiffMemoryUsage(long oldFileSize, long newFileSize)
		{
			return NativeMethods.BS_GetDiffMemoryUsage(oldFileSize, newFileSize);
		}

		/// <summary>
		/// Reads and sorts the old file once, for several DiffWithPrep calls; throws when it can't.
		/// </summary>
		public static unsafe IDiffPrepInterface DiffPrep(string oldFile)
		{
			DiffPrepInterface* prep = NativeMethods.BS_DiffPrep(oldFile);
			if (prep == null)
			{
				throw new System.IO.IOException("Failed to read and sort '" + oldFile + "' for diffing.");
			}

			return new DiffPrepState { mInterface = prep, mFilename = oldFile };
		}

		/// <summary>
		/// Writes the uncompressed patch from the prepared old file to newFile.
		/// </summary>
		public static unsafe bool DiffWithPrep(IDiffPrepInterface prep, string newFile, string patchFile)
		{
			return NativeMethods.BS_DiffWithPrep(((DiffPrepState)prep).mInterface, newFile, patchFile) != 0;
		}

		public static bool Diff(string oldFile, string newFile, string patchFile)
		{
			return NativeMethods.BS_Diff(oldFile, newFile, patchFile) != 0;
		}

		/// <summary>
		/// Writes newFile from oldFile and a whole, uncompressed patch; false when the patch is corrupt.
		/// </summary>
		public static unsafe bool Patch(string oldFile, byte[] patch, string newFile)
		{
			fixed (byte* patchData = patch)
			{
				return NativeMethods.BS_Patch(oldFile, patchData, patch.Length, newFile) != 0;
			}
		}

		/// <summary>
		/// The native library's counters, by name, as they stand now.
		/// </summary>
		public static unsafe IEnumerable<BSStatPair> GetStats()
		{
			if (mStatNames == null)
			{
				mStatCount = NativeMethods.BS_GetStatCount();
				mStatNames = Enumerable.Range(0, mStatCount).Select(stat => new string(NativeMethods.BS_GetStatName(stat))).ToArray();
			}

			return Enumerable.Range(0, mStatCount).Select(stat => new BSStatPair(mStatNames[stat], NativeMethods.BS_GetStat(stat))).ToArray();
		}
	}
}
