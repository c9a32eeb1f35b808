/*
 * Stand-in for Windows' profile functions of kernel32.dll (the ini file API), for running the
 * program under Mono on Linux. Mono resolves "kernel32.dll" inside its own process, so this file is
 * built into libkernel32.so and loaded with LD_PRELOAD. It exports only the entry points that
 * src/Common/Win32API.cs resolves to; strings arrive and leave as UTF-8.
 *
 * Rules as on Windows: [section] and key=value lines, names matched regardless of case, blanks
 * around names and values ignored, the file named by the last argument.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct
{
    const char *s;
    size_t n;
} span;

typedef struct
{
    int section;       /* the section exists */
    int has_key;       /* the key exists in it */
    size_t key_start;  /* the key's line, line break included */
    size_t key_end;
    span value;
    size_t insert_at;  /* after the last non-blank line of the first such section */
} found;

static span trim(const char *s, size_t n)
{
    while (n > 0 && isspace((unsigned char)*s))
    {
        s++;
        n--;
    }
    while (n > 0 && isspace((unsigned char)s[n - 1]))
    {
        n--;
    }
    return (span){ s, n };
}

static int same(span a, const char *b)
{
    return b != NULL && a.n == strlen(b) && strncasecmp(a.s, b, a.n) == 0;
}

/* The whole file, NUL-ended; an empty text when it can't be read. */
static char *read_all(const char *file, size_t *len)
{
    char *text = NULL;
    long size = 0;
    FILE *f = file != NULL ? fopen(file, "rb") : NULL;
    if (f != NULL && fseek(f, 0, SEEK_END) == 0 && (size = ftell(f)) > 0)
    {
        rewind(f);
        text = malloc(size + 1);
        size = (long)fread(text, 1, size, f);
    }
    if (f != NULL)
    {
        fclose(f);
    }
    if (text == NULL)
    {
        text = malloc(1);
        size = 0;
    }
    text[size] = '\0';
    *len = (size_t)size;
    return text;
}

/* The next line from *pos, trimmed, with the offset where it starts; 0 at the end. */
static int next_line(const char *t, size_t len, size_t *pos, span *line, size_t *start)
{
    size_t e = *pos;
    if (*pos >= len)
    {
        return 0;
    }
    while (e < len && t[e] != '\n')
    {
        e++;
    }
    *start = *pos;
    *line = trim(t + *pos, e - *pos);
    *pos = e < len ? e + 1 : e;
    return 1;
}

/* For a section header line, whether it names app; -1 for any other line. */
static int header(span line, const char *app)
{
    const char *close;
    if (line.n == 0 || line.s[0] != '[')
    {
        return -1;
    }
    close = memchr(line.s, ']', line.n);
    return same(trim(line.s + 1, (close != NULL ? close : line.s + line.n) - line.s - 1), app);
}

/* The key name of a key=value line, or an empty span. */
static span key_of(span line, span *value)
{
    const char *eq = memchr(line.s, '=', line.n);
    if (eq == NULL)
    {
        return (span){ line.s, 0 };
    }
    *value = trim(eq + 1, line.s + line.n - eq - 1);
    return trim(line.s, eq - line.s);
}

static void lookup(const char *t, size_t len, const char *app, const char *key, found *f)
{
    size_t pos = 0, start;
    span line, name, value;
    int in = 0, h;
    memset(f, 0, sizeof *f);
    while (next_line(t, len, &pos, &line, &start))
    {
        if ((h = header(line, app)) >= 0)
        {
            in = h ? (f->section ? 2 : 1) : 0;
            if (in == 1)
            {
                f->section = 1;
                f->insert_at = pos;
            }
            continue;
        }
        if (in == 0 || line.n == 0)
        {
            continue;
        }
        if (in == 1)
        {
            f->insert_at = pos;
        }
        name = key_of(line, &value);
        if (!f->has_key && name.n > 0 && same(name, key))
        {
            f->has_key = 1;
            f->key_start = start;
            f->key_end = pos;
            f->value = value;
        }
    }
}

