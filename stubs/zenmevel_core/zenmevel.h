/* Stand-in for the native core zenmevel_core (not available here): shared declarations of the OpenSSL-based replacement. */
#ifndef ZENMEVEL_H
#define ZENMEVEL_H

#include <stddef.h>
#include <stdint.h>

#define ZV_API __attribute__((visibility("default")))

/* ZenmevelStatus (Sdk.cs), returned negated. */
enum
{
    ZV_OK = 0,
    ZV_INVALID_ARGUMENT = 1,
    ZV_BUFFER_TOO_SMALL = 2,
    ZV_BAD_KEY = 10,
    ZV_UNSUPPORTED_KEY = 11,
    ZV_BAD_SIGNATURE = 12,
    ZV_BAD_CERTIFICATE = 13,
    ZV_CORRUPT = 14,
    ZV_BAD_PASSWORD = 15,
    ZV_BAD_RECORD = 20,
    ZV_TAMPERED = 21,
    ZV_VAULT_FAILED = 30,
    ZV_NOT_SUPPORTED = 31,
    ZV_PANIC = 99,
};

/* ZenmevelNative.ZenmevelBufferNative: memory owned by the library, released by zenmevel_buffer_free. */
typedef struct
{
    uint8_t *ptr;
    size_t len;
} zenmevel_buffer;

typedef struct x509_st X509;

/* Parses a DER certificate; NULL when it isn't one. */
X509 *zv_cert_from_der(const uint8_t *der, size_t len);

/* Lower-case hex SHA-256 of the certificate's DER SubjectPublicKeyInfo: 64 characters and a NUL. */
int zv_key_fingerprint(X509 *cert, char out[65]);

/* Copies len bytes into a new library-owned buffer; returns 0 or -ZV_PANIC. */
int zv_buffer_set(zenmevel_buffer *out, const void *data, size_t len);

#endif
