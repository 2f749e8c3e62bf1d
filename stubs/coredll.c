/* Stand-in for the Windows CE coredll that DalsavanDriverReader calls, built into
 * libcoredll.so beside the library's assembly, where Mono's DllImport("coredll") and
 * ("coredll.dll") find it. The driver's device "RFDn" is the pty named by the environment
 * variable RFDn (for example RFD1=/tmp/reader), where the stand-in reader device answers.
 * CreateFile("RFDn:") opens it raw; ReadFile waits for the bytes asked for, or returns zero
 * bytes after a short wait when nothing comes, as an idle I2C read does; WriteFile writes;
 * CloseHandle closes; FindFirstDevice(by device name "RFDn") finds the device when its pty
 * exists and otherwise fails with last error 0x12 (no more files), kept in errno as well, where
 * Mono saves it for SetLastError; FindClose ends a search that FindFirstDevice opened. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)

struct device_information {
    uint32_t dwSize;
    intptr_t hDevice;
    intptr_t hParentDevice;
    char szLegacyName[6];
    char szDeviceKey[260];
    char szDeviceName[260];
    char szBusName[260];
};

static int last_error, open_searches;

/* The pty of device name "RFDn" or "RFDn:", or NULL. */
static const char *device_path(const char *name)
{
    char variable[16];
    snprintf(variable, sizeof variable, "%.*s", (int)strcspn(name, ":"), name);
    return getenv(variable);
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    const char *path = device_path(name);
    int fd = path ? open(path, O_RDWR | O_NOCTTY) : -1;
    struct termios raw;
    if (fd < 0) {
        last_error = 2;
        return INVALID_HANDLE_VALUE;
    }
    if (tcgetattr(fd, &raw) == 0) {
        cfmakeraw(&raw);
        tcsetattr(fd, TCSANOW, &raw);
    }
    return fd;
}

int ReadFile(intptr_t handle, unsigned char *buffer, int count, int *read_count, int overlapped)
{
    struct pollfd p = { (int)handle, POLLIN, 0 };
    *read_count = 0;
    while (*read_count < count && poll(&p, 1, *read_count == 0 ? 5 : 1000) > 0) {
        ssize_t n = read((int)handle, buffer + *read_count, count - *read_count);
        if (n <= 0)
            return n == 0;
        *read_count += n;
    }
    return 1;
}

int WriteFile(intptr_t handle, const unsigned char *buffer, int count, int *written, int overlapped)
{
    *written = 0;
    while (*written < count) {
        ssize_t n = write((int)handle, buffer + *written, count - *written);
        if (n < 0)
            return 0;
        *written += n;
    }
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

intptr_t FindFirstDevice(int search_type, const uint16_t *search_param, struct device_information *info)
{
    char name[8] = "";
    for (int i = 0; i < 7 && search_param[i]; i++)
        name[i] = (char)search_param[i];
    const char *path = device_path(name);
    if (!path || access(path, R_OK | W_OK) != 0) {
        errno = last_error = 0x12;
        return INVALID_HANDLE_VALUE;
    }
    snprintf(info->szLegacyName, sizeof info->szLegacyName, "%.4s:", name);
    snprintf(info->szDeviceName, sizeof info->szDeviceName, "%s", name);
    info->hDevice = info->hParentDevice = 1;
    return ++open_searches;
}

int FindClose(intptr_t search)
{
    if (search == INVALID_HANDLE_VALUE || open_searches == 0)
        return 0;
    open_searches--;
    return 1;
}

int GetLastError(void)
{
    return last_error;
}
