/*
 * Stand-in for serial hardware, preloaded (LD_PRELOAD) into the server: a pty pair made by socat
 * is the serial line, and a pty has no modem lines. Mono's SerialPort.Open sets DTR and RTS with
 * ioctls that a pty refuses; this answers those ioctls as a port with no lines would and passes
 * every other call on to the C library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int rc = real_ioctl(fd, request, arg);
	if (rc != 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET)
			*(int *)arg = 0;
		errno = 0;
		rc = 0;
	}
	return rc;
}
