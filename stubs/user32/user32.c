/* Stand-in for Windows "user32.dll" (the window calls LiveCoachAI.Windows makes) on Linux/X11, built
 * as libuser32.so so Mono finds it for "user32.dll". It answers from the top-level windows of the X
 * display named by DISPLAY (e.g. Xvfb): an HWND is the X id of a top-level client window (the one
 * carrying WM_STATE under a window manager, else the child of the root). Titles come from
 * _NET_WM_NAME or WM_NAME, process ids from the X-Resource extension (the local client owning the
 * window), rectangles are root coordinates in pixels.
 * X has no DPI virtualisation, so SetThreadDpiAwarenessContext only keeps the per-thread value.
 * ReleaseCapture/SendMessage(WM_NCLBUTTONDOWN, HTCAPTION) ask the window manager to move the window.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXRes -lpthread */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EnumWindowsProc)(uintptr_t hwnd, intptr_t lParam);
typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previousHandler;
static int lastError;
static __thread intptr_t dpiContext = -1; /* DPI_AWARENESS_CONTEXT_UNAWARE */

/* Errors on this library's connection (a window closed meanwhile) are noted, not fatal; errors on
 * other connections of the process (Mono's own) go to the handler that was there before. */
static int on_error(Display *d, XErrorEvent *e) {
    if (d == dpy) { lastError = e->error_code; return 0; }
    return previousHandler ? previousHandler(d, e) : 0;
}

static Display *enter(void) {
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    XErrorHandler old = XSetErrorHandler(on_error);
    if (old != on_error) previousHandler = old;
    lastError = 0;
    return dpy;
}

static void leave(void) { pthread_mutex_unlock(&lock); }

static unsigned char *get_property(Window w, const char *name, Atom type, unsigned long *count) {
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1 << 16, False, type, &actual, &format,
                           count, &after, &data) != Success || actual == None) {
        if (data) XFree(data);
        *count = 0;
        return NULL;
    }
    return data;
}

static int has_wm_state(Window w) {
    unsigned long n; unsigned char *data = get_property(w, "WM_STATE", AnyPropertyType, &n);
    if (data) XFree(data);
    return data != NULL;
}

/* Depth-first search for the client window below a window manager frame. */
static Window find_client(Window w, int depth) {
    if (has_wm_state(w)) return w;
    Window root, parent, *children = NULL, found = 0; unsigned int n = 0;
    if (depth < 4 && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        for (unsigned int i = 0; i < n && !found; i++) found = find_client(children[i], depth + 1);
        if (children) XFree(children);
    }
    return found;
}

static Window top_level(Window w) {
    Window root, parent = w, *children;
    unsigned int n;
    while (w && XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root || parent == 0) break;
        w = parent;
    }
    Window client = w ? find_client(w, 0) : 0;
    return client ? client : w;
}

static int alive(Window w, XWindowAttributes *attributes) {
    return w && XGetWindowAttributes(dpy, w, attributes) && !lastError;
}

int EnumWindows(EnumWindowsProc callback, intptr_t lParam) {
    Window root, parent, *children = NULL, *list = NULL;
    unsigned int n = 0, count = 0;
    if (!enter() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) { leave(); return 0; }
    list = calloc(n + 1, sizeof(Window));
    /* XQueryTree lists bottom to top; EnumWindows goes from the top of the z-order down. */
    for (unsigned int i = n; i-- > 0;) {
        Window client = find_client(children[i], 0);
        list[count++] = client ? client : children[i];
    }
    if (children) XFree(children);
    leave();
    for (unsigned int i = 0; i < count; i++)
        if (!callback(list[i], lParam)) break;
    free(list);
    return 1;
}

int IsWindow(uintptr_t hwnd) {
    XWindowAttributes a;
    int result = enter() && alive(hwnd, &a);
    leave();
    return result;
}

int IsWindowVisible(uintptr_t hwnd) {
    XWindowAttributes a;
    int result = enter() && alive(hwnd, &a) && a.map_state == IsViewable;
    leave();
    return result;
}

uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *processId) {
    uint32_t pid = 0;
    if (enter()) {
        XResClientIdSpec spec = { hwnd, XRES_CLIENT_ID_PID_MASK };
        XResClientIdValue *ids = NULL;
        long count = 0;
        if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && !pid; i++) {
                pid_t owner = XResGetClientPid(&ids[i]);
                if (owner > 0) pid = (uint32_t)owner;
            }
            XResClientIdsDestroy(count, ids);
        }
    }
    leave();
    *processId = pid;
    /* X has no thread ids; the owning process id stands in, 0 when the server names none. */
    return pid;
}

