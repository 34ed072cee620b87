/*
 * Stand-in for the user32.dll calls that the sizer makes (Windows is not here). Mono loads it as
 * libuser32.so when stubs/ is on LD_LIBRARY_PATH; each call does its work with Xlib on the X
 * display, and a window handle is an X window id.
 */
#include <string.h>
#include <X11/Xlib.h>

static Display *dpy;

/* A call on a window that is gone gets an X error; it must fail the call, not end the process. */
static int failed;
static int onError(Display *d, XErrorEvent *e) {
	failed = 1;
	return 0;
}

static Display *display(void) {
	if (!dpy) {
		dpy = XOpenDisplay(NULL);
		XSetErrorHandler(onError);
	}
	return dpy;
}

int IsWindow(Window h) {
	XWindowAttributes a;
	return h && display() && XGetWindowAttributes(dpy, h, &a) != 0;
}

typedef struct { int L, T, R, B; } RECT;

int GetWindowRect(Window h, RECT *r) {
	XWindowAttributes a;
	Window child;
	if (!display() || !XGetWindowAttributes(dpy, h, &a)
		|| !XTranslateCoordinates(dpy, h, a.root, 0, 0, &r->L, &r->T, &child)) return 0;
	r->R = r->L + a.width;
	r->B = r->T + a.height;
	return 1;
}

int SetWindowPos(Window h, Window after, int x, int y, int cx, int cy, unsigned flags) {
	if (!display()) return 0;
	failed = 0;
	XMoveResizeWindow(dpy, h, x, y, cx, cy);
	/* Waiting for the server lets a GetWindowRect right after see the new size. */
	XSync(dpy, False);
	return !failed;
}

short GetAsyncKeyState(int vk) {
	Window root, child;
	int rx, ry, x, y;
	unsigned mask;
	if (vk != 1 || !display()) return 0;
	XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &x, &y, &mask);
	return (mask & Button1Mask) ? (short)0x8000 : 0;
}

Window FindWindow(const char *cls, const char *title) {
	Window root, parent, *kids, found = 0;
	unsigned n, i;
	char *name;
	if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) return 0;
	for (i = 0; i < n && !found; i++) {
		if (XFetchName(dpy, kids[i], &name) && name) {
			if (title && strcmp(name, title) == 0) found = kids[i];
			XFree(name);
		}
	}
	if (kids) XFree(kids);
	return found;
}
