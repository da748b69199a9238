/* Stand-in for pemheart.dll (see pemheart.c): XML signatures (phXml*) and the reading of XML signatures,
 * on xmlsec1 with OpenSSL and libxml2. */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>
#include <libxml/parser.h>
#include <libxml/tree.h>
#include <libxml/valid.h>
#include <libxml/c14n.h>
#include <libxml/xpathInternals.h>
#include <openssl/ecdsa.h>
#include <openssl/evp.h>
#include <xmlsec/base64.h>
#include <xmlsec/crypto.h>
#include <xmlsec/errors.h>
#include <xmlsec/io.h>
#include <xmlsec/openssl/evp.h>
#include <xmlsec/templates.h>
#include <xmlsec/xmldsig.h>
#include <xmlsec/xmlsec.h>
#include <xmlsec/xmltree.h>
#include "pemheart.h"

#define API __attribute__((visibility("default")))
#define IS(p, k) ((p) != NULL && *(int *)(p) == (k))
#define DSIG xmlSecDSigNs
#define TS_NS "http://uri.etsi.org/01903/v1.3.2#"

enum { REF_ENVELOPING, REF_DETACHED, REF_ENVELOPED };
enum { DOC_XML = 0, DOC_BIN = 1, DOC_AUTO = 2 };

typedef struct XmlDoc XmlDoc;
typedef struct XmlCtx XmlCtx;

typedef struct XmlRef {
    int kind;
    int type;
    char *uri;
    XmlDoc *doc;
    struct XmlRef *next;
} XmlRef;

struct XmlDoc {
    int kind;
    XmlCtx *owner;
    unsigned char *data;
    int len;
    char *name;
    xmlDocPtr xml; /* NULL for a binary document */
    XmlDoc *next;
};

struct XmlCtx {
    int kind;
    XmlDoc *docs;
    XmlRef *refs;
    xmlDocPtr result, own_result;
    int objects;
};

/* ---- input for references: a document being signed under its name, else a file ---- */

static XmlCtx *signing;

typedef struct {
    unsigned char *data;
    long len, pos;
} Input;

static int input_match(const char *uri)
{
    (void)uri;
    return 1;
}

static void *input_open(const char *uri)
{
    Input *in = calloc(1, sizeof *in);
    XmlDoc *d;
    for (d = signing ? signing->docs : NULL; d != NULL; d = d->next)
        if (d->name != NULL && strcmp(d->name, uri) == 0) {
            in->data = malloc(d->len + 1);
            memcpy(in->data, d->data, d->len);
            in->len = d->len;
            return in;
        }
    if (strncmp(uri, "file://", 7) == 0)
        uri += 7;
    if (read_file(uri, &in->data, &in->len) != PEM_OK) {
        free(in);
        return NULL;
    }
    return in;
}

static int input_read(void *context, char *buf, int len)
{
    Input *in = context;
    int n = in->len - in->pos < len ? (int)(in->len - in->pos) : len;
    memcpy(buf, in->data + in->pos, n);
    in->pos += n;
    return n;
}

static int input_close(void *context)
{
    Input *in = context;
    free(in->data);
    free(in);
    return 0;
}

static void xml_init(void)
{
    static int done;
    if (done)
        return;
    done = 1;
    xmlInitParser();
    xmlSecInit();
    xmlSecCryptoAppInit(NULL);
    xmlSecCryptoInit();
    xmlSecBase64SetDefaultLineSize(0);
    xmlSecErrorsDefaultCallbackEnableOutput(0);
    xmlSecIOCleanupCallbacks();
    xmlSecIORegisterCallbacks(input_match, input_open, input_read, input_close);
}

API void phXmlInit(void)
{
    xml_init();
}

/* ---- contexts, documents, references ---- */

API int phXmlCreateCtx(void **x)
{
    XmlCtx *c;
    if (x == NULL)
        return EPEM_API_INV_PAR;
    xml_init();
    c = calloc(1, sizeof *c);
    c->kind = K_XMLCTX;
    *x = c;
    return PEM_OK;
}

API int phXmlFreeCtx(XmlCtx *c)
{
    if (!IS(c, K_XMLCTX))
        return EPEM_API_INV_PAR;
    while (c->refs != NULL) {
        XmlRef *r = c->refs;
        c->refs = r->next;
        free(r->uri);
        r->kind = 0;
        free(r);
    }
    while (c->docs != NULL) {
        XmlDoc *d = c->docs;
        c->docs = d->next;
        free(d->data);
        free(d->name);
        xmlFreeDoc(d->xml);
        d->kind = 0;
        free(d);
    }
    xmlFreeDoc(c->own_result);
    c->kind = 0;
    free(c);
    return PEM_OK;
}

