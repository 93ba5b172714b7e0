/*
 * Stand-in for kernel32.dll (Windows supplies it; Mono maps none of these calls).
 * The five functions VanzariPrint calls, on Linux file descriptors: a handle is
 * 4 * (fd + 1), a multiple of 4 and never 0, as Windows handles are.
 * Built by stubs/setup.sh and mapped for the assembly VanzariPrint only.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

static int fd_of(intptr_t h) { return h >= 4 && h % 4 == 0 ? (int)(h / 4 - 1) : -1; }

intptr_t GetStdHandle(int n)
{
    int fd = n == -10 ? 0 : n == -11 ? 1 : n == -12 ? 2 : -1;
    return fd >= 0 && fcntl(fd, F_GETFD) != -1 ? 4 * (intptr_t)(fd + 1) : -1;
}

/* The process already writes to the descriptors it inherited: there is no console to join. */
int AttachConsole(int pid) { (void)pid; return 0; }

/* HANDLE_FLAG_INHERIT (1) is a descriptor without FD_CLOEXEC. */
int GetHandleInformation(intptr_t h, int *flags)
{
    int fd = fd_of(h), f = fd >= 0 ? fcntl(fd, F_GETFD) : -1;
    if (f == -1) return 0;
    *flags = (f & FD_CLOEXEC) ? 0 : 1;
    return 1;
}

int SetHandleInformation(intptr_t h, int mask, int flags)
{
    int fd = fd_of(h), f = fd >= 0 ? fcntl(fd, F_GETFD) : -1;
    if (f == -1) return 0;
    if (mask & 1) f = (flags & 1) ? (f & ~FD_CLOEXEC) : (f | FD_CLOEXEC);
    return fcntl(fd, F_SETFD, f) != -1;
}

/* The path arrives as UTF-16 (CharSet.Unicode); it is unlinked as UTF-8. */
int DeleteFileW(const uint16_t *path)
{
    size_t n = 0, o = 0;
    while (path[n]) n++;
    char *p = malloc(4 * n + 1);
    if (!p) return 0;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) p[o++] = (char)c;
        else if (c < 0x800) { p[o++] = 0xC0 | (c >> 6); p[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { p[o++] = 0xE0 | (c >> 12); p[o++] = 0x80 | ((c >> 6) & 0x3F); p[o++] = 0x80 | (c & 0x3F); }
        else { p[o++] = 0xF0 | (c >> 18); p[o++] = 0x80 | ((c >> 12) & 0x3F); p[o++] = 0x80 | ((c >> 6) & 0x3F); p[o++] = 0x80 | (c & 0x3F); }
    }
    p[o] = 0;
    int ok = unlink(p) == 0;
    free(p);
    return ok;
}
