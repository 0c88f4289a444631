/*
 * Stand-in for the Windows data-protection calls (DPAPI) that src/Dpapi.cs makes:
 * CryptProtectData / CryptUnprotectData (crypt32.dll) and LocalFree (kernel32.dll).
 * Mono loads this library in their place through the dllmap in VelreRel.dll.config.
 *
 * Build:  gcc -shared -fPIC -O2 -o libvelrerel_dpapi.so dpapi.c   (Dpapi.targets runs it)
 *
 * What it does: a blob is bound to this user (uid, or "any user" with
 * CRYPTPROTECT_LOCAL_MACHINE) and to the entropy given. Unprotect refuses (returns FALSE)
 * a blob made by another user, with other entropy, or changed in any byte. The data is
 * XOR-ed with a SHA-256 keystream derived from uid + entropy + a random salt, so the file
 * does not show it in plain text; unlike Windows, no secret of the user goes into the key,
 * so this keeps the data from casual reading, not from another account on this machine.
 *
 * Blob layout (little-endian):
 *   "VRDPAPI1" | u32 uid | u32 scope (0 user, 1 machine) | 16 salt | 32 sha256(entropy)
 *   | u32 descBytes | description (UTF-16, stored in clear, as Windows does)
 *   | u32 dataLen | data ^ keystream | 32 tag = sha256(key | everything before the tag | data)
 * Output buffers (pDataOut->pbData, *ppszDataDescr) come from malloc; LocalFree frees them.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;                 /* Win32 BOOL: 4 bytes, as the C# bool return is marshalled */
typedef struct {                  /* DATA_BLOB, as Dpapi.cs's Blob { int Size; IntPtr Data; } */
    uint32_t cbData;
    unsigned char *pbData;
} DATA_BLOB;

#define CRYPTPROTECT_UI_FORBIDDEN 0x1
#define CRYPTPROTECT_LOCAL_MACHINE 0x4

/* ---- SHA-256 (FIPS 180-4) ---- */
typedef struct { uint32_t h[8]; uint64_t len; unsigned char buf[64]; size_t n; } sha256;

