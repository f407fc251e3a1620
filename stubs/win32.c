/*
 * Stand-in for what Windows and a real serial line give the program, loaded into its
 * process with LD_PRELOAD (see README):
 *  (a) the modem-line ioctls, which a pseudo-terminal (the stand-in board) refuses, answered
 *      with CTS, DSR and CD set, so that Mono's SerialPort opens it and the board is ready;
 *  (b) kernel32's LoadLibrary, GetProcAddress and FreeLibrary, on dlopen, dlsym and dlclose;
 *  (c) user32's FindWindow (an X11 window whose title matches), RegisterWindowMessage (an X11
 *      atom: one name, one id, in every process) and SendMessage (an X11 ClientMessage of that
 *      atom, with wParam and lParam as its data).
 * Only what the program calls is here.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <X11/Xlib.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...)) dlsym(RTLD_NEXT, "ioctl");
    r = real(fd, request, arg);
    if (r == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *) arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return r;
}

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *lib, const char *name)
{
    return dlsym(lib, name);
}

int FreeLibrary(void *lib)
{
    return dlclose(lib) == 0;
}

static Display *display(void)
{
    static Display *d;

    if (!d)
        d = XOpenDisplay(NULL);
    return d;
}

/* the window under w whose title is title, or 0 */
static Window titled(Display *d, Window w, const char *title)
{
    Window root, parent, *kids, found = 0;
    unsigned int n, i;
    char *name;

    if (XFetchName(d, w, &name))
    {
        if (strcmp(name, title) == 0)
            found = w;
        XFree(name);
    }
    if (!found && XQueryTree(d, w, &root, &parent, &kids, &n))
    {
        for (i = 0; i < n && !found; i++)
            found = titled(d, kids[i], title);
        if (kids)
            XFree(kids);
    }
    return found;
}

int FindWindow(const char *wclass, const char *title)
{
    Display *d = display();

    return d ? (int) titled(d, DefaultRootWindow(d), title) : 0;
}

int RegisterWindowMessage(const char *name)
{
    Display *d = display();

    return d ? (int) XInternAtom(d, name, False) : 0;
}

int SendMessage(int window, int msg, int wparam, unsigned int lparam)
{
    Display *d = display();
    XEvent e;

    if (!d)
        return 0;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window) window;
    e.xclient.message_type = (Atom) msg;
    e.xclient.format = 32;
    e.xclient.data.l[0] = wparam;
    e.xclient.data.l[1] = lparam;
    XSendEvent(d, (Window) window, False, NoEventMask, &e);
    XFlush(d);
    return 0;
}
