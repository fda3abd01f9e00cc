/* Stand-in for this machine (Linux, no Windows): the user32 functions that Chatkie P/Invokes, and only
   those, built as libuser32.so beside the exe. Windows' windows are the X display's windows here: an
   HWND is the id of a top-level X window (a child of the root), and the window calls answer from the
   display (Xlib; a window's process id from the X-Resource extension). What X cannot do stays undone:
   PrintWindow answers false (Mono's HDC is not an X drawable), PostMessage and SendMessage answer 0, and
   ShowWindow only restores (SW_RESTORE: map and raise). The system DPI is 96.
   The stand-in has an X connection of its own, used by one caller at a time: Mono's connection belongs
   to its UI thread, while CapSources calls from the thread pool too. An X error about a window that
   has just gone makes the call fail; Xlib's error handler is one per process and Mono has its own, so
   ours is set for each call only and passes other connections' errors on to it. */
#include <stdint.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include "utf16.h"

typedef int BOOL;
typedef BOOL (*WNDENUMPROC)(void *h, void *p);
typedef struct { int32_t left, top, right, bottom; } RECT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler prev;
static int failed;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy) return prev ? prev(d, e) : 0;
    failed = 1;
    return 0;
}

/* Takes the connection for one call; NULL without a display (then there are no windows). */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&lock); return NULL; }
    prev = XSetErrorHandler(on_error);
    failed = 0;
    return dpy;
}

/* Waits for the server's answer to what the call sent, so that its errors come in now; 0 if any did. */
static int end(void)
{
    int ok;
    XSync(dpy, False);
    ok = !failed;
    XSetErrorHandler(prev);
    pthread_mutex_unlock(&lock);
    return ok;
}

static Window W(void *h) { return (Window)(uintptr_t)h; }

static int attributes(Window w, XWindowAttributes *a) { return w != None && XGetWindowAttributes(dpy, w, a) && !failed; }

/* The top-level windows, top of the stacking order first. */
static Window *top_levels(unsigned *n)
{
    Window root, parent, *kids = NULL, *list;
    unsigned i;
    *n = 0;
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, n) || failed) return NULL;
    list = malloc((*n + 1) * sizeof(Window));
    for (i = 0; list && i < *n; i++) list[i] = kids[*n - 1 - i];
    if (kids) XFree(kids);
    if (!list) *n = 0;
    return list;
}

/* UTF-16 (0-terminated) to UTF-8; the caller frees it. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i;
    char *out, *p;
    while (s[n]) n++;
    if (!(out = p = malloc(n * 3 + 1))) return NULL;
    for (i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* The title: _NET_WM_NAME (UTF-8), else WM_NAME in its own encoding (STRING, COMPOUND_TEXT, UTF8_STRING). */
static int title(Window w, uint16_t *out, int max)
{
    Atom type;
    int format, n = 0, count = 0;
    unsigned long len, after;
    unsigned char *v = NULL;
    char **list = NULL;
    XTextProperty tp;
    out[0] = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &len, &after, &v) == Success && v && type != None && !failed)
        n = utf16(v, len, out, max);
    else if (!failed && XGetWMName(dpy, w, &tp))
    {
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= Success && count > 0)
            n = utf16((unsigned char *)list[0], strlen(list[0]), out, max);
        if (list) XFreeStringList(list);
        XFree(tp.value);
    }
    if (v) XFree(v);
    return n;
}

static int same(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

void *FindWindow(const uint16_t *cls, const uint16_t *text)
{
    uint16_t t[512];
    unsigned n, i;
    Window *list, found = None;
    (void)cls;
    if (!begin()) return NULL;
    list = top_levels(&n);
    for (i = 0; i < n && found == None; i++)
    {
        failed = 0;
        title(list[i], t, 512);
        if (!text || same(t, text)) found = list[i];
    }
    free(list);
    end();
    return (void *)(uintptr_t)found;
}

/* The window with the input focus, as its top-level window. */
void *GetForegroundWindow(void)
{
    Window focus, root, parent, *kids;
    unsigned n;
    int revert;
    if (!begin()) return NULL;
    XGetInputFocus(dpy, &focus, &revert);
    root = DefaultRootWindow(dpy);
    while (focus != None && focus != PointerRoot && focus != root)
    {
        if (!XQueryTree(dpy, focus, &root, &parent, &kids, &n)) { focus = None; break; }
        if (kids) XFree(kids);
        if (parent == root) break;
        focus = parent;
    }
    if (focus == PointerRoot || focus == root) focus = None;
    return end() ? (void *)(uintptr_t)focus : NULL;
}

/* GW_OWNER (4): WM_TRANSIENT_FOR. */
void *GetWindow(void *h, uint32_t cmd)
{
    Window owner = None;
    if (cmd != 4 || !begin()) return NULL;
    if (!XGetTransientForHint(dpy, W(h), &owner)) owner = None;
    return end() ? (void *)(uintptr_t)owner : NULL;
}

/* Calls back for each top-level window, top first, until the callback answers false. The connection is
   not held meanwhile: the callback asks about each window with the calls below. */
BOOL EnumWindows(WNDENUMPROC cb, void *p)
{
    unsigned n = 0, i;
    Window *list = NULL;
    if (begin()) { list = top_levels(&n); end(); }
    for (i = 0; i < n; i++)
        if (!cb((void *)(uintptr_t)list[i], p)) break;
    free(list);
    return 1;
}

/* The pid of the client that made the window; the "thread id" answered is that pid too. */
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    long n = 0, i;
    pid_t found = -1;
    if (pid) *pid = 0;
    if (h == NULL || !begin()) return 0;
    spec.client = W(h);
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success && !failed)
        for (i = 0; i < n && found < 0; i++) found = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(n, ids);
    if (!end() || found <= 0) return 0;
    if (pid) *pid = (uint32_t)found;
    return (uint32_t)found;
}

