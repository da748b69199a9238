/* Stand-in for the native signing library pemheart.dll (see pemheart.c): the types its parts share. */
#ifndef PEMHEART_H
#define PEMHEART_H

#include <openssl/cms.h>
#include <openssl/x509.h>
#include <libp11.h>

/* Status codes: 0 success; above 10 errors. */
#define PEM_OK 0
#define EPEM_API_INV_PAR 20
#define EPEM_INV_PEM_MSG 89
#define EPEM_FILE 101          /* file not readable or writable */
#define EPEM_PIN 102           /* wrong PIN */
#define EPEM_NO_KEY 103        /* no key: not authenticated */
#define EPEM_TIME_STAMP 104    /* no time-stamp server, or no good answer from it */
#define EPEM_TOKEN 105         /* token (PKCS#11) not available */
#define EPEM_NOT_RECIPIENT 106 /* not a recipient of the encrypted message */
#define EPEM_CRYPTO 107        /* the cryptographic operation failed */

/* Kind tags at the start of every handle. */
enum { K_PROFILE = 0x70686b01, K_CTX, K_CERT, K_DN, K_MSG, K_SIG, K_XMLCTX, K_XMLDOC, K_XMLREF };

/* Profile types, attributes, PIN types, work modes, server usages. */
enum { PROF_DISK = 1, PROF_PKCS11 = 5, PROF_MEMORY = 7 };
/* ATTR_KEY_ID: a registered profile's SKEYID (the card's key id), which pemSetProfileAttr does not set. */
enum { ATTR_NAME = 0, ATTR_PKCS11_LIB = 3, ATTR_KEY_ID = 4, ATTR_SKEY_TOK = 5, ATTR_PKCS12_FILE = 9, ATTR_MAX = 18 };
enum { PIN_SGN = 1, PIN_DEC = 2, PIN_UNI = 4 };
enum { MSG_ENCRYPT = 1, MSG_SIGN = 2, MSG_ADD_TIME_STAMP = 0x40 };
enum { DAT_SERVER = 3 };
#define MAX_SERVERS 16
#define MAX_OPTIONS 64

typedef struct {
    int kind;
    X509 *x;
} Cert;

typedef struct {
    int kind;
    X509_NAME *name;
} Dn;

typedef struct {
    int usage;
    X509_NAME *ca;
    char *name, *url;
} Server;

typedef struct {
    int kind;
    int type;
    unsigned char *attr[ATTR_MAX];
    int attr_len[ATTR_MAX], attr_flags[ATTR_MAX];
    Server servers[MAX_SERVERS];
    int server_count;
} Profile;

/* The card of a PKCS11 profile (token.c), held by every session and clone that uses its key. */
struct token {
    PKCS11_CTX *ctx;
    PKCS11_SLOT *slots;
    unsigned int nslots;
    int loaded, refs;
};

typedef struct {
    int kind;
    Profile profile;
    char *pin_sgn, *pin_dec;
    EVP_PKEY *key;
    X509 *cert;
    STACK_OF(X509) *pool, *roots, *tsl;
    STACK_OF(X509_CRL) *crls;
    int options[MAX_OPTIONS];
    struct token *token; /* the card the key lives on, or NULL */
} Ctx;

typedef struct {
    int kind;
    int status, qual, reason, time_stamps;
    Cert cert;
    Dn dn;
} SigInfo;

typedef struct {
    int kind;
    int count;
    SigInfo *sigs;
} MsgInfo;

/* pemheart.c, for the other parts */
const char *fix_path(const char *path, char *out, size_t size);
int read_file(const char *path, unsigned char **data, long *len);
int write_file(const char *path, const unsigned char *data, long len);
void *out_buffer(const void *data, int len);
int ctx_has_key(Ctx *ctx);
SigInfo *msg_add_sig(Ctx *c, MsgInfo *mi, X509 *signer, STACK_OF(X509) *extra, int sig_ok, int digest_only,
                     int time_stamps);

/* token.c: a PKCS11 profile's login on its card, and the release of a session's hold on it */
int token_login(Ctx *ctx);
void token_release(struct token *t);

/* tsa.c: a time-stamp token over the SHA-256 of data, from the session's DAT_SERVER */
int time_stamp_token(Ctx *ctx, const unsigned char *data, int len, unsigned char **token, int *token_len);

/* xml.c: reads every XML signature of a document into mi, and its first enveloping Object as content */
int xml_unprotect(Ctx *ctx, const unsigned char *in, long len, MsgInfo *mi, unsigned char **content, long *content_len);

#endif
