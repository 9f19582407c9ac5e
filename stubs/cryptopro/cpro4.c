/*
 * Stand-in for cpro4.dll, the maker's bridge to CryptoPro CSP 4, which these machines lack. Mono
 * loads it in place of the DLL (stubs/app.config). The cryptography is OpenSSL's, and an EC key
 * on P-256 with SHA-256 stands in for GOST R 34.10 (the key parameters and the algorithm asked
 * for are not used).
 *
 * A container is the folder $HOME/.cpro4/NAME: key.pem, the private key encrypted with the
 * container's password, and cert.der once a certificate is stored. Like the CSP, it remembers the
 * password last used on a container in this process, which is how the request is signed after the
 * key is made. A stored certificate is also installed in the user's "My" store, the folder that
 * Mono's X509Store reads.
 *
 * The passwords come as byte arrays without a length, so they are read as C strings.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/cms.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/sha.h>
#include <openssl/x509.h>

static char remembered[32][2][256];

static const char *password_of(const char *name)
{
    for (int i = 0; i < 32; i++)
        if (strcmp(remembered[i][0], name) == 0)
            return remembered[i][1];
    return "";
}

static void remember(const char *name, const char *password)
{
    int free_slot = -1;
    for (int i = 0; i < 32; i++) {
        if (strcmp(remembered[i][0], name) == 0 || (free_slot < 0 && !remembered[i][0][0]))
            free_slot = i;
        if (strcmp(remembered[i][0], name) == 0)
            break;
    }
    if (free_slot < 0)
        free_slot = 0;
    snprintf(remembered[free_slot][0], 256, "%s", name);
    snprintf(remembered[free_slot][1], 256, "%s", password);
}

static void make_dirs(const char *path)
{
    char buffer[1024];
    snprintf(buffer, sizeof buffer, "%s", path);
    for (char *p = buffer + 1; *p; p++)
        if (*p == '/') {
            *p = 0;
            mkdir(buffer, 0700);
            *p = '/';
        }
    mkdir(buffer, 0700);
}

static const char *file_of(const char *name, const char *file)
{
    static __thread char path[1024];
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.cpro4/%s", home ? home : ".", name);
    if (file) {
        make_dirs(path);
        size_t n = strlen(path);
        snprintf(path + n, sizeof path - n, "/%s", file);
    }
    return path;
}

static void write_key(const char *name, EVP_PKEY *key, const char *password)
{
    FILE *f = fopen(file_of(name, "key.pem"), "w");
    if (!f)
        return;
    size_t n = strlen(password);
    PEM_write_PrivateKey(f, key, n ? EVP_aes_256_cbc() : NULL, (unsigned char *)password, (int)n, NULL, NULL);
    fclose(f);
}

/* The container's key, or NULL when the password does not open it. */
static EVP_PKEY *read_key(const char *name, const char *password)
{
    FILE *f = fopen(file_of(name, "key.pem"), "r");
    if (!f)
        return NULL;
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, (void *)password);
    fclose(f);
    if (key)
        remember(name, password);
    return key;
}

static void hand_over(BIO *bio, unsigned char **out, int *length)
{
    char *data;
    long n = BIO_get_mem_data(bio, &data);
    *out = malloc(n > 0 ? n : 1);
    memcpy(*out, data, n);
    *length = (int)n;
}

void nmh_generate_key_pair(const char *name, const char *password, const char *keyParamSet, const char *signAlg)
{
    EVP_PKEY *key = EVP_EC_gen("prime256v1");
    write_key(name, key, password);
    remember(name, password);
    EVP_PKEY_free(key);
}

static void xml_text(const char *from, const char *to, char *out, size_t size)
{
    static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    size_t n = 0;
    while (from < to && n + 1 < size) {
        int replaced = 0;
        for (int i = 0; i < 5 && !replaced; i++) {
            size_t length = strlen(entities[i][0]);
            if (strncmp(from, entities[i][0], length) == 0) {
                out[n++] = entities[i][1][0];
                from += length;
                replaced = 1;
            }
        }
        if (!replaced)
            out[n++] = *from++;
    }
    out[n] = 0;
}

/* The text of the first <tag> at or after from and before limit, or 0. */
static int element(const char *from, const char *limit, const char *tag, char *out, size_t size, const char **next)
{
    char open[64], close[64];
    snprintf(open, sizeof open, "<%s>", tag);
    snprintf(close, sizeof close, "</%s>", tag);
    const char *start = strstr(from, open), *end;
    if (!start || start >= limit || !(end = strstr(start, close)) || end > limit)
        return 0;
    xml_text(start + strlen(open), end, out, size);
    *next = end + strlen(close);
    return 1;
}

