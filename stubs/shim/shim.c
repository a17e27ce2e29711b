/*
 * Stand-in for the native "shim" library that src/Openssl/OpenSslWrapper.cs loads with
 * DllImport("shim"), written in C over OpenSSL and zlib.
 * It provides the shim_* calls the C# code makes: TLS/DTLS client connect with CA pinning,
 * server-name check and optional PKCS#12 client certificate; read/write with timeouts; packet
 * framing for tunnels (0xFA control packets and raw IPv4/IPv6 packets); RSA key pair; PKCS#12
 * creation; certificate subject and fingerprints; zlib pack/unpack; log callback.
 * The single-packet-authorization knock is accepted and not sent.
 * The FIDO2 calls live in fido2.c.
 *
 * Marshalling: strings returned to .NET are malloc'd (the runtime frees them), bools are 4-byte
 * ints, the error out-parameter is struct { int error_code; }. Timeouts are seconds, <= 0 = none.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>

#include <openssl/bio.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/opensslv.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>
#include <zlib.h>

#include "shim.h"

/* SslErrorCode values (OpenSslWrapper.cs) */
enum
{
    ERR_NONE = 0,
    ERR_GENERIC = 1,
    ERR_DECODE = 2,
    ERR_SSL = 3,
    ERR_CLIENT_CERT = 4,
    ERR_CA_CERT = 5,
    ERR_NAME = 6,
    ERR_TIMEOUT = 7
};

/* read/write results (ErrorCode.cs) */
#define SHIM_ERROR (-1)
#define SHIM_TIMEOUT (-2)

#define PACKET_MAX (40 + 65535)
#define POLL_SLICE_MS 200

typedef struct shim
{
    struct shim *next; /* registry of live handles */
    int refs;
    int closing;
    int fd;
    int tunnel;
    int dtls;
    int cert_requested;
    SSL_CTX *ctx;
    SSL *ssl;
    pthread_mutex_t ssl_mx; /* around every SSL_* call */
    pthread_mutex_t rd_mx;  /* one reader at a time */
    pthread_mutex_t wr_mx;  /* one writer at a time */
    unsigned char pkt[PACKET_MAX];
    int pkt_len; /* bytes of the packet being assembled (TLS tunnel mode) */
} shim;

/* ---------------------------------------------------------------- logging */

typedef void (*log_cb_t)(const char *);
static log_cb_t g_log_cb;
static int g_log_level = -1;

void set_log_callback(log_cb_t cb, int level)
{
    g_log_cb = cb;
    g_log_level = level;
}

void shim_log(int level, const char *fmt, ...)
{
    char line[1024];
    va_list ap;
    log_cb_t cb = g_log_cb;
    if (cb == NULL || g_log_level < 0 || level > g_log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof(line), fmt, ap);
    va_end(ap);
    cb(line);
}

void shim_log_device(const char *msg)
{
    shim_log(1, "%s", msg ? msg : "");
}

char *shim_get_ssl_version(void)
{
    return strdup(OpenSSL_version(OPENSSL_VERSION));
}

/* ---------------------------------------------------------------- handle registry */

static pthread_mutex_t g_reg_mx = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_reg_cv = PTHREAD_COND_INITIALIZER;
static shim *g_live;

/* Takes a reference on a live handle; NULL if it is unknown or being closed. */
static shim *acquire(void *h)
{
    shim *s;
    pthread_mutex_lock(&g_reg_mx);
    for (s = g_live; s != NULL && s != h; s = s->next)
        ;
    if (s != NULL && !s->closing)
        s->refs++;
    else
        s = NULL;
    pthread_mutex_unlock(&g_reg_mx);
    return s;
}

static void release(shim *s)
{
    pthread_mutex_lock(&g_reg_mx);
    if (--s->refs == 0)
        pthread_cond_broadcast(&g_reg_cv);
    pthread_mutex_unlock(&g_reg_mx);
}

/* ---------------------------------------------------------------- helpers */

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static long long deadline_of(int timeout_s)
{
    return timeout_s > 0 ? now_ms() + (long long)timeout_s * 1000 : -1;
}

