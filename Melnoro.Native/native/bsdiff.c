/*
 * Binary differences of the bsdiff 4 kind. The old file's suffix array (libdivsufsort) finds the
 * longest matches of the new file in the old one; the patch holds control triples (bytes to add,
 * bytes to insert, seek in the old file), the bytewise differences, and the inserted extra bytes.
 * Patch layout: "BSDIFF40", the control and diff block lengths and the new size (8 bytes each),
 * then the three blocks, uncompressed: Melnoro.Diff compresses the patch itself.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <divsufsort64.h>
#include "native.h"

#define HEADER_SIZE 32

typedef struct DiffPrepInterface
{
	uint8_t *old;
	int64_t oldSize;
	/* oldSize + 1 entries: the empty suffix first, then the sorted suffixes. */
	int64_t *index;
} DiffPrepInterface;

enum { STAT_PREPS, STAT_DIFFS, STAT_PATCHES, STAT_OLD_BYTES, STAT_NEW_BYTES, STAT_CONTROLS, STAT_DIFF_BYTES, STAT_EXTRA_BYTES, STAT_COUNT };
static const char *const stat_names[STAT_COUNT] = { "Diff preparations", "Diffs", "Patches applied", "Old bytes sorted", "New bytes diffed", "Control entries", "Diff bytes", "Extra bytes" };
static uint64_t stats[STAT_COUNT];

static void count(int stat, uint64_t amount)
{
	__atomic_fetch_add(&stats[stat], amount, __ATOMIC_RELAXED);
}

static uint8_t *read_file(const char *path, int64_t *size)
{
	FILE *file = fopen(path, "rb");
	uint8_t *data = NULL;
	if (file != NULL && fseeko(file, 0, SEEK_END) == 0 && (*size = ftello(file)) >= 0 && fseeko(file, 0, SEEK_SET) == 0)
	{
		data = malloc((size_t)*size + 1);
		if (data != NULL && fread(data, 1, (size_t)*size, file) != (size_t)*size)
		{
			free(data);
			data = NULL;
		}
	}
	if (file != NULL)
	{
		fclose(file);
	}
	return data;
}

/* Sign and magnitude, little endian, as bsdiff 4 stores numbers. */
static void put_offset(int64_t value, uint8_t *buffer)
{
	uint64_t magnitude = value < 0 ? (uint64_t)-value : (uint64_t)value;
	for (int i = 0; i < 8; i++)
	{
		buffer[i] = (uint8_t)(magnitude >> (8 * i));
	}
	if (value < 0)
	{
		buffer[7] |= 0x80;
	}
}

static int64_t get_offset(const uint8_t *buffer)
{
	uint64_t magnitude = 0;
	for (int i = 7; i >= 0; i--)
	{
		magnitude = (magnitude << 8) | (i == 7 ? buffer[i] & 0x7f : buffer[i]);
	}
	return (buffer[7] & 0x80) ? -(int64_t)magnitude : (int64_t)magnitude;
}

static int64_t match_length(const uint8_t *a, int64_t aSize, const uint8_t *b, int64_t bSize)
{
	int64_t i = 0;
	while (i < aSize && i < bSize && a[i] == b[i])
	{
		i++;
	}
	return i;
}

/* The longest match of target in the old file, by binary search over the sorted suffixes. */
static int64_t search(const DiffPrepInterface *prep, const uint8_t *target, int64_t targetSize, int64_t start, int64_t end, int64_t *position)
{
	while (end - start >= 2)
	{
		int64_t middle = start + (end - start) / 2;
		int64_t suffix = prep->index[middle];
		int64_t length = prep->oldSize - suffix < targetSize ? prep->oldSize - suffix : targetSize;
		if (memcmp(prep->old + suffix, target, (size_t)length) < 0)
		{
			start = middle;
		}
		else
		{
			end = middle;
		}
	}
	int64_t first = match_length(prep->old + prep->index[start], prep->oldSize - prep->index[start], target, targetSize);
	int64_t second = match_length(prep->old + prep->index[end], prep->oldSize - prep->index[end], target, targetSize);
	*position = first > second ? prep->index[start] : prep->index[end];
	return first > second ? first : second;
}

EXPORT DiffPrepInterface *BS_DiffPrep(const char *oldFile)
{
	DiffPrepInterface *prep = calloc(1, sizeof(DiffPrepInterface));
	if (prep == NULL || (prep->old = read_file(oldFile, &prep->oldSize)) == NULL
		|| (prep->index = malloc(((size_t)prep->oldSize + 1) * sizeof(int64_t))) == NULL
		|| divsufsort64(prep->old, prep->index + 1, prep->oldSize) != 0)
	{
		if (prep != NULL)
		{
			free(prep->old);
			free(prep->index);
			free(prep);
		}
		return NULL;
	}
	prep->index[0] = prep->oldSize;
	count(STAT_PREPS, 1);
	count(STAT_OLD_BYTES, (uint64_t)prep->oldSize);
	return prep;
}