int GetWindowText(void *h, uint16_t *text, int max)
{
    int n;
    if (!text || max <= 0) return 0;
    text[0] = 0;
    if (h == NULL || !begin()) return 0;
    n = title(W(h), text, max);
    if (!end()) { text[0] = 0; n = 0; }
    return n;
}

/* GWL_EXSTYLE (-20): override-redirect windows (menus, tooltips) count as WS_EX_TOOLWINDOW. */
int GetWindowLong(void *h, int i)
{
    XWindowAttributes a;
    int v = 0;
    if (i != -20 || !begin()) return 0;
    if (attributes(W(h), &a) && a.override_redirect) v = 0x80;
    return end() ? v : 0;
}

/* The outer rectangle, border included, in root coordinates. */
BOOL GetWindowRect(void *h, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y, ok;
    if (!begin()) return 0;
    ok = attributes(W(h), &a) && XTranslateCoordinates(dpy, W(h), a.root, 0, 0, &x, &y, &child);
    if (!end() || !ok) return 0;
    r->left = x - a.border_width;
    r->top = y - a.border_width;
    r->right = x + a.width + a.border_width;
    r->bottom = y + a.height + a.border_width;
    return 1;
}

BOOL IsWindow(void *h)
{
    XWindowAttributes a;
    int ok;
    if (!begin()) return 0;
    ok = attributes(W(h), &a);
    return end() && ok;
}

BOOL IsWindowVisible(void *h)
{
    XWindowAttributes a;
    int ok;
    if (!begin()) return 0;
    ok = attributes(W(h), &a) && a.map_state == IsViewable;
    return end() && ok;
}

/* WM_STATE is IconicState (3). */
BOOL IsIconic(void *h)
{
    Atom type, state;
    int format, iconic = 0;
    unsigned long len, after;
    unsigned char *v = NULL;
    if (h == NULL || !begin()) return 0;
    state = XInternAtom(dpy, "WM_STATE", False);
    if (XGetWindowProperty(dpy, W(h), state, 0, 2, False, state, &type, &format, &len, &after, &v) == Success
        && v && format == 32 && len > 0)
        iconic = ((long *)v)[0] == IconicState;
    if (v) XFree(v);
    return end() && iconic;
}

BOOL IsHungAppWindow(void *h) { (void)h; return 0; }

/* SW_RESTORE (9): map and raise. */
static BOOL restore(void *h, int cmd)
{
    XWindowAttributes a;
    int ok;
    if (cmd != 9 || !begin()) return 0;
    ok = attributes(W(h), &a);
    if (ok) XMapRaised(dpy, W(h));
    return end() && ok;
}

BOOL ShowWindow(void *h, int cmd) { return restore(h, cmd); }
BOOL ShowWindowAsync(void *h, int cmd) { return restore(h, cmd); }

/* Raises the window and gives it the input focus; fails for a window that is not viewable. */
BOOL SetForegroundWindow(void *h)
{
    if (h == NULL || !begin()) return 0;
    XRaiseWindow(dpy, W(h));
    XSetInputFocus(dpy, W(h), RevertToPointerRoot, CurrentTime);
    return end();
}

BOOL PostMessage(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }

/* WM_SETTEXT (0x0C) sets both names: _NET_WM_NAME as UTF-8, WM_NAME as Latin-1 where it can be, else
   as COMPOUND_TEXT. Other messages are not sent. */
intptr_t SendMessageTimeout(void *h, uint32_t msg, intptr_t w, const uint16_t *l, uint32_t flags, uint32_t ms, intptr_t *res)
{
    XWindowAttributes a;
    XTextProperty tp;
    char *s;
    int ok = 0;
    (void)w; (void)flags; (void)ms;
    if (res) *res = 0;
    if (msg != 0x000C || !l || !(s = utf8(l))) return 0;
    if (begin())
    {
        if (attributes(W(h), &a) && Xutf8TextListToTextProperty(dpy, &s, 1, XStdICCTextStyle, &tp) >= Success)
        {
            XChangeProperty(dpy, W(h), XInternAtom(dpy, "_NET_WM_NAME", False), XInternAtom(dpy, "UTF8_STRING", False), 8,
                            PropModeReplace, (unsigned char *)s, (int)strlen(s));
            XSetWMName(dpy, W(h), &tp);
            XFree(tp.value);
            ok = 1;
        }
        ok = end() && ok;
    }
    free(s);
    if (ok && res) *res = 1;
    return ok;
}

BOOL PrintWindow(void *h, void *dc, uint32_t flags) { (void)h; (void)dc; (void)flags; return 0; }
BOOL ReleaseCapture(void) { return 0; }
uint32_t GetDpiForSystem(void) { return 96; }
uint32_t GetDpiForWindow(void *h) { (void)h; return 0; }
void *MonitorFromPoint(int64_t pt, uint32_t flags) { (void)pt; (void)flags; return NULL; }
int PrivateExtractIcons(const uint16_t *path, int index, int cx, int cy, void **icons, uint32_t *ids, uint32_t count, uint32_t flags)
{ (void)path; (void)index; (void)cx; (void)cy; (void)icons; (void)ids; (void)count; (void)flags; return 0; }
BOOL DestroyIcon(void *icon) { (void)icon; return 0; }
