/*
 * Stand-in for Windows under Mono: the Windows functions that the updater imports through
 * DllImport (ntdll, user32, kernel32, d3d11, advapi32), each doing here what its callers need of
 * the host. Built into a shared library that a Mono dllmap config maps the DLL names to; see the
 * run script beside this file. Mono reports errno as the last Win32 error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t size, major, minor, build, platform; uint16_t servicePack[128]; } OsVersion;
typedef struct
{
    uint32_t attributes, creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh;
    uint32_t volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} FileInformation;

/* Windows 10 22H2, build 19045. */
int RtlGetVersion(OsVersion *version)
{
    version->major = 10; version->minor = 0; version->build = 19045; version->platform = 2;
    memset(version->servicePack, 0, sizeof version->servicePack);
    return 0;
}

int SetProcessDPIAware(void) { return 1; }

/* The main window of another copy is never found under Mono, so these only answer success. */
int ShowWindowAsync(void *window, int command) { (void)window; (void)command; return 1; }
int SetForegroundWindow(void *window) { (void)window; return 1; }

/*
 * A full path loads when the file exists, else fails with 126 (ERROR_MOD_NOT_FOUND). A bare name
 * searched in System32 alone (0x800) stands for one of Windows' own components and loads.
 */
void *LoadLibraryExW(const uint16_t *file, void *reserved, uint32_t flags)
{
    (void)reserved;
    size_t length = 0;
    while (file[length]) length++;
    char *path = malloc(length * 3 + 1), *out = path;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = file[i];
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    int loads = path[0] == '/' ? access(path, R_OK) == 0 : (flags & 0x800) != 0;
    free(path);
    if (!loads) { errno = 126; return NULL; }
    return (void *)1;
}

int FreeLibrary(void *module) { (void)module; return 1; }

/* The graphics device: success at the first feature level asked, with no device objects. */
int D3D11CreateDevice(void *adapter, int driver, void *software, uint32_t flags, const uint32_t *levels, uint32_t count,
    uint32_t sdk, void **device, uint32_t *level, void **context)
{
    (void)adapter; (void)driver; (void)software; (void)flags; (void)sdk;
    if (device) *device = NULL;
    if (context) *context = NULL;
    if (level) *level = count > 0 ? levels[0] : 0xB000;
    return 0;
}

/* Under Mono a file handle is the file descriptor. */
int GetFileInformationByHandle(intptr_t handle, FileInformation *info)
{
    struct stat s;
    if (fstat((int)handle, &s) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(s.st_mode) ? 0x10 : 0x80;
    info->volume = (uint32_t)s.st_dev;
    info->sizeHigh = (uint32_t)((uint64_t)s.st_size >> 32); info->sizeLow = (uint32_t)s.st_size;
    info->links = (uint32_t)s.st_nlink;
    info->indexHigh = (uint32_t)((uint64_t)s.st_ino >> 32); info->indexLow = (uint32_t)s.st_ino;
    return 1;
}

/*
 * Mono cannot read a user from a token (WindowsIdentity.User throws), so the token is refused
 * with 120 (ERROR_CALL_NOT_IMPLEMENTED) and the caller sees a plain "not the same user".
 */
int OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)process; (void)access;
    *token = NULL;
    errno = 120;
    return 0;
}
