/* Stand-in for the native signing library pemheart.dll, which can't be had here: the functions that
 * PemHeartCSharp's wrappers call, on OpenSSL 3. Profiles, sessions, certificates, trust, PKCS#7 (CMS)
 * signatures and encryption, and a plain PDF signature (see pemProtectPdfMem). */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <libxml/parser.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include "pemheart.h"

#define API __attribute__((visibility("default")))
#define KIND(p) (*(int *)(p))
#define IS(p, k) ((p) != NULL && KIND(p) == (k))

/* ---- general ---- */

const char *fix_path(const char *path, char *out, size_t size)
{
    size_t i;
    for (i = 0; path[i] && i + 1 < size; i++)
        out[i] = path[i] == '\\' ? '/' : path[i];
    out[i] = 0;
    return out;
}

int read_file(const char *path, unsigned char **data, long *len)
{
    char p[4096];
    FILE *f;
    long n = 0, cap = 4096;
    size_t got;
    if (path == NULL)
        return EPEM_API_INV_PAR;
    if ((f = fopen(fix_path(path, p, sizeof p), "rb")) == NULL)
        return EPEM_FILE;
    *data = malloc(cap);
    while ((got = fread(*data + n, 1, cap - n, f)) > 0) {
        n += got;
        if (n == cap)
            *data = realloc(*data, cap *= 2);
    }
    fclose(f);
    *len = n;
    return PEM_OK;
}

int write_file(const char *path, const unsigned char *data, long len)
{
    char p[4096];
    FILE *f;
    int ok;
    if (path == NULL)
        return EPEM_API_INV_PAR;
    if ((f = fopen(fix_path(path, p, sizeof p), "wb")) == NULL)
        return EPEM_FILE;
    ok = fwrite(data, 1, len, f) == (size_t)len;
    return fclose(f) == 0 && ok ? PEM_OK : EPEM_FILE;
}

/* Every buffer handed out carries a hidden header, so pemDeleteBuffer knows it and what it holds. */
#define BUF_PLAIN 0x62756601
#define BUF_ADR 0x62756602
#define BUF_HEAD 16

static void *new_buffer(int kind, int len)
{
    char *b = calloc(1, BUF_HEAD + len + 1);
    *(int *)b = kind;
    return b + BUF_HEAD;
}

void *out_buffer(const void *data, int len)
{
    void *b = new_buffer(BUF_PLAIN, len);
    memcpy(b, data, len);
    return b;
}

static int bio_out(BIO *bio, void **out, int *out_len)
{
    char *data;
    long len = BIO_get_mem_data(bio, &data);
    *out = out_buffer(data, (int)len);
    *out_len = (int)len;
    return PEM_OK;
}

API const char *pemErrorText(void *ctx, int code)
{
    (void)ctx;
    switch (code) {
    case EPEM_API_INV_PAR: return "Niepoprawny parametr wywołania";
    case EPEM_INV_PEM_MSG: return "Niepoprawny komunikat";
    case EPEM_FILE: return "Nie można odczytać lub zapisać pliku";
    case EPEM_PIN: return "Niepoprawny PIN";
    case EPEM_NO_KEY: return "Brak klucza: użytkownik nie jest uwierzytelniony";
    case EPEM_TIME_STAMP: return "Nie uzyskano znacznika czasu";
    case EPEM_TOKEN: return "Karta (PKCS#11) jest niedostępna";
    case EPEM_NOT_RECIPIENT: return "Użytkownik nie jest odbiorcą komunikatu";
    case EPEM_CRYPTO: return "Błąd operacji kryptograficznej";
    }
    return NULL;
}

/* ---- certificates and names ---- */

static Cert *new_cert(X509 *x)
{
    Cert *c = calloc(1, sizeof *c);
    c->kind = K_CERT;
    c->x = x;
    return c;
}

static Dn *new_dn(X509_NAME *name)
{
    Dn *d = calloc(1, sizeof *d);
    d->kind = K_DN;
    d->name = name;
    return d;
}

static X509 *cert_from_bytes(const unsigned char *data, long len)
{
    const unsigned char *p = data;
    X509 *x = d2i_X509(NULL, &p, len);
    if (x == NULL) {
        BIO *bio = BIO_new_mem_buf(data, (int)len);
        x = PEM_read_bio_X509(bio, NULL, NULL, NULL);
        BIO_free(bio);
    }
    return x;
}

API int pemAllocateCertFromFile(const char *file, void **cert)
{
    unsigned char *data;
    long len;
    X509 *x;
    int rc = read_file(file, &data, &len);
    if (rc != PEM_OK)
        return rc;
    x = cert_from_bytes(data, len);
    free(data);
    if (x == NULL)
        return EPEM_INV_PEM_MSG;
    *cert = new_cert(x);
    return PEM_OK;
}

API int pemAllocateCertFromMem(const unsigned char *mem, int len, void **cert)
{
    X509 *x;
    if (mem == NULL || cert == NULL)
        return EPEM_API_INV_PAR;
    if ((x = d2i_X509(NULL, &mem, len)) == NULL)
        return EPEM_INV_PEM_MSG;
    *cert = new_cert(x);
    return PEM_OK;
}

/* Hands out a DER encoding made by OpenSSL. */
static int der_out(unsigned char *der, int len, void **out, int *out_len)
{
    if (len <= 0 || out == NULL || out_len == NULL)
        return EPEM_API_INV_PAR;
    *out = out_buffer(der, len);
    *out_len = len;
    OPENSSL_free(der);
    return PEM_OK;
}