static xmlDocPtr parse(const unsigned char *data, long len)
{
    return xmlReadMemory((const char *)data, (int)len, NULL, NULL,
                         XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
}

static void register_ids(xmlDocPtr doc, xmlNodePtr node)
{
    for (; node != NULL; node = node->next) {
        xmlAttrPtr a;
        if (node->type != XML_ELEMENT_NODE)
            continue;
        for (a = node->properties; a != NULL; a = a->next)
            if (xmlStrcasecmp(a->name, BAD_CAST "Id") == 0) {
                xmlChar *id = xmlNodeListGetString(doc, a->children, 1);
                if (xmlGetID(doc, id) == NULL)
                    xmlAddID(NULL, doc, id, a);
                xmlFree(id);
            }
        register_ids(doc, node->children);
    }
}

static int load(XmlCtx *c, unsigned char *data, long len, const char *name, int type, void **doc)
{
    XmlDoc *d;
    xmlDocPtr xml = NULL;
    if (type != DOC_XML && type != DOC_BIN && type != DOC_AUTO) {
        free(data);
        return EPEM_API_INV_PAR;
    }
    if (type != DOC_BIN && (xml = parse(data, len)) == NULL && type == DOC_XML) {
        free(data);
        return EPEM_INV_PEM_MSG;
    }
    if (xml != NULL)
        register_ids(xml, xmlDocGetRootElement(xml));
    d = calloc(1, sizeof *d);
    d->kind = K_XMLDOC;
    d->owner = c;
    d->data = data;
    d->len = (int)len;
    d->name = name ? strdup(name) : NULL;
    d->xml = xml;
    d->next = c->docs;
    c->docs = d;
    *doc = d;
    return PEM_OK;
}

API int phXmlLoadDocMem(XmlCtx *c, const unsigned char *mem, int len, const char *name, int type, void **doc)
{
    unsigned char *data;
    if (!IS(c, K_XMLCTX) || mem == NULL || len < 0 || doc == NULL)
        return EPEM_API_INV_PAR;
    data = malloc(len + 1);
    memcpy(data, mem, len);
    return load(c, data, len, name, type, doc);
}

API int phXmlLoadDocFile(XmlCtx *c, const char *file, int type, void **doc)
{
    unsigned char *data;
    long len;
    int rc;
    if (!IS(c, K_XMLCTX) || doc == NULL)
        return EPEM_API_INV_PAR;
    if ((rc = read_file(file, &data, &len)) != PEM_OK)
        return rc;
    return load(c, data, len, file, type, doc);
}

static int add_ref(XmlDoc *d, const char *uri, int type, void **ref)
{
    XmlRef *r, **last;
    if (!IS(d, K_XMLDOC) || ref == NULL || (type == REF_ENVELOPED && d->xml == NULL) ||
        (type == REF_DETACHED && uri == NULL && d->name == NULL))
        return EPEM_API_INV_PAR;
    r = calloc(1, sizeof *r);
    r->kind = K_XMLREF;
    r->type = type;
    r->uri = uri ? strdup(uri) : NULL;
    r->doc = d;
    for (last = &d->owner->refs; *last != NULL; last = &(*last)->next)
        ;
    *last = r;
    *ref = r;
    return PEM_OK;
}

API int phXmlAddEnvelopingRef(XmlDoc *d, const char *uri, void **ref)
{
    return add_ref(d, uri, REF_ENVELOPING, ref);
}

API int phXmlAddDetachedRef(XmlDoc *d, const char *uri, void **ref)
{
    return add_ref(d, uri, REF_DETACHED, ref);
}

API int phXmlAddEnvelopedRef(XmlDoc *d, const char *uri, void **ref)
{
    return add_ref(d, uri, REF_ENVELOPED, ref);
}

/* ---- signing ---- */

/* Drops the line breaks of the signature template (not inside Objects), since Form1 joins the lines. */
static void drop_blank_text(xmlNodePtr node)
{
    while (node != NULL) {
        xmlNodePtr next = node->next;
        if (node->type == XML_TEXT_NODE && xmlIsBlankNode(node)) {
            xmlUnlinkNode(node);
            xmlFreeNode(node);
        } else if (node->type == XML_ELEMENT_NODE && !xmlSecCheckNodeName(node, xmlSecNodeObject, DSIG))
            drop_blank_text(node->children);
        node = next;
    }
}

/* The base64 content of a node, decoded; NULL when it is no base64. Freed with xmlFree. */
static unsigned char *node_base64(xmlNodePtr node, int *len)
{
    xmlChar *text = xmlNodeGetContent(node);
    xmlSecSize n = 0;
    if (text != NULL && xmlSecBase64DecodeInPlace(text, &n) < 0) {
        xmlFree(text);
        return NULL;
    }
    *len = (int)n;
    return text;
}

static char *base64(const unsigned char *data, int len)
{
    char *out = malloc(4 * ((len + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)out, data, len);
    return out;
}

static int wanted(XmlRef *r, XmlDoc *doc)
{
    return doc == NULL || r->doc == doc;
}

/* An xmlsec key holding pkey, which it takes. */
static xmlSecKeyPtr xml_key(EVP_PKEY *pkey)
{
    xmlSecKeyPtr key = xmlSecKeyCreate();
    xmlSecKeyDataPtr data = xmlSecOpenSSLEvpKeyAdopt(pkey);
    if (data == NULL || xmlSecKeySetValue(key, data) < 0) {
        xmlSecKeyDestroy(key);
        return NULL;
    }
    return key;
}

/* Adds each reference (and its Object) to the signature template sig in the result document. */
static int add_references(XmlCtx *c, XmlDoc *doc, xmlNodePtr sig, const char *xpointer)
{
    XmlRef *r;
    for (r = c->refs; r != NULL; r = r->next) {
        xmlNodePtr ref;
        if (!wanted(r, doc))
            continue;
        if (r->type == REF_ENVELOPING) {
            char id[64], uri[80], *text;
            xmlNodePtr object;
            if (r->uri)
                snprintf(id, sizeof id, "%s", r->uri);
            else
                snprintf(id, sizeof id, "Object-%d", ++c->objects);
            snprintf(uri, sizeof uri, "#%s", id);
            if (r->doc->xml != NULL) {
                object = xmlSecTmplSignatureAddObject(sig, BAD_CAST id, NULL, NULL);
                xmlAddChild(object, xmlDocCopyNode(xmlDocGetRootElement(r->doc->xml), c->result, 1));
            } else {
                object = xmlSecTmplSignatureAddObject(sig, BAD_CAST id, NULL, xmlSecHrefBase64);
                xmlNodeAddContent(object, BAD_CAST(text = base64(r->doc->data, r->doc->len)));
                free(text);
            }
            xmlAddID(NULL, c->result, BAD_CAST id, xmlHasProp(object, BAD_CAST "Id"));
            ref = xmlSecTmplSignatureAddReference(sig, xmlSecTransformSha256Id, NULL, BAD_CAST uri, NULL);
            xmlSecTmplReferenceAddTransform(ref, xmlSecTransformExclC14NId);
        } else if (r->type == REF_DETACHED) {
            xmlSecTmplSignatureAddReference(sig, xmlSecTransformSha256Id, NULL,
                                            BAD_CAST(r->uri ? r->uri : r->doc->name), NULL);
        } else {
            const char *uri = xpointer ? xpointer : r->uri ? r->uri : "";
            ref = xmlSecTmplSignatureAddReference(sig, xmlSecTransformSha256Id, NULL, BAD_CAST uri, NULL);
            xmlSecTmplReferenceAddTransform(ref, xmlSecTransformEnvelopedId);
            xmlSecTmplReferenceAddTransform(ref, xmlSecTransformExclC14NId);
        }
    }
    return PEM_OK;
}

/* The exclusive C14N of the signature's SignedInfo (xmlFree it): its length, or -1. */
static int signed_info_c14n(xmlDocPtr doc, xmlNodePtr sig, xmlChar **c14n)
{
    xmlXPathContextPtr xpath = xmlXPathNewContext(doc);
    xmlXPathObjectPtr nodes;
    int len;
    xpath->node = xmlSecFindChild(sig, xmlSecNodeSignedInfo, DSIG);
    nodes = xmlXPathEvalExpression(BAD_CAST "(.//. | .//@* | .//namespace::*)", xpath);
    len = nodes ? xmlC14NDocDumpMemory(doc, nodes->nodesetval, XML_C14N_EXCLUSIVE_1_0, NULL, 0, c14n) : -1;
    xmlXPathFreeObject(nodes);
    xmlXPathFreeContext(xpath);
    return len;
}

/* xmlsec sees no private part in a card's key and won't sign with it: it signs with a key of the same kind
 * made for the purpose, and then the card's key signs SignedInfo again into SignatureValue. */
static int card_sign(xmlDocPtr doc, xmlNodePtr sig, EVP_PKEY *key)
{
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    xmlChar *c14n = NULL;
    unsigned char *value = NULL;
    char *text;
    size_t len = 0;
    int c14n_len = signed_info_c14n(doc, sig, &c14n);
    int ok = c14n_len >= 0 && EVP_DigestSignInit(md, NULL, EVP_sha256(), NULL, key) == 1 &&
             EVP_DigestSign(md, NULL, &len, c14n, c14n_len) == 1 && (value = OPENSSL_malloc(len)) != NULL &&
             EVP_DigestSign(md, value, &len, c14n, c14n_len) == 1;
    if (ok && EVP_PKEY_base_id(key) == EVP_PKEY_EC) {
        /* XML-DSig keeps an ECDSA signature as r || s */
        const unsigned char *p = value;
        ECDSA_SIG *es = d2i_ECDSA_SIG(NULL, &p, (long)len);
        int half = (EVP_PKEY_get_bits(key) + 7) / 8;
        unsigned char *rs = OPENSSL_malloc(2 * half);
        ok = es != NULL && BN_bn2binpad(ECDSA_SIG_get0_r(es), rs, half) == half &&
             BN_bn2binpad(ECDSA_SIG_get0_s(es), rs + half, half) == half;
        ECDSA_SIG_free(es);
        OPENSSL_free(value);
        value = rs;
        len = 2 * half;
    }
    if (ok) {
        xmlNodeSetContent(xmlSecFindChild(sig, xmlSecNodeSignatureValue, DSIG), BAD_CAST(text = base64(value, (int)len)));
        free(text);
    }
    OPENSSL_free(value);
    xmlFree(c14n);
    EVP_MD_CTX_free(md);
    return ok ? PEM_OK : EPEM_CRYPTO;
}

API int phXmlSign(Ctx *pem, XmlCtx *c, XmlDoc *doc, const char *xpointer, int add_time_stamp)
{
    XmlRef *r;
    xmlNodePtr sig, x509;
    xmlSecDSigCtxPtr dsig;
    unsigned char *der = NULL;
    char *text;
    int len, rc = PEM_OK, count = 0;
    if (!IS(pem, K_CTX) || !IS(c, K_XMLCTX) || (doc != NULL && !IS(doc, K_XMLDOC)))
        return EPEM_API_INV_PAR;
    if (!ctx_has_key(pem))
        return EPEM_NO_KEY;
    xmlFreeDoc(c->own_result);
    c->result = c->own_result = NULL;
    for (r = c->refs; r != NULL; r = r->next)
        if (wanted(r, doc)) {
            count++;
            if (r->type == REF_ENVELOPED)
                c->result = r->doc->xml;
        }
    if (count == 0)
        return EPEM_API_INV_PAR;
    if (c->result == NULL)
        c->result = c->own_result = xmlNewDoc(BAD_CAST "1.0");
    sig = xmlSecTmplSignatureCreate(c->result, xmlSecTransformExclC14NId,
                                    EVP_PKEY_base_id(pem->key) == EVP_PKEY_EC ? xmlSecTransformEcdsaSha256Id
                                                                               : xmlSecTransformRsaSha256Id,
                                    NULL);
    if (c->own_result != NULL)
        xmlDocSetRootElement(c->result, sig);
    else
        xmlAddChild(xmlDocGetRootElement(c->result), sig);
    add_references(c, doc, sig, xpointer);
    drop_blank_text(sig->children);

    dsig = xmlSecDSigCtxCreate(NULL);
    if (pem->token != NULL)
        dsig->signKey = xml_key(EVP_PKEY_base_id(pem->key) == EVP_PKEY_EC ? EVP_PKEY_Q_keygen(NULL, NULL, "EC", "P-256")
                                                                          : EVP_PKEY_Q_keygen(NULL, NULL, "RSA", (size_t)1024));
    else {
        EVP_PKEY_up_ref(pem->key);
        dsig->signKey = xml_key(pem->key);
    }
    signing = c;
    if (dsig->signKey == NULL || xmlSecDSigCtxSign(dsig, sig) < 0)
        rc = EPEM_CRYPTO;
    else if (pem->token != NULL)
        rc = card_sign(c->result, sig, pem->key);
    signing = NULL;
    xmlSecDSigCtxDestroy(dsig);

    len = i2d_X509(pem->cert, &der);
    x509 = xmlSecTmplKeyInfoAddX509Data(xmlSecTmplSignatureEnsureKeyInfo(sig, NULL));
    xmlNodeSetContent(xmlSecTmplX509DataAddCertificate(x509), BAD_CAST(text = base64(der, len)));
    free(text);
    OPENSSL_free(der);

    if (rc == PEM_OK && add_time_stamp) {
        int raw_len, token_len;
        unsigned char *raw = node_base64(xmlSecFindChild(sig, xmlSecNodeSignatureValue, DSIG), &raw_len), *token;
        rc = raw == NULL ? EPEM_CRYPTO : time_stamp_token(pem, raw, raw_len, &token, &token_len);
        if (rc == PEM_OK) {
            xmlNodePtr object = xmlSecTmplSignatureAddObject(sig, NULL, NULL, NULL);
            xmlNodePtr ts = xmlNewChild(object, NULL, BAD_CAST "EncapsulatedTimeStamp", BAD_CAST(text = base64(token, token_len)));
            xmlSetNs(ts, xmlNewNs(ts, BAD_CAST TS_NS, NULL));
            free(text);
            free(token);
        }
        xmlFree(raw);
    }
    drop_blank_text(sig->children);
    if (rc != PEM_OK) {
        xmlUnlinkNode(sig);
        xmlFreeNode(sig);
        xmlFreeDoc(c->own_result);
        c->result = c->own_result = NULL;
    }
    return rc;
}

API int phXmlSaveMem(XmlCtx *c, void **out, int *out_len)
{
    xmlChar *mem;
    int len;
    if (!IS(c, K_XMLCTX) || c->result == NULL || out == NULL || out_len == NULL)
        return EPEM_API_INV_PAR;
    xmlDocDumpMemoryEnc(c->result, &mem, &len, "UTF-8");
    *out = out_buffer(mem, len);
    *out_len = len;
    xmlFree(mem);
    return PEM_OK;
}

API int phXmlSaveFile(XmlCtx *c, const char *file)
{
    xmlChar *mem;
    int len, rc;
    if (!IS(c, K_XMLCTX) || c->result == NULL)
        return EPEM_API_INV_PAR;
    xmlDocDumpMemoryEnc(c->result, &mem, &len, "UTF-8");
    rc = write_file(file, mem, len);
    xmlFree(mem);
    return rc;
}

/* ---- reading ---- */

static void find_signatures(xmlNodePtr node, xmlNodePtr *found, int *count, int max)
{
    for (; node != NULL; node = node->next)
        if (node->type == XML_ELEMENT_NODE) {
            if (xmlSecCheckNodeName(node, xmlSecNodeSignature, DSIG) && *count < max)
                found[(*count)++] = node;
            else
                find_signatures(node->children, found, count, max);
        }
}

static int count_time_stamps(xmlNodePtr node)
{
    int n = 0;
    for (; node != NULL; node = node->next)
        if (node->type == XML_ELEMENT_NODE)
            n += xmlSecCheckNodeName(node, BAD_CAST "EncapsulatedTimeStamp", BAD_CAST TS_NS) + count_time_stamps(node->children);
    return n;
}

static X509 *key_info_cert(xmlNodePtr sig)
{
    xmlNodePtr node = xmlSecFindNode(sig, xmlSecNodeX509Certificate, DSIG);
    int len;
    unsigned char *der = node ? node_base64(node, &len) : NULL;
    const unsigned char *p = der;
    X509 *x = der ? d2i_X509(NULL, &p, len) : NULL;
    xmlFree(der);
    return x;
}

/* The first Object of a signature that is not a time-stamp: its content, base64 decoded for binary. */
static void object_content(xmlDocPtr doc, xmlNodePtr sig, unsigned char **content, long *content_len)
{
    xmlNodePtr object, child;
    xmlChar *encoding;
    for (object = sig->children; object != NULL; object = object->next)
        if (xmlSecCheckNodeName(object, xmlSecNodeObject, DSIG) && count_time_stamps(object->children) == 0)
            break;
    if (object == NULL)
        return;
    encoding = xmlGetProp(object, BAD_CAST "Encoding");
    if (xmlStrEqual(encoding, xmlSecHrefBase64)) {
        int len;
        unsigned char *data = node_base64(object, &len);
        if (data != NULL) {
            *content = malloc(len + 1);
            memcpy(*content, data, len);
            *content_len = len;
            xmlFree(data);
        }
    } else {
        xmlBufferPtr buf = xmlBufferCreate();
        for (child = object->children; child != NULL; child = child->next)
            xmlNodeDump(buf, doc, child, 0, 0);
        *content_len = xmlBufferLength(buf);
        *content = malloc(*content_len + 1);
        memcpy(*content, xmlBufferContent(buf), *content_len);
        xmlBufferFree(buf);
    }
    xmlFree(encoding);
}

/* Whether the SignatureValue verifies over the exclusive C14N of SignedInfo, whatever the references say
 * (xmlsec stops at the first reference that fails). */
static int signed_info_ok(xmlDocPtr doc, xmlNodePtr sig, X509 *signer)
{
    xmlChar *c14n = NULL;
    EVP_MD_CTX *md = EVP_MD_CTX_new();
    EVP_PKEY *key = X509_get0_pubkey(signer);
    unsigned char *value, *der = NULL;
    int value_len, der_len = 0, c14n_len, ok = 0;
    value = node_base64(xmlSecFindChild(sig, xmlSecNodeSignatureValue, DSIG), &value_len);
    c14n_len = value ? signed_info_c14n(doc, sig, &c14n) : -1;
    if (c14n_len >= 0 && EVP_PKEY_base_id(key) == EVP_PKEY_EC) {
        /* XML-DSig keeps an ECDSA signature as r || s; OpenSSL wants it in DER */
        ECDSA_SIG *es = ECDSA_SIG_new();
        ECDSA_SIG_set0(es, BN_bin2bn(value, value_len / 2, NULL), BN_bin2bn(value + value_len / 2, value_len / 2, NULL));
        der_len = i2d_ECDSA_SIG(es, &der);
        ECDSA_SIG_free(es);
    } else if (c14n_len >= 0) {
        der = OPENSSL_memdup(value, value_len);
        der_len = value_len;
    }
    if (der != NULL)
        ok = EVP_DigestVerifyInit(md, NULL, EVP_sha256(), NULL, key) == 1 &&
             EVP_DigestVerify(md, der, der_len, c14n, c14n_len) == 1;
    OPENSSL_free(der);
    xmlFree(c14n);
    xmlFree(value);
    EVP_MD_CTX_free(md);
    return ok;
}

int xml_unprotect(Ctx *ctx, const unsigned char *in, long len, MsgInfo *mi, unsigned char **content, long *content_len)
{
    xmlDocPtr doc;
    xmlNodePtr sigs[64];
    int i, count = 0;
    xml_init();
    if ((doc = parse(in, len)) == NULL)
        return EPEM_INV_PEM_MSG;
    register_ids(doc, xmlDocGetRootElement(doc));
    find_signatures(xmlDocGetRootElement(doc), sigs, &count, 64);
    for (i = 0; i < count; i++) {
        X509 *signer = key_info_cert(sigs[i]);
        xmlSecDSigCtxPtr dsig;
        int sig_ok, digest_only = 0;
        xmlSecSize j;
        if (signer == NULL)
            continue;
        dsig = xmlSecDSigCtxCreate(NULL);
        dsig->signKey = xml_key(X509_get_pubkey(signer));
        sig_ok = xmlSecDSigCtxVerify(dsig, sigs[i]) == 0 && dsig->status == xmlSecDSigStatusSucceeded;
        for (j = 0; !sig_ok && j < xmlSecPtrListGetSize(&dsig->signedInfoReferences); j++) {
            xmlSecDSigReferenceCtxPtr ref = xmlSecPtrListGetItem(&dsig->signedInfoReferences, j);
            if (ref->status != xmlSecDSigStatusSucceeded)
                digest_only = 1;
        }
        if (digest_only)
            digest_only = signed_info_ok(doc, sigs[i], signer);
        msg_add_sig(ctx, mi, signer, NULL, sig_ok, digest_only, count_time_stamps(sigs[i]->children));
        xmlSecDSigCtxDestroy(dsig);
        if (*content == NULL)
            object_content(doc, sigs[i], content, content_len);
    }
    xmlFreeDoc(doc);
    return PEM_OK;
}
