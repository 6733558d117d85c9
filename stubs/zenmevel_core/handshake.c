/* Stand-in for the native core zenmevel_core (not available here): the end-to-end handshake on X25519, signed transcripts and HKDF-SHA256. */
#include <stdbool.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/kdf.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

#include "zenmevel.h"

/* One side of a handshake: its role, the ids, its ephemeral X25519 key and its nonce. */
typedef struct
{
    bool host;
    char *session, *self, *peer;
    EVP_PKEY *key;
    uint8_t pub[32], nonce[32];
} zv_handshake;

/* ZenmevelNative.SessionKeysNative. */
typedef struct
{
    uint8_t send[32], receive[32], direct[32];
    char code[10], fingerprint[65];
} zv_session_keys;

/* Label, role, then session id, sender id and receiver id (each after a 4-byte length), ephemeral key and nonce; out NULL only measures. */
static size_t transcript(uint8_t *out, bool host, const char *session, const char *from, const char *to, const uint8_t *key, const uint8_t *nonce)
{
    static const char label[] = "zenmevel-e2e-1";
    const char *ids[3] = {session, from, to};
    size_t at = sizeof label + 1;
    if (out)
        memcpy(out, label, sizeof label), out[sizeof label] = host ? 'H' : 'C';
    for (int i = 0; i < 3; i++)
    {
        size_t n = strlen(ids[i]);
        for (int b = 0; out && b < 4; b++)
            out[at + b] = (uint8_t)(n >> (24 - 8 * b));
        if (out)
            memcpy(out + at + 4, ids[i], n);
        at += 4 + n;
    }
    if (out)
        memcpy(out + at, key, 32), memcpy(out + at + 32, nonce, 32);
    return at + 64;
}

static size_t own_transcript(zv_handshake *h, uint8_t *out)
{
    return transcript(out, h->host, h->session, h->self, h->peer, h->pub, h->nonce);
}

ZV_API void zenmevel_handshake_free(zv_handshake *h)
{
    if (h == NULL)
        return;
    free(h->session), free(h->self), free(h->peer);
    EVP_PKEY_free(h->key);
    OPENSSL_cleanse(h, sizeof *h);
    free(h);
}

ZV_API zv_handshake *zenmevel_handshake_new(bool is_host, const char *session, const char *self, const char *peer)
{
    zv_handshake *h = session && self && peer ? calloc(1, sizeof *h) : NULL;
    size_t len = 32;
    if (h == NULL)
        return NULL;
    h->host = is_host;
    if (!(h->session = strdup(session)) || !(h->self = strdup(self)) || !(h->peer = strdup(peer))
        || !(h->key = EVP_PKEY_Q_keygen(NULL, NULL, "X25519")) || EVP_PKEY_get_raw_public_key(h->key, h->pub, &len) <= 0
        || RAND_bytes(h->nonce, 32) <= 0)
    {
        zenmevel_handshake_free(h);
        return NULL;
    }
    return h;
}

ZV_API int zenmevel_handshake_public_key(zv_handshake *h, uint8_t *out, size_t cap)
{
    if (h == NULL || out == NULL)
        return -ZV_INVALID_ARGUMENT;
    if (cap < 32)
        return -ZV_BUFFER_TOO_SMALL;
    memcpy(out, h->pub, 32);
    return 32;
}

/* Writes the 32-byte nonce. */
ZV_API int zenmevel_handshake_nonce(zv_handshake *h, uint8_t *out)
{
    if (h == NULL || out == NULL)
        return -ZV_INVALID_ARGUMENT;
    memcpy(out, h->nonce, 32);
    return 32;
}

ZV_API int zenmevel_handshake_transcript_len(zv_handshake *h)
{
    return h == NULL ? -ZV_INVALID_ARGUMENT : (int)own_transcript(h, NULL);
}

ZV_API int zenmevel_handshake_transcript(zv_handshake *h, uint8_t *out, size_t cap)
{
    if (h == NULL || out == NULL)
        return -ZV_INVALID_ARGUMENT;
    size_t len = own_transcript(h, NULL);
    return cap < len ? -ZV_BUFFER_TOO_SMALL : (int)own_transcript(h, out);
}