/* Waits for fd events until the deadline (-1 = none), at most one slice. 0 = timed out. */
static int wait_fd(int fd, short events, long long deadline, int slice_ms)
{
    struct pollfd p;
    int ms = slice_ms;
    if (deadline >= 0)
    {
        long long left = deadline - now_ms();
        if (left <= 0)
            return 0;
        if (slice_ms < 0 || left < ms)
            ms = (int)left;
    }
    p.fd = fd;
    p.events = events;
    p.revents = 0;
    if (poll(&p, 1, ms) < 0 && errno != EINTR)
        return -1;
    return 1;
}

static int expired(long long deadline)
{
    return deadline >= 0 && now_ms() >= deadline;
}

/* Base64 (standard or URL alphabet), whitespace skipped. Returns malloc'd bytes. */
unsigned char *shim_b64_decode(const char *in, size_t *outlen)
{
    size_t n = strlen(in), o = 0;
    unsigned char *out = malloc(n / 4 * 3 + 4);
    unsigned int acc = 0;
    int bits = 0;
    for (size_t i = 0; i < n; i++)
    {
        int c = (unsigned char)in[i], v;
        if (c >= 'A' && c <= 'Z') v = c - 'A';
        else if (c >= 'a' && c <= 'z') v = c - 'a' + 26;
        else if (c >= '0' && c <= '9') v = c - '0' + 52;
        else if (c == '+' || c == '-') v = 62;
        else if (c == '/' || c == '_') v = 63;
        else if (c == '=' || c == ' ' || c == '\r' || c == '\n' || c == '\t') continue;
        else { free(out); return NULL; }
        acc = (acc << 6) | (unsigned int)v;
        bits += 6;
        if (bits >= 8)
        {
            bits -= 8;
            out[o++] = (unsigned char)(acc >> bits);
        }
    }
    *outlen = o;
    return out;
}

