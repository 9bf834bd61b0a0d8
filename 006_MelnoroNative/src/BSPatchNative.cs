using System;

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
			DiffPrepInterface* intrface = mInterface;

			if (intrface != null)
			{
				NativeMethods.BS_DiffPrepFree(intrface);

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
	}
}
