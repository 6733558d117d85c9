/* Stand-in for the native core zenmevel_core (not available here): the vault in place of Windows DPAPI, AES-256-GCM under a key file per scope. */
#include <errno.h>
#include <fcntl.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#include <openssl/evp.h>
#include <openssl/rand.h>

#include "zenmevel.h"

/* Blob: version 1, DPAPI provider GUID, master key version 1, 16 random bytes (the first 12 the nonce), flags at 40 (0x4 machine),
   description length at 44, the UTF-8 description, the ciphertext, the 16-byte tag. The header is the associated data. */
#define MACHINE_FLAG 0x4u
static const uint8_t PROVIDER[16] = {0xd0, 0x8c, 0x9d, 0xdf, 0x01, 0x15, 0xd1, 0x11, 0x8c, 0x7a, 0x00, 0xc0, 0x4f, 0xc2, 0x97, 0xeb};

static void put32(uint8_t *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = (uint8_t)(v >> 8 * i);
}

static uint32_t get32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void mkdirs(char *dir)
{
    for (char *s = dir + 1; *s; s++)
        if (*s == '/')
            *s = 0, mkdir(dir, 0700), *s = '/';
    mkdir(dir, 0700);
}

/* The scope's key: ZENMEVEL_VAULT_DIR, else ~/.local/share/zenmevel (user) or /var/lib/zenmevel, when writable, else ~/.local/share/zenmevel-machine. */
static int vault_key(bool machine, uint8_t key[32])
{
    char dir[4096], path[4200], tmp[4300];
    const char *env = getenv("ZENMEVEL_VAULT_DIR"), *home = getenv("HOME");
    if (env && *env)
        snprintf(dir, sizeof dir, "%s", env);
    else if (machine && (mkdir("/var/lib/zenmevel", 0755) == 0 || errno == EEXIST) && access("/var/lib/zenmevel", W_OK) == 0)
        snprintf(dir, sizeof dir, "/var/lib/zenmevel");
    else
        snprintf(dir, sizeof dir, "%s/.local/share/zenmevel%s", home ? home : ".", machine ? "-machine" : "");
    mkdirs(dir);
    snprintf(path, sizeof path, "%s/%s.key", dir, machine ? "machine" : "user");
    for (int attempt = 0; attempt < 2; attempt++)
    {
        FILE *f = fopen(path, "rb");
        if (f)
        {
            size_t n = fread(key, 1, 32, f);
            fclose(f);
            return n == 32 ? 0 : -ZV_VAULT_FAILED;
        }
        /* A new key is written aside and linked into place, so that concurrent processes agree on one. */
        snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
        int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        bool ok = fd >= 0 && RAND_bytes(key, 32) == 1 && write(fd, key, 32) == 32;
        if (fd >= 0)
            close(fd);
        if (ok)
            link(tmp, path);
        unlink(tmp);
    }
    return -ZV_VAULT_FAILED;
}

static bool gcm(bool seal, const uint8_t key[32], const uint8_t *iv, const uint8_t *aad, size_t aadLen, const uint8_t *in, size_t len,
                uint8_t *out, uint8_t *tag)
{
    int n = 0;
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    bool ok = c && EVP_CipherInit_ex(c, EVP_aes_256_gcm(), NULL, key, iv, seal) && EVP_CipherUpdate(c, NULL, &n, aad, (int)aadLen)
        && EVP_CipherUpdate(c, out, &n, in, (int)len) && (seal || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, 16, tag))
        && EVP_CipherFinal_ex(c, out + n, &n) > 0 && (!seal || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, 16, tag));
    EVP_CIPHER_CTX_free(c);
    return ok;
}

ZV_API int zenmevel_vault_protect(bool machine, const char *description, const uint8_t *data, size_t len, zenmevel_buffer *output)
{
    uint8_t key[32];
    size_t dl = description ? strlen(description) : 0, hl = 48 + dl;
    int r = vault_key(machine, key);
    uint8_t *b = r ? NULL : malloc(hl + len + 16);
    if (b)
    {
        put32(b, 1);
        memcpy(b + 4, PROVIDER, 16);
        put32(b + 20, 1);
        put32(b + 40, machine ? MACHINE_FLAG : 0);
        put32(b + 44, (uint32_t)dl);
        memcpy(b + 48, description, dl);
        r = RAND_bytes(b + 24, 16) == 1 && gcm(true, key, b + 24, b, hl, data, len, b + hl, b + hl + len) ? 0 : -ZV_VAULT_FAILED;
        output->ptr = r ? (free(b), NULL) : b;
        output->len = r ? 0 : hl + len + 16;
    }
    OPENSSL_cleanse(key, sizeof key);
    return r ? r : b ? 0 : -ZV_PANIC;
}

ZV_API int zenmevel_vault_unprotect(const uint8_t *data, size_t len, zenmevel_buffer *output)
{
    if (data == NULL || len < 64 || get32(data) != 1 || memcmp(data + 4, PROVIDER, 16) || get32(data + 44) > len - 64)
        return -ZV_CORRUPT;
    uint8_t key[32];
    size_t hl = 48 + get32(data + 44), n = len - hl - 16;
    int r = vault_key(get32(data + 40) & MACHINE_FLAG, key);
    if (r == 0 && (output->ptr = malloc(n ? n : 1)) == NULL)
        r = -ZV_PANIC;
    if (r == 0 && !gcm(false, key, data + 24, data, hl, data + hl, n, output->ptr, (uint8_t *)data + hl + n))
    {
        r = -ZV_TAMPERED;
        OPENSSL_cleanse(output->ptr, n);
        free(output->ptr);
        output->ptr = NULL;
    }
    output->len = r ? 0 : n;
    OPENSSL_cleanse(key, sizeof key);
    return r;
}
