/*
 * Stand-in for libMessageDigest.dll, the native digest library that 005's OSCEServerWrapper calls through
 * P/Invoke (GetMD5Hash; mapped by Mono's <dllmap> in AlmeZo.CALLEDOR.dll.config). The MD5 itself is OpenSSL's
 * (libcrypto, linked at build). Writes the digest of the input as 32 lower-case hex digits and a NUL into the
 * caller's buffer; returns 0, or 1 when the buffer holds fewer than 33 characters.
 */
#include <stddef.h>
#include <stdio.h>

unsigned char *MD5(const unsigned char *data, size_t length, unsigned char *digest);

unsigned int GetMD5Hash(const unsigned char *input, unsigned int inputLen, char *hash, int hashLen)
{
    unsigned char digest[16];
    int i;
    if (hashLen < 33) return 1;
    MD5(input, inputLen, digest);
    for (i = 0; i < 16; i++) sprintf(hash + 2 * i, "%02x", digest[i]);
    return 0;
}
