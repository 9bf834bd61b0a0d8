/* MD5 contexts over libmd. */
#include <stdlib.h>
#include <sys/types.h>
#include <md5.h>
#include "native.h"

EXPORT void *MD5_Initialize(void)
{
	MD5_CTX *context = malloc(sizeof(MD5_CTX));
	if (context != NULL)
	{
		MD5Init(context);
	}
	return context;
}

EXPORT void MD5_Update(void *context, const uint8_t *data, uint64_t length)
{
	MD5Update((MD5_CTX *)context, data, (size_t)length);
}

/* Writes the 16-byte digest of the data so far; the context itself is left as it is. */
EXPORT void MD5_GetDigest(void *context, uint8_t *digest)
{
	MD5_CTX copy = *(MD5_CTX *)context;
	MD5Final(digest, &copy);
}

EXPORT void MD5_Free(void *context)
{
	free(context);
}