char *shim_b64_encode(const unsigned char *in, size_t len)
{
    char *out = malloc(4 * ((len + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)out, in, (int)len);
    return out;
}

/* Certificates given as PEM text, base64 of PEM, or base64 of DER. */
static STACK_OF(X509) *load_certs(const char *text)
{
    STACK_OF(X509) *sk = sk_X509_new_null();
    unsigned char *bin = NULL;
    size_t binlen = 0;
    const unsigned char *pem = NULL;
    size_t pemlen = 0;
    if (text == NULL)
        return sk;
    if (strstr(text, "-----BEGIN") != NULL)
    {
        pem = (const unsigned char *)text;
        pemlen = strlen(text);
    }
    else if ((bin = shim_b64_decode(text, &binlen)) != NULL)
    {
        if (memmem(bin, binlen, "-----BEGIN", 10) != NULL)
        {
            pem = bin;
            pemlen = binlen;
        }
        else
        {
            const unsigned char *p = bin, *end = bin + binlen;
            X509 *x;
            while (p < end && (x = d2i_X509(NULL, &p, end - p)) != NULL)
                sk_X509_push(sk, x);
        }
    }
    if (pem != NULL)
    {
        BIO *b = BIO_new_mem_buf(pem, (int)pemlen);
        X509 *x;
        while ((x = PEM_read_bio_X509(b, NULL, NULL, NULL)) != NULL)
            sk_X509_push(sk, x);
        BIO_free(b);
    }
    free(bin);
    ERR_clear_error();
    return sk;
}

static EVP_PKEY *load_key(const char *text)
{
    EVP_PKEY *k = NULL;
    unsigned char *bin = NULL;
    size_t binlen = 0;
    if (text == NULL)
        return NULL;
    if (strstr(text, "-----BEGIN") != NULL)
    {
        BIO *b = BIO_new_mem_buf(text, -1);
        k = PEM_read_bio_PrivateKey(b, NULL, NULL, NULL);
        BIO_free(b);
    }
    else if ((bin = shim_b64_decode(text, &binlen)) != NULL)
    {
        const unsigned char *p = bin;
        if (memmem(bin, binlen, "-----BEGIN", 10) != NULL)
        {
            BIO *b = BIO_new_mem_buf(bin, (int)binlen);
            k = PEM_read_bio_PrivateKey(b, NULL, NULL, NULL);
            BIO_free(b);
        }
        else
            k = d2i_AutoPrivateKey(NULL, &p, (long)binlen);
        free(bin);
    }
    ERR_clear_error();
    return k;
}

static char *hex_upper(const unsigned char *d, size_t n)
{
    static const char hx[] = "0123456789ABCDEF";
    char *s = malloc(n * 2 + 1);
    for (size_t i = 0; i < n; i++)
    {
        s[2 * i] = hx[d[i] >> 4];
        s[2 * i + 1] = hx[d[i] & 15];
    }
    s[n * 2] = 0;
    return s;
}

static char *bio_to_string(BIO *b)
{
    char *data;
    long n = BIO_get_mem_data(b, &data);
    char *s = malloc((size_t)n + 1);
    memcpy(s, data, (size_t)n);
    s[n] = 0;
    return s;
}

/* ---------------------------------------------------------------- connect */

static int cert_cb(SSL *ssl, void *arg)
{
    (void)ssl;
    ((shim *)arg)->cert_requested = 1;
    return 1;
}

/* Maps a failed handshake to an SslErrorCode. */
static int handshake_error(shim *s, int have_ca)
{
    unsigned long e;
    long vr = SSL_get_verify_result(s->ssl);
    if (have_ca && vr != X509_V_OK)
    {
        shim_log(1, "certificate verification failed: %s", X509_verify_cert_error_string(vr));
        if (vr == X509_V_ERR_HOSTNAME_MISMATCH || vr == X509_V_ERR_IP_ADDRESS_MISMATCH)
            return ERR_NAME;
        return ERR_CA_CERT;
    }
    while ((e = ERR_get_error()) != 0)
    {
        char buf[256];
        ERR_error_string_n(e, buf, sizeof(buf));
        shim_log(1, "handshake: %s", buf);
        if (ERR_GET_LIB(e) != ERR_LIB_SSL)
            continue;
        switch (ERR_GET_REASON(e))
        {
        case SSL_R_SSLV3_ALERT_BAD_CERTIFICATE:
        case SSL_R_SSLV3_ALERT_CERTIFICATE_UNKNOWN:
        case SSL_R_SSLV3_ALERT_CERTIFICATE_EXPIRED:
        case SSL_R_SSLV3_ALERT_CERTIFICATE_REVOKED:
        case SSL_R_SSLV3_ALERT_UNSUPPORTED_CERTIFICATE:
        case SSL_R_TLSV1_ALERT_UNKNOWN_CA:
        case SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED:
            ERR_clear_error();
            return ERR_CLIENT_CERT;
        }
    }
    return ERR_SSL;
}

static int tcp_or_udp_connect(const char *host, int port, int udp, long long deadline, int *err)
{
    struct addrinfo hints, *res = NULL, *ai;
    char portstr[16];
    int fd = -1;
    memset(&hints, 0, sizeof(hints));
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = udp ? SOCK_DGRAM : SOCK_STREAM;
    snprintf(portstr, sizeof(portstr), "%d", port);
    if (getaddrinfo(host, portstr, &hints, &res) != 0 || res == NULL)
    {
        shim_log(1, "cannot resolve '%s'", host);
        *err = ERR_GENERIC;
        return -1;
    }
    *err = ERR_GENERIC;
    for (ai = res; ai != NULL && fd < 0; ai = ai->ai_next)
    {
        int rc, soerr = 0;
        socklen_t sl = sizeof(soerr);
        fd = socket(ai->ai_family, ai->ai_socktype | SOCK_CLOEXEC, ai->ai_protocol);
        if (fd < 0)
            continue;
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
        rc = connect(fd, ai->ai_addr, ai->ai_addrlen);
        if (rc < 0 && errno == EINPROGRESS)
        {
            for (;;)
            {
                struct pollfd p = {fd, POLLOUT, 0};
                int ms = deadline < 0 ? -1 : (int)(deadline - now_ms());
                if (deadline >= 0 && ms <= 0)
                {
                    *err = ERR_TIMEOUT;
                    rc = -1;
                    break;
                }
                rc = poll(&p, 1, ms);
                if (rc < 0 && errno == EINTR)
                    continue;
                if (rc > 0)
                {
                    getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &sl);
                    rc = soerr == 0 ? 0 : -1;
                    errno = soerr;
                }
                else
                    rc = -1;
                break;
            }
        }
        if (rc != 0)
        {
            shim_log(1, "connect to %s:%d failed: %s", host, port, *err == ERR_TIMEOUT ? "timeout" : strerror(errno));
            close(fd);
            fd = -1;
            if (*err == ERR_TIMEOUT)
                break;
        }
    }
    freeaddrinfo(res);
    return fd;
}

