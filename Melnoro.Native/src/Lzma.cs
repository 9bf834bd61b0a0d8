namespace Melnoro.Native
{
	public static class Lzma
	{
		/// <summary>
		/// Writable static field; an assignment affects every later reader here.
		/// </summary>
		public static int DefaultCompressionLevel = 4;

		/// <summary>
		/// Compresses the source span into the target span.
		/// </summary>
		/// <returns>The compressed size; 0 on failure or when the result does not fit the target.</returns>
		public static unsafe ulong Encode(byte[] source, ulong sourceOffset, ulong sourceLength, byte[] target, ulong targetOffset, ulong targetLength, int level)
		{
			fixed (byte* sourceData = source, targetData = target)
			{
				return NativeMethods.LZMA_Encode(sourceData + sourceOffset, sourceLength, targetData + targetOffset, targetLength, level);
			}
		}

		/// <summary>
		/// Decompresses the source span into exactly the target span; false on any error.
		/// </summary>
		public static unsafe bool Decode(byte[] source, ulong sourceOffset, ulong sourceLength, byte[] target, ulong targetOffset, ulong targetLength)
		{
			fixed (byte* sourceData = source, targetData = target)
			{
				return NativeMethods.LZMA_Decode(sourceData + sourceOffset, sourceLength, targetData + targetOffset, targetLength) != 0;
			}
		}
	}
}
