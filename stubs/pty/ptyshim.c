/*
 * Stand-in support, not part of the product: an LD_PRELOAD library that lets Mono's SerialPort
 * open a pseudo-terminal. Mono sets the DTR and RTS lines when it opens a port, and a pty refuses
 * the modem-line ioctls with ENOTTY. Here those calls answer from line bits kept in memory for
 * each descriptor; every other call goes to the real ioctl unchanged.
 *
 *   gcc -shared -fPIC -o libptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;
    int *bits;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, argument);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS)
        return result;

    bits = (int *)argument;
    switch (request) {
    case TIOCMGET: *bits = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *bits; return 0;
    case TIOCMBIS: lines[fd] |= *bits; return 0;
    case TIOCMBIC: lines[fd] &= ~*bits; return 0;
    }
    return result;
}
