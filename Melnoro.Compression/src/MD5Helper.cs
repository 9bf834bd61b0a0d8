/*
 * Hashes a whole file or stream with MD5 and converts hex strings to bytes. The path, FileInfo and
 * Stream overloads narrow down to one method. That method pushes every block delivered by
 * ProcessRead into a single MD5 instance and returns its digest. HexStringToByteArray reads two
 * characters per byte, high nibble first, and throws on null, on an odd length and on any non-hex
 * character.
 */
using System;
using System.IO;
using System.Threading;
using Melnoro.Core;
using Melnoro.Native;
using System.Runtime.CompilerServices;

namespace Melnoro.Compression
{
    public static class MD5Helper
    {
        private static readonly byte[] EmptyArray = new byte[0];
        public const int MD5Length = 16; // 32 hex digits.

        public static byte[] GetFileMD5(string file, CancellationToken? cancellationToken)
        {
            return new FileInfo(file).GetMD5(cancellationToken);
        }

        public static byte[] GetMD5(this FileInfo file, CancellationToken? cancellationToken)
        {
            // FileShare.Read lets other readers open the file during hashing but not writers.
            using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                return stream.GetMD5(file.Length, cancellationToken);
        }

        public static byte[] GetMD5(this Stream stream, CancellationToken? cancellationToken)
        {
            // Stream.Length needs a stream that supports it; other streams must use the overload
            // taking an explicit length.
            return stream.GetMD5(stream.Length, cancellationToken);
        }

        public static byte[] GetMD5(this Stream stream, long length, CancellationToken? cancellationToken)
        {
            using (MD5 md5 = new MD5())
            {
                stream.ProcessRead(length, data =>
                {
                    md5.Update(data, 0, data.Length);
                    return true;
                }, cancellationToken);
                // The digest is taken inside the using block, while the MD5 object is still live.
                return md5.GetDigest();
            }
        }

        /// <summary>
        /// Converts a hex string to a byte array.
        /// </summary>
        /// <param name="hexString">A hex string with an even number of characters.</param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(string hexString)
        {
            if (hexString == null)
                throw new ArgumentNullException(nameof(hexString));

            // Tests the low bit: each byte needs two characters, so an odd length can't be
            // converted.
            if ((hexString.Length & 1) == 1)
                throw new ArgumentOutOfRangeException(nameof(hexString), "The hexadecimal string must have an even number of characters.");

            int length = hexString.Length;

            byte[] result = new byte[length / 2];

            for (int i = 0; i < length; i += 2)
            {
                char high = hexString[i];
                char low = hexString[i + 1];

                // Example: "3F" gives 3 << 4 = 48 plus 15, so the byte is 63.
                int h = GetHexCharValue(high) << 4;
                int l = GetHexCharValue(low);

                result[i / 2] = (byte)(h + l);
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int GetHexCharValue(char hexChar)
        {
            // Both letter cases are accepted, so "ab" and "AB" both give 171.
            if ('0' <= hexChar && hexChar <= '9')
                return hexChar - '0';
            else if ('A' <= hexChar && hexChar <= 'F')
                return (hexChar - 'A') + 10;
            else if ('a' <= hexChar && hexChar <= 'f')
                return (hexChar - 'a') + 10;
            else
                throw new ArgumentOutOfRangeException(nameof(hexChar), $"'{hexChar.ToString()}' is not within 0-9, a-f, or A-F");
        }
    }
}