/* A PKCS#10 request in PEM, its subject the OID/Key, OID/Value pairs of the request text. */
void make_certificate_request(const char *name, const char *csrData, unsigned char **out, int *length)
{
    *out = NULL;
    *length = 0;
    EVP_PKEY *key = read_key(name, password_of(name));
    if (!key)
        return;
    X509_REQ *request = X509_REQ_new();
    X509_NAME *subject = X509_NAME_new();
    const char *subjectStart = strstr(csrData, "<Subject>");
    const char *subjectEnd = subjectStart ? strstr(subjectStart, "</Subject>") : NULL;
    const char *p = subjectStart;
    char oid[256], value[1024];
    while (subjectEnd && element(p, subjectEnd, "Key", oid, sizeof oid, &p) && element(p, subjectEnd, "Value", value, sizeof value, &p)) {
        ASN1_OBJECT *object = OBJ_txt2obj(oid, 1);
        if (object)
            X509_NAME_add_entry_by_OBJ(subject, object, MBSTRING_UTF8, (unsigned char *)value, -1, -1, 0);
        ASN1_OBJECT_free(object);
    }
    X509_REQ_set_version(request, 0);
    X509_REQ_set_subject_name(request, subject);
    X509_REQ_set_pubkey(request, key);
    if (X509_REQ_sign(request, key, EVP_sha256()) > 0) {
        BIO *bio = BIO_new(BIO_s_mem());
        PEM_write_bio_X509_REQ(bio, request);
        hand_over(bio, out, length);
        BIO_free(bio);
    }
    X509_NAME_free(subject);
    X509_REQ_free(request);
    EVP_PKEY_free(key);
}

void free_buffer(void *buffer)
{
    free(buffer);
}

int nmh_check_password(const char *name, const char *password)
{
    EVP_PKEY *key = read_key(name, password);
    EVP_PKEY_free(key);
    return key != NULL;
}

void check_crypto_pro_version(void)
{
}

void nmh_store_certificate(const char *name, const unsigned char *certificate, int length)
{
    FILE *f = fopen(file_of(name, "cert.der"), "wb");
    if (f) {
        fwrite(certificate, 1, length, f);
        fclose(f);
    }
    unsigned char digest[SHA_DIGEST_LENGTH];
    char path[1024];
    const char *config = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    if (config && *config)
        snprintf(path, sizeof path, "%s/.mono/certs/My", config);
    else
        snprintf(path, sizeof path, "%s/.config/.mono/certs/My", home ? home : ".");
    make_dirs(path);
    SHA1(certificate, length, digest);
    size_t n = strlen(path);
    n += snprintf(path + n, sizeof path - n, "/");
    for (int i = 0; i < SHA_DIGEST_LENGTH; i++)
        n += snprintf(path + n, sizeof path - n, "%02X", digest[i]);
    snprintf(path + n, sizeof path - n, ".cer");
    if ((f = fopen(path, "wb"))) {
        fwrite(certificate, 1, length, f);
        fclose(f);
    }
}

/* A detached CMS signature of the data with the container's key and the given certificate. */
void sign_data(const char *name, const char *password, const unsigned char *certificate, int certificateLength,
               const unsigned char *data, int dataLength, unsigned char **signature, int *length)
{
    *signature = NULL;
    *length = 0;
    EVP_PKEY *key = read_key(name, password);
    X509 *signer = d2i_X509(NULL, &certificate, certificateLength);
    if (key && signer) {
        BIO *content = BIO_new_mem_buf(data, dataLength);
        CMS_ContentInfo *cms = CMS_sign(signer, key, NULL, content, CMS_DETACHED | CMS_BINARY);
        if (cms) {
            BIO *bio = BIO_new(BIO_s_mem());
            i2d_CMS_bio(bio, cms);
            hand_over(bio, signature, length);
            BIO_free(bio);
            CMS_ContentInfo_free(cms);
        }
        BIO_free(content);
    }
    X509_free(signer);
    EVP_PKEY_free(key);
}

/* Nothing changes unless the old password opens the key. */
void nmh_change_password(const char *name, const char *oldPassword, const char *newPassword)
{
    EVP_PKEY *key = read_key(name, oldPassword);
    if (!key)
        return;
    write_key(name, key, newPassword);
    remember(name, newPassword);
    EVP_PKEY_free(key);
}

void delete_container(const char *name)
{
    unlink(file_of(name, "key.pem"));
    unlink(file_of(name, "cert.der"));
    rmdir(file_of(name, NULL));
}
