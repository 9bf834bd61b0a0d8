/*
 * Declares the entry points of the MelnoroNative library: MD5 hashing through a context handle,
 * in-memory GZ, LZMA and LZMA2 encoding and decoding, bsdiff diff and patch on files, memory
 * estimates, statistics counters and physical-memory queries. Pointer arguments are raw memory
 * that the caller must keep pinned for the duration of the call. An MD5 context from
 * MD5_Initialize is passed to MD5_Update and MD5_GetDigest and then to MD5_Free. A
 * DiffPrepInterface pointer from BS_DiffPrep is used with BS_DiffWithPrep and released with
 * BS_DiffPrepFree; the empty struct only gives that pointer a type of its own.
 */
using System.Runtime.InteropServices;

namespace Melnoro.Native
{
	/// <summary>
	/// A prepared old file of the native bsdiff: its bytes and suffix array. Opaque here.
	/// </summary>
	internal struct DiffPrepInterface
	{
	}

	/// <summary>
	/// An old file read and sorted once by BSPatchNative.DiffPrep, for several diffs against it.
	/// </summary>
	public interface IDiffPrepInterface : System.IDisposable
	{
		/// <summary>
		/// The old file's path as it was passed to DiffPrep, which the compression tests check.
		/// </summary>
		string Filename { get; }
	}

	/// <summary>
	/// The entry points of the native library built from native/ (MelnoroNative).
	/// </summary>
	internal static unsafe class NativeMethods
	{
		/// <summary>
		/// Given without a prefix or extension; the .NET runtime's library probing adds the
		/// platform-specific file name parts.
		/// </summary>
		const string Library = "MelnoroNative";

		[DllImport(Library)]
		internal static extern void* MD5_Initialize();

		[DllImport(Library)]
		internal static extern void MD5_Update(void* context, byte* data, ulong length);

		[DllImport(Library)]
		internal static extern void MD5_GetDigest(void* context, byte* digest);

		[DllImport(Library)]
		internal static extern void MD5_Free(void* context);

		/// <summary>
		/// The encoders return a length as a ulong and take a level, and the decoders return an
		/// int; all of them write into a target buffer whose size the caller gives.
		/// </summary>
		[DllImport(Library)]
		internal static extern ulong GZ_Encode(byte* source, ulong sourceLength, byte* target, ulong targetLength, int level);

		[DllImport(Library)]
		internal static extern int GZ_Decode(byte* source, ulong sourceLength, byte* target, ulong targetLength);

		[DllImport(Library)]
		internal static extern ulong LZMA_Encode(byte* source, ulong sourceLength, byte* target, ulong targetLength, int level);

		[DllImport(Library)]
		internal static extern int LZMA_Decode(byte* source, ulong sourceLength, byte* target, ulong targetLength);

		[DllImport(Library)]
		internal static extern ulong LZMA2_Encode(byte* source, ulong sourceLength, byte* target, ulong targetLength, int level);

		[DllImport(Library)]
		internal static extern int LZMA2_Decode(byte* source, ulong sourceLength, byte* target, ulong targetLength);

		/// <summary>
		/// LPUTF8Str marshals the path as a null-terminated UTF-8 string, so non-ASCII paths reach
		/// the native code as UTF-8.
		/// </summary>
		[DllImport(Library)]
		internal static extern DiffPrepInterface* BS_DiffPrep([MarshalAs(UnmanagedType.LPUTF8Str)] string oldFile);

		[DllImport(Library)]
		internal static extern void BS_DiffPrepFree(DiffPrepInterface* prep);

		[DllImport(Library)]
		internal static extern int BS_DiffWithPrep(DiffPrepInterface* prep, [MarshalAs(UnmanagedType.LPUTF8Str)] string newFile, [MarshalAs(UnmanagedType.LPUTF8Str)] string patchFile);

		[DllImport(Library)]
		internal static extern int BS_Diff([MarshalAs(UnmanagedType.LPUTF8Str)] string oldFile, [MarshalAs(UnmanagedType.LPUTF8Str)] string newFile, [MarshalAs(UnmanagedType.LPUTF8Str)] string patchFile);

		/// <summary>
		/// The patch is passed as memory with a signed long length, unlike the ulong lengths of the
		/// codecs; the old and new files stay paths.
		/// </summary>
		[DllImport(Library)]
		internal static extern int BS_Patch([MarshalAs(UnmanagedType.LPUTF8Str)] string oldFile, byte* patch, long patchLength, [MarshalAs(UnmanagedType.LPUTF8Str)] string newFile);

		/// <summary>
		/// These estimates are computed from sizes alone, so they can be asked for before any file
		/// is read.
		/// </summary>
		[DllImport(Library)]
		internal static extern long BS_GetDiffPrepMemoryUsage(long oldSize);

		[DllImport(Library)]
		internal static extern long BS_GetDiffGenMemoryUsage(long oldSize, long newSize);

		[DllImport(Library)]
		internal static extern long BS_GetDiffMemoryUsage(long oldSize, long newSize);

		[DllImport(Library)]
		internal static extern int BS_GetStatCount();

		/// <summary>
		/// Statistics are read by index; the returned name is a native C string, which the
		/// compression tests see as the name "Diffs" through BSPatchNative.GetStats.
		/// </summary>
		[DllImport(Library)]
		internal static extern sbyte* BS_GetStatName(int stat);

		[DllImport(Library)]
		internal static extern ulong BS_GetStat(int stat);

		[DllImport(Library)]
		internal static extern ulong MEM_GetTotalPhysicalMemory();

		[DllImport(Library)]
		internal static extern ulong MEM_GetAvailablePhysicalMemory();
	}
}
