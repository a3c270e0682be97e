// Stand-in for Windows' user32 clipboard calls (CF_UNICODETEXT only). The clipboard is the file
// $TMPDIR/drgs-stubs/clipboard (UTF-8 text), shared by the processes of this machine as a system clipboard is.
#define _GNU_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))
enum { CF_UNICODETEXT = 13 };

static int lockfd = -1;
static char file[450];
static void *owned, *handed; // the data set by this process; the copy last handed out

static size_t convert(const char *to, const char *from, char *in, size_t len, char *out, size_t cap)
{
    iconv_t cd = iconv_open(to, from);
    char *o = out;
    size_t left = cap;
    iconv(cd, &in, &len, &o, &left);
    iconv_close(cd);
    return cap - left;
}

// Another process holding the clipboard open makes OpenClipboard fail, as on Windows.
EXPORT int OpenClipboard(void *owner)
{
    if (lockfd < 0)
    {
        const char *t = getenv("TMPDIR");
        char dir[400], lock[460];
        snprintf(dir, sizeof dir, "%s/drgs-stubs", t && *t ? t : "/tmp");
        mkdir(dir, 0777);
        snprintf(file, sizeof file, "%s/clipboard", dir);
        snprintf(lock, sizeof lock, "%s.lock", file);
        lockfd = open(lock, O_RDWR | O_CREAT, 0666);
    }
    return lockfd >= 0 && flock(lockfd, LOCK_EX | LOCK_NB) == 0;
}

EXPORT int CloseClipboard(void) { return flock(lockfd, LOCK_UN) == 0; }

EXPORT int EmptyClipboard(void)
{
    free(owned);
    owned = NULL;
    FILE *f = fopen(file, "w");
    return f && fclose(f) == 0;
}

// Takes ownership of h (UTF-16 text up to its NUL) and writes it to the shared clipboard.
EXPORT void *SetClipboardData(uint32_t format, void *h)
{
    if (format != CF_UNICODETEXT || !h) return NULL;
    size_t len = 0;
    while (((uint16_t *)h)[len]) len++;
    char *out = malloc(len * 4 + 1);
    size_t n = convert("UTF-8", "UTF-16LE", h, len * 2, out, len * 4);
    FILE *f = fopen(file, "w");
    if (f) { fwrite(out, 1, n, f); fclose(f); }
    free(out);
    if (!f) return NULL;
    free(owned);
    owned = h;
    return h;
}

// The clipboard's text as a NUL-terminated UTF-16 block, valid until the next call; NULL when empty.
EXPORT void *GetClipboardData(uint32_t format)
{
    if (format != CF_UNICODETEXT) return NULL;
    FILE *f = fopen(file, "r");
    if (!f) return NULL;
    char in[65536];
    size_t len = fread(in, 1, sizeof in, f);
    fclose(f);
    if (len == 0) return NULL;
    free(handed);
    handed = calloc(len + 1, 4);
    convert("UTF-16LE", "UTF-8", in, len, handed, len * 4);
    return handed;
}
