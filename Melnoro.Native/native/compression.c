/*
 * Buffer to buffer codecs: gzip (zlib), LZMA in the .lzma format and LZMA2 in the .xz format
 * (liblzma). Encoders return the compressed size, or 0 on failure or when the result does not fit
 * the target. Decoders fill exactly the target length and return 0 on any error.
 */
#include <limits.h>
#include <string.h>
#include <zlib.h>
#include <lzma.h>
#include "native.h"

/* zlib counts in 32 bits: the buffers are handed over in pieces of at most this size. */
static uInt next_piece(uint64_t remaining)
{
	return remaining > UINT_MAX ? UINT_MAX : (uInt)remaining;
}

/* Runs a zlib stream to its end; returns the output size, or 0 when it did not end or fit. */
static uint64_t run_zlib(z_stream *stream, int encode, const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength)
{
	uint64_t consumed = 0, produced = 0;
	int result = Z_OK;
	stream->next_in = (Bytef *)source;
	stream->next_out = target;
	while (result == Z_OK)
	{
		uInt in = next_piece(sourceLength - consumed), out = next_piece(targetLength - produced);
		stream->avail_in = in;
		stream->avail_out = out;
		int last = consumed + in == sourceLength;
		result = encode ? deflate(stream, last ? Z_FINISH : Z_NO_FLUSH) : inflate(stream, Z_NO_FLUSH);
		consumed += in - stream->avail_in;
		produced += out - stream->avail_out;
		if (result == Z_OK && produced == targetLength && (encode || consumed == sourceLength))
		{
			/* The target is full and the stream has not ended. */
			break;
		}
		if (result == Z_BUF_ERROR && stream->avail_in == 0 && consumed < sourceLength)
		{
			result = Z_OK;
		}
	}
	return result == Z_STREAM_END ? produced : 0;
}

EXPORT uint64_t GZ_Encode(const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength, int level)
{
	z_stream stream;
	memset(&stream, 0, sizeof(stream));
	/* 15 window bits plus 16 selects the gzip format. */
	if (deflateInit2(&stream, level, Z_DEFLATED, 15 + 16, 8, Z_DEFAULT_STRATEGY) != Z_OK)
	{
		return 0;
	}
	uint64_t size = run_zlib(&stream, 1, source, sourceLength, target, targetLength);
	deflateEnd(&stream);
	return size;
}

EXPORT int GZ_Decode(const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength)
{
	z_stream stream;
	memset(&stream, 0, sizeof(stream));
	if (inflateInit2(&stream, 15 + 16) != Z_OK)
	{
		return 0;
	}
	uint64_t size = run_zlib(&stream, 0, source, sourceLength, target, targetLength);
	inflateEnd(&stream);
	return size == targetLength;
}

/* Runs a liblzma stream to its end over all the input; returns the output size, or 0 on error or
 * when it did not fit. */
static uint64_t run_lzma(lzma_stream *stream, const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength)
{
	lzma_ret result;
	stream->next_in = source;
	stream->avail_in = (size_t)sourceLength;
	stream->next_out = target;
	stream->avail_out = (size_t)targetLength;
	/* A full target still lets a decoder read the end of the stream; one that can't go on
	 * answers LZMA_BUF_ERROR. */
	do
	{
		result = lzma_code(stream, LZMA_FINISH);
	}
	while (result == LZMA_OK);
	uint64_t size = result == LZMA_STREAM_END && stream->avail_in == 0 ? targetLength - stream->avail_out : 0;
	lzma_end(stream);
	return size;
}

EXPORT uint64_t LZMA_Encode(const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength, int level)
{
	lzma_stream stream = LZMA_STREAM_INIT;
	lzma_options_lzma options;
	if (lzma_lzma_preset(&options, (uint32_t)level) || lzma_alone_encoder(&stream, &options) != LZMA_OK)
	{
		return 0;
	}
	return run_lzma(&stream, source, sourceLength, target, targetLength);
}

EXPORT int LZMA_Decode(const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength)
{
	lzma_stream stream = LZMA_STREAM_INIT;
	if (lzma_alone_decoder(&stream, UINT64_MAX) != LZMA_OK)
	{
		return 0;
	}
	return run_lzma(&stream, source, sourceLength, target, targetLength) == targetLength;
}

EXPORT uint64_t LZMA2_Encode(const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength, int level)
{
	lzma_stream stream = LZMA_STREAM_INIT;
	if (lzma_easy_encoder(&stream, (uint32_t)level, LZMA_CHECK_NONE) != LZMA_OK)
	{
		return 0;
	}
	return run_lzma(&stream, source, sourceLength, target, targetLength);
}

EXPORT int LZMA2_Decode(const uint8_t *source, uint64_t sourceLength, uint8_t *target, uint64_t targetLength)
{
	lzma_stream stream = LZMA_STREAM_INIT;
	if (lzma_stream_decoder(&stream, UINT64_MAX, 0) != LZMA_OK)
	{
		return 0;
	}
	return run_lzma(&stream, source, sourceLength, target, targetLength) == targetLength;
}