/* Title of a window in UTF-16 (Mono marshals CharSet.Unicode strings as UTF-16); caller frees. */
static uint16_t *read_title(Window w, int *length) {
    unsigned long n = 0;
    char *utf8 = (char *)get_property(w, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &n);
    char **list = NULL;
    if (!utf8) {
        XTextProperty text; int items = 0;
        if (XGetWMName(dpy, w, &text) && text.value) {
            if (Xutf8TextPropertyToTextList(dpy, &text, &list, &items) >= Success && items > 0) n = strlen(list[0]);
            XFree(text.value);
        }
    }
    const unsigned char *s = utf8 ? (unsigned char *)utf8 : list ? (unsigned char *)list[0] : (unsigned char *)"";
    uint16_t *out = calloc(n + 1, sizeof(uint16_t));
    int k = 0;
    for (unsigned long i = 0; i < n;) {
        uint32_t c = s[i++];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        while (extra-- > 0 && i < n) c = (c << 6) | (s[i++] & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[k++] = 0xD800 | (c >> 10); out[k++] = 0xDC00 | (c & 0x3FF); }
        else out[k++] = (uint16_t)c;
    }
    if (utf8) XFree(utf8);
    if (list) XFreeStringList(list);
    *length = k;
    return out;
}

int GetWindowTextLength(uintptr_t hwnd) {
    int length = 0;
    XWindowAttributes a;
    if (enter() && alive(hwnd, &a)) free(read_title(hwnd, &length));
    leave();
    return length;
}

int GetWindowText(uintptr_t hwnd, uint16_t *buffer, int maxCount) {
    int length = 0;
    XWindowAttributes a;
    if (enter() && alive(hwnd, &a)) {
        uint16_t *title = read_title(hwnd, &length);
        if (length > maxCount - 1) length = maxCount - 1;
        memcpy(buffer, title, length * sizeof(uint16_t));
        free(title);
    }
    leave();
    buffer[length] = 0;
    return length;
}

int GetWindowRect(uintptr_t hwnd, RECT *rect) {
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0, ok = enter() && alive(hwnd, &a) &&
        XTranslateCoordinates(dpy, hwnd, a.root, 0, 0, &x, &y, &child) && !lastError;
    leave();
    if (ok) { rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height; }
    return ok;
}

uintptr_t GetForegroundWindow(void) {
    Window w = 0;
    unsigned long n;
    if (enter()) {
        unsigned char *data = get_property(DefaultRootWindow(dpy), "_NET_ACTIVE_WINDOW", XA_WINDOW, &n);
        if (data && n > 0) w = *(Window *)data;
        if (data) XFree(data);
        if (!w) {
            int revert;
            XGetInputFocus(dpy, &w, &revert);
            if (w == PointerRoot) w = 0;
        }
        if (w) w = top_level(w);
    }
    leave();
    return w;
}

intptr_t SetThreadDpiAwarenessContext(intptr_t context) {
    intptr_t previous = dpiContext;
    dpiContext = context;
    return previous;
}

int ReleaseCapture(void) {
    if (enter()) { XUngrabPointer(dpy, CurrentTime); XFlush(dpy); }
    leave();
    return dpy != NULL;
}

/* The one message sent, WM_NCLBUTTONDOWN on the caption (a drag of a borderless window):
 * _NET_WM_MOVERESIZE asks the window manager to move the window with the pointer. */
intptr_t SendMessage(uintptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam) {
    if (enter()) {
        Window root = DefaultRootWindow(dpy), child;
        int rootX, rootY, x, y;
        unsigned int mask;
        XQueryPointer(dpy, root, &root, &child, &rootX, &rootY, &x, &y, &mask);
        XEvent e = {0};
        e.xclient.type = ClientMessage;
        e.xclient.window = top_level(hwnd);
        e.xclient.message_type = XInternAtom(dpy, "_NET_WM_MOVERESIZE", False);
        e.xclient.format = 32;
        e.xclient.data.l[0] = rootX;
        e.xclient.data.l[1] = rootY;
        e.xclient.data.l[2] = 8; /* _NET_WM_MOVERESIZE_MOVE */
        e.xclient.data.l[3] = Button1;
        e.xclient.data.l[4] = 1;
        XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
        XFlush(dpy);
    }
    leave();
    return 0;
}