API int pemGetCrtMem(Cert *cert, void **out, int *out_len)
{
    unsigned char *der = NULL;
    int len = IS(cert, K_CERT) ? i2d_X509(cert->x, &der) : 0;
    return der_out(der, len, out, out_len);
}

API int pemGetCopyOfIssuerDn(Cert *cert, void **dn)
{
    if (!IS(cert, K_CERT))
        return EPEM_API_INV_PAR;
    *dn = new_dn(X509_NAME_dup(X509_get_issuer_name(cert->x)));
    return PEM_OK;
}

API int pemAllocateDnFromMem(const unsigned char *mem, int64_t len, void **dn)
{
    X509_NAME *name;
    if (mem == NULL || dn == NULL)
        return EPEM_API_INV_PAR;
    if ((name = d2i_X509_NAME(NULL, &mem, (long)len)) == NULL)
        return EPEM_INV_PEM_MSG;
    *dn = new_dn(name);
    return PEM_OK;
}

API int pemGetDNMem(Dn *dn, void **out, int *out_len)
{
    unsigned char *der = NULL;
    int len = IS(dn, K_DN) ? i2d_X509_NAME(dn->name, &der) : 0;
    return der_out(der, len, out, out_len);
}

/* ---- profiles ---- */

static void profile_free(Profile *p)
{
    int i;
    for (i = 0; i < ATTR_MAX; i++)
        free(p->attr[i]);
    for (i = 0; i < p->server_count; i++) {
        X509_NAME_free(p->servers[i].ca);
        free(p->servers[i].name);
        free(p->servers[i].url);
    }
}

static void profile_copy(Profile *to, const Profile *from)
{
    int i;
    *to = *from;
    for (i = 0; i < ATTR_MAX; i++)
        if (from->attr[i] != NULL) {
            to->attr[i] = malloc(from->attr_len[i] + 1);
            memcpy(to->attr[i], from->attr[i], from->attr_len[i] + 1);
        }
    for (i = 0; i < from->server_count; i++) {
        to->servers[i].ca = from->servers[i].ca ? X509_NAME_dup(from->servers[i].ca) : NULL;
        to->servers[i].name = from->servers[i].name ? strdup(from->servers[i].name) : NULL;
        to->servers[i].url = from->servers[i].url ? strdup(from->servers[i].url) : NULL;
    }
}

API void *pemCreateProfile(int type)
{
    Profile *p;
    if (type != PROF_DISK && type != PROF_PKCS11 && type != PROF_MEMORY)
        return NULL;
    p = calloc(1, sizeof *p);
    p->kind = K_PROFILE;
    p->type = type;
    return p;
}

static void set_attr(Profile *p, int id, int flags, const void *buf, int len)
{
    free(p->attr[id]);
    p->attr[id] = calloc(1, len + 1);
    if (len > 0)
        memcpy(p->attr[id], buf, len);
    p->attr_len[id] = len;
    p->attr_flags[id] = flags;
}

API int pemSetProfileAttr(Profile *p, int type, const void *buf, int len)
{
    int id = type & 0x3fff, flags = type & 0xc000;
    if (!IS(p, K_PROFILE) || len < 0 || (len > 0 && buf == NULL))
        return EPEM_API_INV_PAR;
    if (!(id == 0 || id == 2 || id == 3 || id == 5 || id == 6 || id == 9 || id == 17) || type & ~0xffff)
        return EPEM_API_INV_PAR;
    if (flags && (id != 5 && id != 6))
        return EPEM_API_INV_PAR;
    set_attr(p, id, flags, buf, len);
    return PEM_OK;
}

API int pemAddServer(Profile *p, int usage, Dn *ca, const char *name, const char *url, const char *user,
                     const char *pass)
{
    Server *s;
    (void)user;
    (void)pass;
    if (!IS(p, K_PROFILE) || usage < 1 || usage > 5 || (ca != NULL && !IS(ca, K_DN)) ||
        p->server_count == MAX_SERVERS)
        return EPEM_API_INV_PAR;
    s = &p->servers[p->server_count++];
    s->usage = usage;
    s->ca = ca ? X509_NAME_dup(ca->name) : NULL;
    s->name = name ? strdup(name) : NULL;
    s->url = url ? strdup(url) : NULL;
    return PEM_OK;
}

/* Registered profiles: files in PEMHEART_PROFILES, named after the profile, lines "\name\KEY[t] = value". */
static int hex_value(int c)
{
    return isdigit(c) ? c - '0' : toupper(c) - 'A' + 10;
}