EXPORT void BS_DiffPrepFree(DiffPrepInterface *prep)
{
	if (prep != NULL)
	{
		free(prep->old);
		free(prep->index);
		free(prep);
	}
}

EXPORT int BS_DiffWithPrep(DiffPrepInterface *prep, const char *newFile, const char *patchFile)
{
	const uint8_t *old = prep->old;
	int64_t oldSize = prep->oldSize, newSize = 0;
	uint8_t *new = read_file(newFile, &newSize);
	uint8_t *diff = malloc((size_t)newSize + 1), *extra = malloc((size_t)newSize + 1), *control = NULL;
	int64_t diffLength = 0, extraLength = 0, controlLength = 0, controlCapacity = 0;
	int ok = new != NULL && diff != NULL && extra != NULL;

	int64_t scan = 0, length = 0, position = 0, lastScan = 0, lastPosition = 0, lastOffset = 0;
	while (ok && scan < newSize)
	{
		/* Find the next match that beats extending the previous one by more than 8 bytes. */
		int64_t oldScore = 0, scored = scan += length;
		for (; scan < newSize; scan++)
		{
			length = search(prep, new + scan, newSize - scan, 0, oldSize, &position);
			for (; scored < scan + length; scored++)
			{
				if (scored + lastOffset < oldSize && old[scored + lastOffset] == new[scored])
				{
					oldScore++;
				}
			}
			if ((length == oldScore && length != 0) || length > oldScore + 8)
			{
				break;
			}
			if (scan + lastOffset < oldSize && old[scan + lastOffset] == new[scan])
			{
				oldScore--;
			}
		}
		if (length == oldScore && scan != newSize)
		{
			continue;
		}

		/* Extend the previous match forwards and this one backwards, as far as half the bytes agree. */
		int64_t score = 0, bestScore = 0, forward = 0, backward = 0;
		for (int64_t i = 0; lastScan + i < scan && lastPosition + i < oldSize;)
		{
			score += old[lastPosition + i] == new[lastScan + i];
			i++;
			if (score * 2 - i > bestScore * 2 - forward)
			{
				bestScore = score;
				forward = i;
			}
		}
		if (scan < newSize)
		{
			score = 0;
			bestScore = 0;
			for (int64_t i = 1; scan >= lastScan + i && position >= i; i++)
			{
				score += old[position - i] == new[scan - i];
				if (score * 2 - i > bestScore * 2 - backward)
				{
					bestScore = score;
					backward = i;
				}
			}
		}
		if (lastScan + forward > scan - backward)
		{
			/* The two extensions overlap: split them where the most bytes agree. */
			int64_t overlap = (lastScan + forward) - (scan - backward), split = 0;
			score = 0;
			bestScore = 0;
			for (int64_t i = 0; i < overlap; i++)
			{
				score += new[lastScan + forward - overlap + i] == old[lastPosition + forward - overlap + i];
				score -= new[scan - backward + i] == old[position - backward + i];
				if (score > bestScore)
				{
					bestScore = score;
					split = i + 1;
				}
			}
			forward += split - overlap;
			backward -= split;
		}

		for (int64_t i = 0; i < forward; i++)
		{
			diff[diffLength + i] = new[lastScan + i] - old[lastPosition + i];
		}
		int64_t inserted = (scan - backward) - (lastScan + forward);
		memcpy(extra + extraLength, new + lastScan + forward, (size_t)inserted);
		diffLength += forward;
		extraLength += inserted;

		if (controlLength + 24 > controlCapacity)
		{
			controlCapacity = controlCapacity * 2 + 24 * 64;
			uint8_t *grown = realloc(control, (size_t)controlCapacity);
			if (grown == NULL)
			{
				ok = 0;
				break;
			}
			control = grown;
		}
		put_offset(forward, control + controlLength);
		put_offset(inserted, control + controlLength + 8);
		put_offset((position - backward) - (lastPosition + forward), control + controlLength + 16);
		controlLength += 24;

		lastScan = scan - backward;
		lastPosition = position - backward;
		lastOffset = position - scan;
	}

	if (ok)
	{
		uint8_t header[HEADER_SIZE];
		memcpy(header, "BSDIFF40", 8);
		put_offset(controlLength, header + 8);
		put_offset(diffLength, header + 16);
		put_offset(newSize, header + 24);
		FILE *patch = fopen(patchFile, "wb");
		ok = patch != NULL
			&& fwrite(header, 1, HEADER_SIZE, patch) == HEADER_SIZE
			&& fwrite(control, 1, (size_t)controlLength, patch) == (size_t)controlLength
			&& fwrite(diff, 1, (size_t)diffLength, patch) == (size_t)diffLength
			&& fwrite(extra, 1, (size_t)extraLength, patch) == (size_t)extraLength;
		if (patch != NULL && fclose(patch) != 0)
		{
			ok = 0;
		}
	}
	if (ok)
	{
		count(STAT_DIFFS, 1);
		count(STAT_NEW_BYTES, (uint64_t)newSize);
		count(STAT_CONTROLS, (uint64_t)controlLength / 24);
		count(STAT_DIFF_BYTES, (uint64_t)diffLength);
		count(STAT_EXTRA_BYTES, (uint64_t)extraLength);
	}
	free(new);
	free(diff);
	free(extra);
	free(control);
	return ok;
}