static void shim_free(shim *s)
{
    if (s->ssl)
        SSL_free(s->ssl);
    if (s->ctx)
        SSL_CTX_free(s->ctx);
    if (s->fd >= 0)
        close(s->fd);
    pthread_mutex_destroy(&s->ssl_mx);
    pthread_mutex_destroy(&s->rd_mx);
    pthread_mutex_destroy(&s->wr_mx);
    free(s);
}

static int is_ip_literal(const char *h)
{
    unsigned char buf[16];
    return inet_pton(AF_INET, h, buf) == 1 || inet_pton(AF_INET6, h, buf) == 1;
}

/* Drives SSL_connect until done, failure or deadline. 1 ok, 0 failed, -1 timeout. */
static int run_handshake(shim *s, long long deadline)
{
    for (;;)
    {
        int rc, e;
        ERR_clear_error();
        rc = SSL_connect(s->ssl);
        if (rc == 1)
            return 1;
        e = SSL_get_error(s->ssl, rc);
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            return 0;
        if (expired(deadline))
            return -1;
        if (s->dtls)
        {
            struct timeval tv;
            int slice = POLL_SLICE_MS;
            if (DTLSv1_get_timeout(s->ssl, &tv))
                slice = (int)(tv.tv_sec * 1000 + tv.tv_usec / 1000) + 1;
            wait_fd(s->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline, slice);
            DTLSv1_handle_timeout(s->ssl);
        }
        else
            wait_fd(s->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline, -1);
    }
}

/*
 * With TLS 1.3 the server judges the client certificate after the client has finished its
 * handshake, so a rejection arrives as an alert just after. When the server asked for a
 * certificate, wait briefly for that alert (data or silence means accepted).
 */
static int client_cert_rejected(shim *s, long long deadline)
{
    long long until = now_ms() + 1000;
    if (deadline >= 0 && deadline < until)
        until = deadline;
    if (s->dtls || !s->cert_requested || SSL_version(s->ssl) != TLS1_3_VERSION)
        return 0;
    for (;;)
    {
        unsigned char b;
        int rc, e;
        ERR_clear_error();
        rc = SSL_peek(s->ssl, &b, 1);
        if (rc > 0)
            return 0;
        e = SSL_get_error(s->ssl, rc);
        if (e == SSL_ERROR_WANT_READ || e == SSL_ERROR_WANT_WRITE)
        {
            if (!wait_fd(s->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, until, -1))
                return 0;
            continue;
        }
        return handshake_error(s, 0) == ERR_CLIENT_CERT;
    }
}

