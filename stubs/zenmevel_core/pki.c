/* Stand-in for the native core zenmevel_core (not available here): CA, certificates, validation and PKCS#12 on OpenSSL 3. */
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#include <openssl/evp.h>
#include <openssl/pkcs12.h>
#include <openssl/rand.h>
#include <openssl/x509v3.h>

#include "zenmevel.h"

/* Private extensions (UTF8String): id, kind, group id, server address, legacy thumbprint. The role is the subject's OU. */
enum { F_ID, F_KIND, F_GROUP, F_SERVER, F_LEGACY, NF };
static const char *const OIDS[NF] = {"1.3.6.1.4.1.99999.7.1", "1.3.6.1.4.1.99999.7.2", "1.3.6.1.4.1.99999.7.3", "1.3.6.1.4.1.99999.7.4", "1.3.6.1.4.1.99999.7.5"};
enum { ROLE_CLIENT, ROLE_RELAY, ROLE_CA };
DEFINE_STACK_OF(EVP_PKEY)

static EVP_PKEY *key_in(const uint8_t *der, size_t len)
{
    const unsigned char *p = der;
    return der == NULL ? NULL : d2i_AutoPrivateKey(NULL, &p, (long)len);
}

/* The key as unencrypted PKCS#8 DER. */
static int key_out(EVP_PKEY *k, zenmevel_buffer *out)
{
    unsigned char *der = NULL;
    PKCS8_PRIV_KEY_INFO *p8 = EVP_PKEY2PKCS8(k);
    int n = p8 ? i2d_PKCS8_PRIV_KEY_INFO(p8, &der) : -1;
    int r = n > 0 ? zv_buffer_set(out, der, (size_t)n) : -ZV_BAD_KEY;
    PKCS8_PRIV_KEY_INFO_free(p8);
    OPENSSL_clear_free(der, n > 0 ? (size_t)n : 0);
    return r;
}

static int cert_out(X509 *x, zenmevel_buffer *out)
{
    unsigned char *der = NULL;
    int n = i2d_X509(x, &der);
    int r = n > 0 ? zv_buffer_set(out, der, (size_t)n) : -ZV_BAD_CERTIFICATE;
    OPENSSL_free(der);
    return r;
}

static int add_conf(X509 *x, X509 *issuer, int nid, const char *value)
{
    X509V3_CTX ctx;
    X509V3_set_ctx(&ctx, issuer, x, NULL, NULL, 0);
    X509_EXTENSION *e = X509V3_EXT_conf_nid(NULL, &ctx, nid, value);
    int ok = e && X509_add_ext(x, e, -1);
    X509_EXTENSION_free(e);
    return ok;
}

static int add_text(X509 *x, int field, const char *value)
{
    if (value == NULL || !*value)
        return 1;
    unsigned char *der = NULL;
    ASN1_UTF8STRING *s = ASN1_UTF8STRING_new();
    ASN1_OCTET_STRING *os = ASN1_OCTET_STRING_new();
    ASN1_OBJECT *o = OBJ_txt2obj(OIDS[field], 1);
    int n = ASN1_STRING_set(s, value, -1) ? i2d_ASN1_UTF8STRING(s, &der) : -1;
    X509_EXTENSION *e = n > 0 && ASN1_OCTET_STRING_set(os, der, n) ? X509_EXTENSION_create_by_OBJ(NULL, o, 0, os) : NULL;
    int ok = e && X509_add_ext(x, e, -1);
    X509_EXTENSION_free(e);
    ASN1_OBJECT_free(o);
    ASN1_OCTET_STRING_free(os);
    ASN1_UTF8STRING_free(s);
    OPENSSL_free(der);
    return ok;
}

/* Value of the extension oid (a UTF8String's text, else the raw octets), NUL-terminated: 1, or 0 when absent. */
static int ext_value(X509 *x, const char *oid, zenmevel_buffer *out)
{
    ASN1_OBJECT *o = OBJ_txt2obj(oid, 1);
    int i = o ? X509_get_ext_by_OBJ(x, o, -1) : -1;
    ASN1_OBJECT_free(o);
    if (i < 0)
        return 0;
    ASN1_OCTET_STRING *os = X509_EXTENSION_get_data(X509_get_ext(x, i));
    const unsigned char *p = ASN1_STRING_get0_data(os);
    ASN1_TYPE *t = d2i_ASN1_TYPE(NULL, &p, ASN1_STRING_length(os));
    const ASN1_STRING *s = t && t->type == V_ASN1_UTF8STRING ? t->value.utf8string : os;
    size_t n = (size_t)ASN1_STRING_length(s);
    int r = zv_buffer_set(out, ASN1_STRING_get0_data(s), n + 1);
    ASN1_TYPE_free(t);
    if (r < 0)
        return r;
    out->ptr[n] = 0;
    out->len = n;
    return 1;
}

