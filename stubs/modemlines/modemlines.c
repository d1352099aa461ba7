/*
 * Preload library (LD_PRELOAD) for the tests: a stand-in for a serial device's modem-control
 * lines on a pseudo-terminal, such as socat's pty, which has none. When TIOCMBIS, TIOCMBIC,
 * TIOCMSET or TIOCMGET fails with ENOTTY, it answers as a port with lines would (TIOCMGET: no
 * line up); every other call goes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = NULL;
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    int ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
    {
        if (request == TIOCMGET && arg != NULL)
        {
            *(int *)arg = 0;
        }
        errno = 0;
        return 0;
    }
    return ret;
}
