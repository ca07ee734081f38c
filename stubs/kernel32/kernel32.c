/*
 * Stand-in for the three kernel32 functions that Program.Trust calls, which Mono on Linux lacks.
 * Built with gcc as libkernel32.so and bound through a dllmap for kernel32.dll in
 * "Riven Tool.exe.config" beside the launcher; the Windows build needs neither. A handle is a
 * file descriptor, and a stream name such as ".../Riven Tool.exe:Zone.Identifier" becomes a real
 * file of that name.
 */
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define CREATE_ALWAYS 2

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    size_t units = 0;
    while (name[units] != 0) units++;
    char *in = (char *)name, *out = path;
    size_t in_left = units * 2, out_left = sizeof(path) - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1) return INVALID_HANDLE_VALUE;
    size_t converted = iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    if (converted == (size_t)-1 || disposition != CREATE_ALWAYS) return INVALID_HANDLE_VALUE;
    *out = '\0';
    /* "\\?\" only lifts Windows' path length limit. */
    const char *file = strncmp(path, "\\\\?\\", 4) == 0 ? path + 4 : path;
    int fd = open(file, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    return fd < 0 ? INVALID_HANDLE_VALUE : fd;
}

int WriteFile(intptr_t handle, const void *data, uint32_t size, uint32_t *written, void *overlapped)
{
    ssize_t n = write((int)handle, data, size);
    if (n < 0) return 0;
    *written = (uint32_t)n;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