static unsigned copy_out(span s, char *buf, unsigned size)
{
    size_t n = s.n < size - 1 ? s.n : size - 1;
    memcpy(buf, s.s, n);
    buf[n] = '\0';
    return (unsigned)n;
}

/* The key names of the section, each ended by a NUL and the list by a second NUL. */
static unsigned key_names(const char *t, size_t len, const char *app, char *buf, unsigned size)
{
    size_t pos = 0, start, used = 0;
    span line, name, value;
    int in = 0, h;
    while (next_line(t, len, &pos, &line, &start))
    {
        if ((h = header(line, app)) >= 0)
        {
            in = h;
            continue;
        }
        name = key_of(line, &value);
        if (!in || name.n == 0)
        {
            continue;
        }
        if (size < 2 || used + name.n + 2 > size)
        {
            /* Cut short as on Windows: the list ends at size - 2. */
            if (size >= 2)
            {
                memcpy(buf + used, name.s, used < size - 2 ? size - 2 - used : 0);
                buf[size - 2] = '\0';
                buf[size - 1] = '\0';
            }
            return size >= 2 ? size - 2 : 0;
        }
        memcpy(buf + used, name.s, name.n);
        used += name.n;
        buf[used++] = '\0';
    }
    buf[used] = '\0';
    if (used == 0 && size > 1)
    {
        buf[1] = '\0';
    }
    return (unsigned)used;
}

unsigned GetPrivateProfileStringA(const char *app, const char *key, const char *def, char *buf,
                                  unsigned size, const char *file)
{
    size_t len;
    unsigned ret;
    char *t;
    found f;
    if (buf == NULL || size == 0)
    {
        return 0;
    }
    t = read_all(file, &len);
    if (key == NULL)
    {
        ret = key_names(t, len, app, buf, size);
    }
    else
    {
        lookup(t, len, app, key, &f);
        ret = copy_out(f.has_key ? f.value : trim(def ? def : "", def ? strlen(def) : 0), buf, size);
    }
    free(t);
    return ret;
}

unsigned GetPrivateProfileIntA(const char *app, const char *key, int def, const char *file)
{
    size_t len;
    char *t = read_all(file, &len), *end;
    char value[64];
    long n = def;
    int hex;
    found f;
    lookup(t, len, app, key, &f);
    if (f.has_key)
    {
        copy_out(f.value, value, sizeof value);
        hex = value[0] == '0' && (value[1] == 'x' || value[1] == 'X');
        n = strtol(value + (hex ? 2 : 0), &end, hex ? 16 : 10);
        if (end == value + (hex ? 2 : 0))
        {
            n = def;
        }
    }
    free(t);
    return (unsigned)n;
}

int WritePrivateProfileStringA(const char *app, const char *key, const char *value, const char *file)
{
    size_t len, head, tail;
    char *t;
    FILE *out;
    found f;
    int ok;
    if (app == NULL || key == NULL || file == NULL)
    {
        return 0;
    }
    t = read_all(file, &len);
    lookup(t, len, app, key, &f);
    if (value == NULL && !f.has_key)
    {
        free(t);
        return 1;
    }
    head = f.has_key ? f.key_start : (f.section ? f.insert_at : len);
    tail = f.has_key ? f.key_end : head;
    out = fopen(file, "wb");
    if (out == NULL)
    {
        free(t);
        return 0;
    }
    fwrite(t, 1, head, out);
    if (head > 0 && t[head - 1] != '\n')
    {
        fputs("\r\n", out);
    }
    if (!f.section)
    {
        fprintf(out, "[%s]\r\n", app);
    }
    if (value != NULL)
    {
        fprintf(out, "%s=%s\r\n", key, value);
    }
    fwrite(t + tail, 1, len - tail, out);
    ok = fclose(out) == 0;
    free(t);
    return ok;
}
