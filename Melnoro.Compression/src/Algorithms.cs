/*
 * Maps each CompressionAlgorithm value to a codec and offers one compress and one decompress entry
 * point over caller-supplied byte ranges. Both pass the ranges to Common.Validate first and then
 * dispatch on the algorithm. None is a plain copy, and the others call the Gzip, Lzma and Lzma2
 * encoders at their default levels or the matching decoders. Compression reports its result as a
 * byte count, and decompression reports success or failure.
 */
using Melnoro.Core;
using System;
using System.Linq;
using Melnoro.Native;

namespace Melnoro.Compression
{
    public enum CompressionAlgorithm
    {
        None,
        Gzip,
        Lzma,
        Lzma2,
    }

    public static class Algorithms
    {
        /// <summary>
        /// Holds every enum value in ascending order, so with values 0 to 3 the index of a value
        /// here equals its integer value; CompressionStats indexes its slots on that basis.
        /// </summary>
        public static readonly CompressionAlgorithm[] Compression = Enum.GetValues(typeof(CompressionAlgorithm)).Cast<CompressionAlgorithm>().ToArray();

        // returns 0 if failure or it failed to compress as small, otherwise the actual compressed size
        public static ulong Compress(CompressionAlgorithm algorithm, byte[] source, ulong sourceOffset, ulong sourceLength, byte[] target, ulong targetOffset, ulong targetLength)
        {
            Common.Validate(source, sourceOffset, sourceLength, target, targetOffset, targetLength);
            switch (algorithm)
            {
                case CompressionAlgorithm.None:
                    // None stores the input as is, so it returns 0 when the target can't hold all
                    // of it: 10 source bytes into a 9-byte target gives 0.
                    if (targetLength < sourceLength)
                        return 0;
                    
                    Array.Copy(source, (long)sourceOffset, target, (long)targetOffset, (long)sourceLength);
                    return sourceLength;

                case CompressionAlgorithm.Gzip:
                    return Gzip.Encode(source, sourceOffset, sourceLength, target, targetOffset, targetLength, Gzip.DefaultCompressionLevel);

                case CompressionAlgorithm.Lzma:
                    return Lzma.Encode(source, sourceOffset, sourceLength, target, targetOffset, targetLength, Lzma.DefaultCompressionLevel);

                case CompressionAlgorithm.Lzma2:
                    return Lzma2.Encode(source, sourceOffset, sourceLength, target, targetOffset, targetLength, Lzma2.DefaultCompressionLevel);

                // Reached by any integer cast to the enum that is not a named value.
                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }

        public static bool Decompress(CompressionAlgorithm algorithm, byte[] source, ulong sourceOffset, ulong sourceLength, byte[] target, ulong targetOffset, ulong targetLength)
        {
            Common.Validate(source, sourceOffset, sourceLength, target, targetOffset, targetLength);
            switch (algorithm)
            {
                case CompressionAlgorithm.None:
                    // A stored chunk must fill the target exactly: a 10-byte source into a 12-byte
                    // target returns false instead of leaving two bytes unset.
                    if (targetLength != sourceLength)
                        return false;

                    Array.Copy(source, (long)sourceOffset, target, (long)targetOffset, (long)sourceLength);
                    return true;

                case CompressionAlgorithm.Gzip:
                    return Gzip.Decode(source, sourceOffset, sourceLength, target, targetOffset, targetLength);

                case CompressionAlgorithm.Lzma:
                    return Lzma.Decode(source, sourceOffset, sourceLength, target, targetOffset, targetLength);

                case CompressionAlgorithm.Lzma2:
                    return Lzma2.Decode(source, sourceOffset, sourceLength, target, targetOffset, targetLength);

                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm));
            }
        }
    }
}
