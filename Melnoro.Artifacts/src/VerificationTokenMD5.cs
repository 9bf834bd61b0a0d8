/*
 * Holds one MD5 digest used to check file contents. It can be built from exactly 2 * MD5Length hex
 * characters or from exactly MD5Length bytes, and any other length throws. Comparisons first go
 * through CommonEqualTo and CommonCompareTo and only look at the digest bytes when those report a
 * match. Verify hashes the stream and compares; Compute only hashes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Melnoro.Compression;
using Melnoro.Core;

namespace Melnoro.Artifacts
{
    public class VerificationTokenMD5 : IVerificationToken
    {
        private byte[] mData;

        private VerificationTokenMD5() { }

        /// <summary>
        /// Parses exactly 2 * MD5Length hex characters into one digest.
        /// </summary>
        public VerificationTokenMD5(string hexString)
        {
            if(hexString == null)
            {
                throw new ArgumentNullException("hexString");
            }
            if(hexString.Length != MD5Helper.MD5Length * 2)
            {
                throw new ArgumentOutOfRangeException("hexString", string.Format("Expected {0} characters, got {1}.", MD5Helper.MD5Length * 2, hexString.Length));
            }

            // The length check above ensures the converted array holds exactly one digest.
            mData = MD5Helper.HexStringToByteArray(hexString);
        }

        /// <summary>
        /// Creates a new md5 token with the supplied data. The data is copied and thereafter immutable.
        /// </summary>
        public VerificationTokenMD5(IReadOnlyList<byte> data)
        {
            if(data == null)
            {
                throw new ArgumentNullException("data");
            }
            int numBytes = data.Count;
            if(numBytes != MD5Helper.MD5Length)
            {
                throw new ArgumentOutOfRangeException("data", string.Format("Expected {0} bytes, got {1}.", MD5Helper.MD5Length, numBytes));
            }

            // The bytes are copied into a new array, so later changes to the caller's list do not
            // reach the token.
            mData = new byte[numBytes];
            int index = 0;
            foreach(byte b in data)
            {
                mData[index++] = b;
            }
        }

        #region IVerificationToken
        public string Algorithm { get { return "MD5"; } }

        public bool EqualTo(IVerificationToken other)
        {
            bool result = this.CommonEqualTo(other);
            if(!result)
            {
                return result;
            }

            VerificationTokenMD5 token = other as VerificationTokenMD5;
            // The bytes are compared only after CommonEqualTo reported a match.
            return mData.SequenceEqual(token.mData);
        }
        public int CompareTo(IVerificationToken other)
        {
            int result = this.CommonCompareTo(other);
            if(result != 0)
            {
                return result;
            }
            VerificationTokenMD5 token = other as VerificationTokenMD5;
            return mData.CompareTo(token.mData);
        }

        public IReadOnlyList<byte> ToBinary()
        {
            return mData;
        }

        public bool Verify(Stream stream, out IVerificationToken computed, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            if(stream == null)
            {
                // A null stream is treated as verified, and the None token is reported as the
                // computed result.
                computed = VerificationTokenNone.Get;
                return true;
            }

            // The whole stream is read and hashed, then compared byte by byte with the stored
            // digest.
            byte[] md5 = MD5Helper.GetMD5(stream, cancellationToken);
            if(md5.SequenceEqual(mData))
            {
                // On a match the token reports itself, so no new object is made.
                computed = this;
                return true;
            }

            // On a mismatch the computed digest is handed back so the caller can see the actual
            // value. This token is left unchanged.
            computed = new VerificationTokenMD5(md5);
            return false;
        }
        #endregion

        /// <summary>
        /// Hashes the stream with no expected value and wraps the resulting digest.
        /// </summary>
        public static IVerificationToken Compute(Stream stream, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            byte[] md5 = MD5Helper.GetMD5(stream, cancellationToken);

            return new VerificationTokenMD5(md5);
        }
    }
}
