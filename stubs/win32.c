/* Stand-in for the Windows window manager (user32.dll and kernel32.dll): the six calls that
   src/MoveGuard.cs makes, done for real on the X display named by $DISPLAY. A window handle
   is an X Window id, BOOL is int and strings are UTF-16. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>

typedef int (*EnumProc)(Window h, intptr_t l);
typedef struct { int L, T, R, B; } RECT;

/* A window may vanish between two calls: its errors are ignored, not fatal. */
static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *dpy(void)
{
    static Display *d;
    if (!d) { d = XOpenDisplay(NULL); XSetErrorHandler(ignore); }
    return d;
}

int EnumWindows(EnumProc cb, intptr_t l)
{
    Window root, parent, *kids;
    unsigned int n;
    if (!XQueryTree(dpy(), DefaultRootWindow(dpy()), &root, &parent, &kids, &n)) return 0;
    /* XQueryTree lists the children bottom first. */
    while (n > 0 && cb(kids[--n], l)) ;
    if (kids) XFree(kids);
    return 1;
}

int IsWindowVisible(Window h)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy(), h, &a) && a.map_state == IsViewable;
}

int GetWindowTextW(Window h, uint16_t *s, int n)
{
    Atom names[2] = { XInternAtom(dpy(), "_NET_WM_NAME", False), XA_WM_NAME }, type;
    int format, len = 0;
    unsigned long count = 0, after;
    unsigned char *text = NULL;
    for (int i = 0; i < 2 && !count; i++) {
        if (text) XFree(text);
        text = NULL;
        XGetWindowProperty(dpy(), h, names[i], 0, 1024, False, AnyPropertyType,
                           &type, &format, &count, &after, &text);
    }
    if (count && format == 8) {
        iconv_t cv = iconv_open("UTF-16LE", "UTF-8");
        char *in = (char *)text, *out = (char *)s;
        size_t inLeft = count, outLeft = (size_t)(n - 1) * 2;
        iconv(cv, &in, &inLeft, &out, &outLeft);
        iconv_close(cv);
        len = (n - 1) - (int)(outLeft / 2);
    }
    if (text) XFree(text);
    s[len] = 0;
    return len;
}

int GetWindowRect(Window h, RECT *r)
{
    XWindowAttributes a;
    if (!XGetWindowAttributes(dpy(), h, &a)) return 0;
    r->L = a.x; r->T = a.y; r->R = a.x + a.width; r->B = a.y + a.height;
    return 1;
}

static void invalidate(Window h, unsigned int flags)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0;
    if (flags & 0x1) XClearArea(dpy(), h, 0, 0, 0, 0, True);
    if ((flags & 0x80) && XQueryTree(dpy(), h, &root, &parent, &kids, &n))
        while (n > 0) invalidate(kids[--n], flags);
    if (kids) XFree(kids);
}

int RedrawWindow(Window h, void *rect, void *region, unsigned int flags)
{
    invalidate(h, flags);
    XFlush(dpy());
    return 1;
}

/* The mutex is an abstract AF_UNIX socket named by the name's UTF-16 units, held open until
   the process exits. Mono hands errno to Marshal.GetLastWin32Error. */
intptr_t CreateMutexW(void *attributes, int owned, const uint16_t *name)
{
    struct sockaddr_un a = { AF_UNIX };
    size_t len = 0;
    int s = socket(AF_UNIX, SOCK_STREAM, 0);
    while (name && name[len] && (len + 1) * 2 < sizeof a.sun_path) len++;
    memcpy(a.sun_path + 1, name, len * 2);
    int taken = bind(s, (struct sockaddr *)&a, sizeof a.sun_family + 1 + len * 2) != 0;
    errno = taken ? 183 : 0;
    return s + 1;
}
