using Melnoro.Compression;
using Melnoro.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
namespace Melnoro.Artifacts
{
    /// <summary>
    /// Token for chunked md5 verification.
    /// Each chunk is 2^24=0x01000000=16777216 bytes long (except the last chunk).
    /// Binary format: uint8 log_2(size of chunk), followed by the MD5 bytes for each chunk.
    /// </summary>
    public class VerificationTokenChunkedMD5 : IVerificationToken
    {
        public const int ChunkSize = 0x01000000;

        private readonly IReadOnlyList<byte[]> mMD5s;
        public IReadOnlyList<byte[]> MD5s { get { return mMD5s; } }

        private VerificationTokenChunkedMD5() { }

        public VerificationTokenChunkedMD5(string hexString)
        {
            if(hexString == null)
            {
                throw new ArgumentNullException("hexString");
            }
            // The first 2 hex characters hold the chunk-size byte, and each digest takes 2 *
            // MD5Length characters. For example, a token for two chunks has 2 + 2 * 32 = 66
            // characters.
            if(hexString.Length < 2 || hexString.Length % 2 != 0 || (hexString.Length - 2) % (2 * MD5Helper.MD5Length) != 0)
            {
                throw new ArgumentOutOfRangeException("hexString", string.Format("Expected 2 + n * {0} characters, got {1}.", 2 * MD5Helper.MD5Length, hexString.Length));
            }
            
            byte[] data = MD5Helper.HexStringToByteArray(hexString);

            // The first byte is the log2 of the chunk size. Only 24 is accepted (1 << 24 ==
            // ChunkSize), so tokens built with any other chunk size are rejected rather than read
            // with the wrong boundaries.
            int chunkSize = 1 << data[0];
            if(chunkSize != ChunkSize)
            {
                throw new ArgumentOutOfRangeException("hexString", string.Format("The token has a chunk size of {0} instead of {1}.", chunkSize, ChunkSize));
            }

            int n = 1;
            List<byte[]> md5s = new List<byte[]>();
            mMD5s = md5s;

            // The length check above makes data.Length - 1 a multiple of MD5Length, so each copy
            // stays inside data. If only the size byte is present, the token has no digests.
            while(n < data.Length)
            {
                byte[] digest = new byte[MD5Helper.MD5Length];

                System.Array.Copy(data, n, digest, 0, MD5Helper.MD5Length);
                md5s.Add(digest);
                n += MD5Helper.MD5Length;
            }
        }

        /// <summary>
        /// Creates a new ChunkedMD5 from a precomputed list of md5s. Each md5 must be of size MD5Helper.MD5Length.
        /// </summary>
        /// <param name="md5s">The md5s. Each md5 must be of size MD5Helper.MD5Length. </param>
        private VerificationTokenChunkedMD5(IReadOnlyList<byte[]> md5s)
        {
            if(md5s == null)
            {
                throw new ArgumentNullException("data");
            }

            // Each digest is copied, so later changes to the caller's arrays do not alter this
            // token. Null entries and digests of the wrong length are rejected.
            List<byte[]> copy = new List<byte[]>(md5s.Count);

            foreach(byte[] originalMd5 in md5s)
            {
                if(originalMd5 == null)
                {
                    throw new ArgumentNullException("md5s", "The list of md5s contains a null entry.");
                }

                int length = originalMd5.Length;
                if(length != MD5Helper.MD5Length)
                {
                    throw new ArgumentOutOfRangeException("data", string.Format("Expected {0} bytes, got {1}.", MD5Helper.MD5Length, length));
                }
                byte[] md5 = new byte[length];
                System.Array.Copy(originalMd5, md5, length);
                copy.Add(md5);
            }
            mMD5s = copy;
        }

        #region IVerificationToken
        public string Algorithm { get { return "ChunkedMD5"; } }

        public bool EqualTo(IVerificationToken other)
        {
            bool result = this.CommonEqualTo(other);

            if(!result)
            {
                return result;
            }
            VerificationTokenChunkedMD5 token = other as VerificationTokenChunkedMD5;
            return MD5sEqual(token.mMD5s);
        }
        public int CompareTo(IVerificationToken other)
        {
            int result = this.CommonCompareTo(other);

            if(result != 0)
            {
                return result;
            }

            VerificationTokenChunkedMD5 token = other as VerificationTokenChunkedMD5;
            // Tokens with fewer chunks sort first. Tokens with the same count are ordered by their
            // digests, compared chunk by chunk.
            result = mMD5s.Count.CompareTo(token.mMD5s.Count);
            if(result != 0)
            {
                return result;
            }

            for(int n = 0; n < mMD5s.Count; ++n)
            {
                result = mMD5s[n].CompareTo(token.mMD5s[n]);
                if(result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        private bool MD5sEqual(IReadOnlyList<byte[]> other)
        {
            if(mMD5s.Count != other.Count)
            {
                return false;
            }
            for(int i = 0; i < mMD5s.Count; i++)
            {
                if(!mMD5s[i].SequenceEqual(other[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public IReadOnlyList<byte> ToBinary()
        {
            byte[] array = new byte[1 + MD5Helper.MD5Length * mMD5s.Count];
            int chunkSize;
            // This counts the shifts from ChunkSize >> 1 down to zero. 2^23 takes 24 shifts, so
            // array[0] becomes 24, the exponent the hex constructor requires.
            for(chunkSize = ChunkSize >> 1; chunkSize != 0; chunkSize >>= 1)
            {
                ++array[0];
            }
            // The digests follow the size byte in chunk order, giving 1 + MD5Length * count
            // bytes.
            int offset = 1;
            foreach(byte[] current in mMD5s)
            {
                System.Array.Copy(current, 0, array, offset, current.Length);
                offset += current.Length;
            }
            return array;
        }
        public bool Verify(Stream stream, out IVerificationToken computed, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            // A null stream counts as verified and reports the None token.
            if(stream == null)
            {
                computed = VerificationTokenNone.Get;
                return true;
            }

            // Each chunk digest is checked as soon as it is computed, against the expected digest
            // at index offset / ChunkSize. For example, offset 33554432 maps to index 2. A chunk
            // past the token's last digest is a mismatch too.
            IReadOnlyList<byte[]> computedMD5s = ChunkedMD5Helper.GetMD5s(stream, ChunkSize, cancellationToken, (digest, streamOffset) =>
            {
                int n = (int)(streamOffset / ChunkSize);
                if(n >= mMD5s.Count || !mMD5s[n].SequenceEqual(digest))
                {
                    return false;
                }
                return true;          
            });

            // The full comparison also checks the chunk count, so a stream with fewer chunks than
            // the token fails here.
            if(MD5sEqual(computedMD5s))
            {
                computed = this;
                return true;
            }

            // On a mismatch, the returned token describes what the stream actually contains.
            computed = new VerificationTokenChunkedMD5(computedMD5s);
            return false;
        }
        #endregion

        public static IVerificationToken Compute(Stream stream, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            IReadOnlyList<byte[]> md5s = ChunkedMD5Helper.GetMD5s(stream, ChunkSize, cancellationToken);
            return new VerificationTokenChunkedMD5(md5s);
        }
    }
}