static char *name_text(X509 *x, int nid)
{
    X509_NAME *n = X509_get_subject_name(x);
    int i = X509_NAME_get_index_by_NID(n, nid, -1);
    unsigned char *s = NULL;
    if (i < 0 || ASN1_STRING_to_UTF8(&s, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(n, i))) < 0)
        return OPENSSL_strdup("");
    return (char *)s;
}

static bool is_relay(X509 *x)
{
    char *ou = name_text(x, NID_organizationalUnitName);
    bool relay = ou && strcmp(ou, "relay") == 0;
    OPENSSL_free(ou);
    return relay;
}

/* Builds and signs a certificate for pub, by issuer (NULL: self-signed) with sign. */
static int make(X509 *issuer, EVP_PKEY *sign, EVP_PKEY *pub, const char *cn, int role, int64_t now, int64_t notAfter,
                const char *const fields[NF], zenmevel_buffer *out)
{
    uint64_t serial = 0;
    X509 *x = X509_new();
    if (x == NULL)
        return -ZV_PANIC;
    X509_NAME *n = X509_get_subject_name(x);
    X509 *by = issuer ? issuer : x;
    int ok = RAND_bytes((unsigned char *)&serial, sizeof serial) == 1 && X509_set_version(x, X509_VERSION_3)
        && ASN1_INTEGER_set_uint64(X509_get_serialNumber(x), serial >> 1)
        && X509_NAME_add_entry_by_txt(n, "CN", MBSTRING_UTF8, (const unsigned char *)cn, -1, -1, 0)
        && (role == ROLE_CA || X509_NAME_add_entry_by_txt(n, "OU", MBSTRING_UTF8, (const unsigned char *)(role == ROLE_RELAY ? "relay" : "client"), -1, -1, 0))
        && X509_set_issuer_name(x, X509_get_subject_name(by))
        && ASN1_TIME_set(X509_getm_notBefore(x), (time_t)now) && ASN1_TIME_set(X509_getm_notAfter(x), (time_t)notAfter)
        && X509_set_pubkey(x, pub)
        && add_conf(x, by, NID_basic_constraints, role == ROLE_CA ? "critical,CA:TRUE" : "critical,CA:FALSE")
        && add_conf(x, by, NID_key_usage, role == ROLE_CA ? "critical,keyCertSign,cRLSign" : "critical,digitalSignature,keyEncipherment")
        && (role == ROLE_CA || add_conf(x, by, NID_ext_key_usage, role == ROLE_RELAY ? "serverAuth" : "clientAuth"));
    for (int i = 0; ok && fields && i < NF; i++)
        ok = add_text(x, i, fields[i]);
    int r = ok && X509_sign(x, sign, EVP_sha256()) > 0 ? cert_out(x, out) : -ZV_BAD_KEY;
    X509_free(x);
    return r;
}

/* Issues by the CA for pub; the key comes back only when key isn't NULL. */
static int issue(const uint8_t *caCert, size_t caCertLen, const uint8_t *caKey, size_t caKeyLen, EVP_PKEY *pub, const char *cn,
                 int role, int64_t now, int64_t notAfter, const char *const fields[NF], zenmevel_buffer *cert, zenmevel_buffer *key)
{
    X509 *ca = zv_cert_from_der(caCert, caCertLen);
    EVP_PKEY *sign = key_in(caKey, caKeyLen);
    int r = !ca ? -ZV_BAD_CERTIFICATE : !sign || !pub ? -ZV_BAD_KEY : make(ca, sign, pub, cn, role, now, notAfter, fields, cert);
    if (r == 0 && key)
        r = key_out(pub, key);
    X509_free(ca);
    EVP_PKEY_free(sign);
    EVP_PKEY_free(pub);
    return r;
}

