/*
 * Stand-in for two functions of Windows' crypt32.dll, which machines other than Windows lack:
 * CertSetCertificateContextProperty and CertGetCertificateContextProperty, for the key provider
 * property (CERT_KEY_PROV_INFO_PROP_ID, 2) that BLLGerenciarCertificado writes and reads back.
 * It keeps the property in memory for the life of the process. The "certificate context" that .NET
 * hands in off Windows is OpenSSL's X509 pointer, so a certificate is known by its DER encoding
 * (i2d_X509 of the libcrypto that .NET has loaded), whatever handle it is read through later.
 * Built by stubs/crypt32/crypt32.targets as libcrypt32.dll.so beside the tests and the example.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint16_t *ContainerName;
    uint16_t *ProvName;
    uint32_t ProvType;
    uint32_t Flags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t KeySpec;
} CRYPT_KEY_PROV_INFO;

typedef struct Entry {
    unsigned char *der;
    int der_len;
    CRYPT_KEY_PROV_INFO *info; /* the structure followed by its strings, in one block */
    uint32_t size;
    struct Entry *next;
} Entry;

static Entry *entries;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int der_of(void *cert, unsigned char **der)
{
    static int (*i2d)(void *, unsigned char **);
    if (!i2d) {
        void *crypto = dlopen("libcrypto.so.3", RTLD_NOW);
        if (!crypto) crypto = dlopen("libcrypto.so", RTLD_NOW);
        if (crypto) i2d = (int (*)(void *, unsigned char **))dlsym(crypto, "i2d_X509");
    }
    if (!i2d || !cert) return -1;
    int len = i2d(cert, NULL);
    if (len <= 0) return -1;
    unsigned char *p = *der = malloc(len);
    return i2d(cert, &p);
}

static Entry *find(unsigned char *der, int len)
{
    for (Entry *e = entries; e; e = e->next)
        if (e->der_len == len && memcmp(e->der, der, len) == 0) return e;
    return NULL;
}

static size_t wbytes(const uint16_t *s)
{
    size_t n = 0;
    if (!s) return 0;
    while (s[n]) n++;
    return (n + 1) * sizeof(uint16_t);
}

/* Points the copy's strings at the text that follows the structure in its block. */
static void place_strings(CRYPT_KEY_PROV_INFO *copy, size_t container)
{
    unsigned char *text = (unsigned char *)(copy + 1);
    if (copy->ContainerName) copy->ContainerName = (uint16_t *)text;
    if (copy->ProvName) copy->ProvName = (uint16_t *)(text + container);
}

int CertSetCertificateContextProperty(void *cert, uint32_t prop, uint32_t flags, const void *data)
{
    (void)flags;
    const CRYPT_KEY_PROV_INFO *info = data;
    unsigned char *der;
    int len;
    if (prop != 2 || !info || (len = der_of(cert, &der)) <= 0) return 0;
    size_t container = wbytes(info->ContainerName), name = wbytes(info->ProvName);
    uint32_t size = (uint32_t)(sizeof *info + container + name);
    CRYPT_KEY_PROV_INFO *copy = malloc(size);
    *copy = *info;
    memcpy(copy + 1, info->ContainerName, container);
    memcpy((unsigned char *)(copy + 1) + container, info->ProvName, name);
    place_strings(copy, container);
    pthread_mutex_lock(&lock);
    Entry *e = find(der, len);
    if (e) {
        free(der);
        free(e->info);
    } else {
        e = calloc(1, sizeof *e);
        e->der = der;
        e->der_len = len;
        e->next = entries;
        entries = e;
    }
    e->info = copy;
    e->size = size;
    pthread_mutex_unlock(&lock);
    return 1;
}

int CertGetCertificateContextProperty(void *cert, uint32_t prop, void *data, uint32_t *size)
{
    unsigned char *der;
    int len, found = 0;
    if (prop != 2 || !size || (len = der_of(cert, &der)) <= 0) return 0;
    pthread_mutex_lock(&lock);
    Entry *e = find(der, len);
    free(der);
    if (e) {
        if (!data) {
            *size = e->size;
            found = 1;
        } else if (*size >= e->size) {
            memcpy(data, e->info, e->size);
            place_strings(data, wbytes(e->info->ContainerName));
            *size = e->size;
            found = 1;
        } else {
            *size = e->size;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}