void *shim_connect(const char *hostname, const char *ip, int port, int timeout, int tunnel, int dtls,
                   const char *clientP12, const char *caCertificate, const char *spaMode,
                   const char *spaName, const char *spaKey, const char *clientVersion, shim_error *err)
{
    long long deadline = deadline_of(timeout);
    int have_ca = caCertificate != NULL && caCertificate[0] != 0;
    int have_name = hostname != NULL && hostname[0] != 0;
    const char *target = (ip != NULL && ip[0] != 0) ? ip : hostname;
    int code = ERR_GENERIC, rc;
    struct sigaction sa;
    shim *s;
    (void)spaKey;

    if (sigaction(SIGPIPE, NULL, &sa) == 0 && sa.sa_handler == SIG_DFL)
        signal(SIGPIPE, SIG_IGN);
    err->error_code = ERR_GENERIC;
    if (target == NULL || target[0] == 0)
        return NULL;
    if (spaMode != NULL && spaMode[0] != 0 && strcmp(spaMode, "none") != 0)
        shim_log(1, "SPA mode '%s' (key name '%s') accepted; no knock is sent", spaMode, spaName ? spaName : "");
    shim_log(1, "connecting to '%s' %s:%d over %s%s, client version '%s'", have_name ? hostname : "", target, port,
             dtls ? "DTLS" : "TLS", tunnel ? " (tunnel)" : "", clientVersion ? clientVersion : "");

    s = calloc(1, sizeof(shim));
    s->fd = -1;
    s->tunnel = tunnel != 0;
    s->dtls = dtls != 0;
    pthread_mutex_init(&s->ssl_mx, NULL);
    pthread_mutex_init(&s->rd_mx, NULL);
    pthread_mutex_init(&s->wr_mx, NULL);

    s->ctx = SSL_CTX_new(s->dtls ? DTLS_client_method() : TLS_client_method());
    if (s->ctx == NULL)
        goto fail;
    SSL_CTX_set_mode(s->ctx, SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER);
    if (!s->dtls)
        SSL_CTX_set_min_proto_version(s->ctx, TLS1_2_VERSION);
    if (have_ca)
    {
        STACK_OF(X509) *cas = load_certs(caCertificate);
        X509_STORE *store = SSL_CTX_get_cert_store(s->ctx);
        int n = sk_X509_num(cas);
        for (int i = 0; i < n; i++)
            X509_STORE_add_cert(store, sk_X509_value(cas, i));
        sk_X509_pop_free(cas, X509_free);
        if (n == 0)
        {
            shim_log(1, "CA certificate could not be loaded");
            code = ERR_CA_CERT;
            goto fail;
        }
        SSL_CTX_set_verify(s->ctx, SSL_VERIFY_PEER, NULL);
    }
    else
        SSL_CTX_set_verify(s->ctx, SSL_VERIFY_NONE, NULL);
    if (clientP12 != NULL && clientP12[0] != 0)
    {
        size_t len = 0;
        unsigned char *der = shim_b64_decode(clientP12, &len);
        const unsigned char *p = der;
        PKCS12 *p12 = der ? d2i_PKCS12(NULL, &p, (long)len) : NULL;
        X509 *cert = NULL;
        EVP_PKEY *key = NULL;
        STACK_OF(X509) *chain = NULL;
        int ok = p12 != NULL && (PKCS12_parse(p12, "", &key, &cert, &chain) || PKCS12_parse(p12, NULL, &key, &cert, &chain));
        ok = ok && cert != NULL && key != NULL && SSL_CTX_use_certificate(s->ctx, cert) == 1 &&
             SSL_CTX_use_PrivateKey(s->ctx, key) == 1 && SSL_CTX_check_private_key(s->ctx) == 1;
        for (int i = 0; ok && chain != NULL && i < sk_X509_num(chain); i++)
            SSL_CTX_add1_chain_cert(s->ctx, sk_X509_value(chain, i));
        X509_free(cert);
        EVP_PKEY_free(key);
        sk_X509_pop_free(chain, X509_free);
        PKCS12_free(p12);
        free(der);
        ERR_clear_error();
        if (!ok)
        {
            shim_log(1, "client certificate could not be loaded");
            code = ERR_CLIENT_CERT;
            goto fail;
        }
    }

    s->fd = tcp_or_udp_connect(target, port, s->dtls, deadline, &code);
    if (s->fd < 0)
        goto fail;
    s->ssl = SSL_new(s->ctx);
    SSL_set_cert_cb(s->ssl, cert_cb, s);
    if (s->dtls)
    {
        struct sockaddr_storage peer;
        socklen_t pl = sizeof(peer);
        BIO *bio = BIO_new_dgram(s->fd, BIO_NOCLOSE);
        getpeername(s->fd, (struct sockaddr *)&peer, &pl);
        BIO_ctrl(bio, BIO_CTRL_DGRAM_SET_CONNECTED, 0, &peer);
        SSL_set_bio(s->ssl, bio, bio);
    }
    else
        SSL_set_fd(s->ssl, s->fd);
    if (have_name)
    {
        if (is_ip_literal(hostname))
            X509_VERIFY_PARAM_set1_ip_asc(SSL_get0_param(s->ssl), hostname);
        else
        {
            SSL_set_tlsext_host_name(s->ssl, hostname);
            SSL_set1_host(s->ssl, hostname);
        }
    }

    rc = run_handshake(s, deadline);
    if (rc <= 0)
    {
        code = rc < 0 ? ERR_TIMEOUT : handshake_error(s, have_ca);
        goto fail;
    }
    if (client_cert_rejected(s, deadline))
    {
        shim_log(1, "server rejected the client certificate");
        code = ERR_CLIENT_CERT;
        goto fail;
    }
    shim_log(1, "connected with %s, cipher %s", SSL_get_version(s->ssl), SSL_get_cipher(s->ssl));

    pthread_mutex_lock(&g_reg_mx);
    s->next = g_live;
    g_live = s;
    pthread_mutex_unlock(&g_reg_mx);
    err->error_code = ERR_NONE;
    return s;

fail:
    ERR_clear_error();
    shim_log(1, "connect to %s:%d failed with code %d", target, port, code);
    err->error_code = code;
    shim_free(s);
    return NULL;
}