ZV_API int zenmevel_ca_create(const char *commonName, int validityYears, int64_t nowUnix, const uint8_t *newKey, size_t newKeyLen,
                              zenmevel_buffer *cert, zenmevel_buffer *key)
{
    EVP_PKEY *k = key_in(newKey, newKeyLen);
    int r = k ? make(NULL, k, k, commonName, ROLE_CA, nowUnix, nowUnix + validityYears * 31557600LL, NULL, cert) : -ZV_BAD_KEY;
    if (r == 0)
        r = key_out(k, key);
    EVP_PKEY_free(k);
    return r;
}

ZV_API int zenmevel_ca_issue_peer(const uint8_t *caCert, size_t caCertLen, const uint8_t *caKey, size_t caKeyLen, const char *peerId,
                                  const char *displayName, int validityDays, bool isRelay, const char *serverAddress, int64_t nowUnix,
                                  const uint8_t *newKey, size_t newKeyLen, zenmevel_buffer *cert, zenmevel_buffer *key)
{
    const char *fields[NF] = {peerId, "Legacy", NULL, serverAddress, NULL};
    return issue(caCert, caCertLen, caKey, caKeyLen, key_in(newKey, newKeyLen), displayName, isRelay ? ROLE_RELAY : ROLE_CLIENT,
                 nowUnix, nowUnix + validityDays * 86400LL, fields, cert, key);
}

ZV_API int zenmevel_ca_issue_group(const uint8_t *caCert, size_t caCertLen, const uint8_t *caKey, size_t caKeyLen, const char *groupId,
                                   const char *groupName, int64_t notAfterUnix, const char *serverAddress, int64_t nowUnix,
                                   const uint8_t *newKey, size_t newKeyLen, zenmevel_buffer *cert, zenmevel_buffer *key)
{
    const char *fields[NF] = {groupId, "Group", groupId, serverAddress, NULL};
    return issue(caCert, caCertLen, caKey, caKeyLen, key_in(newKey, newKeyLen), groupName, ROLE_CLIENT, nowUnix, notAfterUnix, fields,
                 cert, key);
}

ZV_API int zenmevel_ca_issue_device(const uint8_t *caCert, size_t caCertLen, const uint8_t *caKey, size_t caKeyLen, const char *deviceId,
                                    const char *deviceName, const char *groupId, const uint8_t *spki, size_t spkiLen, int64_t notAfterUnix,
                                    const char *legacyThumbprint, int64_t nowUnix, zenmevel_buffer *cert, zenmevel_buffer *key)
{
    (void)key;
    const unsigned char *p = spki;
    const char *fields[NF] = {deviceId, "Device", groupId, NULL, legacyThumbprint};
    return issue(caCert, caCertLen, caKey, caKeyLen, spki ? d2i_PUBKEY(NULL, &p, (long)spkiLen) : NULL, deviceName, ROLE_CLIENT, nowUnix,
                 notAfterUnix, fields, cert, NULL);
}

static void json_str(FILE *f, const char *s)
{
    fputc('"', f);
    for (; *s; s++)
        if (*s == '"' || *s == '\\')
            fprintf(f, "\\%c", *s);
        else if ((unsigned char)*s < 0x20)
            fprintf(f, "\\u%04x", *s);
        else
            fputc(*s, f);
    fputc('"', f);
}

/* Hands a memstream's text over as the output buffer. */
static int take_stream(FILE *f, char **text, size_t *len, zenmevel_buffer *out)
{
    fclose(f);
    int r = zv_buffer_set(out, *text, *len);
    OPENSSL_cleanse(*text, *len);
    free(*text);
    return r;
}

