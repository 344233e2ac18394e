/*
 * Stand-in for the serial cable. A pseudo-terminal (socat pty pair) has no modem-control lines,
 * so the modem-control ioctls on it fail with "Inappropriate ioctl for device" and Mono's
 * SerialPort.Open (libMonoPosixHelper set_signal/get_signals) fails with them. Loaded with
 * LD_PRELOAD, this answers those ioctls as a cable would: the lines the program sets (DTR, RTS)
 * read back as set, and the far end's lines (CTS, DSR, CD) read as raised while the far end's
 * port is open, as from a port powered with it. The far end is the other slave of the socat that
 * joins the pair (it holds both slaves and both masters, /dev/ptmx); its opens and closes are
 * followed with inotify, so that a close and a quick open again still read once as the lines
 * dropped. Where no socat joins the pseudo-terminal, the far end's lines read as raised. Nothing
 * more: every other ioctl, and these ones on a real serial port, go to the C library unchanged.
 * Build: stubs/build-ptyline.sh
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 1024
static int lines[MAX_FD]; /* lines set by the program, per descriptor */
/* per descriptor: its pseudo-terminal, the far end's watch, how many have the far end open, and
 * whether it was closed since the lines were last read */
static struct { char own[32]; int watch, opened, dropped; } far[MAX_FD];
static int notify = -1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Finds the far end of the pseudo-terminal own into peer; returns how many descriptors other than
 * socat's have it open, or -1 where no socat joins own. */
static int find_far(const char *own, char *peer)
{
	static struct { int pid; char tty[32]; } held[4096];
	int n = 0, joiner = 0, opened = 0;
	DIR *procs = opendir("/proc"), *fds;
	struct dirent *p, *f;
	char path[600], tty[32];
	while (procs && (p = readdir(procs))) {
		snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
		if (atoi(p->d_name) <= 0 || !(fds = opendir(path)))
			continue;
		while ((f = readdir(fds)) && n < 4096) {
			snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
			ssize_t len = readlink(path, tty, sizeof tty - 1);
			if (len <= 0 || strncmp(tty, "/dev/pt", 7))
				continue;
			tty[len] = 0;
			held[n].pid = atoi(p->d_name);
			strcpy(held[n++].tty, tty);
		}
		closedir(fds);
	}
	if (procs)
		closedir(procs);
	for (int i = 0; i < n; i++)
		for (int j = 0; j < n; j++)
			if (held[i].pid == held[j].pid && !strcmp(held[i].tty, own) && !strcmp(held[j].tty, "/dev/ptmx"))
				joiner = held[i].pid;
	*peer = 0;
	for (int i = 0; i < n; i++)
		if (held[i].pid == joiner && strcmp(held[i].tty, own) && strcmp(held[i].tty, "/dev/ptmx"))
			strcpy(peer, held[i].tty);
	for (int i = 0; i < n; i++)
		opened += *peer && held[i].pid != joiner && !strcmp(held[i].tty, peer);
	return *peer ? opened : -1;
}

/* Whether the far end of the line on fd is open, and was not closed since this was last asked. */
static int far_open(int fd)
{
	char own[32], peer[32], buf[4096];
	snprintf(buf, sizeof buf, "/proc/self/fd/%d", fd);
	ssize_t len = readlink(buf, own, sizeof own - 1);
	if (len <= 0)
		return 1;
	own[len] = 0;
	pthread_mutex_lock(&lock);
	if (notify < 0)
		notify = inotify_init1(IN_NONBLOCK | IN_CLOEXEC);
	for (ssize_t got; (got = read(notify, buf, sizeof buf)) > 0; )
		for (char *e = buf; e < buf + got; e += sizeof(struct inotify_event) + ((struct inotify_event *)e)->len) {
			struct inotify_event *ev = (struct inotify_event *)e;
			for (int i = 0; i < MAX_FD; i++)
				if (far[i].watch == ev->wd && far[i].own[0]) {
					far[i].opened += ev->mask & IN_OPEN ? 1 : -1;
					far[i].dropped |= !(ev->mask & IN_OPEN);
					/* the pair is gone: its numbers may come again for another pair */
					if (ev->mask & IN_IGNORED)
						far[i].own[0] = 0;
				}
		}
	if (strcmp(far[fd].own, own)) {
		strcpy(far[fd].own, own);
		far[fd].opened = find_far(own, peer);
		far[fd].watch = far[fd].opened < 0 ? -1 : inotify_add_watch(notify, peer, IN_OPEN | IN_CLOSE);
		far[fd].dropped = 0;
	}
	int up = far[fd].watch < 0 || (far[fd].opened > 0 && !far[fd].dropped);
	far[fd].dropped = 0;
	pthread_mutex_unlock(&lock);
	return up;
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

	int res = real_ioctl(fd, request, arg);
	if (res == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FD)
		return res;
	int *bits = arg;
	switch (request) {
	case TIOCMGET: *bits = lines[fd] | (far_open(fd) ? TIOCM_CTS | TIOCM_DSR | TIOCM_CD : 0); return 0;
	case TIOCMSET: lines[fd] = *bits & (TIOCM_DTR | TIOCM_RTS); return 0;
	case TIOCMBIS: lines[fd] |= *bits & (TIOCM_DTR | TIOCM_RTS); return 0;
	case TIOCMBIC: lines[fd] &= ~*bits; return 0;
	}
	return res;
}
