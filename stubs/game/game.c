/* Stand-in for the truck simulator: built as an executable named eurotrucks2 (or amtrucks), so the
 * program finds the game process by name, and showing one plain X window whose _NET_WM_PID is this
 * process, so the user32 stand-in takes it for the game's window. stubs/start.sh builds and starts it:
 *   gcc -o eurotrucks2 game.c -lX11
 * It runs until it is killed or the X server goes away. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) { fprintf(stderr, "%s: no X display\n", argv[0]); return 1; }
    int screen = DefaultScreen(dpy);
    const char *name = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
    Window w = XCreateSimpleWindow(dpy, RootWindow(dpy, screen), 0, 0, 1024, 768, 0, 0, 0x2b4a6f);
    long pid = getpid();
    XChangeProperty(dpy, w, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&pid, 1);
    char title[128];
    snprintf(title, sizeof title, "%s (Spiel-Stand-in, pid %ld)", name, pid);
    XStoreName(dpy, w, title);
    XSelectInput(dpy, w, ExposureMask);
    XMapWindow(dpy, w);
    for (XEvent e;;) {
        XNextEvent(dpy, &e);
        if (e.type == Expose && e.xexpose.count == 0) {
            XSetForeground(dpy, DefaultGC(dpy, screen), WhitePixel(dpy, screen));
            XDrawString(dpy, w, DefaultGC(dpy, screen), 20, 30, title, (int)strlen(title));
        }
    }
}
