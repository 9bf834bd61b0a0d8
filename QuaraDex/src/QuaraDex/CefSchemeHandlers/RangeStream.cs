/*
 * A read-only, forward-only stream over an inclusive slice [Key, Value] of a byte array. Position
 * counts from the start of the slice, and reads copy from the absolute offset Key plus Position.
 * The range must already lie inside the array, as ComputeRange ensures, since nothing here checks
 * it.
 */
namespace QuaraDex.CefSchemeHandlers
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    internal class RangeStream : Stream
    {
        private readonly Byte[] mData;
        private readonly KeyValuePair<Int64, Int64> mRange;

        private Int64 mPosition;

        public RangeStream(Byte[] data, KeyValuePair<Int64, Int64> range)
        {
            mData = data;
            mRange = range;
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override long Length
        {
            get
            {
                // Inclusive bounds, so (0, 0) is a single byte.
                return mRange.Value - mRange.Key + 1;
            }
        }

        public override long Position
        {
            get
            {
                return mPosition;
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var absolutePosition = mPosition + mRange.Key;
            var remaining = mRange.Value - absolutePosition + 1;
            // For example, with range (700, 999), position 0 and count 256, bytes 700 to 955 are
            // copied and the position becomes 256. Once all 300 bytes are read, the remaining
            // count is 0 and Read returns 0, which ends the stream.
            var toRead = Math.Min(Math.Min(count, remaining), Int32.MaxValue);

            Array.Copy(mData, absolutePosition, buffer, offset, toRead);
            mPosition += toRead;

            return (Int32)toRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
