/*
 * Stand-in for a serial port's modem lines, for the MyBoat device stand-in only.
 * Mono's SerialPort sets DTR/RTS with ioctl TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which a
 * Linux pseudo-terminal refuses with ENOTTY. Preloaded (LD_PRELOAD), this wraps ioctl and,
 * only when the real call fails that way for one of those four requests, reports success
 * (no modem line set) so that the program can open the pty made by stubs/with-device.sh.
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
	void *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	ret = real_ioctl(fd, request, arg);
	if (ret == -1 && errno == ENOTTY
	    && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET && arg)
			*(int *)arg = 0;
		errno = 0;
		return 0;
	}
	return ret;
}
