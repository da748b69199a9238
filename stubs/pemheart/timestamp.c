/* Stand-in for pemheart.dll (see pemheart.c): time-stamp tokens (RFC 3161) from the session's DAT_SERVER,
 * asked over plain HTTP (http://host:port/path). */
#include <netdb.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/rand.h>
#include <openssl/sha.h>
#include <openssl/ts.h>
#include "pemheart.h"

/* POSTs body to url and returns the answer's body (malloc'd) when the status is 200, else NULL. */
static unsigned char *http_post(const char *url, const unsigned char *body, int len, long *answer_len)
{
    char host[256], port[16] = "80", path[1024] = "/", head[1600];
    struct addrinfo hints = {0}, *addr;
    struct timeval timeout = {10, 0};
    unsigned char *answer = NULL, *start;
    long n = 0, cap = 0, got;
    int fd;
    if (sscanf(url, "http://%255[^:/]:%15[0-9]%1023s", host, port, path) < 2 &&
        sscanf(url, "http://%255[^:/]%1023s", host, path) < 1)
        return NULL;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &addr) != 0)
        return NULL;
    fd = socket(addr->ai_family, addr->ai_socktype, addr->ai_protocol);
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &timeout, sizeof timeout);
    if (fd < 0 || connect(fd, addr->ai_addr, addr->ai_addrlen) != 0) {
        if (fd >= 0)
            close(fd);
        freeaddrinfo(addr);
        return NULL;
    }
    freeaddrinfo(addr);
    snprintf(head, sizeof head, "POST %s HTTP/1.0\r\nHost: %s\r\nContent-Type: application/timestamp-query\r\n"
                                "Content-Length: %d\r\n\r\n", path, host, len);
    if (write(fd, head, strlen(head)) == (ssize_t)strlen(head) && write(fd, body, len) == len)
        do {
            if (n == cap)
                answer = realloc(answer, (cap = cap ? cap * 2 : 8192) + 1);
            got = read(fd, answer + n, cap - n);
            n += got > 0 ? got : 0;
        } while (got > 0);
    close(fd);
    if (answer == NULL)
        return NULL;
    answer[n] = 0;
    if (strncmp((char *)answer, "HTTP/1.", 7) != 0 || strncmp((char *)answer + 8, " 200", 4) != 0 ||
        (start = (unsigned char *)strstr((char *)answer, "\r\n\r\n")) == NULL) {
        free(answer);
        return NULL;
    }
    start += 4;
    *answer_len = n - (start - answer);
    memmove(answer, start, *answer_len);
    return answer;
}

int time_stamp_token(Ctx *ctx, const unsigned char *data, int len, unsigned char **token, int *token_len)
{
    const char *url = NULL;
    unsigned char digest[32], nonce_bytes[8], *der = NULL, *answer;
    const unsigned char *p;
    long answer_len;
    int i, der_len, rc = EPEM_TIME_STAMP;
    TS_REQ *req = TS_REQ_new();
    TS_MSG_IMPRINT *imprint = TS_MSG_IMPRINT_new();
    X509_ALGOR *algo = X509_ALGOR_new();
    ASN1_INTEGER *nonce;
    BIGNUM *bn;
    TS_RESP *resp;
    TS_VERIFY_CTX *verify;
    for (i = 0; i < ctx->profile.server_count; i++)
        if (ctx->profile.servers[i].usage == DAT_SERVER && ctx->profile.servers[i].url != NULL)
            url = ctx->profile.servers[i].url;
    SHA256(data, len, digest);
    RAND_bytes(nonce_bytes, sizeof nonce_bytes);
    bn = BN_bin2bn(nonce_bytes, sizeof nonce_bytes, NULL);
    nonce = BN_to_ASN1_INTEGER(bn, NULL);
    BN_free(bn);
    X509_ALGOR_set_md(algo, EVP_sha256());
    TS_MSG_IMPRINT_set_algo(imprint, algo);
    TS_MSG_IMPRINT_set_msg(imprint, digest, sizeof digest);
    TS_REQ_set_version(req, 1);
    TS_REQ_set_msg_imprint(req, imprint);
    TS_REQ_set_nonce(req, nonce);
    TS_REQ_set_cert_req(req, 1);
    der_len = i2d_TS_REQ(req, &der);
    if (url != NULL && (answer = http_post(url, der, der_len, &answer_len)) != NULL) {
        p = answer;
        if ((resp = d2i_TS_RESP(NULL, &p, answer_len)) != NULL) {
            verify = TS_REQ_to_TS_VERIFY_CTX(req, NULL);
            if (TS_RESP_verify_response(verify, resp) == 1 && (*token_len = i2d_PKCS7(TS_RESP_get_token(resp), NULL)) > 0) {
                unsigned char *out = *token = malloc(*token_len);
                i2d_PKCS7(TS_RESP_get_token(resp), &out);
                rc = PEM_OK;
            }
            TS_VERIFY_CTX_free(verify);
            TS_RESP_free(resp);
        }
        free(answer);
    }
    OPENSSL_free(der);
    ASN1_INTEGER_free(nonce);
    X509_ALGOR_free(algo);
    TS_MSG_IMPRINT_free(imprint);
    TS_REQ_free(req);
    ERR_clear_error();
    return rc;
}