ZV_API int zenmevel_cert_describe(const uint8_t *der, size_t len, zenmevel_buffer *out)
{
    X509 *x = zv_cert_from_der(der, len);
    if (x == NULL)
        return -ZV_BAD_CERTIFICATE;
    static const char *const keys[NF] = {"id", "kind", "groupId", NULL, "legacyThumbprint"};
    unsigned char sha1[20];
    struct tm tm;
    char *text = NULL, *name = name_text(x, NID_commonName);
    size_t n = 0;
    FILE *f = open_memstream(&text, &n);
    X509_digest(x, EVP_sha1(), sha1, NULL);
    ASN1_TIME_to_tm(X509_get0_notAfter(x), &tm);
    fputs("{\"name\":", f);
    json_str(f, name);
    fprintf(f, ",\"notAfterUnix\":%lld,\"isRelay\":%s,\"thumbprint\":\"", (long long)timegm(&tm), is_relay(x) ? "true" : "false");
    for (int i = 0; i < 20; i++)
        fprintf(f, "%02X", sha1[i]);
    fputc('"', f);
    for (int i = 0; i < NF; i++)
    {
        zenmevel_buffer v = {0};
        if (keys[i] == NULL)
            continue;
        fprintf(f, ",\"%s\":", keys[i]);
        json_str(f, ext_value(x, OIDS[i], &v) == 1 ? (char *)v.ptr : i == F_KIND ? "Legacy" : "");
        free(v.ptr);
    }
    fputc('}', f);
    OPENSSL_free(name);
    X509_free(x);
    return take_stream(f, &text, &n, out);
}

ZV_API int zenmevel_cert_key_fingerprint(const uint8_t *der, size_t len, uint8_t *out)
{
    char hex[65];
    X509 *x = zv_cert_from_der(der, len);
    int r = x ? zv_key_fingerprint(x, hex) : -ZV_BAD_CERTIFICATE;
    if (r == 0)
        memcpy(out, hex, 64);
    X509_free(x);
    return r;
}

ZV_API int zenmevel_cert_extension(const uint8_t *der, size_t len, const char *oid, zenmevel_buffer *out)
{
    X509 *x = zv_cert_from_der(der, len);
    int r = x ? ext_value(x, oid, out) : -ZV_BAD_CERTIFICATE;
    X509_free(x);
    return r;
}

ZV_API int zenmevel_cert_is_ca(const uint8_t *der, size_t len)
{
    X509 *x = zv_cert_from_der(der, len);
    int r = x ? (X509_get_extension_flags(x) & EXFLAG_CA) != 0 : -ZV_BAD_CERTIFICATE;
    X509_free(x);
    return r;
}

static bool outside(X509 *x, time_t now)
{
    return X509_cmp_time(X509_get0_notBefore(x), &now) > 0 || X509_cmp_time(X509_get0_notAfter(x), &now) < 0;
}

/* 0, or -(100 + CertProblem). */
ZV_API int zenmevel_cert_validate(const uint8_t *cert, size_t certLen, const uint8_t *ca, size_t caLen, bool isRelay, int64_t nowUnix)
{
    enum { EXPIRED, MISSING_ROLE, NOT_YET_VALID, ISSUER, SIGNATURE, NOT_CA, CA_EXPIRED, USAGE, UNKNOWN_CRITICAL, MALFORMED };
    time_t now = (time_t)nowUnix;
    X509 *c = zv_cert_from_der(cert, certLen), *a = zv_cert_from_der(ca, caLen);
    int p = !c || !a ? MALFORMED
        : !(X509_get_extension_flags(a) & EXFLAG_CA) ? NOT_CA
        : outside(a, now) ? CA_EXPIRED
        : X509_NAME_cmp(X509_get_issuer_name(c), X509_get_subject_name(a)) ? ISSUER
        : X509_verify(c, X509_get0_pubkey(a)) != 1 ? SIGNATURE
        : X509_cmp_time(X509_get0_notBefore(c), &now) > 0 ? NOT_YET_VALID
        : X509_cmp_time(X509_get0_notAfter(c), &now) < 0 ? EXPIRED
        : isRelay && !is_relay(c) ? MISSING_ROLE
        : X509_check_purpose(c, isRelay ? X509_PURPOSE_SSL_SERVER : X509_PURPOSE_SSL_CLIENT, 0) != 1 ? USAGE
        : -1;
    X509_free(c);
    X509_free(a);
    return p < 0 ? 0 : -(100 + p);
}

static void b64_out(FILE *f, const unsigned char *data, int len)
{
    unsigned char *b = malloc(4 * ((size_t)len + 2) / 3 + 1);
    EVP_EncodeBlock(b, data, len);
    fprintf(f, "\"%s\"", b);
    OPENSSL_cleanse(b, strlen((char *)b));
    free(b);
}

