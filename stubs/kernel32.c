/*
 * Stand-in for kernel32's QueryDosDevice, built off Windows into libkernel32.so beside the exe.
 * Off Windows a drive is a mount point, so its device path is the device that /proc/mounts gives
 * for that mount point (the last entry, which is the one in force). Errors go to errno, which is
 * what Mono's Marshal.GetLastWin32Error reads.
 */
#include <errno.h>
#include <stdio.h>
#include <string.h>

int QueryDosDevice(const char *name, char *buffer, int size)
{
    char device[4096], mountPoint[4096], found[4096] = "";
    FILE *mounts = fopen("/proc/mounts", "r");
    if (mounts == NULL)
    {
        return 0;
    }
    while (fscanf(mounts, "%4095s %4095s %*[^\n]", device, mountPoint) == 2)
    {
        if (strcmp(mountPoint, name) == 0)
        {
            strcpy(found, device);
        }
    }
    fclose(mounts);
    int length = strlen(found);
    if (length == 0)
    {
        errno = 2;      /* ERROR_FILE_NOT_FOUND: the name is not defined */
        return 0;
    }
    if (length + 2 > size)
    {
        errno = 122;    /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    /* The answer is a list of names that ends with an empty one. */
    memcpy(buffer, found, length + 1);
    buffer[length + 1] = '\0';
    return length + 2;
}