void shim_disconnect(void *h)
{
    shim *s, **pp;
    pthread_mutex_lock(&g_reg_mx);
    for (pp = &g_live; *pp != NULL && *pp != h; pp = &(*pp)->next)
        ;
    s = *pp;
    if (s == NULL)
    {
        pthread_mutex_unlock(&g_reg_mx);
        return;
    }
    *pp = s->next;
    s->closing = 1;
    pthread_mutex_unlock(&g_reg_mx);

    pthread_mutex_lock(&s->ssl_mx);
    SSL_shutdown(s->ssl); /* sends close_notify once; the socket is non-blocking */
    ERR_clear_error();
    pthread_mutex_unlock(&s->ssl_mx);
    shutdown(s->fd, SHUT_RDWR); /* wakes readers and writers still in poll */

    pthread_mutex_lock(&g_reg_mx);
    while (s->refs > 0)
        pthread_cond_wait(&g_reg_cv, &g_reg_mx);
    pthread_mutex_unlock(&g_reg_mx);
    shim_log(1, "disconnected");
    shim_free(s);
}

int shim_get_protocol_version(void *h)
{
    shim *s = acquire(h);
    int v;
    if (s == NULL)
        return SHIM_ERROR;
    v = SSL_version(s->ssl); /* the TLS/DTLS version agreed with the server */
    release(s);
    return v;
}

/* ---------------------------------------------------------------- read / write */

/* One SSL_read into buf with the deadline. >0 bytes, 0 closed by peer, <0 error/timeout. */
static int read_some(shim *s, unsigned char *buf, int len, long long deadline)
{
    for (;;)
    {
        int rc, e;
        if (s->closing)
            return SHIM_ERROR;
        pthread_mutex_lock(&s->ssl_mx);
        ERR_clear_error();
        rc = SSL_read(s->ssl, buf, len);
        e = SSL_get_error(s->ssl, rc);
        if (s->dtls && e == SSL_ERROR_WANT_READ)
            DTLSv1_handle_timeout(s->ssl);
        pthread_mutex_unlock(&s->ssl_mx);
        if (rc > 0)
            return rc;
        if (e == SSL_ERROR_ZERO_RETURN)
            return 0;
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
        {
            ERR_clear_error();
            return SHIM_ERROR;
        }
        if (expired(deadline))
            return SHIM_TIMEOUT;
        if (wait_fd(s->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline, POLL_SLICE_MS) < 0)
            return SHIM_ERROR;
    }
}

int shim_read(void *h, unsigned char *buf, int len, int timeout)
{
    shim *s = acquire(h);
    int rc;
    if (s == NULL)
        return SHIM_ERROR;
    pthread_mutex_lock(&s->rd_mx);
    rc = len > 0 ? read_some(s, buf, len, deadline_of(timeout)) : 0;
    pthread_mutex_unlock(&s->rd_mx);
    release(s);
    return rc;
}

/* Length of the unit that starts in pkt, 0 if more header bytes are needed, <0 if unframed. */
static int packet_length(const unsigned char *p, int have)
{
    if (have < 1)
        return 0;
    if (p[0] == 0xFA)
        return have < 4 ? 0 : 4 + (p[2] << 8 | p[3]);
    if ((p[0] >> 4) == 4)
    {
        if (have < 4)
            return 0;
        return (p[2] << 8 | p[3]) >= 20 ? (p[2] << 8 | p[3]) : -1;
    }
    if ((p[0] >> 4) == 6)
        return have < 6 ? 0 : 40 + (p[4] << 8 | p[5]);
    return -1;
}

