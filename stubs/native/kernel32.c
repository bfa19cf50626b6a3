/*
 * Stand-in for the two INI-file calls of Windows' kernel32 that 019 PHPHelper (IniFile) makes through
 * P/Invoke, mapped by Mono's <dllmap>: WritePrivateProfileString and GetPrivateProfileString.
 * Sections and keys compare case-insensitively; a written key replaces the value in place, or is added at
 * the end of its section, or in a new section at the end of the file. The file's line ending is kept.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *data;
    if (!f) { *len = 0; return calloc(1, 1); }
    fseek(f, 0, SEEK_END);
    *len = (size_t)ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(*len + 1);
    *len = fread(data, 1, *len, f);
    data[*len] = 0;
    fclose(f);
    return data;
}

/* Trims the span [*s, *e) of blanks. */
static void trim(const char **s, const char **e)
{
    while (*s < *e && (**s == ' ' || **s == '\t')) (*s)++;
    while (*e > *s && ((*e)[-1] == ' ' || (*e)[-1] == '\t' || (*e)[-1] == '\r')) (*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/* Finds the key's line in the section: gives the value span and the line span; 0 when absent.
 * *section_end is the end of the section's last line (or 0 when the section is absent). */
static int find(const char *data, const char *section, const char *key,
                const char **vs, const char **ve, const char **ls, const char **le, const char **section_end)
{
    const char *p = data;
    int in = 0;
    *section_end = 0;
    while (*p) {
        const char *line = p, *end = strchr(p, '\n'), *s = p, *e;
        if (!end) end = p + strlen(p);
        e = end;
        p = *end ? end + 1 : end;
        trim(&s, &e);
        if (s < e && *s == '[') {
            const char *ns = s + 1, *ne = e;
            if (ne > ns && ne[-1] == ']') ne--;
            trim(&ns, &ne);
            in = same(ns, ne, section);
            if (in) *section_end = p;
            continue;
        }
        if (!in) continue;
        if (s < e && *s != ';') *section_end = p;
        {
            const char *eq = memchr(s, '=', (size_t)(e - s));
            const char *ks = s, *ke;
            if (!eq) continue;
            ke = eq;
            trim(&ks, &ke);
            if (key && same(ks, ke, key)) {
                *vs = eq + 1; *ve = e;
                trim(vs, ve);
                *ls = line; *le = p;
                return 1;
            }
        }
    }
    return 0;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    size_t len;
    char *data = read_file(path, &len);
    const char *nl = strstr(data, "\r\n") ? "\r\n" : "\n";
    const char *vs, *ve, *ls, *le, *send;
    FILE *f;
    if (!section || !key) { free(data); return 0; }
    f = fopen(path, "wb");
    if (!f) { free(data); return 0; }
    if (find(data, section, key, &vs, &ve, &ls, &le, &send)) {
        fwrite(data, 1, (size_t)(ls - data), f);
        if (value) fprintf(f, "%s=%s%s", key, value, nl);
        fputs(le, f);
    } else if (!value) {
        fputs(data, f);
    } else if (send) {
        fwrite(data, 1, (size_t)(send - data), f);
        if (send > data && send[-1] != '\n') fputs(nl, f);
        fprintf(f, "%s=%s%s", key, value, nl);
        fputs(send, f);
    } else {
        fputs(data, f);
        if (len && data[len - 1] != '\n') fputs(nl, f);
        fprintf(f, "[%s]%s%s=%s%s", section, nl, key, value, nl);
    }
    fclose(f);
    free(data);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
    size_t len, n;
    char *data = read_file(path, &len);
    const char *vs, *ve, *ls, *le, *send;
    if (size <= 0) { free(data); return 0; }
    if (section && key && find(data, section, key, &vs, &ve, &ls, &le, &send)) {
        n = (size_t)(ve - vs);
        if (n > (size_t)size - 1) n = (size_t)size - 1;
        memcpy(buf, vs, n);
    } else {
        n = def ? strlen(def) : 0;
        if (n > (size_t)size - 1) n = (size_t)size - 1;
        if (n) memcpy(buf, def, n);
    }
    buf[n] = 0;
    free(data);
    return (int)n;
}
