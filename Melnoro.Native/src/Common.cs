using System;

namespace Melnoro.Native
{
	public static class Common
	{
		/// <summary>
		/// Throws on a null array or a span that does not fit; returns normally when both fit.
		/// </summary>
		public static void Validate(byte[] source,
		                            ulong sourceOffset,
		                            ulong sourceLength,
		                            byte[] target,
		                            ulong targetOffset,
		                            ulong targetLength)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			
			if (target == null)
			{
				throw new ArgumentNullException("target");
			}

			ulong sourceSize = (ulong)source.Length;

			// An offset equal to the size is rejected even with zero length, so an empty array
			// always throws.
			if (sourceOffset >= sourceSize)
			{
				throw new ArgumentOutOfRangeException("sourceOffset");
			}

			// Example: a 10-byte array accepts offset 8 with length 2 but rejects length 3. The
			// length is compared with the room left, so no sum can wrap around.
			if (sourceLength > sourceSize - sourceOffset)
			{
				throw new ArgumentOutOfRangeException("sourceLength");
			}

			ulong targetSize = (ulong)target.Length;

			if (targetOffset >= targetSize)
			{
				throw new ArgumentOutOfRangeException("targetOffset");
			}

			if (targetLength > targetSize - targetOffset)
			{
				throw new ArgumentOutOfRangeException("targetLength");
			}
		}
	}
}
