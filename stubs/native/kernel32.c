// Stand-in for Windows' kernel32: GetModuleHandleW and the Global* memory calls the clipboard code uses.
// A global memory handle is the block's own address (GlobalLock hands it back as is).
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

static char want[256];
static const char *found;

static int match(struct dl_phdr_info *info, size_t size, void *data)
{
    const char *base = strrchr(info->dlpi_name, '/');
    base = base ? base + 1 : info->dlpi_name;
    if (strcmp(base, want) == 0) { found = info->dlpi_name; return 1; }
    return 0;
}

// The handle of an already mapped module ("x.dll" is mapped here as libx.so), 0 when it is not.
EXPORT void *GetModuleHandleW(const uint16_t *wname)
{
    char n[200];
    int i = 0;
    for (; wname[i] && i < 199; i++) n[i] = (char)wname[i];
    n[i] = 0;
    char *dot = strrchr(n, '.');
    if (dot && strcasecmp(dot, ".dll") == 0) *dot = 0;
    snprintf(want, sizeof want, "lib%s.so", n);
    found = NULL;
    dl_iterate_phdr(match, NULL);
    return found ? dlopen(found, RTLD_LAZY | RTLD_NOLOAD) : NULL;
}

EXPORT void *GlobalAlloc(uint32_t flags, size_t bytes) { return malloc(bytes ? bytes : 1); }
EXPORT void *GlobalLock(void *h) { return h; }
EXPORT int GlobalUnlock(void *h) { return 0; } // 0: no lock left
EXPORT void *GlobalFree(void *h) { free(h); return NULL; }