static void profile_line(Profile *p, char *line)
{
    char *key = line + 1, *end, *value;
    if (line[0] != '\\' || (key = strchr(key, '\\')) == NULL || (end = strchr(++key, '[')) == NULL ||
        (value = strchr(end, '=')) == NULL)
        return;
    *end = 0;
    for (value++; *value == ' '; value++)
        ;
    value[strcspn(value, "\r\n")] = 0;
    if (value[0] == '"') {
        value++;
        if (*value && value[strlen(value) - 1] == '"')
            value[strlen(value) - 1] = 0;
    }
    if (strcmp(key, "TYPE") == 0)
        p->type = atoi(value);
    else if (strcmp(key, "SKEYTOK") == 0 || strcmp(key, "SKEYID") == 0) {
        unsigned char bytes[512];
        int n = 0;
        for (; isxdigit((unsigned char)value[0]) && isxdigit((unsigned char)value[1]) && n < 512; value += 2)
            bytes[n++] = (unsigned char)(hex_value(value[0]) * 16 + hex_value(value[1]));
        set_attr(p, strcmp(key, "SKEYTOK") == 0 ? ATTR_SKEY_TOK : ATTR_KEY_ID, 0, bytes, n);
    } else {
        static const struct { const char *key; int id; } keys[] = {
            {"DB", 2}, {"DBTYPE", 17}, {"PKCS11LIBRARY", 3}, {"PKCS12FILE", ATTR_PKCS12_FILE}};
        size_t i;
        for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
            if (strcmp(key, keys[i].key) == 0)
                pemSetProfileAttr(p, keys[i].id, value, (int)strlen(value));
    }
}

/* Calls found(path) for each regular file of the profile folder whose name without extension is name
 * (every file when name is NULL); returns how many it found. */
static int profile_files(const char *name, char *found, size_t size)
{
    const char *dir = getenv("PEMHEART_PROFILES");
    DIR *d;
    struct dirent *e;
    int count = 0;
    if (dir == NULL || (d = opendir(dir)) == NULL)
        return 0;
    while ((e = readdir(d)) != NULL) {
        char path[4096];
        struct stat st;
        size_t n = strcspn(e->d_name, ".");
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode) || n == 0)
            continue;
        if (name == NULL)
            count++;
        else if (strlen(name) == n && strncmp(name, e->d_name, n) == 0) {
            snprintf(found, size, "%s", path);
            count = 1;
            break;
        }
    }
    closedir(d);
    return count;
}

API void *pemGetProfileByName(const char *name, int common)
{
    char path[4096], line[4096];
    FILE *f;
    Profile *p;
    if (name == NULL || common == 1 || profile_files(name, path, sizeof path) == 0 || (f = fopen(path, "r")) == NULL)
        return NULL;
    p = pemCreateProfile(PROF_DISK);
    pemSetProfileAttr(p, ATTR_NAME, name, (int)strlen(name));
    while (fgets(line, sizeof line, f) != NULL)
        profile_line(p, line);
    fclose(f);
    return p;
}

API int pemGetProfileCount(int common)
{
    return common == 1 ? 0 : profile_files(NULL, NULL, 0);
}

/* ---- sessions ---- */

static void ctx_free(Ctx *c)
{
    profile_free(&c->profile);
    free(c->pin_sgn);
    free(c->pin_dec);
    EVP_PKEY_free(c->key);
    X509_free(c->cert);
    token_release(c->token);
    sk_X509_pop_free(c->pool, X509_free);
    sk_X509_pop_free(c->roots, X509_free);
    sk_X509_pop_free(c->tsl, X509_free);
    sk_X509_CRL_pop_free(c->crls, X509_CRL_free);
    c->kind = 0;
    free(c);
}

API int pemInitEx(void **ctx, Profile *p)
{
    Ctx *c;
    if (ctx == NULL || !IS(p, K_PROFILE))
        return EPEM_API_INV_PAR;
    c = calloc(1, sizeof *c);
    c->kind = K_CTX;
    profile_copy(&c->profile, p);
    c->pool = sk_X509_new_null();
    c->roots = sk_X509_new_null();
    c->tsl = sk_X509_new_null();
    c->crls = sk_X509_CRL_new_null();
    *ctx = c;
    return PEM_OK;
}

API int pemCloneCtx(Ctx *c, void **clone)
{
    Ctx *n;
    if (!IS(c, K_CTX) || clone == NULL)
        return EPEM_API_INV_PAR;
    n = malloc(sizeof *n);
    *n = *c;
    profile_copy(&n->profile, &c->profile);
    n->pin_sgn = c->pin_sgn ? strdup(c->pin_sgn) : NULL;
    n->pin_dec = c->pin_dec ? strdup(c->pin_dec) : NULL;
    if (n->key)
        EVP_PKEY_up_ref(n->key);
    if (n->cert)
        X509_up_ref(n->cert);
    if (n->token)
        n->token->refs++;
    n->pool = X509_chain_up_ref(c->pool);
    n->roots = X509_chain_up_ref(c->roots);
    n->tsl = X509_chain_up_ref(c->tsl);
    n->crls = sk_X509_CRL_deep_copy(c->crls, X509_CRL_dup, X509_CRL_free);
    *clone = n;
    return PEM_OK;
}

API int pemDeinit(Ctx *c)
{
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    ctx_free(c);
    return PEM_OK;
}

API int pemSetOption(Ctx *c, int type, int value)
{
    if (!IS(c, K_CTX) || type < 0 || type >= MAX_OPTIONS)
        return EPEM_API_INV_PAR;
    c->options[type] = value;
    return PEM_OK;
}

API int pemStorePIN(Ctx *c, int type, const char *pin)
{
    if (!IS(c, K_CTX) || pin == NULL || (type != PIN_SGN && type != PIN_DEC && type != PIN_UNI))
        return EPEM_API_INV_PAR;
    if (type != PIN_DEC) {
        free(c->pin_sgn);
        c->pin_sgn = strdup(pin);
    }
    if (type != PIN_SGN) {
        free(c->pin_dec);
        c->pin_dec = strdup(pin);
    }
    return PEM_OK;
}

