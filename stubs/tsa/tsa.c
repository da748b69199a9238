/* Stand-in for an RFC 3161 time-stamp server: `tsa PORT CERT KEY` answers HTTP POSTs of a TimeStampReq on
 * 127.0.0.1:PORT with a TimeStampResp signed by CERT/KEY (PEM files; CERT carries the timeStamping extended
 * key usage), until it is ended. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>
#include <openssl/pem.h>
#include <openssl/ts.h>

static ASN1_INTEGER *next_serial(TS_RESP_CTX *ctx, void *data)
{
    static long serial;
    ASN1_INTEGER *number = ASN1_INTEGER_new();
    (void)ctx;
    (void)data;
    ASN1_INTEGER_set_int64(number, ++serial);
    return number;
}

/* Reads one HTTP request and returns its body (malloc'd), or NULL. */
static unsigned char *read_request(int fd, long *body_len)
{
    char *buf = malloc(65536), *end, *length;
    long n = 0, got, want;
    while ((end = n > 0 ? strstr(buf, "\r\n\r\n") : NULL) == NULL) {
        if (n >= 65535 || (got = read(fd, buf + n, 65535 - n)) <= 0) {
            free(buf);
            return NULL;
        }
        n += got;
        buf[n] = 0;
    }
    length = strcasestr(buf, "Content-Length:");
    want = length ? atol(length + 15) : 0;
    end += 4;
    if (want <= 0 || end - buf + want > 65535) {
        free(buf);
        return NULL;
    }
    while (n < end - buf + want && (got = read(fd, buf + n, end - buf + want - n)) > 0)
        n += got;
    *body_len = n - (end - buf);
    memmove(buf, end, *body_len);
    return (unsigned char *)buf;
}

int main(int argc, char **argv)
{
    struct sockaddr_in addr = {0};
    int server, one = 1;
    FILE *f;
    X509 *cert;
    EVP_PKEY *key;
    if (argc != 4) {
        fprintf(stderr, "usage: tsa PORT CERT KEY\n");
        return 2;
    }
    if ((f = fopen(argv[2], "r")) == NULL || (cert = PEM_read_X509(f, NULL, NULL, NULL)) == NULL) {
        fprintf(stderr, "tsa: no certificate in %s\n", argv[2]);
        return 1;
    }
    fclose(f);
    if ((f = fopen(argv[3], "r")) == NULL || (key = PEM_read_PrivateKey(f, NULL, NULL, NULL)) == NULL) {
        fprintf(stderr, "tsa: no key in %s\n", argv[3]);
        return 1;
    }
    fclose(f);
    server = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)atoi(argv[1]));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(server, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(server, 8) != 0) {
        perror("tsa");
        return 1;
    }
    for (;;) {
        int client = accept(server, NULL, NULL);
        long len;
        unsigned char *body, *der = NULL;
        if (client < 0)
            continue;
        if ((body = read_request(client, &len)) != NULL) {
            TS_RESP_CTX *ctx = TS_RESP_CTX_new();
            BIO *req = BIO_new_mem_buf(body, (int)len);
            TS_RESP *resp;
            int der_len;
            char head[200];
            TS_RESP_CTX_set_signer_cert(ctx, cert);
            TS_RESP_CTX_set_signer_key(ctx, key);
            TS_RESP_CTX_set_signer_digest(ctx, EVP_sha256());
            TS_RESP_CTX_set_def_policy(ctx, OBJ_txt2obj("1.3.6.1.4.1.4146.2.2", 1));
            TS_RESP_CTX_add_md(ctx, EVP_sha256());
            TS_RESP_CTX_set_serial_cb(ctx, next_serial, NULL);
            if ((resp = TS_RESP_create_response(ctx, req)) != NULL && (der_len = i2d_TS_RESP(resp, &der)) > 0) {
                snprintf(head, sizeof head, "HTTP/1.0 200 OK\r\nContent-Type: application/timestamp-reply\r\n"
                                            "Content-Length: %d\r\n\r\n", der_len);
                if (write(client, head, strlen(head)) < 0 || write(client, der, der_len) < 0)
                    perror("tsa");
            }
            OPENSSL_free(der);
            TS_RESP_free(resp);
            BIO_free(req);
            TS_RESP_CTX_free(ctx);
            free(body);
        }
        close(client);
    }
}
