/*
 * Holds and serialises the header of a chunked compressed file. The header is a four-byte
 * signature, then version, chunk size and uncompressed size, then one 4-byte record per chunk
 * giving its algorithm and compressed size. The constructor sizes the chunk table from the
 * uncompressed size, callers fill the entries, and Write emits them. Read parses and checks a
 * header and leaves the stream just past the table, where chunk data begins.
 */
using System;
using System.IO;
using System.Linq;
using Melnoro.Core;

namespace Melnoro.Compression
{
    /// <summary>
    /// One table entry; CompressedSize is the number of bytes stored for that chunk in the file.
    /// </summary>
    class CompressedChunkInfo
    {
        public CompressionAlgorithm Algorithm;
        public int CompressedSize;
    }

    class CompressedFileMetadata
    {
        public int ChunkSize { get; private set; }
        public long UncompressedSize { get; private set; }
        CompressedChunkInfo[] CompressedChunkInfo;

        private static readonly byte[] Id = { (byte)'P', (byte)'H', (byte)'X', (byte)'C' };

        public int Version { get; private set; } = 1;

        public CompressedFileMetadata(int chunkSize, long uncompressedSize)
        {
            ChunkSize = chunkSize;
            UncompressedSize = uncompressedSize;
            // Number of table entries. Read checks the stream against a ceiling division (20 MB at
            // 16 MB chunks is 2) before building metadata through this constructor.
            long chunkCount = (Melnoro.Core.Numbers.Align(uncompressedSize, chunkSize) / chunkSize);
            CompressedChunkInfo = new CompressedChunkInfo[chunkCount];
            for (int i = 0; i < CompressedChunkInfo.Length; i++)
                CompressedChunkInfo[i] = new CompressedChunkInfo();
        }

        public int Count
        {
            get
            {
                return CompressedChunkInfo.Length;
            }
        }

        public CompressedChunkInfo this[int index]
        {
            get
            {
                return CompressedChunkInfo[index];
            }
        }

        public void Write(Stream stream)
        {
            stream.Write(Id, 0, Id.Length);
            // leaveOpen is true, so disposing the writer keeps the caller's stream open;
            // BinaryWriter writes little-endian, so 4 + 4 + 8 bytes follow the signature.
            using (BinaryWriter br = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                br.Write(Version);
                br.Write(ChunkSize);
                br.Write(UncompressedSize);
            }
            foreach (var chunkInfo in CompressedChunkInfo)
            {
                byte b = (byte)chunkInfo.Algorithm;
                stream.WriteByte(b);
                // Only the first three bytes of the little-endian size are written, so each entry
                // is 1 algorithm byte plus 3 size bytes.
                byte[] bytes = BitConverter.GetBytes(chunkInfo.CompressedSize);
                stream.Write(bytes, 0, bytes.Length - 1);
            }
        }

        public static CompressedFileMetadata Read(Stream stream)
        {
            byte[] firstFour = new byte[4];
            stream.Read(firstFour, 0, 4);
            if (!firstFour.SequenceEqual(Id))
                throw new NotSupportedException("This is not a compressed stream.");

            int version = 0;
            int chunkSize = 0;
            long uncompressedSize = 0;
            using (BinaryReader br = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                version = br.ReadInt32();
                chunkSize = br.ReadInt32();
                uncompressedSize = br.ReadInt64();
            }
            // Rejects values that would make the chunk count divide by zero or go negative.
            if (chunkSize <= 0 || uncompressedSize < 0)
                throw new InvalidDataException("The compressed stream header is invalid.");

            if (stream.CanSeek)
            {
                // every chunk is described by 4 bytes of metadata following the header.
                long remaining = stream.Length - stream.Position;
                // Ceiling division, e.g. 40 MB at 16 MB chunks gives 3. With 4 bytes per entry, a
                // seekable stream too short for the table is rejected before anything is
                // allocated.
                long chunkCount = (uncompressedSize / chunkSize) + (uncompressedSize % chunkSize == 0 ? 0 : 1);
                if (remaining < 0 || chunkCount > remaining / 4)
                    throw new InvalidDataException("The compressed stream header is invalid.");
            }
            CompressedFileMetadata meta = new CompressedFileMetadata(chunkSize, uncompressedSize);
            byte[] size = new byte[4];
            long compressedTotal = 0;
            for (int i = 0; i < meta.Count; i++)
            {
                // ReadByte returns -1 at end of stream, which is not a defined algorithm and is
                // therefore rejected.
                meta[i].Algorithm = (CompressionAlgorithm)stream.ReadByte();
                if (!Enum.IsDefined(typeof(CompressionAlgorithm), meta[i].Algorithm))
                    throw new InvalidDataException("The compressed stream contains an unknown compression algorithm.");
                // The fourth byte of the buffer is never written and stays 0 from allocation, so
                // ToInt32 yields the 24-bit size.
                stream.Read(size, 0, 3);
                meta[i].CompressedSize = BitConverter.ToInt32(size, 0);
                // A None entry of 0 stands for a full chunk: a stored 16 MiB chunk has size 2^24,
                // whose three low bytes are all 0.
                meta[i].CompressedSize = meta[i].Algorithm == CompressionAlgorithm.None && meta[i].CompressedSize == 0 ? chunkSize : meta[i].CompressedSize;
                compressedTotal += meta[i].CompressedSize;
            }
            // The sizes of all chunks together must fit in what a seekable stream still holds
            // after the table.
            if (stream.CanSeek && compressedTotal > stream.Length - stream.Position)
                throw new InvalidDataException("The compressed stream is shorter than its header describes.");
            return meta;
        }
    }
}
