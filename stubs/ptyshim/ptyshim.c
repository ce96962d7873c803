/*
 * Stand-in for a real serial port's modem lines (LD_PRELOAD shim, not part of the product).
 * Mono's SerialPort.Open sets DTR/RTS with ioctls that a pty refuses ("Inappropriate ioctl for
 * device"). On a terminal, this lets TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC succeed when the real
 * call fails; every other ioctl goes through unchanged.
 * Build: gcc -shared -fPIC -o libptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS;
        return 0;
    }
    return result;
}
