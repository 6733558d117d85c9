/* Stand-in for the native core zenmevel_core (not available here): end-to-end records sealed with ChaCha20-Poly1305. */
#include <stdlib.h>
#include <string.h>

#include <openssl/crypto.h>
#include <openssl/evp.h>

#include "zenmevel.h"

#define ZV_MAX_RECORD 65536
#define ZV_TAG 16

/* A sealer or an opener: the key and the counter that is the next record's nonce. */
typedef struct
{
    uint8_t key[32];
    uint64_t counter;
} zv_records;

static zv_records *records_new(const uint8_t *key)
{
    zv_records *r = key ? calloc(1, sizeof *r) : NULL;
    if (r)
        memcpy(r->key, key, 32);
    return r;
}

static void records_free(zv_records *r)
{
    if (r)
        OPENSSL_cleanse(r, sizeof *r);
    free(r);
}

/* Seals (tag written) or opens (tag checked) len bytes under the next nonce, with the header as AAD. */
static int records_crypt(zv_records *r, int seal, const uint8_t *header, const uint8_t *in, size_t len, uint8_t *out, uint8_t *tag)
{
    uint8_t nonce[12] = {0};
    int n;
    for (int i = 0; i < 8; i++)
        nonce[4 + i] = (uint8_t)(r->counter >> (8 * i));
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int ok = c && EVP_CipherInit_ex(c, EVP_chacha20_poly1305(), NULL, r->key, nonce, seal) > 0
        && EVP_CipherUpdate(c, NULL, &n, header, 4) > 0 && (len == 0 || EVP_CipherUpdate(c, out, &n, in, (int)len) > 0)
        && (seal || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_AEAD_SET_TAG, ZV_TAG, tag) > 0) && EVP_CipherFinal_ex(c, out + len, &n) > 0
        && (!seal || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_AEAD_GET_TAG, ZV_TAG, tag) > 0);
    EVP_CIPHER_CTX_free(c);
    if (ok)
        r->counter++;
    return ok;
}

ZV_API zv_records *zenmevel_sealer_new(const uint8_t *key) { return records_new(key); }
ZV_API void zenmevel_sealer_free(zv_records *sealer) { records_free(sealer); }
ZV_API zv_records *zenmevel_opener_new(const uint8_t *key) { return records_new(key); }
ZV_API void zenmevel_opener_free(zv_records *opener) { records_free(opener); }

/* Writes the header (the body's length, big-endian) and the sealed body; returns the record's length. */
ZV_API int zenmevel_sealer_seal(zv_records *sealer, const uint8_t *plain, size_t len, uint8_t *out, size_t cap)
{
    if (sealer == NULL || (plain == NULL && len) || len > ZV_MAX_RECORD)
        return -ZV_INVALID_ARGUMENT;
    if (out == NULL || cap < 4 + len + ZV_TAG)
        return -ZV_BUFFER_TOO_SMALL;
    for (int i = 0; i < 4; i++)
        out[i] = (uint8_t)((len + ZV_TAG) >> (24 - 8 * i));
    return records_crypt(sealer, 1, out, plain, len, out + 4, out + 4 + len) ? (int)(4 + len + ZV_TAG) : -ZV_PANIC;
}

ZV_API int zenmevel_opener_body_len(const uint8_t *header)
{
    if (header == NULL)
        return -ZV_INVALID_ARGUMENT;
    uint32_t n = (uint32_t)header[0] << 24 | (uint32_t)header[1] << 16 | (uint32_t)header[2] << 8 | header[3];
    return n < ZV_TAG || n > ZV_MAX_RECORD + ZV_TAG ? -ZV_BAD_RECORD : (int)n;
}

/* Opens the body that the header announces in place; returns the plaintext's length. */
ZV_API int zenmevel_opener_open(zv_records *opener, const uint8_t *header, uint8_t *body, size_t len)
{
    int n = zenmevel_opener_body_len(header);
    if (opener == NULL || body == NULL)
        return -ZV_INVALID_ARGUMENT;
    if (n < 0 || (size_t)n > len)
        return n < 0 ? n : -ZV_BAD_RECORD;
    n -= ZV_TAG;
    return records_crypt(opener, 0, header, body, (size_t)n, body, body + n) ? n : -ZV_TAMPERED;
}