int shim_read_packet(void *h, unsigned char *buf, int len, int timeout)
{
    shim *s = acquire(h);
    long long deadline = deadline_of(timeout);
    int rc;
    if (s == NULL)
        return SHIM_ERROR;
    pthread_mutex_lock(&s->rd_mx);
    if (s->dtls)
    {
        /* one record is one packet */
        rc = read_some(s, buf, len, deadline);
        if (rc == 0)
            rc = SHIM_ERROR;
    }
    else
    {
        /* a partial packet stays in s->pkt across timeouts so the stream stays in step */
        for (;;)
        {
            int total = packet_length(s->pkt, s->pkt_len), want;
            if (total < 0 || total > len)
            {
                shim_log(1, "read_packet: bad framing (first byte 0x%02x, length %d)", s->pkt[0], total);
                rc = SHIM_ERROR;
                break;
            }
            if (total > 0 && s->pkt_len == total)
            {
                memcpy(buf, s->pkt, (size_t)total);
                s->pkt_len = 0;
                rc = total;
                break;
            }
            /* read only as far as the header or the packet's end, never into the next one */
            want = total > 0 ? total - s->pkt_len : (s->pkt_len == 0 ? 1 : (s->pkt[0] >> 4) == 6 ? 6 - s->pkt_len : 4 - s->pkt_len);
            rc = read_some(s, s->pkt + s->pkt_len, want, deadline);
            if (rc <= 0)
            {
                if (rc == 0)
                    rc = SHIM_ERROR;
                break;
            }
            s->pkt_len += rc;
        }
    }
    pthread_mutex_unlock(&s->rd_mx);
    release(s);
    return rc;
}

int shim_write(void *h, const unsigned char *buf, int len, int timeout)
{
    shim *s = acquire(h);
    long long deadline = deadline_of(timeout);
    int rc = SHIM_ERROR;
    if (s == NULL)
        return SHIM_ERROR;
    pthread_mutex_lock(&s->wr_mx);
    for (;;)
    {
        int e;
        if (len <= 0)
        {
            rc = 0;
            break;
        }
        if (s->closing)
        {
            rc = SHIM_ERROR;
            break;
        }
        pthread_mutex_lock(&s->ssl_mx);
        ERR_clear_error();
        rc = SSL_write(s->ssl, buf, len);
        e = SSL_get_error(s->ssl, rc);
        pthread_mutex_unlock(&s->ssl_mx);
        if (rc > 0)
            break;
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
        {
            ERR_clear_error();
            rc = SHIM_ERROR;
            break;
        }
        if (expired(deadline))
        {
            rc = SHIM_TIMEOUT;
            break;
        }
        if (wait_fd(s->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline, POLL_SLICE_MS) < 0)
        {
            rc = SHIM_ERROR;
            break;
        }
    }
    pthread_mutex_unlock(&s->wr_mx);
    release(s);
    return rc;
}

/* ---------------------------------------------------------------- zlib */

int shim_pack(unsigned char alg, const unsigned char *in, int inlen, unsigned char *out, int outpos, int outlen)
{
    uLongf size = compressBound((uLong)inlen);
    unsigned char *tmp;
    int rc;
    if (alg != 2 || inlen < 0 || outlen <= 0)
        return -1;
    /* compress aside: a result that does not fit must leave out untouched */
    tmp = malloc(size);
    if (compress2(tmp, &size, in, (uLong)inlen, Z_DEFAULT_COMPRESSION) != Z_OK)
        rc = -1;
    else if (size > (uLongf)outlen)
        rc = 0;
    else
    {
        memcpy(out + outpos, tmp, size);
        rc = (int)size;
    }
    free(tmp);
    return rc;
}

int shim_unpack(unsigned char alg, const unsigned char *in, int inpos, int inlen, unsigned char *out, int outlen)
{
    uLongf size = (uLongf)outlen;
    if (inlen < 0 || outlen < 0)
        return -1;
    if (alg == 0)
    {
        if (inlen > outlen)
            return -1;
        memcpy(out, in + inpos, (size_t)inlen);
        return inlen;
    }
    if (alg != 2)
        return -1;
    if (uncompress(out, &size, in + inpos, (uLong)inlen) != Z_OK)
        return -1;
    return (int)size;
}