API int pemAuthenticateEx(Ctx *c, int mode)
{
    unsigned char *data;
    const unsigned char *p;
    long len;
    PKCS12 *p12;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *ca = NULL;
    int rc;
    (void)mode;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if (c->profile.type == PROF_PKCS11)
        return token_login(c);
    if ((rc = read_file((char *)c->profile.attr[ATTR_PKCS12_FILE], &data, &len)) != PEM_OK)
        return rc;
    p = data;
    p12 = d2i_PKCS12(NULL, &p, len);
    free(data);
    if (p12 == NULL)
        return EPEM_INV_PEM_MSG;
    rc = PKCS12_parse(p12, c->pin_sgn ? c->pin_sgn : c->pin_dec, &key, &cert, &ca) && key && cert ? PEM_OK : EPEM_PIN;
    PKCS12_free(p12);
    if (rc != PEM_OK) {
        EVP_PKEY_free(key);
        X509_free(cert);
        sk_X509_pop_free(ca, X509_free);
        return rc;
    }
    EVP_PKEY_free(c->key);
    X509_free(c->cert);
    c->key = key;
    c->cert = cert;
    while (ca != NULL && sk_X509_num(ca) > 0)
        sk_X509_push(c->pool, sk_X509_shift(ca));
    sk_X509_free(ca);
    return PEM_OK;
}

int ctx_has_key(Ctx *c)
{
    return c->key != NULL && c->cert != NULL;
}

API int pemGetUserCrt(Ctx *c, int sign, void **out, int *out_len)
{
    Cert cert = {K_CERT, NULL};
    (void)sign;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if (!ctx_has_key(c))
        return EPEM_NO_KEY;
    cert.x = c->cert;
    return pemGetCrtMem(&cert, out, out_len);
}

/* ---- trust ---- */

API int pemInstallRoot(Ctx *c, Cert *cert, int location, int qual)
{
    (void)location;
    (void)qual;
    if (!IS(c, K_CTX) || !IS(cert, K_CERT))
        return EPEM_API_INV_PAR;
    X509_up_ref(cert->x);
    sk_X509_push(c->roots, cert->x);
    return PEM_OK;
}

static void tsl_certs(Ctx *c, xmlNode *node, int in_digital_id)
{
    for (; node != NULL; node = node->next) {
        if (node->type != XML_ELEMENT_NODE)
            continue;
        if (in_digital_id && xmlStrcmp(node->name, BAD_CAST "X509Certificate") == 0) {
            xmlChar *text = xmlNodeGetContent(node);
            unsigned char der[16384];
            int len;
            char *s = (char *)text, *d = s;
            for (; *s; s++)
                if (!isspace((unsigned char)*s))
                    *d++ = *s;
            *d = 0;
            if (strlen((char *)text) < sizeof der * 3 / 4 &&
                (len = EVP_DecodeBlock(der, text, (int)strlen((char *)text))) > 0) {
                X509 *x = cert_from_bytes(der, len);
                if (x != NULL)
                    sk_X509_push(c->tsl, x);
            }
            xmlFree(text);
        }
        tsl_certs(c, node->children, in_digital_id || xmlStrcmp(node->name, BAD_CAST "DigitalId") == 0);
    }
}

