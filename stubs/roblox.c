/*
 * Stand-in for the game client: a plain X11 program, named RobloxPlayerBeta so that the sizer
 * finds its process, that maps one window titled "Roblox" at 20, 20, 800 x 600 and runs until it
 * is killed. No game and no minimum size.
 */
#include <X11/Xlib.h>

int main(void) {
	Display *dpy = XOpenDisplay(NULL);
	XEvent e;
	Window w;
	if (!dpy) return 1;
	w = XCreateSimpleWindow(dpy, DefaultRootWindow(dpy), 20, 20, 800, 600, 0, 0,
		WhitePixel(dpy, DefaultScreen(dpy)));
	XStoreName(dpy, w, "Roblox");
	XMapWindow(dpy, w);
	for (;;) XNextEvent(dpy, &e);
}
