/* Stand-in for a serial line's modem signals, preloaded by stubs/env. The Bluetooth COM ports here are
   pseudo-terminals (stubs/bt-up): they have no DTR/RTS, so those ioctls fail and Mono's SerialPort.Open gives up.
   Where a terminal has no modem lines, this answers as a line with nothing connected: all low, setting accepted. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        result = 0;
    }
    return result;
}