EXPORT int BS_Diff(const char *oldFile, const char *newFile, const char *patchFile)
{
	DiffPrepInterface *prep = BS_DiffPrep(oldFile);
	int ok = prep != NULL && BS_DiffWithPrep(prep, newFile, patchFile);
	BS_DiffPrepFree(prep);
	return ok;
}

/* Rebuilds the new file from the old one and a whole, uncompressed patch; 0 when the patch is corrupt. */
EXPORT int BS_Patch(const char *oldFile, const uint8_t *patch, int64_t patchLength, const char *newFile)
{
	if (patchLength < HEADER_SIZE || memcmp(patch, "BSDIFF40", 8) != 0)
	{
		return 0;
	}
	int64_t controlLength = get_offset(patch + 8), diffLength = get_offset(patch + 16), newSize = get_offset(patch + 24);
	if (controlLength < 0 || diffLength < 0 || newSize < 0 || controlLength % 24 != 0
		|| controlLength > patchLength - HEADER_SIZE || diffLength > patchLength - HEADER_SIZE - controlLength)
	{
		return 0;
	}
	const uint8_t *control = patch + HEADER_SIZE, *diff = control + controlLength, *extra = diff + diffLength;
	const uint8_t *controlEnd = diff, *diffEnd = extra, *extraEnd = patch + patchLength;

	int64_t oldSize = 0, oldPosition = 0, newPosition = 0;
	uint8_t *old = read_file(oldFile, &oldSize);
	uint8_t *new = malloc((size_t)newSize + 1);
	int ok = old != NULL && new != NULL;
	while (ok && newPosition < newSize)
	{
		if (control + 24 > controlEnd)
		{
			ok = 0;
			break;
		}
		int64_t add = get_offset(control), insert = get_offset(control + 8), seek = get_offset(control + 16);
		control += 24;
		if (add < 0 || insert < 0 || add > newSize - newPosition || add > diffEnd - diff
			|| insert > newSize - newPosition - add || insert > extraEnd - extra)
		{
			ok = 0;
			break;
		}
		for (int64_t i = 0; i < add; i++)
		{
			uint8_t base = oldPosition + i >= 0 && oldPosition + i < oldSize ? old[oldPosition + i] : 0;
			new[newPosition + i] = (uint8_t)(diff[i] + base);
		}
		diff += add;
		newPosition += add;
		oldPosition += add;
		memcpy(new + newPosition, extra, (size_t)insert);
		extra += insert;
		newPosition += insert;
		oldPosition += seek;
	}
	if (ok)
	{
		FILE *file = fopen(newFile, "wb");
		ok = file != NULL && fwrite(new, 1, (size_t)newSize, file) == (size_t)newSize;
		if (file != NULL && fclose(file) != 0)
		{
			ok = 0;
		}
		if (ok)
		{
			count(STAT_PATCHES, 1);
		}
	}
	free(old);
	free(new);
	return ok;
}

/* The old file and its suffix array. */
EXPORT int64_t BS_GetDiffPrepMemoryUsage(int64_t oldSize)
{
	return oldSize + 1 + (oldSize + 1) * (int64_t)sizeof(int64_t);
}

/* The new file with the diff and extra blocks, which together hold at most the new size. */
EXPORT int64_t BS_GetDiffGenMemoryUsage(int64_t oldSize, int64_t newSize)
{
	(void)oldSize;
	return 3 * (newSize + 1);
}

EXPORT int64_t BS_GetDiffMemoryUsage(int64_t oldSize, int64_t newSize)
{
	return BS_GetDiffPrepMemoryUsage(oldSize) + BS_GetDiffGenMemoryUsage(oldSize, newSize);
}

EXPORT int BS_GetStatCount(void)
{
	return STAT_COUNT;
}

EXPORT const char *BS_GetStatName(int stat)
{
	return stat >= 0 && stat < STAT_COUNT ? stat_names[stat] : NULL;
}

EXPORT uint64_t BS_GetStat(int stat)
{
	return stat >= 0 && stat < STAT_COUNT ? __atomic_load_n(&stats[stat], __ATOMIC_RELAXED) : 0;
}
