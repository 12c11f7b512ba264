/*
 * ptyshim.c - stand-in for a real serial line: an LD_PRELOAD shim that lets Mono's
 * System.IO.Ports.SerialPort use a pseudo-terminal (for example one made by socat) as
 * if it were a serial port.
 *
 * Mono 6.8 opens a serial port and then sets and reads the modem lines (DTR, RTS, CTS,
 * DSR, CD) with ioctl(TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC). A pseudo-terminal has no
 * modem lines and answers those calls with ENOTTY, so SerialPort.Open() throws
 * "Inappropriate ioctl for device". This shim wraps ioctl(): the call always goes to the
 * real ioctl first; only when one of those four modem-line requests fails on a
 * pseudo-terminal does the shim answer it itself, keeping the DTR/RTS bits per file
 * descriptor and reporting CTS, DSR and CD as set. Every other call, and every call on
 * a real serial port or other device, is passed through unchanged.
 *
 * Build:  gcc -shared -fPIC -O2 -o stubs/pty/bin/libptyshim.so stubs/pty/ptyshim.c -ldl
 * Use:    LD_PRELOAD=$PWD/stubs/pty/bin/libptyshim.so mono PeldaRo.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>
#include <unistd.h>

typedef int (*real_ioctl_t)(int, unsigned long, void *);

#define MAX_FDS 4096
/* Modem bits the program itself set (DTR, RTS), per descriptor. */
static int modem_bits[MAX_FDS];

static real_ioctl_t real_ioctl(void)
{
    static real_ioctl_t fn = NULL;
    if (fn == NULL)
        fn = (real_ioctl_t)dlsym(RTLD_NEXT, "ioctl");
    return fn;
}

/* True when fd is the slave side of a pseudo-terminal (/dev/pts/N, majors 136..143). */
static int is_pty(int fd)
{
    struct stat st;
    char link[64], path[256];
    ssize_t n;

    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    if (major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143)
        return 1;
    /* Fallback on the path, for systems that number the pty majors differently. */
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    n = readlink(link, path, sizeof path - 1);
    if (n <= 0)
        return 0;
    path[n] = '\0';
    return strncmp(path, "/dev/pts/", 9) == 0 || strcmp(path, "/dev/ptmx") == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    void *arg;
    int rc, saved_errno;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    rc = real_ioctl()(fd, request, arg);
    if (rc == 0)
        return rc;

    saved_errno = errno;
    if ((saved_errno == ENOTTY || saved_errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) &&
        fd >= 0 && fd < MAX_FDS && arg != NULL && is_pty(fd))
    {
        int *bits = (int *)arg;
        switch (request)
        {
        case TIOCMGET:
            *bits = (modem_bits[fd] & (TIOCM_DTR | TIOCM_RTS)) | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
            break;
        case TIOCMSET:
            modem_bits[fd] = *bits & (TIOCM_DTR | TIOCM_RTS);
            break;
        case TIOCMBIS:
            modem_bits[fd] |= *bits & (TIOCM_DTR | TIOCM_RTS);
            break;
        case TIOCMBIC:
            modem_bits[fd] &= ~(*bits & (TIOCM_DTR | TIOCM_RTS));
            break;
        }
        return 0;
    }
    errno = saved_errno;
    return rc;
}