static const uint32_t K[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
    0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
    0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
    0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
    0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
    0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha_block(sha256 *s, const unsigned char *p)
{
    uint32_t w[64], a, b, c, d, e, f, g, h, t1, t2;
    int i;
    for (i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (i = 16; i < 64; i++)
        w[i] = (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10)) + w[i - 7]
             + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 16];
    a = s->h[0]; b = s->h[1]; c = s->h[2]; d = s->h[3]; e = s->h[4]; f = s->h[5]; g = s->h[6]; h = s->h[7];
    for (i = 0; i < 64; i++) {
        t1 = h + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    s->h[0] += a; s->h[1] += b; s->h[2] += c; s->h[3] += d; s->h[4] += e; s->h[5] += f; s->h[6] += g; s->h[7] += h;
}

static void sha_init(sha256 *s)
{
    static const uint32_t iv[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    memcpy(s->h, iv, sizeof iv);
    s->len = 0;
    s->n = 0;
}

static void sha_add(sha256 *s, const void *data, size_t len)
{
    const unsigned char *p = (const unsigned char *)data;
    s->len += len;
    while (len > 0) {
        size_t k = 64 - s->n < len ? 64 - s->n : len;
        memcpy(s->buf + s->n, p, k);
        s->n += k; p += k; len -= k;
        if (s->n == 64) { sha_block(s, s->buf); s->n = 0; }
    }
}

static void sha_end(sha256 *s, unsigned char out[32])
{
    uint64_t bits = s->len * 8;
    unsigned char pad = 0x80, zero = 0, l[8];
    int i;
    sha_add(s, &pad, 1);
    while (s->n != 56) sha_add(s, &zero, 1);
    for (i = 0; i < 8; i++) l[i] = (unsigned char)(bits >> (56 - 8 * i));
    sha_add(s, l, 8);
    for (i = 0; i < 8; i++) {
        out[4 * i] = (unsigned char)(s->h[i] >> 24); out[4 * i + 1] = (unsigned char)(s->h[i] >> 16);
        out[4 * i + 2] = (unsigned char)(s->h[i] >> 8); out[4 * i + 3] = (unsigned char)s->h[i];
    }
}

/* ---- blob helpers ---- */
static const char Magic[8] = {'V', 'R', 'D', 'P', 'A', 'P', 'I', '1'};
enum { SaltLen = 16, HashLen = 32, HeadLen = 8 + 4 + 4 + SaltLen + HashLen };

static void put32(unsigned char *p, uint32_t v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); p[2] = (unsigned char)(v >> 16); p[3] = (unsigned char)(v >> 24); }
static uint32_t get32(const unsigned char *p) { return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24; }

static BOOL fail(int err) { errno = err; return 0; }

static void entropy_hash(const DATA_BLOB *entropy, unsigned char out[32])
{
    sha256 s;
    sha_init(&s);
    sha_add(&s, "VelreRel-dpapi-entropy", 22);
    if (entropy != NULL && entropy->pbData != NULL) sha_add(&s, entropy->pbData, entropy->cbData);
    sha_end(&s, out);
}

/* key = sha256(label | uid | scope | salt | entropy hash) */
static void derive_key(uint32_t uid, uint32_t scope, const unsigned char *salt, const unsigned char *ent, unsigned char key[32])
{
    sha256 s;
    unsigned char b[8];
    put32(b, uid); put32(b + 4, scope);
    sha_init(&s);
    sha_add(&s, "VelreRel-dpapi-key", 18);
    sha_add(&s, b, 8);
    sha_add(&s, salt, SaltLen);
    sha_add(&s, ent, HashLen);
    sha_end(&s, key);
}

/* data ^= sha256(key | counter) blocks */
static void xor_stream(const unsigned char key[32], unsigned char *data, uint32_t len)
{
    unsigned char block[32], c[4];
    uint32_t i, ctr = 0;
    for (i = 0; i < len; i++) {
        if (i % 32 == 0) {
            sha256 s;
            put32(c, ctr++);
            sha_init(&s);
            sha_add(&s, key, 32);
            sha_add(&s, c, 4);
            sha_end(&s, block);
        }
        data[i] ^= block[i % 32];
    }
}

static void make_tag(const unsigned char key[32], const unsigned char *blob, size_t before, const unsigned char *plain, uint32_t len, unsigned char tag[32])
{
    sha256 s;
    sha_init(&s);
    sha_add(&s, "VelreRel-dpapi-tag", 18);
    sha_add(&s, key, 32);
    sha_add(&s, blob, before);
    if (len > 0) sha_add(&s, plain, len);
    sha_end(&s, tag);
}

static void random_salt(unsigned char *salt)
{
    static uint32_t counter;
    size_t got = 0;
    int fd = open("/dev/urandom", O_RDONLY);
    if (fd >= 0) {
        while (got < SaltLen) {
            ssize_t r = read(fd, salt + got, SaltLen - got);
            if (r <= 0) break;
            got += (size_t)r;
        }
        close(fd);
    }
    if (got < SaltLen) {            /* no /dev/urandom: time, pid and a counter still differ per call */
        sha256 s;
        unsigned char h[32];
        struct timespec ts;
        pid_t pid = getpid();
        clock_gettime(CLOCK_REALTIME, &ts);
        counter++;
        sha_init(&s);
        sha_add(&s, &ts, sizeof ts); sha_add(&s, &pid, sizeof pid); sha_add(&s, &counter, sizeof counter);
        sha_end(&s, h);
        memcpy(salt, h, SaltLen);
    }
}

static size_t wlen16(const uint16_t *w)
{
    size_t n = 0;
    if (w != NULL) while (w[n] != 0) n++;
    return n;
}

/* BOOL CryptProtectData(DATA_BLOB *pDataIn, LPCWSTR szDataDescr, DATA_BLOB *pOptionalEntropy,
 *                       PVOID pvReserved, CRYPTPROTECT_PROMPTSTRUCT *pPromptStruct,
 *                       DWORD dwFlags, DATA_BLOB *pDataOut)
 * szDataDescr is UTF-16 (CharSet.Unicode). No prompt is ever shown, whatever the flags. */
BOOL CryptProtectData(DATA_BLOB *pDataIn, const uint16_t *szDataDescr, DATA_BLOB *pOptionalEntropy,
                      void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    unsigned char key[32], *out, *p;
    uint32_t uid, scope, descBytes;
    size_t total;
    (void)pvReserved; (void)pPromptStruct;
    if (pDataIn == NULL || pDataOut == NULL || (pDataIn->pbData == NULL && pDataIn->cbData != 0))
        return fail(EINVAL);
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    descBytes = (uint32_t)(wlen16(szDataDescr) * 2);
    total = (size_t)HeadLen + 4 + descBytes + 4 + pDataIn->cbData + HashLen;
    if (total > 0xFFFFFFFFu) return fail(EINVAL);
    out = (unsigned char *)malloc(total);
    if (out == NULL) return fail(ENOMEM);

    scope = (dwFlags & CRYPTPROTECT_LOCAL_MACHINE) ? 1u : 0u;
    uid = scope ? 0xFFFFFFFFu : (uint32_t)getuid();
    p = out;
    memcpy(p, Magic, 8); p += 8;
    put32(p, uid); p += 4;
    put32(p, scope); p += 4;
    random_salt(p); p += SaltLen;
    entropy_hash(pOptionalEntropy, p); p += HashLen;
    derive_key(uid, scope, out + 16, out + 16 + SaltLen, key);
    put32(p, descBytes); p += 4;
    if (descBytes) { memcpy(p, szDataDescr, descBytes); p += descBytes; }
    put32(p, pDataIn->cbData); p += 4;
    if (pDataIn->cbData) memcpy(p, pDataIn->pbData, pDataIn->cbData);
    make_tag(key, out, (size_t)(p - out), p, pDataIn->cbData, p + pDataIn->cbData);
    xor_stream(key, p, pDataIn->cbData);

    pDataOut->cbData = (uint32_t)total;
    pDataOut->pbData = out;
    return 1;
}

/* BOOL CryptUnprotectData(DATA_BLOB *pDataIn, LPWSTR *ppszDataDescr, DATA_BLOB *pOptionalEntropy,
 *                         PVOID pvReserved, CRYPTPROTECT_PROMPTSTRUCT *pPromptStruct,
 *                         DWORD dwFlags, DATA_BLOB *pDataOut)
 * FALSE (errno EACCES) for another user's blob, other entropy, or a changed blob;
 * FALSE (errno EINVAL) for something that is not a blob of this stand-in. */
BOOL CryptUnprotectData(DATA_BLOB *pDataIn, uint16_t **ppszDataDescr, DATA_BLOB *pOptionalEntropy,
                        void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    const unsigned char *in, *p, *end;
    unsigned char key[32], ent[32], tag[32], *plain;
    uint32_t uid, scope, descBytes, len;
    uint16_t *desc = NULL;
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (ppszDataDescr != NULL) *ppszDataDescr = NULL;
    if (pDataIn == NULL || pDataOut == NULL || pDataIn->pbData == NULL) return fail(EINVAL);
    pDataOut->cbData = 0;
    pDataOut->pbData = NULL;
    in = pDataIn->pbData;
    end = in + pDataIn->cbData;
    if (pDataIn->cbData < (uint32_t)HeadLen + 4 + 4 + HashLen || memcmp(in, Magic, 8) != 0) return fail(EINVAL);
    uid = get32(in + 8);
    scope = get32(in + 12);
    if (scope > 1) return fail(EINVAL);
    p = in + HeadLen;
    descBytes = get32(p); p += 4;
    if (descBytes > (size_t)(end - p) - 4 - HashLen) return fail(EINVAL);
    p += descBytes;
    len = get32(p); p += 4;
    if ((size_t)(end - p) != (size_t)len + HashLen) return fail(EINVAL);

    if (scope == 0 && uid != (uint32_t)getuid()) return fail(EACCES);          /* another user */
    entropy_hash(pOptionalEntropy, ent);
    if (memcmp(ent, in + 16 + SaltLen, HashLen) != 0) return fail(EACCES);      /* other entropy */

    derive_key(uid, scope, in + 16, in + 16 + SaltLen, key);
    plain = (unsigned char *)malloc(len ? len : 1);
    if (plain == NULL) return fail(ENOMEM);
    if (len) memcpy(plain, p, len);
    xor_stream(key, plain, len);
    make_tag(key, in, (size_t)(p - in), plain, len, tag);
    if (memcmp(tag, p + len, HashLen) != 0) {                                    /* changed blob */
        memset(plain, 0, len);
        free(plain);
        return fail(EACCES);
    }
    if (ppszDataDescr != NULL) {
        desc = (uint16_t *)malloc(descBytes + 2);
        if (desc == NULL) { memset(plain, 0, len); free(plain); return fail(ENOMEM); }
        memcpy(desc, in + HeadLen + 4, descBytes);
        desc[descBytes / 2] = 0;
        *ppszDataDescr = desc;
    }
    pDataOut->cbData = len;
    pDataOut->pbData = plain;
    return 1;
}

/* HLOCAL LocalFree(HLOCAL hMem): frees what the two calls above allocated; NULL on success. */
void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
