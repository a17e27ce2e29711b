/*
 * Stand-in for a USB FIDO2 security key (a device), behind shim_fido2_register and
 * shim_fido2_authenticate that src/FIDO2/FIDO2Wrapper.cs loads from the "shim" library.
 * No device is used: the answer is computed from the request so that a server can check it.
 *
 * The "device" has one built-in secret. For a request, its key is a P-256 key whose private
 * scalar is HMAC-SHA256(secret, rpId) (rpId = the string value of a "rpId" member when the
 * request is JSON holding one, else ""), so one relying party always sees the same key.
 * The answer (both calls) is JSON:
 *   {"type":"webauthn.create"|"webauthn.get","rpId":..,"credentialId":base64url(SHA-256(publicKey DER)),
 *    "publicKey":base64(SubjectPublicKeyInfo DER),"signature":base64(DER ECDSA-SHA256 over the request's bytes)}
 * A server verifies the signature over the challenge it sent with the public key it registered.
 * An empty request fails as a transmit error (FIDO_ERR_TX), a crypto failure as FIDO_ERR_RX.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/core_names.h>
#include <openssl/ec.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/obj_mac.h>
#include <openssl/param_build.h>
#include <openssl/x509.h>

#include "shim.h"

#define FIDO_OK 0
#define FIDO_ERR_TX (-1)
#define FIDO_ERR_RX (-2)

static const char DEVICE_SECRET[] = "stand-in security key: built-in device secret";

/* The string value of "rpId" in a JSON request, or "" (malloc'd). */
static char *rp_id_of(const char *req)
{
    const char *p = strstr(req, "\"rpId\"");
    char *out = calloc(1, strlen(req) + 1);
    size_t o = 0;
    if (p == NULL)
        return out;
    p += 6;
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n' || *p == ':')
        p++;
    if (*p++ != '"')
        return out;
    while (*p && *p != '"')
    {
        if (*p == '\\' && p[1])
            p++;
        out[o++] = *p++;
    }
    return out;
}

static EVP_PKEY *derive_key(const char *rpId)
{
    unsigned char mac[32], pub[65];
    unsigned int maclen = 0;
    EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
    BN_CTX *bc = BN_CTX_new();
    BIGNUM *d = BN_new(), *nm1 = BN_dup(EC_GROUP_get0_order(g));
    EC_POINT *P = EC_POINT_new(g);
    OSSL_PARAM_BLD *bld = OSSL_PARAM_BLD_new();
    OSSL_PARAM *params = NULL;
    EVP_PKEY_CTX *pc = EVP_PKEY_CTX_new_from_name(NULL, "EC", NULL);
    EVP_PKEY *key = NULL;
    size_t publen;

    HMAC(EVP_sha256(), DEVICE_SECRET, (int)strlen(DEVICE_SECRET), (const unsigned char *)rpId, strlen(rpId), mac, &maclen);
    /* private scalar in [1, n-1] */
    BN_bin2bn(mac, (int)maclen, d);
    BN_sub_word(nm1, 1);
    BN_mod(d, d, nm1, bc);
    BN_add_word(d, 1);
    EC_POINT_mul(g, P, d, NULL, NULL, bc);
    publen = EC_POINT_point2oct(g, P, POINT_CONVERSION_UNCOMPRESSED, pub, sizeof(pub), bc);

    OSSL_PARAM_BLD_push_utf8_string(bld, OSSL_PKEY_PARAM_GROUP_NAME, "prime256v1", 0);
    OSSL_PARAM_BLD_push_BN(bld, OSSL_PKEY_PARAM_PRIV_KEY, d);
    OSSL_PARAM_BLD_push_octet_string(bld, OSSL_PKEY_PARAM_PUB_KEY, pub, publen);
    params = OSSL_PARAM_BLD_to_param(bld);
    if (pc == NULL || params == NULL || EVP_PKEY_fromdata_init(pc) <= 0 ||
        EVP_PKEY_fromdata(pc, &key, EVP_PKEY_KEYPAIR, params) <= 0)
        key = NULL;

    EVP_PKEY_CTX_free(pc);
    OSSL_PARAM_free(params);
    OSSL_PARAM_BLD_free(bld);
    EC_POINT_free(P);
    BN_free(nm1);
    BN_clear_free(d);
    BN_CTX_free(bc);
    EC_GROUP_free(g);
    return key;
}

static void b64url(char *s)
{
    size_t n = strlen(s);
    for (size_t i = 0; i < n; i++)
        s[i] = s[i] == '+' ? '-' : s[i] == '/' ? '_' : s[i];
    while (n > 0 && s[n - 1] == '=')
        s[--n] = 0;
}

/* JSON string body of s (quotes, backslashes and control characters escaped). */
static char *json_escape(const char *s)
{
    char *out = malloc(strlen(s) * 6 + 1), *o = out;
    for (; *s; s++)
    {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\')
        {
            *o++ = '\\';
            *o++ = (char)c;
        }
        else if (c < 0x20)
            o += sprintf(o, "\\u%04x", c);
        else
            *o++ = (char)c;
    }
    *o = 0;
    return out;
}

static char *answer(const char *type, const char *request, shim_error *err)
{
    char *rp, *rpesc = NULL, *pub64 = NULL, *id64 = NULL, *sig64 = NULL, *out = NULL;
    unsigned char *spki = NULL, sig[80], id[32];
    size_t siglen = sizeof(sig);
    int spkilen;
    EVP_PKEY *key;
    EVP_MD_CTX *md = NULL;

    if (request == NULL || request[0] == 0)
    {
        err->error_code = FIDO_ERR_TX;
        return NULL;
    }
    rp = rp_id_of(request);
    key = derive_key(rp);
    err->error_code = FIDO_ERR_RX;
    if (key != NULL && (spkilen = i2d_PUBKEY(key, &spki)) > 0 && (md = EVP_MD_CTX_new()) != NULL &&
        EVP_DigestSignInit(md, NULL, EVP_sha256(), NULL, key) == 1 &&
        EVP_DigestSign(md, sig, &siglen, (const unsigned char *)request, strlen(request)) == 1)
    {
        EVP_Digest(spki, (size_t)spkilen, id, NULL, EVP_sha256(), NULL);
        pub64 = shim_b64_encode(spki, (size_t)spkilen);
        id64 = shim_b64_encode(id, sizeof(id));
        b64url(id64);
        sig64 = shim_b64_encode(sig, siglen);
        rpesc = json_escape(rp);
        out = malloc(strlen(type) + strlen(rpesc) + strlen(pub64) + strlen(id64) + strlen(sig64) + 100);
        sprintf(out, "{\"type\":\"%s\",\"rpId\":\"%s\",\"credentialId\":\"%s\",\"publicKey\":\"%s\",\"signature\":\"%s\"}",
                type, rpesc, id64, pub64, sig64);
        err->error_code = FIDO_OK;
        shim_log(1, "fido2: %s answered for rpId '%s'", type, rp);
    }
    EVP_MD_CTX_free(md);
    OPENSSL_free(spki);
    EVP_PKEY_free(key);
    free(rp);
    free(rpesc);
    free(pub64);
    free(id64);
    free(sig64);
    return out;
}

char *shim_fido2_register(const char *request, shim_error *err)
{
    return answer("webauthn.create", request, err);
}

char *shim_fido2_authenticate(const char *request, shim_error *err)
{
    return answer("webauthn.get", request, err);
}