/* ---------------------------------------------------------------- keys and certificates */

/* "privateKeyPem,publicKeyPem": OpenSslProvider builds RsaKeyPair(public = part 2, private = part 1). */
char *shim_rsa_keygen(int bits)
{
    EVP_PKEY *k = EVP_RSA_gen((unsigned int)bits);
    BIO *priv, *pub;
    char *a, *b, *out;
    if (k == NULL)
        return NULL;
    priv = BIO_new(BIO_s_mem());
    pub = BIO_new(BIO_s_mem());
    PEM_write_bio_PrivateKey(priv, k, NULL, NULL, 0, NULL, NULL);
    PEM_write_bio_PUBKEY(pub, k);
    a = bio_to_string(priv);
    b = bio_to_string(pub);
    out = malloc(strlen(a) + strlen(b) + 2);
    sprintf(out, "%s,%s", a, b);
    free(a);
    free(b);
    BIO_free(priv);
    BIO_free(pub);
    EVP_PKEY_free(k);
    return out;
}

/* Base64 of a DER PKCS#12 with an empty password, as shim_connect reads it. */
char *shim_pkcs12_create(const char *certificate, const char *privateKey)
{
    STACK_OF(X509) *certs = load_certs(certificate);
    EVP_PKEY *key = load_key(privateKey);
    STACK_OF(X509) *chain = sk_X509_new_null();
    X509 *leaf = NULL;
    PKCS12 *p12 = NULL;
    unsigned char *der = NULL;
    char *out = NULL;
    int n;
    for (int i = 0; key != NULL && i < sk_X509_num(certs); i++)
    {
        X509 *x = sk_X509_value(certs, i);
        if (leaf == NULL && X509_check_private_key(x, key))
            leaf = x;
        else
            sk_X509_push(chain, x);
    }
    if (leaf != NULL)
        p12 = PKCS12_create("", NULL, key, leaf, sk_X509_num(chain) ? chain : NULL, 0, 0, 0, 0, 0);
    if (p12 != NULL && (n = i2d_PKCS12(p12, &der)) > 0)
        out = shim_b64_encode(der, (size_t)n);
    else
        shim_log(1, "pkcs12_create: certificate and private key do not fit together");
    OPENSSL_free(der);
    PKCS12_free(p12);
    sk_X509_free(chain);
    sk_X509_pop_free(certs, X509_free);
    EVP_PKEY_free(key);
    ERR_clear_error();
    return out;
}

/* infotype: 0 subject, 1 signature, 2/3/4 SHA-1/256/512 fingerprint (upper-case hex, no separators). */
char *shim_get_certificate_info(const char *certificate, int infotype)
{
    STACK_OF(X509) *certs = load_certs(certificate);
    X509 *x = sk_X509_num(certs) > 0 ? sk_X509_value(certs, 0) : NULL;
    char *out = NULL;
    if (x != NULL)
    {
        unsigned char md[EVP_MAX_MD_SIZE];
        unsigned int mdlen = 0;
        const EVP_MD *alg = infotype == 2 ? EVP_sha1() : infotype == 3 ? EVP_sha256() : infotype == 4 ? EVP_sha512() : NULL;
        if (infotype == 0)
        {
            BIO *b = BIO_new(BIO_s_mem());
            X509_NAME_print_ex(b, X509_get_subject_name(x), 0,
                               (XN_FLAG_RFC2253 & ~XN_FLAG_SEP_MASK) | XN_FLAG_SEP_CPLUS_SPC);
            out = bio_to_string(b);
            BIO_free(b);
        }
        else if (infotype == 1)
        {
            const ASN1_BIT_STRING *sig = NULL;
            X509_get0_signature(&sig, NULL, x);
            out = hex_upper(ASN1_STRING_get0_data(sig), (size_t)ASN1_STRING_length(sig));
        }
        else if (alg != NULL && X509_digest(x, alg, md, &mdlen))
            out = hex_upper(md, mdlen);
    }
    sk_X509_pop_free(certs, X509_free);
    ERR_clear_error();
    return out;
}
