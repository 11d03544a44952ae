/* Stand-in for the modem-control lines of a serial cable, for the socat pty pairs that stand in for the POS's serial
 * devices (line display, card reader, barcode scanner, scale). An LD_PRELOAD library: Mono 6.8 opens every serial port
 * by setting DTR/RTS (TIOCMGET then TIOCMSET), which pseudo-terminals refuse with ENOTTY since Linux 5.13 (Mono 6.8
 * accepts only the EINVAL of older kernels), so SerialPort.Open fails on a pty. Here, when a modem-line ioctl fails with
 * ENOTTY, it succeeds as on a cable whose device is present (DSR, CTS and CD up); every other call is the real one.
 * Build: build.sh. Use: LD_PRELOAD=<folder>/libptyserial.so mono ... */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, argument);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET) *(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
        return 0;
    }
    return result;
}
