/* Stand-in for the native core zenmevel_core (not available here): version and buffer ownership. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/evp.h>
#include <openssl/x509.h>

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

X509 *zv_cert_from_der(const uint8_t *der, size_t len)
{
    const unsigned char *p = der;
    return der == NULL ? NULL : d2i_X509(NULL, &p, (long)len);
}

int zv_key_fingerprint(X509 *cert, char out[65])
{
    unsigned char *spki = NULL, digest[32];
    int len = i2d_X509_PUBKEY(X509_get_X509_PUBKEY(cert), &spki);
    if (len <= 0)
        return -ZV_BAD_CERTIFICATE;
    EVP_Digest(spki, (size_t)len, digest, NULL, EVP_sha256(), NULL);
    OPENSSL_free(spki);
    for (int i = 0; i < 32; i++)
        snprintf(out + 2 * i, 3, "%02x", digest[i]);
    return 0;
}
