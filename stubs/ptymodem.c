/*
 * Stand-in for a serial device's modem lines (DTR, RTS, CTS, ...), loaded with LD_PRELOAD.
 * Mono's SerialPort.Open sets the modem lines with TIOCMGET/TIOCMSET, which a pseudo
 * terminal refuses with ENOTTY. For a pty only, this answers those ioctls itself and keeps
 * the lines it is given, per file descriptor; every other call goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FDS 1024

static int modem_lines[MAX_FDS];

static int is_pty(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof name) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *argument;
    int result;
    int saved_errno;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, argument);
    if (result == 0 || fd < 0 || fd >= MAX_FDS)
        return result;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return result;

    saved_errno = errno;
    if (saved_errno != ENOTTY && saved_errno != EINVAL)
        return result;
    if (!is_pty(fd)) {
        errno = saved_errno;
        return result;
    }

    switch (request) {
    case TIOCMGET:
        *(int *)argument = modem_lines[fd];
        break;
    case TIOCMSET:
        modem_lines[fd] = *(int *)argument;
        break;
    case TIOCMBIS:
        modem_lines[fd] |= *(int *)argument;
        break;
    case TIOCMBIC:
        modem_lines[fd] &= ~*(int *)argument;
        break;
    }
    return 0;
}
