/* LD_PRELOAD shim for bt-print off Windows: socat's pseudo-terminal stands in for the serial printer,
 * and a pseudo-terminal refuses the modem-line requests (TIOCMGET, TIOCMSET) that Mono makes when it
 * opens a port. Where the device refuses them with ENOTTY, they answer as a port with no modem line
 * raised: TIOCMGET gives 0, TIOCMSET succeeds. Every other ioctl passes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
