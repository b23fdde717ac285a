/* Stand-in for user32.dll (the foreground window): GetForegroundWindow, GetWindowThreadProcessId
   and SetForegroundWindow, answered from the X display that the program runs on. The foreground
   window is the one with the input focus, and its process is the _NET_WM_PID of that window or of
   its nearest ancestor that has one. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <stdint.h>

static Display *display(void) {
    static Display *connection;
    if (!connection) connection = XOpenDisplay(NULL);
    return connection;
}

/* A window that closes between two calls must not end the program, so X errors are ignored here. */
static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

void *GetForegroundWindow(void) {
    Display *d = display();
    Window focus = None;
    int revert;
    if (!d) return NULL;
    XGetInputFocus(d, &focus, &revert);
    return focus == None || focus == PointerRoot ? NULL : (void *)(uintptr_t)focus;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
    Display *d = display();
    Window w = (Window)(uintptr_t)hwnd;
    *pid = 0;
    if (!d || !w) return 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(ignore);
    Atom property = XInternAtom(d, "_NET_WM_PID", False);
    while (w && !*pid) {
        Atom type; int format; unsigned long items, after; unsigned char *data = NULL;
        if (XGetWindowProperty(d, w, property, 0, 1, False, XA_CARDINAL, &type, &format, &items, &after, &data) == Success && data && items == 1)
            *pid = (uint32_t)*(unsigned long *)data;
        if (data) XFree(data);
        Window root = None, parent = None, *children = NULL; unsigned n;
        if (!*pid && XQueryTree(d, w, &root, &parent, &children, &n) && children) XFree(children);
        w = *pid || parent == root ? None : parent;
    }
    XSync(d, False);
    XSetErrorHandler(old);
    return *pid ? 1 : 0;
}

int SetForegroundWindow(void *hwnd) {
    Display *d = display();
    if (!d || !hwnd) return 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(ignore);
    XRaiseWindow(d, (Window)(uintptr_t)hwnd);
    XSetInputFocus(d, (Window)(uintptr_t)hwnd, RevertToParent, CurrentTime);
    XSync(d, False);
    XSetErrorHandler(old);
    return 1;
}
