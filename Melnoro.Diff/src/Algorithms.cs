/*
 * Routes memory estimates, diffs and patches to the implementation for the requested
 * PatchAlgorithm. BSDiff is the only handled case, and any other value throws
 * ArgumentOutOfRangeException, so a new algorithm needs a case in each of the three switches.
 */
using System;
using System.Linq;

namespace Melnoro.Diff
{
	public static class Algorithms
	{
		public static long GetDiffMemoryUsage(PatchAlgorithm algorithm, long oldFileSize, long newFileSize)
		{
			switch (algorithm)
			{
				case PatchAlgorithm.BSDiff: return BSPatch.GetDiffMemoryUsage(oldFileSize, newFileSize);
				default: throw new ArgumentOutOfRangeException(nameof(algorithm));
			}
		}

		public static bool Diff(PatchAlgorithm algorithm, string oldFile, string newFile, string outputPatchFile)
		{
			switch (algorithm)
			{
				case PatchAlgorithm.BSDiff: return BSPatch.Diff(oldFile, newFile, outputPatchFile);
				default: throw new ArgumentOutOfRangeException(nameof(algorithm));
			}
		}

		public static bool Patch(PatchAlgorithm algorithm, string oldFile, string patchFile, string outputNewFile)
		{
			switch (algorithm)
			{
				case PatchAlgorithm.BSDiff: return BSPatch.Patch(oldFile, patchFile, outputNewFile);
				default: throw new ArgumentOutOfRangeException(nameof(algorithm));
			}
		}

		/// <summary>
		/// Lists every declared PatchAlgorithm value, filled once when the class is initialized, in
		/// the order Enum.GetValues returns them.
		/// </summary>
		public static readonly PatchAlgorithm[] Patching = Enum.GetValues(typeof(PatchAlgorithm)).Cast<PatchAlgorithm>().ToArray();
	}
}
