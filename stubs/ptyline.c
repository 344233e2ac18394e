/*
 * Stand-in for the serial cable. A pseudo-terminal (socat pty pair) has no modem-control lines,
 * so the modem-control ioctls on it fail with "Inappropriate ioctl for device" and Mono's
 * SerialPort.Open (libMonoPosixHelper set_signal/get_signals) fails with them. Loaded with
 * LD_PRELOAD, this answers those ioctls as a cable would: the lines the program sets (DTR, RTS)
 * read back as set, and the far end's lines (CTS, DSR, CD) read as raised. Nothing more: every
 * other ioctl, and these ones on a real serial port, go to the C library unchanged.
 * Build: stubs/build-ptyline.sh
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FD 1024
static int lines[MAX_FD]; /* lines set by the program, per descriptor */

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	int res = real_ioctl(fd, request, arg);
	if (res == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FD)
		return res;
	int *bits = arg;
	switch (request) {
	case TIOCMGET: *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; return 0;
	case TIOCMSET: lines[fd] = *bits & (TIOCM_DTR | TIOCM_RTS); return 0;
	case TIOCMBIS: lines[fd] |= *bits & (TIOCM_DTR | TIOCM_RTS); return 0;
	case TIOCMBIC: lines[fd] &= ~*bits; return 0;
	}
	return res;
}
