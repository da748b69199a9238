/* Stand-in for pemheart.dll (see pemheart.c): the card of a PKCS11 profile. libp11 loads the PKCS#11 module the
 * profile names (SoftHSM on this machine), logs in on its token and hands over the key as an EVP_PKEY, so signing
 * and decryption then run as for a PKCS#12 file. */
#include <stdlib.h>
#include <string.h>
#include "pemheart.h"

void token_release(struct token *t)
{
    if (t == NULL || --t->refs > 0)
        return;
    if (t->slots != NULL)
        PKCS11_release_all_slots(t->ctx, t->slots, t->nslots);
    if (t->loaded)
        PKCS11_CTX_unload(t->ctx);
    PKCS11_CTX_free(t->ctx);
    free(t);
}

static int same_id(const unsigned char *id, size_t len, const unsigned char *other, size_t other_len)
{
    return len == other_len && memcmp(id, other, len) == 0;
}

/* Gives the session the slot's key with the profile's key id (none: the first key) and the certificate with
 * the same id. */
static int take_key(Ctx *c, struct token *t, PKCS11_SLOT *slot)
{
    Profile *p = &c->profile;
    PKCS11_KEY *keys, *key = NULL;
    PKCS11_CERT *certs, *cert = NULL;
    unsigned int nkeys = 0, ncerts = 0, i;
    EVP_PKEY *pkey;
    if (PKCS11_enumerate_keys(slot->token, &keys, &nkeys) != 0)
        return EPEM_NO_KEY;
    for (i = 0; i < nkeys && key == NULL; i++)
        if (p->attr_len[ATTR_KEY_ID] == 0 ||
            same_id(keys[i].id, keys[i].id_len, p->attr[ATTR_KEY_ID], p->attr_len[ATTR_KEY_ID]))
            key = &keys[i];
    if (key == NULL || PKCS11_enumerate_certs(slot->token, &certs, &ncerts) != 0)
        return EPEM_NO_KEY;
    for (i = 0; i < ncerts && cert == NULL; i++)
        if (certs[i].x509 != NULL && same_id(certs[i].id, certs[i].id_len, key->id, key->id_len))
            cert = &certs[i];
    if (cert == NULL || (pkey = PKCS11_get_private_key(key)) == NULL)
        return EPEM_NO_KEY;
    EVP_PKEY_free(c->key);
    X509_free(c->cert);
    token_release(c->token);
    c->key = pkey;
    X509_up_ref(cert->x509);
    c->cert = cert->x509;
    c->token = t;
    t->refs++;
    return PEM_OK;
}

/* pemAuthenticateEx on a PKCS11 profile: the token labelled by attribute 5 (unset: the first token with a key)
 * of the module attribute 3 names, logged in with the stored PIN. */
int token_login(Ctx *c)
{
    Profile *p = &c->profile;
    const char *pin = c->pin_sgn ? c->pin_sgn : c->pin_dec;
    const char *label = p->attr_len[ATTR_SKEY_TOK] > 0 && p->attr_flags[ATTR_SKEY_TOK] == 0 ? (char *)p->attr[ATTR_SKEY_TOK] : NULL;
    char path[4096];
    struct token *t = calloc(1, sizeof *t);
    unsigned int i;
    int rc = EPEM_TOKEN;
    t->refs = 1;
    t->ctx = PKCS11_CTX_new();
    if (p->attr[ATTR_PKCS11_LIB] != NULL &&
        PKCS11_CTX_load(t->ctx, fix_path((char *)p->attr[ATTR_PKCS11_LIB], path, sizeof path)) == 0) {
        t->loaded = 1;
        if (PKCS11_enumerate_slots(t->ctx, &t->slots, &t->nslots) != 0)
            t->slots = NULL, t->nslots = 0;
    }
    for (i = 0; i < t->nslots && rc != PEM_OK; i++) {
        PKCS11_TOKEN *tok = t->slots[i].token;
        if (tok == NULL || !tok->initialized || (label != NULL && strcmp(tok->label, label) != 0))
            continue;
        rc = pin != NULL && PKCS11_login(&t->slots[i], 0, pin) == 0 ? take_key(c, t, &t->slots[i]) : EPEM_PIN;
        if (label != NULL)
            break;
    }
    token_release(t);
    return rc;
}
