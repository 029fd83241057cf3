/* Stand-in for the modem lines of a serial port on a pseudo-terminal (LD_PRELOAD library).
   Mono's SerialPort.Open sets RTS and DTR with TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a pty refuses with ENOTTY.
   This keeps the lines in memory for such a descriptor, so that the port opens, reads and writes.
   Its input lines CTS and DSR are held set, unless the file named by $PTY_LINES has a line "<pty or link> <cts> <dsr>"
   (0 or 1 each) for it: a run changes that file to set them.
   Build: gcc -shared -fPIC -o libptyioctl.so ptyioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;

static int input_lines(int fd)
{
    char path[4096], real[4096];
    int cts, dsr, in = TIOCM_CTS | TIOCM_DSR;
    const char *name = ttyname(fd), *file = getenv("PTY_LINES");
    FILE *f = name && file ? fopen(file, "r") : NULL;
    while (f && fscanf(f, "%4095s %d %d", path, &cts, &dsr) == 3)
        if (realpath(path, real) && !strcmp(real, name))
            in = (cts ? TIOCM_CTS : 0) | (dsr ? TIOCM_DSR : 0);
    if (f)
        fclose(f);
    return in;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == 0 || (errno != ENOTTY && errno != EINVAL))
        return result;
    switch (request) {
    case TIOCMGET: *(int *)arg = (lines & ~(TIOCM_CTS | TIOCM_DSR)) | input_lines(fd); return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    }
    return result;
}
