/*
 * Stand-in for En_BlobConvertUtility.dll, the native Windows library that builds C.P.M. (MCP) requests
 * (used by 016 MCPUtilityHelper.GenUnRegisterCommand through P/Invoke, mapped here by Mono's <dllmap>).
 * It writes the wire format of the project's managed MCP library (015, see README "MCP wire format"):
 *   header  "Action=<n>&SLF_ProductGUID=<guid>&MsgVer=3.5\r\n" (as MCPRequest writes it)
 *   content one message framed as MessageSink frames it: int32 big-endian length, then the message in
 *           network order; a WString element is id, type 2, length (chars + 1) * 2 (all int32 big-endian),
 *           UTF-16BE text, two zero bytes.
 * Only the WString format (2) is pushed by its caller; other formats are not written.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    unsigned char *data;
    size_t len, cap;
} blob;

static void put(blob *b, const void *p, size_t n)
{
    if (b->len + n > b->cap) {
        b->cap = (b->len + n) * 2 + 64;
        b->data = realloc(b->data, b->cap);
    }
    memcpy(b->data + b->len, p, n);
    b->len += n;
}

static void put_be32(blob *b, uint32_t v)
{
    unsigned char x[4] = { v >> 24, v >> 16, v >> 8, v };
    put(b, x, 4);
}

int En_Msg_Prepare_Log_Header(const char *entityGuid, int action, void **content, uint32_t *size)
{
    int n = snprintf(NULL, 0, "Action=%d&SLF_ProductGUID=%s&MsgVer=3.5\r\n", action, entityGuid);
    char *text = malloc(n + 1);
    snprintf(text, n + 1, "Action=%d&SLF_ProductGUID=%s&MsgVer=3.5\r\n", action, entityGuid);
    *content = text;
    *size = (uint32_t)n;
    return 0;
}

int En_Msg_CreateHandle(void **handle)
{
    *handle = calloc(1, sizeof(blob));
    return *handle ? 0 : -1;
}

/* Decodes one UTF-8 character; gives the code point and moves *s past it. */
static uint32_t next_utf8(const unsigned char **s)
{
    const unsigned char *p = *s;
    uint32_t c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
    *s = p;
    return c;
}

void Push_BLOB_by_Format(void *handle, int format, int fieldId, const char *value)
{
    blob *b = handle, text = { 0 };
    const unsigned char *s = (const unsigned char *)value;
    if (format != 2) return;
    while (*s) {
        uint32_t c = next_utf8(&s);
        unsigned char u[4];
        if (c >= 0x10000) {
            c -= 0x10000;
            u[0] = 0xD8 | (c >> 18); u[1] = c >> 10; u[2] = 0xDC | ((c >> 8) & 3); u[3] = c;
            put(&text, u, 4);
        } else {
            u[0] = c >> 8; u[1] = c;
            put(&text, u, 2);
        }
    }
    put_be32(b, (uint32_t)fieldId);
    put_be32(b, 2);
    put_be32(b, (uint32_t)(text.len + 2));
    if (text.len) put(b, text.data, text.len);
    put(b, "\0\0", 2);
    free(text.data);
}

int En_Msg_GetContent(void *handle, void **content, uint32_t *size)
{
    blob *b = handle;
    unsigned char *out = malloc(b->len + 4);
    out[0] = b->len >> 24; out[1] = b->len >> 16; out[2] = b->len >> 8; out[3] = b->len;
    if (b->len) memcpy(out + 4, b->data, b->len);
    *content = out;
    *size = (uint32_t)(b->len + 4);
    return 0;
}

int En_Msg_CloseHandle(void *handle)
{
    blob *b = handle;
    free(b->data);
    free(b);
    return 0;
}

void En_Msg_FreeContent(void *content)
{
    free(content);
}
