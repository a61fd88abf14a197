/*
 * Stand-in for the Windows DLLs that the project calls through P/Invoke, for Mono on Linux
 * (README, "Stand-ins"): setupapi's SetupDi* functions answer "no local HID devices", so
 * ConnectedDevices lists only the SocketUSB units; kernel32's MoveFileExW renames a file,
 * copying then deleting it across file systems when MOVEFILE_COPY_ALLOWED is given.
 * Built by stubs/env.sh into stubs/out/libwinstubs.so and mapped by stubs/out/mono.config.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2

void *SetupDiGetClassDevs(void *guid, const void *enumerator, void *parent, uint32_t flags) { return (void *)1; }
void *SetupDiGetClassDevsW(void *guid, const void *enumerator, void *parent, uint32_t flags) { return (void *)1; }
int SetupDiEnumDeviceInterfaces(void *set, void *info, void *guid, uint32_t index, void *data) { return 0; }
int SetupDiGetDeviceInterfaceDetail(void *set, void *data, void *detail, uint32_t size, void *required, void *info) { return 0; }
int SetupDiGetDeviceInterfaceDetailW(void *set, void *data, void *detail, uint32_t size, void *required, void *info) { return 0; }
int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

/* UTF-16 path to UTF-8, with Windows' backslashes as slashes. */
static char *path_from_wide(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

static int copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    char buf[65536];
    size_t n;
    int ok = in && out;
    while (ok && (n = fread(buf, 1, sizeof buf, in)) > 0)
        ok = fwrite(buf, 1, n, out) == n;
    if (out && fclose(out) != 0) ok = 0;
    if (in) fclose(in);
    return ok;
}

int MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    char *from = path_from_wide(existing), *to = path_from_wide(newName);
    int ok = 0;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && access(to, F_OK) == 0)
        errno = EEXIST;
    else if (rename(from, to) == 0)
        ok = 1;
    else if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED) && copy_file(from, to))
        ok = unlink(from) == 0;
    free(from);
    free(to);
    return ok;
}
