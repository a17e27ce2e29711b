/*
 * Stand-in for the native "shim" library: the calls src/Openssl/OpenSslWrapper.cs and
 * src/FIDO2/FIDO2Wrapper.cs make, plus helpers shared by shim.c and fido2.c.
 */
#ifndef SHIM_H
#define SHIM_H
#include <stddef.h>

typedef struct shim_error { int error_code; } shim_error;   /* OpenSslError / FIDO2Error */

void *shim_connect(const char *hostname, const char *ip, int port, int timeout, int tunnel, int dtls,
                   const char *clientP12, const char *caCertificate, const char *spaMode,
                   const char *spaName, const char *spaKey, const char *clientVersion, shim_error *err);
void shim_disconnect(void *h);
int shim_read(void *h, unsigned char *buf, int len, int timeout);
int shim_read_packet(void *h, unsigned char *buf, int len, int timeout);
int shim_write(void *h, const unsigned char *buf, int len, int timeout);
int shim_get_protocol_version(void *h);
int shim_pack(unsigned char alg, const unsigned char *in, int inlen, unsigned char *out, int outpos, int outlen);
int shim_unpack(unsigned char alg, const unsigned char *in, int inpos, int inlen, unsigned char *out, int outlen);
char *shim_rsa_keygen(int bits);
char *shim_pkcs12_create(const char *certificate, const char *privateKey);
char *shim_get_certificate_info(const char *certificate, int infotype);
char *shim_get_ssl_version(void);
void set_log_callback(void (*cb)(const char *), int level);
void shim_log_device(const char *msg);
char *shim_fido2_register(const char *request, shim_error *err);
char *shim_fido2_authenticate(const char *request, shim_error *err);

/* internal */
void shim_log(int level, const char *fmt, ...);
unsigned char *shim_b64_decode(const char *in, size_t *outlen);
char *shim_b64_encode(const unsigned char *in, size_t len);

#endif
