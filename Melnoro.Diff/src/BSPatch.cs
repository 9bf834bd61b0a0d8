/*
 * Wraps the native bsdiff routines. Diff and DiffWithPrep have native code write an uncompressed
 * patch to outputPatchFile plus ".tmp", then compress it into outputPatchFile. Patch decompresses
 * the patch before the native call. DiffPrep must run first to supply DiffWithPrep's prep data.
 */
using Melnoro.Compression;
using Melnoro.Core;
using Melnoro.Native;
using System;

namespace Melnoro.Diff
{
	internal static class BSPatch
	{
		public static long GetDiffMemoryUsage(long oldFileSize, long newFileSize)
		{
			return BSPatchNative.GetDiffMemoryUsage(oldFileSize, newFileSize);
		}

		public static IDiffPrepInterface DiffPrep(string oldFile)
		{
			try
			{
				return BSPatchNative.DiffPrep(oldFile);
			}
			catch (Exception ex)
			{
				Log.WriteLine(Severity.Error, "BSDiffPrep: Failed to prepare the diff for '{0}'", oldFile);
				Log.WriteException(ex);
			}

			// Failures are logged and reported as null instead of thrown.
			return null;
		}

		public static bool DiffWithPrep(IDiffPrepInterface prepData, string newFile, string outputPatchFile)
		{
			// For example, "a.patch" is diffed into "a.patch.tmp", which the finally block removes
			// whatever the outcome.
			string patchTmp = outputPatchFile + ".tmp";
			try
			{
				if (!BSPatchNative.DiffWithPrep(prepData, newFile, patchTmp))
				{
					Log.WriteLine(Severity.Error, "BSDiffWithPrep: Failed to generate the diff from '{0}' to '{1}'", prepData.Filename, newFile);
					return false;
				}

				// Wait is called before true is returned and before the finally block deletes the
				// temporary file that the compressor reads.
				new ParallelFileCompressor(patchTmp, outputPatchFile).Wait();
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteLine(Severity.Warn, "BSDiffWithPrep: Failed to generate the diff from '{0}' to '{1}': {2}", prepData.Filename, newFile, ex.Message);
				Log.WriteException(ex);
				// Only the exception path deletes the output; a false result from the native diff
				// leaves it untouched.
				Pathing.SafeDelete(outputPatchFile);
				return false;
			}
			finally
			{
				Pathing.SafeDelete(patchTmp);
			}
		}

		public static bool Diff(string oldFile, string newFile, string outputPatchFile)
		{
			string patchTmp = outputPatchFile + ".tmp";
			try
			{
				if (!BSPatchNative.Diff(oldFile, newFile, patchTmp))
				{
					Log.WriteLine(Severity.Error, "BSDiff: Failed to generate the diff from '{0}' to '{1}'", oldFile, newFile);
					return false;
				}

				new ParallelFileCompressor(patchTmp, outputPatchFile).Wait();
				return true;
			}
			catch (Exception ex)
			{
				Log.WriteLine(Severity.Warn, "BSDiff: Failed to generate the diff from '{0}' to '{1}': {2}", oldFile, newFile, ex.Message);
				Log.WriteException(ex);
				Pathing.SafeDelete(outputPatchFile);
				return false;
			}
			finally
			{
				Pathing.SafeDelete(patchTmp);
			}
		}

		public static bool Patch(string oldFile, string patchFile, string outputNewFile)
		{
			// Unlike the diff methods, this does not catch exceptions from decompression or the
			// native patch, so they reach the caller.
			return BSPatchNative.Patch(oldFile, ParallelFileCompressor.Decompress(patchFile), outputNewFile);
		}
	}
}
