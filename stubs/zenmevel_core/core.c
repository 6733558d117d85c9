/* Stand-in for the native core zenmevel_core (not available here): version and buffer ownership. */
#include <stdlib.h>
#include <string.h>

#include "zenmevel.h"

ZV_API const char *zenmevel_version(void)
{
    return "zenmevel_core-stub 1.0 (OpenSSL)";
}

ZV_API void zenmevel_buffer_free(zenmevel_buffer buffer)
{
    free(buffer.ptr);
}

int zv_buffer_set(zenmevel_buffer *out, const void *data, size_t len)
{
    out->ptr = malloc(len ? len : 1);
    if (out->ptr == NULL)
        return -ZV_PANIC;
    if (len)
        memcpy(out->ptr, data, len);
    out->len = len;
    return 0;
}