API int pemInstallTsl(Ctx *c, const char *file)
{
    unsigned char *data;
    long len;
    xmlDoc *doc;
    int rc;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if ((rc = read_file(file, &data, &len)) != PEM_OK)
        return rc;
    doc = xmlReadMemory((char *)data, (int)len, NULL, NULL, XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
    free(data);
    if (doc == NULL)
        return EPEM_INV_PEM_MSG;
    tsl_certs(c, xmlDocGetRootElement(doc), 0);
    xmlFreeDoc(doc);
    return PEM_OK;
}

API int pemInstallFileCrt(Ctx *c, const char *file, int into_db, int *added)
{
    Cert *cert;
    int rc;
    (void)into_db;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if ((rc = pemAllocateCertFromFile(file, (void **)&cert)) != PEM_OK)
        return rc;
    sk_X509_push(c->pool, cert->x);
    free(cert);
    if (added)
        *added = 1;
    return PEM_OK;
}

API int pemInstallMemCrl(Ctx *c, const unsigned char *der, int len, int into_db)
{
    X509_CRL *crl;
    (void)into_db;
    if (!IS(c, K_CTX) || der == NULL)
        return EPEM_API_INV_PAR;
    if ((crl = d2i_X509_CRL(NULL, &der, len)) == NULL)
        return EPEM_INV_PEM_MSG;
    sk_X509_CRL_push(c->crls, crl);
    return PEM_OK;
}

API int pemCreateDB(const char *dir)
{
    char p[4096];
    size_t i;
    if (dir == NULL || !*dir)
        return EPEM_API_INV_PAR;
    fix_path(dir, p, sizeof p);
    for (i = 1; i <= strlen(p); i++)
        if (p[i] == '/' || p[i] == 0) {
            char c = p[i];
            p[i] = 0;
            if (mkdir(p, 0777) != 0 && errno != EEXIST)
                return EPEM_FILE;
            p[i] = c;
        }
    return PEM_OK;
}

/* ---- verification rules ---- */

static int in_stack(STACK_OF(X509) *s, X509 *x)
{
    int i;
    for (i = 0; i < sk_X509_num(s); i++)
        if (X509_cmp(sk_X509_value(s, i), x) == 0)
            return 1;
    return 0;
}

SigInfo *msg_add_sig(Ctx *c, MsgInfo *mi, X509 *signer, STACK_OF(X509) *extra, int sig_ok, int digest_only,
                     int time_stamps)
{
    SigInfo *s;
    X509_STORE *store = X509_STORE_new();
    X509_STORE_CTX *sctx = X509_STORE_CTX_new();
    STACK_OF(X509) *untrusted = X509_chain_up_ref(c->pool);
    int i, chained = 0, revoked = 0;

    mi->sigs = realloc(mi->sigs, (mi->count + 1) * sizeof *mi->sigs);
    s = &mi->sigs[mi->count++];
    memset(s, 0, sizeof *s);
    s->kind = K_SIG;
    s->cert.kind = K_CERT;
    s->dn.kind = K_DN;
    s->cert.x = signer;
    s->dn.name = X509_NAME_dup(X509_get_subject_name(signer));
    s->time_stamps = time_stamps;

    for (i = 0; i < sk_X509_num(c->roots); i++)
        X509_STORE_add_cert(store, sk_X509_value(c->roots, i));
    for (i = 0; i < sk_X509_num(c->tsl); i++)
        X509_STORE_add_cert(store, sk_X509_value(c->tsl, i));
    for (i = 0; extra != NULL && i < sk_X509_num(extra); i++)
        sk_X509_push(untrusted, X509_dup(sk_X509_value(extra, i)));
    X509_STORE_set_flags(store, X509_V_FLAG_PARTIAL_CHAIN);
    if (X509_STORE_CTX_init(sctx, store, signer, untrusted) && X509_verify_cert(sctx) == 1) {
        STACK_OF(X509) *chain = X509_STORE_CTX_get0_chain(sctx);
        X509 *top = sk_X509_value(chain, sk_X509_num(chain) - 1);
        chained = 1;
        s->qual = in_stack(c->tsl, top) ? 2 : 3;
    } else
        s->qual = 1;

    for (i = 0; i < sk_X509_CRL_num(c->crls); i++) {
        X509_CRL *crl = sk_X509_CRL_value(c->crls, i);
        X509_REVOKED *r;
        if (X509_NAME_cmp(X509_CRL_get_issuer(crl), X509_get_issuer_name(signer)) == 0 &&
            X509_CRL_get0_by_cert(crl, &r, signer) == 1)
            revoked = 1;
    }

    if (!sig_ok) {
        s->status = 2;
        s->reason = digest_only ? 5 : 3;
    } else if (revoked) {
        s->status = 2;
        s->reason = 6;
    } else if (X509_cmp_current_time(X509_get0_notBefore(signer)) >= 0 ||
               X509_cmp_current_time(X509_get0_notAfter(signer)) <= 0) {
        s->status = 2;
        s->reason = 7;
    } else if (chained) {
        s->status = 4;
        s->reason = 0;
    } else {
        s->status = 3;
        s->reason = 1;
    }
    X509_STORE_CTX_free(sctx);
    X509_STORE_free(store);
    sk_X509_pop_free(untrusted, X509_free);
    return s;
}

static void msg_free(MsgInfo *mi)
{
    int i;
    for (i = 0; i < mi->count; i++) {
        X509_free(mi->sigs[i].cert.x);
        X509_NAME_free(mi->sigs[i].dn.name);
    }
    free(mi->sigs);
    mi->kind = 0;
    free(mi);
}

static MsgInfo *new_msg(void)
{
    MsgInfo *mi = calloc(1, sizeof *mi);
    mi->kind = K_MSG;
    return mi;
}

API int pemGetMessageSignatureCount(MsgInfo *mi, int *count)
{
    if (!IS(mi, K_MSG) || count == NULL)
        return EPEM_API_INV_PAR;
    *count = mi->count;
    return PEM_OK;
}

API int pemGetMessageSignature(MsgInfo *mi, int idx, void **sig)
{
    if (!IS(mi, K_MSG) || idx < 0 || idx >= mi->count || sig == NULL)
        return EPEM_API_INV_PAR;
    *sig = &mi->sigs[idx];
    return PEM_OK;
}

API int pemSignatureStatus(SigInfo *s, int *status, int *qual, int *reason)
{
    if (!IS(s, K_SIG))
        return EPEM_API_INV_PAR;
    *status = s->status;
    *qual = s->qual;
    *reason = s->reason;
    return PEM_OK;
}

API int pemGetSenderCertificate(SigInfo *s, void **cert)
{
    if (!IS(s, K_SIG))
        return EPEM_API_INV_PAR;
    *cert = &s->cert;
    return PEM_OK;
}

API int pemGetSenderDN(SigInfo *s, void **dn)
{
    if (!IS(s, K_SIG))
        return EPEM_API_INV_PAR;
    *dn = &s->dn;
    return PEM_OK;
}

API int pemGetSignatureTimeStampCount(SigInfo *s, int *count)
{
    if (!IS(s, K_SIG))
        return EPEM_API_INV_PAR;
    *count = s->time_stamps;
    return PEM_OK;
}

/* ---- objects and buffers ---- */

API int pemDeleteObject(void *obj)
{
    if (obj == NULL)
        return EPEM_API_INV_PAR;
    switch (KIND(obj)) {
    case K_PROFILE:
        profile_free(obj);
        break;
    case K_CERT:
        X509_free(((Cert *)obj)->x);
        break;
    case K_DN:
        X509_NAME_free(((Dn *)obj)->name);
        break;
    case K_MSG:
        msg_free(obj);
        return PEM_OK;
    default:
        return EPEM_API_INV_PAR;
    }
    KIND(obj) = 0;
    free(obj);
    return PEM_OK;
}

/* Recipient list: a buffer of len bytes holding a count and the recipients' certificates. */
typedef struct {
    int count, capacity;
    X509 *certs[];
} AdrList;

#define ADR(buf) ((buf) != NULL && *(int *)((char *)(buf) - BUF_HEAD) == BUF_ADR)

API int pemDeleteBuffer(void *buf, int len)
{
    (void)len;
    if (buf == NULL)
        return EPEM_API_INV_PAR;
    if (ADR(buf)) {
        AdrList *a = buf;
        while (a->count > 0)
            X509_free(a->certs[--a->count]);
    }
    free((char *)buf - BUF_HEAD);
    return PEM_OK;
}

API int pemAllocateAdrList(void **adr, int len)
{
    AdrList *a;
    if (adr == NULL || len < (int)sizeof(AdrList))
        return EPEM_API_INV_PAR;
    a = new_buffer(BUF_ADR, len);
    a->capacity = (len - (int)sizeof(AdrList)) / (int)sizeof(X509 *);
    *adr = a;
    return PEM_OK;
}

API int pemInitAdrList(AdrList *a, int len)
{
    (void)len;
    if (!ADR(a))
        return EPEM_API_INV_PAR;
    while (a->count > 0)
        X509_free(a->certs[--a->count]);
    return PEM_OK;
}

static int adr_add(AdrList *a, X509 *x)
{
    if (a->count == a->capacity) {
        X509_free(x);
        return EPEM_API_INV_PAR;
    }
    a->certs[a->count++] = x;
    return PEM_OK;
}

API int pemAddCertToAdrListMem(AdrList *a, int len, const unsigned char *mem, int mem_len)
{
    Cert *cert;
    int rc;
    (void)len;
    if (!ADR(a))
        return EPEM_API_INV_PAR;
    if ((rc = pemAllocateCertFromMem(mem, mem_len, (void **)&cert)) != PEM_OK)
        return rc;
    rc = adr_add(a, cert->x);
    free(cert);
    return rc;
}

API int pemAddCertToAdrListFile(AdrList *a, int len, const char *file)
{
    Cert *cert;
    int rc;
    (void)len;
    if (!ADR(a))
        return EPEM_API_INV_PAR;
    if ((rc = pemAllocateCertFromFile(file, (void **)&cert)) != PEM_OK)
        return rc;
    rc = adr_add(a, cert->x);
    free(cert);
    return rc;
}

/* ---- PKCS#7 ---- */

/* Signs data with the session's key into a CMS SignedData (DER in out), time-stamped when asked. */
static int cms_sign(Ctx *c, const unsigned char *data, int len, int detached, int time_stamp, BIO *out)
{
    BIO *in = BIO_new_mem_buf(data, len);
    unsigned int flags = CMS_BINARY | CMS_PARTIAL | (detached ? CMS_DETACHED : 0);
    CMS_ContentInfo *cms = CMS_sign(NULL, NULL, NULL, NULL, flags);
    CMS_SignerInfo *si;
    int rc = EPEM_CRYPTO;
    if (cms && (si = CMS_add1_signer(cms, c->cert, c->key, EVP_sha256(), flags)) != NULL && CMS_final(cms, in, NULL, flags)) {
        rc = PEM_OK;
        if (time_stamp) {
            ASN1_OCTET_STRING *sig = CMS_SignerInfo_get0_signature(si);
            unsigned char *token;
            int token_len;
            rc = time_stamp_token(c, ASN1_STRING_get0_data(sig), ASN1_STRING_length(sig), &token, &token_len);
            if (rc == PEM_OK) {
                if (!CMS_unsigned_add1_attr_by_NID(si, NID_id_smime_aa_timeStampToken, V_ASN1_SEQUENCE, token, token_len))
                    rc = EPEM_CRYPTO;
                free(token);
            }
        }
        if (rc == PEM_OK && !i2d_CMS_bio(out, cms))
            rc = EPEM_CRYPTO;
    }
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    return rc;
}

static int protect(Ctx *c, AdrList *adr, const unsigned char *in, int len, int type, void **out, int *out_len)
{
    BIO *signed_bio, *result;
    int rc;
    if (!IS(c, K_CTX) || in == NULL || len < 0 || out == NULL || out_len == NULL)
        return EPEM_API_INV_PAR;
    if (!ctx_has_key(c))
        return EPEM_NO_KEY;
    if (type & MSG_ENCRYPT && (!ADR(adr) || adr->count == 0))
        return EPEM_API_INV_PAR;
    result = signed_bio = BIO_new(BIO_s_mem());
    rc = cms_sign(c, in, len, 0, type & MSG_ADD_TIME_STAMP, signed_bio);
    if (rc == PEM_OK && type & MSG_ENCRYPT) {
        STACK_OF(X509) *recipients = sk_X509_new_null();
        CMS_ContentInfo *env;
        int i;
        for (i = 0; i < adr->count; i++)
            sk_X509_push(recipients, adr->certs[i]);
        env = CMS_encrypt(recipients, signed_bio, EVP_aes_256_cbc(), CMS_BINARY);
        result = BIO_new(BIO_s_mem());
        if (env == NULL || !i2d_CMS_bio(result, env))
            rc = EPEM_CRYPTO;
        CMS_ContentInfo_free(env);
        sk_X509_free(recipients);
        BIO_free(signed_bio);
    }
    if (rc == PEM_OK)
        bio_out(result, out, out_len);
    BIO_free(result);
    return rc;
}

API int pemProtectMessageMem(Ctx *c, AdrList *adr, const unsigned char *in, int len, void **out, int *out_len, int type)
{
    return protect(c, adr, in, len, type, out, out_len);
}

API int pemProtectMessageFile(Ctx *c, AdrList *adr, const char *in_file, const char *out_file, int type)
{
    unsigned char *data;
    void *out;
    long len;
    int out_len, rc;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if ((rc = read_file(in_file, &data, &len)) != PEM_OK)
        return rc;
    rc = protect(c, adr, data, (int)len, type, &out, &out_len);
    free(data);
    if (rc == PEM_OK) {
        rc = write_file(out_file, out, out_len);
        pemDeleteBuffer(out, out_len);
    }
    return rc;
}

static int time_stamp_count(CMS_SignerInfo *si)
{
    int i, n = 0;
    for (i = 0; i < CMS_unsigned_get_attr_count(si); i++)
        if (OBJ_obj2nid(X509_ATTRIBUTE_get0_object(CMS_unsigned_get_attr(si, i))) == NID_id_smime_aa_timeStampToken)
            n++;
    return n;
}

/* Reads a CMS SignedData: each signer into mi by the verification rules, the content into content. */
static int read_signed(Ctx *c, CMS_ContentInfo *cms, const unsigned char *detached, int detached_len, MsgInfo *mi,
                       unsigned char **content, long *content_len)
{
    BIO *dcont = detached ? BIO_new_mem_buf(detached, detached_len) : NULL, *data, *copy = BIO_new(BIO_s_mem());
    STACK_OF(CMS_SignerInfo) *signers;
    STACK_OF(X509) *certs;
    char buf[4096];
    int i, n;
    if (OBJ_obj2nid(CMS_get0_type(cms)) != NID_pkcs7_signed || (data = CMS_dataInit(cms, dcont)) == NULL) {
        BIO_free(dcont);
        BIO_free(copy);
        return EPEM_INV_PEM_MSG;
    }
    while ((n = BIO_read(data, buf, sizeof buf)) > 0)
        BIO_write(copy, buf, n);
    CMS_set1_signers_certs(cms, NULL, 0);
    signers = CMS_get0_SignerInfos(cms);
    certs = CMS_get1_certs(cms);
    for (i = 0; i < sk_CMS_SignerInfo_num(signers); i++) {
        CMS_SignerInfo *si = sk_CMS_SignerInfo_value(signers, i);
        X509 *signer = NULL;
        int sig_ok, digest_ok;
        CMS_SignerInfo_get0_algs(si, NULL, &signer, NULL, NULL);
        if (signer == NULL)
            continue;
        sig_ok = CMS_SignerInfo_verify(si) == 1;
        digest_ok = CMS_SignerInfo_verify_content(si, data) == 1;
        X509_up_ref(signer);
        msg_add_sig(c, mi, signer, certs, sig_ok && digest_ok, sig_ok, time_stamp_count(si));
    }
    sk_X509_pop_free(certs, X509_free);
    ERR_clear_error();
    if (content != NULL) {
        char *p;
        *content_len = BIO_get_mem_data(copy, &p);
        *content = malloc(*content_len + 1);
        memcpy(*content, p, *content_len);
    }
    BIO_free_all(data);
    BIO_free(copy);
    return PEM_OK;
}

/* Decrypts (EnvelopedData) and reads a CMS message, or reads an XML document. */
static int unprotect(Ctx *c, const unsigned char *in, long len, MsgInfo **info, unsigned char **content, long *content_len)
{
    const unsigned char *p = in;
    CMS_ContentInfo *cms;
    MsgInfo *mi;
    int rc;
    long i;
    if (!IS(c, K_CTX) || in == NULL || info == NULL)
        return EPEM_API_INV_PAR;
    mi = new_msg();
    *content = NULL;
    *content_len = 0;
    for (i = 0; i < len && isspace(in[i]); i++)
        ;
    if (i < len && in[i] == '<')
        rc = xml_unprotect(c, in, len, mi, content, content_len);
    else if ((cms = d2i_CMS_ContentInfo(NULL, &p, len)) == NULL)
        rc = EPEM_INV_PEM_MSG;
    else {
        if (OBJ_obj2nid(CMS_get0_type(cms)) == NID_pkcs7_enveloped) {
            BIO *plain = BIO_new(BIO_s_mem());
            CMS_ContentInfo *inner = NULL;
            if (!ctx_has_key(c))
                rc = EPEM_NO_KEY;
            else if (!CMS_decrypt(cms, c->key, c->cert, NULL, plain, CMS_BINARY))
                rc = EPEM_NOT_RECIPIENT;
            else
                rc = (inner = d2i_CMS_bio(plain, NULL)) == NULL ? EPEM_INV_PEM_MSG : PEM_OK;
            CMS_ContentInfo_free(cms);
            BIO_free(plain);
            cms = inner;
        } else
            rc = PEM_OK;
        if (rc == PEM_OK)
            rc = read_signed(c, cms, NULL, 0, mi, content, content_len);
        CMS_ContentInfo_free(cms);
    }
    ERR_clear_error();
    if (rc != PEM_OK) {
        free(*content);
        msg_free(mi);
        return rc;
    }
    *info = mi;
    return PEM_OK;
}

API int pemUnprotectMessageMem(Ctx *c, const unsigned char *in, int len, void **out, int *out_len, void **info)
{
    unsigned char *content;
    long content_len;
    int rc;
    if (out == NULL || out_len == NULL)
        return EPEM_API_INV_PAR;
    if ((rc = unprotect(c, in, len, (MsgInfo **)info, &content, &content_len)) != PEM_OK)
        return rc;
    *out = content_len > 0 ? out_buffer(content, (int)content_len) : NULL;
    *out_len = (int)content_len;
    free(content);
    return PEM_OK;
}

API int pemUnprotectMessageFile(Ctx *c, const char *in_file, const char *out_file, void **info)
{
    unsigned char *data, *content;
    long len, content_len;
    int rc;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if ((rc = read_file(in_file, &data, &len)) != PEM_OK)
        return rc;
    rc = unprotect(c, data, len, (MsgInfo **)info, &content, &content_len);
    free(data);
    if (rc != PEM_OK)
        return rc;
    if (out_file != NULL && content != NULL && (rc = write_file(out_file, content, content_len)) != PEM_OK) {
        msg_free(*info);
        *info = NULL;
    }
    free(content);
    return rc;
}

API int pemDetachedSignMessageMem(Ctx *c, const unsigned char *in, int len, void **sig, int *sig_len, int ts)
{
    BIO *out;
    int rc;
    if (!IS(c, K_CTX) || in == NULL || sig == NULL || sig_len == NULL)
        return EPEM_API_INV_PAR;
    if (!ctx_has_key(c))
        return EPEM_NO_KEY;
    out = BIO_new(BIO_s_mem());
    if ((rc = cms_sign(c, in, len, 1, ts != 0, out)) == PEM_OK)
        bio_out(out, sig, sig_len);
    BIO_free(out);
    return rc;
}

API int pemVerifyDetachedSignatureMem(Ctx *c, const unsigned char *data, int data_len, const unsigned char *sig,
                                      int sig_len, void **info)
{
    CMS_ContentInfo *cms;
    MsgInfo *mi;
    int rc;
    if (!IS(c, K_CTX) || data == NULL || sig == NULL || info == NULL)
        return EPEM_API_INV_PAR;
    if ((cms = d2i_CMS_ContentInfo(NULL, &sig, sig_len)) == NULL)
        return EPEM_INV_PEM_MSG;
    mi = new_msg();
    rc = read_signed(c, cms, data, data_len, mi, NULL, NULL);
    CMS_ContentInfo_free(cms);
    ERR_clear_error();
    if (rc != PEM_OK) {
        msg_free(mi);
        return rc;
    }
    *info = mi;
    return PEM_OK;
}

/* ---- PDF: a plain stand-in. A real PDF signature would outgrow its two callers; instead the input
 * PDF is followed, after its last %%EOF, by a comment block holding the base64 of a detached PKCS#7
 * signature over the input bytes. ---- */

API int pemProtectPdfMem(Ctx *c, void *adr, const unsigned char *in, int len, void **out, int *out_len, int type,
                         void *app)
{
    BIO *sig, *result;
    char *der, line[80];
    long der_len, i;
    int rc;
    (void)adr;
    (void)app;
    if (!IS(c, K_CTX) || in == NULL || out == NULL || out_len == NULL)
        return EPEM_API_INV_PAR;
    if (len < 5 || memmem(in, len, "%%EOF", 5) == NULL)
        return EPEM_INV_PEM_MSG;
    if (!ctx_has_key(c))
        return EPEM_NO_KEY;
    sig = BIO_new(BIO_s_mem());
    if ((rc = cms_sign(c, in, len, 1, type & MSG_ADD_TIME_STAMP, sig)) == PEM_OK) {
        result = BIO_new(BIO_s_mem());
        BIO_write(result, in, len);
        BIO_puts(result, "\n% PKCS#7 signature\n");
        der_len = BIO_get_mem_data(sig, &der);
        for (i = 0; i < der_len; i += 48) {
            int n = EVP_EncodeBlock((unsigned char *)line + 1, (unsigned char *)der + i, der_len - i < 48 ? (int)(der_len - i) : 48);
            line[0] = '%';
            line[n + 1] = '\n';
            BIO_write(result, line, n + 2);
        }
        bio_out(result, out, out_len);
        BIO_free(result);
    }
    BIO_free(sig);
    return rc;
}

API int pemProtectPdfFile(Ctx *c, void *adr, const char *in_file, const char *out_file, int type, void *app)
{
    unsigned char *data;
    void *out;
    long len;
    int out_len, rc;
    if (!IS(c, K_CTX))
        return EPEM_API_INV_PAR;
    if ((rc = read_file(in_file, &data, &len)) != PEM_OK)
        return rc;
    rc = pemProtectPdfMem(c, adr, data, (int)len, &out, &out_len, type, app);
    free(data);
    if (rc == PEM_OK) {
        rc = write_file(out_file, out, out_len);
        pemDeleteBuffer(out, out_len);
    }
    return rc;
}