/* Decodes Base64 text into a new buffer; NULL when it isn't Base64. */
static unsigned char *b64_in(const char *s, int *len)
{
    size_t n = strlen(s);
    unsigned char *b = malloc(n / 4 * 3 + 1);
    *len = b ? EVP_DecodeBlock(b, (const unsigned char *)s, (int)n) : -1;
    if (*len < 0 || n % 4)
        return free(b), NULL;
    *len -= (n && s[n - 1] == '=') + (n > 1 && s[n - 2] == '=');
    return b;
}

/* Reads the JSON string at the quote *p points to, and moves *p past it. */
static char *json_read(const char **p)
{
    const char *s = *p + 1;
    char *out = malloc(strlen(s) + 1), *o = out;
    for (; *s && *s != '"'; s++)
        if (*s != '\\')
            *o++ = *s;
        else if (*++s == 'u')
        {
            unsigned v = 0;
            sscanf(s + 1, "%4x", &v);
            *o++ = (char)v;
            s += 4;
        }
        else
            *o++ = *s;
    *o = 0;
    *p = *s ? s + 1 : s;
    return out;
}

static void free_safes(STACK_OF(PKCS12_SAFEBAG) *bags, STACK_OF(PKCS7) *safes)
{
    sk_PKCS12_SAFEBAG_pop_free(bags, PKCS12_SAFEBAG_free);
    sk_PKCS7_pop_free(safes, PKCS7_free);
}

/* entriesJson: [{"cert": Base64 DER, "key": Base64 PKCS#8 or null}, ...]. */
ZV_API int zenmevel_pkcs12_write(const char *entriesJson, const char *password, zenmevel_buffer *out)
{
    STACK_OF(PKCS12_SAFEBAG) *certs = NULL, *keys = NULL;
    STACK_OF(PKCS7) *safes = NULL;
    int r = 0;
    for (const char *p = entriesJson; r == 0 && p && (p = strchr(p, '{'));)
    {
        char *cert = NULL, *key = NULL;
        while (*p && *p != '}' && (p = strchr(p, '"')))
        {
            char *name = json_read(&p);
            p = strchr(p, ':');
            p += p ? strspn(p + 1, " \t\r\n") + 1 : 0;
            char **slot = !strcasecmp(name, "cert") ? &cert : !strcasecmp(name, "key") ? &key : NULL;
            char *value = *p == '"' ? json_read(&p) : NULL;
            if (slot)
                free(*slot), *slot = value;
            else
                free(value);
            free(name);
            p += strcspn(p, ",}");
            p += *p == ',';
        }
        int cl = 0, kl = 0;
        unsigned char *cd = cert ? b64_in(cert, &cl) : NULL, *kd = key ? b64_in(key, &kl) : NULL, id[20];
        X509 *x = cd ? zv_cert_from_der(cd, (size_t)cl) : NULL;
        EVP_PKEY *k = kd ? key_in(kd, (size_t)kl) : NULL;
        PKCS12_SAFEBAG *bag = x ? PKCS12_add_cert(&certs, x) : NULL;
        r = !bag ? -ZV_INVALID_ARGUMENT : key && !k ? -ZV_BAD_KEY : 0;
        if (r == 0 && k)
        {
            PKCS12_SAFEBAG *kb = PKCS12_add_key(&keys, k, 0, PKCS12_DEFAULT_ITER, NID_aes_256_cbc, password);
            r = kb && X509_digest(x, EVP_sha1(), id, NULL) && PKCS12_add_localkeyid(bag, id, 20) && PKCS12_add_localkeyid(kb, id, 20)
                ? 0 : -ZV_PANIC;
        }
        if (kd)
            OPENSSL_cleanse(kd, (size_t)kl), OPENSSL_cleanse(key, strlen(key));
        free(cert), free(key), free(cd), free(kd);
        X509_free(x);
        EVP_PKEY_free(k);
        if (p && *p)
            p++;
    }
    PKCS12 *p12 = NULL;
    unsigned char *der = NULL;
    int n = -1;
    if (r == 0 && PKCS12_add_safe(&safes, certs, NID_aes_256_cbc, PKCS12_DEFAULT_ITER, password)
        && (!keys || PKCS12_add_safe(&safes, keys, -1, 0, NULL)) && (p12 = PKCS12_add_safes(safes, 0))
        && PKCS12_set_mac(p12, password, -1, NULL, 0, PKCS12_DEFAULT_ITER, EVP_sha256()))
        n = i2d_PKCS12(p12, &der);
    if (r == 0)
        r = n > 0 ? zv_buffer_set(out, der, (size_t)n) : -ZV_PANIC;
    OPENSSL_free(der);
    PKCS12_free(p12);
    free_safes(certs, safes);
    sk_PKCS12_SAFEBAG_pop_free(keys, PKCS12_SAFEBAG_free);
    return r;
}