/* Verifies the peer's signed transcript and derives the session keys; always frees the handshake (the caller drops its handle). */
ZV_API int zenmevel_handshake_finish(zv_handshake *h, const uint8_t *self_cert, size_t self_len, const uint8_t *peer_cert, size_t peer_len,
    const uint8_t *peer_key, size_t peer_key_len, const uint8_t *peer_nonce, size_t peer_nonce_len, const uint8_t *sig, size_t sig_len,
    zv_session_keys *out)
{
    static const char alphabet[] = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    int rc = -ZV_INVALID_ARGUMENT, id;
    X509 *cert = NULL;
    EVP_PKEY *peer = NULL, *signer;
    EVP_PKEY_CTX *ctx = NULL, *kdf = NULL;
    EVP_MD_CTX *md = NULL;
    uint8_t *both = NULL, *theirs, secret[32], salt[32], okm[105];
    size_t secret_len = 32, okm_len = sizeof okm, own_len, their_len;
    (void)self_cert, (void)self_len;
    if (h == NULL || out == NULL || peer_nonce == NULL || peer_nonce_len != 32)
        goto done;
    rc = -ZV_BAD_CERTIFICATE;
    if (!(cert = zv_cert_from_der(peer_cert, peer_len)) || !(signer = X509_get0_pubkey(cert)))
        goto done;
    rc = -ZV_BAD_KEY;
    if (peer_key == NULL || peer_key_len != 32 || !(peer = EVP_PKEY_new_raw_public_key(EVP_PKEY_X25519, NULL, peer_key, 32))
        || !(ctx = EVP_PKEY_CTX_new(h->key, NULL)) || EVP_PKEY_derive_init(ctx) <= 0 || EVP_PKEY_derive_set_peer(ctx, peer) <= 0
        || EVP_PKEY_derive(ctx, secret, &secret_len) <= 0)
        goto done;
    rc = -ZV_PANIC;
    own_len = own_transcript(h, NULL);
    their_len = transcript(NULL, !h->host, h->session, h->peer, h->self, peer_key, peer_nonce);
    if (!(both = malloc(own_len + their_len)))
        goto done;
    /* The host's transcript comes first, so both sides hash the same bytes. */
    theirs = both + (h->host ? own_len : 0);
    own_transcript(h, both + (h->host ? 0 : their_len));
    transcript(theirs, !h->host, h->session, h->peer, h->self, peer_key, peer_nonce);
    rc = -ZV_BAD_SIGNATURE;
    id = EVP_PKEY_get_base_id(signer);
    if (!(md = EVP_MD_CTX_new()) || EVP_DigestVerifyInit(md, NULL, id == EVP_PKEY_ED25519 || id == EVP_PKEY_ED448 ? NULL : EVP_sha256(), NULL, signer) <= 0
        || EVP_DigestVerify(md, sig, sig_len, theirs, their_len) != 1)
        goto done;
    rc = -ZV_PANIC;
    if (!EVP_Digest(both, own_len + their_len, salt, NULL, EVP_sha256(), NULL) || !(kdf = EVP_PKEY_CTX_new_id(EVP_PKEY_HKDF, NULL))
        || EVP_PKEY_derive_init(kdf) <= 0 || EVP_PKEY_CTX_set_hkdf_md(kdf, EVP_sha256()) <= 0 || EVP_PKEY_CTX_set1_hkdf_salt(kdf, salt, 32) <= 0
        || EVP_PKEY_CTX_set1_hkdf_key(kdf, secret, 32) <= 0 || EVP_PKEY_CTX_add1_hkdf_info(kdf, (const unsigned char *)"zenmevel-e2e-keys", 17) <= 0
        || EVP_PKEY_derive(kdf, okm, &okm_len) <= 0)
        goto done;
    /* okm: host-to-controller key, controller-to-host key, direct key, code. */
    memcpy(out->send, okm + (h->host ? 0 : 32), 32);
    memcpy(out->receive, okm + (h->host ? 32 : 0), 32);
    memcpy(out->direct, okm + 64, 32);
    for (int i = 0; i < 9; i++)
        out->code[i] = alphabet[okm[96 + i] & 31];
    out->code[9] = 0;
    rc = zv_key_fingerprint(cert, out->fingerprint);
done:
    OPENSSL_cleanse(secret, sizeof secret);
    OPENSSL_cleanse(okm, sizeof okm);
    EVP_MD_CTX_free(md);
    EVP_PKEY_CTX_free(kdf);
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(peer);
    X509_free(cert);
    free(both);
    zenmevel_handshake_free(h);
    return rc;
}