/* Every certificate of the PKCS#12 in order, each with the key whose public half it carries. */
ZV_API int zenmevel_pkcs12_read(const uint8_t *data, size_t len, const char *password, zenmevel_buffer *out)
{
    const unsigned char *d = data;
    PKCS12 *p12 = data ? d2i_PKCS12(NULL, &d, (long)len) : NULL;
    if (p12 == NULL)
        return -ZV_CORRUPT;
    if (!PKCS12_verify_mac(p12, password, -1))
        return PKCS12_free(p12), -ZV_BAD_PASSWORD;
    STACK_OF(PKCS7) *safes = PKCS12_unpack_authsafes(p12);
    STACK_OF(X509) *certs = sk_X509_new_null();
    STACK_OF(EVP_PKEY) *keys = sk_EVP_PKEY_new_null();
    for (int i = 0; i < sk_PKCS7_num(safes); i++)
    {
        PKCS7 *p7 = sk_PKCS7_value(safes, i);
        int nid = OBJ_obj2nid(p7->type);
        STACK_OF(PKCS12_SAFEBAG) *bags = nid == NID_pkcs7_data ? PKCS12_unpack_p7data(p7)
            : nid == NID_pkcs7_encrypted ? PKCS12_unpack_p7encdata(p7, password, -1) : NULL;
        for (int j = 0; j < sk_PKCS12_SAFEBAG_num(bags); j++)
        {
            PKCS12_SAFEBAG *bag = sk_PKCS12_SAFEBAG_value(bags, j);
            int type = PKCS12_SAFEBAG_get_nid(bag);
            PKCS8_PRIV_KEY_INFO *p8 = type == NID_pkcs8ShroudedKeyBag ? PKCS12_decrypt_skey(bag, password, -1) : NULL;
            const PKCS8_PRIV_KEY_INFO *info = type == NID_keyBag ? PKCS12_SAFEBAG_get0_p8inf(bag) : p8;
            if (info)
                sk_EVP_PKEY_push(keys, EVP_PKCS82PKEY(info));
            else if (PKCS12_SAFEBAG_get_bag_nid(bag) == NID_x509Certificate)
                sk_X509_push(certs, PKCS12_SAFEBAG_get1_cert(bag));
            PKCS8_PRIV_KEY_INFO_free(p8);
        }
        free_safes(bags, NULL);
    }
    char *text = NULL;
    size_t n = 0;
    FILE *f = open_memstream(&text, &n);
    fputc('[', f);
    for (int i = 0; i < sk_X509_num(certs); i++)
    {
        X509 *x = sk_X509_value(certs, i);
        EVP_PKEY *k = NULL;
        unsigned char *der = NULL;
        for (int j = 0; !k && j < sk_EVP_PKEY_num(keys); j++)
            k = EVP_PKEY_eq(X509_get0_pubkey(x), sk_EVP_PKEY_value(keys, j)) == 1 ? sk_EVP_PKEY_value(keys, j) : NULL;
        int cl = i2d_X509(x, &der);
        fputs(i ? ",{\"cert\":" : "{\"cert\":", f);
        b64_out(f, der, cl);
        OPENSSL_free(der);
        der = NULL;
        PKCS8_PRIV_KEY_INFO *p8 = k ? EVP_PKEY2PKCS8(k) : NULL;
        int kl = p8 ? i2d_PKCS8_PRIV_KEY_INFO(p8, &der) : 0;
        fputs(",\"key\":", f);
        if (kl > 0)
            b64_out(f, der, kl);
        else
            fputs("null", f);
        fputc('}', f);
        OPENSSL_clear_free(der, kl > 0 ? (size_t)kl : 0);
        PKCS8_PRIV_KEY_INFO_free(p8);
    }
    fputc(']', f);
    sk_X509_pop_free(certs, X509_free);
    sk_EVP_PKEY_pop_free(keys, EVP_PKEY_free);
    free_safes(NULL, safes);
    PKCS12_free(p12);
    return take_stream(f, &text, &n, out);
}
