/*
 * Stand-in for Windows' user32/dwmapi/gdi32/kernel32 under Mono on X11.
 *
 * Only the calls 빠른캡처 makes (src/Native.cs, src/Shot.cs, src/MainForm.cs,
 * src/QuickCapture/LLHook.cs, src/QuickCapture/Overlay.cs) are here, each doing the real
 * thing on the X server:
 *   RegisterHotKey/UnregisterHotKey  XGrabKey on the root; a listener thread posts WM_HOTKEY
 *                                    to the window as Mono's "_SWF_PostMessageAtom" message.
 *   SetWindowsHookEx(WH_MOUSE_LL)... XInput2 raw left-button presses, delivered to the hook
 *                                    procedure while its thread waits in GetMessage.
 *   GetForegroundWindow & co.        X input focus, mapping and geometry.
 *   GetCursorInfo/GetIconInfo/       the XFixes cursor image, drawn through libgdiplus (under
 *   DrawIconEx                       Mono an HDC from Graphics.GetHdc is the GpGraphics).
 * Mono finds this library through the dllmap lines in stubs/App.config (QuickCapture.exe.config).
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/Xfixes.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;

/* ------------------------------------------------------------------ X connections, errors */
static Display *qd, *hk;             /* queries from any thread; hotkey grabs + listener */
static Display *mine[16];            /* our connections: their errors are ours to swallow */
static XErrorHandler prev_handler;
static __thread int x_err;           /* last X error code seen on this thread */
static pthread_mutex_t lk = PTHREAD_MUTEX_INITIALIZER;

static int on_error(Display *d, XErrorEvent *e) {
    for (int i = 0; i < 16; i++)
        if (mine[i] == d) { x_err = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;   /* Mono's own connection */
}
static void own(Display *d, int add) {
    pthread_mutex_lock(&lk);
    for (int i = 0; i < 16; i++)
        if (add ? !mine[i] : mine[i] == d) { mine[i] = add ? d : NULL; break; }
    XErrorHandler old = XSetErrorHandler(on_error);  /* keep ours installed, chain the rest */
    if (old != on_error) prev_handler = old;
    pthread_mutex_unlock(&lk);
}
static Display *open_own(void) {
    Display *d = XOpenDisplay(NULL);
    if (d) own(d, 1);
    return d;
}

static void *listen_keys(void *);
static void init_once(void) {
    XInitThreads();
    qd = open_own();
    hk = open_own();
    if (hk) {
        Bool ok;
        XkbSetDetectableAutoRepeat(hk, True, &ok);   /* a held key: presses, no fake releases */
        pthread_t t;
        pthread_create(&t, NULL, listen_keys, NULL);
        pthread_detach(t);
    }
}
static int x_ready(void) {
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, init_once);
    return qd && hk;
}

/* The top-level window holding w: the child of the root on its way up. */
static Window top_of(Display *d, Window w) {
    Window root, parent, *kids;
    unsigned n;
    while (w) {
        if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (w == root) return 0;
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

/* ------------------------------------------------------------------ hotkeys */
typedef struct { Window hwnd; int id; unsigned mods, vk; KeyCode code; int norepeat, down, used; } Hot;
static Hot hots[64];
static const unsigned locks[4] = { 0, Mod2Mask, LockMask, Mod2Mask | LockMask }; /* NumLock, CapsLock */

static KeySym vk_sym(unsigned vk) {
    static const struct { unsigned short vk; KeySym ks; } t[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x13, XK_Pause}, {0x1B, XK_Escape},
        {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
        {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print},
        {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add},
        {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide}, {0x91, XK_Scroll_Lock},
        {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period},
        {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash},
        {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
    };
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (unsigned i = 0; i < sizeof t / sizeof *t; i++) if (t[i].vk == vk) return t[i].ks;
    return NoSymbol;
}
static unsigned x_mods(unsigned m) {
    return (m & 1 ? Mod1Mask : 0) | (m & 2 ? ControlMask : 0) | (m & 4 ? ShiftMask : 0) | (m & 8 ? Mod4Mask : 0);
}
static void ungrab(Hot *h) {
    for (int i = 0; i < 4; i++)
        XUngrabKey(hk, h->code, x_mods(h->mods) | locks[i], DefaultRootWindow(hk));
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mod, unsigned vk) {
    if (!x_ready()) return 0;
    KeySym ks = vk_sym(vk);
    KeyCode code = ks == NoSymbol ? 0 : XKeysymToKeycode(hk, ks);
    if (!code) return 0;
    BOOL ok = 1;
    XLockDisplay(hk);
    Hot *slot = NULL;
    for (int i = 0; i < 64; i++) {
        if (hots[i].used && hots[i].code == code && (hots[i].mods & 15) == (mod & 15)) ok = 0;
        else if (!hots[i].used && !slot) slot = &hots[i];
    }
    if (ok && slot) {
        *slot = (Hot){ (Window)hwnd, id, mod & 15, vk, code, (mod & 0x4000) != 0, 0, 1 };
        XSync(hk, False);
        x_err = 0;
        for (int i = 0; i < 4; i++)
            XGrabKey(hk, code, x_mods(mod) | locks[i], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        XSync(hk, False);
        if (x_err) { ungrab(slot); XSync(hk, False); slot->used = 0; ok = 0; }  /* BadAccess: taken */
        else XSelectInput(hk, (Window)hwnd, StructureNotifyMask);          /* to hear it destroyed */
    } else ok = 0;
    XUnlockDisplay(hk);
    return ok;
}

BOOL UnregisterHotKey(void *hwnd, int id) {
    if (!x_ready()) return 0;
    BOOL found = 0;
    XLockDisplay(hk);
    for (int i = 0; i < 64; i++)
        if (hots[i].used && hots[i].hwnd == (Window)hwnd && hots[i].id == id) {
            ungrab(&hots[i]); hots[i].used = 0; found = 1;
        }
    XSync(hk, False);
    XUnlockDisplay(hk);
    return found;
}

/* Each grabbed KeyPress becomes WM_HOTKEY, posted the way Mono's Windows Forms posts messages. */
static void *listen_keys(void *arg) {
    (void)arg;
    Atom post = XInternAtom(hk, "_SWF_PostMessageAtom", False);
    for (;;) {
        struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
        poll(&p, 1, 100);
        XLockDisplay(hk);
        while (XPending(hk)) {
            XEvent ev;
            XNextEvent(hk, &ev);
            if (ev.type == DestroyNotify)        /* as on Windows, a destroyed window's hotkeys go */
                for (int i = 0; i < 64; i++)
                    if (hots[i].used && hots[i].hwnd == ev.xdestroywindow.window) { ungrab(&hots[i]); hots[i].used = 0; }
            if (ev.type != KeyPress && ev.type != KeyRelease) continue;
            unsigned st = ev.xkey.state & (ControlMask | ShiftMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < 64; i++) {
                Hot *h = &hots[i];
                if (!h->used || h->code != ev.xkey.keycode) continue;
                if (ev.type == KeyRelease) { h->down = 0; continue; }
                if (st != x_mods(h->mods)) continue;
                int again = h->down;
                h->down = 1;
                if (again && h->norepeat) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = h->hwnd;
                m.xclient.message_type = post;
                m.xclient.format = 32;
                m.xclient.data.l[0] = (long)h->hwnd;
                m.xclient.data.l[1] = 0x0312;                      /* WM_HOTKEY */
                m.xclient.data.l[2] = h->id;
                m.xclient.data.l[3] = (long)((h->vk << 16) | h->mods);
                XSendEvent(hk, h->hwnd, False, NoEventMask, &m);
            }
        }
        XFlush(hk);
        XUnlockDisplay(hk);
    }
    return NULL;
}

/* ------------------------------------------------------------------ threads, messages, mouse hook */
typedef struct { void *hwnd; unsigned msg; intptr_t w, l; unsigned time; POINT pt; } MSG;
typedef intptr_t (*HookProc)(int code, intptr_t w, intptr_t l);
typedef struct { POINT pt; unsigned mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct Item { MSG m; struct Item *next; } Item;
typedef struct Queue { pid_t tid; int pipe[2]; Item *head, *tail; struct Queue *next; } Queue;
typedef struct Hook { pid_t tid; HookProc proc; Display *d; int xi; struct Hook *next; } Hook;
static Queue *queues;
static Hook *hooks;

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
void *GetModuleHandle(const void *name) { (void)name; return (void *)&queues; }

static Queue *queue_of(pid_t tid, int make) {
    pthread_mutex_lock(&lk);
    Queue *q = queues;
    while (q && q->tid != tid) q = q->next;
    if (!q && make && (q = calloc(1, sizeof *q)) && pipe(q->pipe) == 0) {
        q->tid = tid; q->next = queues; queues = q;
    }
    pthread_mutex_unlock(&lk);
    return q;
}

BOOL PostThreadMessage(unsigned tid, unsigned msg, intptr_t w, intptr_t l) {
    Queue *q = queue_of((pid_t)tid, 0);
    Item *it = q ? calloc(1, sizeof *it) : NULL;
    if (!it) return 0;
    it->m.msg = msg; it->m.w = w; it->m.l = l;
    pthread_mutex_lock(&lk);
    if (q->tail) q->tail->next = it; else q->head = it;
    q->tail = it;
    pthread_mutex_unlock(&lk);
    return write(q->pipe[1], "", 1) == 1;
}

void *SetWindowsHookEx(int kind, HookProc proc, void *mod, unsigned tid) {
    (void)mod; (void)tid;
    if (kind != 14) return NULL;                           /* only WH_MOUSE_LL */
    int ev, err, xi, major = 2, minor = 2;
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    if (!XQueryExtension(d, "XInputExtension", &xi, &ev, &err) || XIQueryVersion(d, &major, &minor) != Success) {
        XCloseDisplay(d);
        return NULL;
    }
    own(d, 1);
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XISetMask(bits, XI_RawButtonPress);
    XIEventMask em = { XIAllMasterDevices, sizeof bits, bits };
    XISelectEvents(d, DefaultRootWindow(d), &em, 1);
    XFlush(d);
    Hook *h = calloc(1, sizeof *h);
    h->tid = (pid_t)GetCurrentThreadId(); h->proc = proc; h->d = d; h->xi = xi;
    queue_of(h->tid, 1);
    pthread_mutex_lock(&lk);
    h->next = hooks; hooks = h;
    pthread_mutex_unlock(&lk);
    return h;
}

BOOL UnhookWindowsHookEx(void *hook) {
    pthread_mutex_lock(&lk);
    Hook **p = &hooks;
    while (*p && *p != hook) p = &(*p)->next;
    Hook *h = *p;
    if (h) *p = h->next;
    pthread_mutex_unlock(&lk);
    if (!h) return 0;
    own(h->d, 0);
    XCloseDisplay(h->d);
    free(h);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { (void)hook; (void)code; (void)w; (void)l; return 0; }

/* Runs this thread's hooks for the X events already waiting; fills fds with their connections. */
static int pump_hooks(pid_t tid, struct pollfd *fds, int max) {
    Hook *list[8];
    int n = 0;
    pthread_mutex_lock(&lk);
    for (Hook *h = hooks; h && n < max; h = h->next) if (h->tid == tid) list[n++] = h;
    pthread_mutex_unlock(&lk);
    for (int k = 0; k < n; k++) {                          /* only this thread removes these */
        Hook *h = list[k];
        while (XPending(h->d)) {
            XEvent ev;
            XNextEvent(h->d, &ev);
            XGenericEventCookie *c = &ev.xcookie;
            if (c->type != GenericEvent || c->extension != h->xi || !XGetEventData(h->d, c)) continue;
            XIRawEvent *raw = c->data;
            if (c->evtype == XI_RawButtonPress && raw->detail == 1) {
                Window r, ch; int x = 0, y = 0, wx, wy; unsigned m;
                XQueryPointer(h->d, DefaultRootWindow(h->d), &r, &ch, &x, &y, &wx, &wy, &m);
                MSLLHOOKSTRUCT s = { { x, y }, 0, 0, (unsigned)raw->time, 0 };
                h->proc(0, 0x0201, (intptr_t)&s);           /* WM_LBUTTONDOWN */
            }
            XFreeEventData(h->d, c);
        }
        fds[k].fd = ConnectionNumber(h->d); fds[k].events = POLLIN;
    }
    return n;
}

int GetMessage(MSG *out, void *hwnd, unsigned min, unsigned max) {
    (void)hwnd; (void)min; (void)max;
    pid_t tid = (pid_t)GetCurrentThreadId();
    Queue *q = queue_of(tid, 1);
    if (!q) return -1;
    for (;;) {
        pthread_mutex_lock(&lk);
        Item *it = q->head;
        if (it && !(q->head = it->next)) q->tail = NULL;
        pthread_mutex_unlock(&lk);
        if (it) {
            char c;
            if (read(q->pipe[0], &c, 1) < 0) { /* the byte only wakes poll */ }
            *out = it->m;
            free(it);
            return out->msg == 0x0012 ? 0 : 1;             /* WM_QUIT ends the loop */
        }
        struct pollfd fds[9];
        int n = pump_hooks(tid, fds + 1, 8);
        fds[0].fd = q->pipe[0]; fds[0].events = POLLIN;
        poll(fds, n + 1, -1);
    }
}

/* ------------------------------------------------------------------ windows */
void *GetForegroundWindow(void) {
    if (!x_ready()) return NULL;
    Window f; int rev;
    XGetInputFocus(qd, &f, &rev);
    return f == None || f == PointerRoot ? NULL : (void *)top_of(qd, f);
}

BOOL SetForegroundWindow(void *hwnd) {
    if (!x_ready()) return 0;
    Window t = top_of(qd, (Window)hwnd);
    if (!t) return 0;
    x_err = 0;
    XRaiseWindow(qd, t);
    XSetInputFocus(qd, t, RevertToParent, CurrentTime);
    XSync(qd, False);
    return !x_err;
}

BOOL ShowWindow(void *hwnd, int cmd) {
    if (!x_ready()) return 0;
    Window t = top_of(qd, (Window)hwnd);
    XWindowAttributes a;
    if (!t || !XGetWindowAttributes(qd, t, &a)) return 0;
    if (cmd == 0) XUnmapWindow(qd, t);                     /* SW_HIDE; anything else shows */
    else { XMapWindow(qd, (Window)hwnd); XMapRaised(qd, t); }
    XSync(qd, False);
    return a.map_state == IsViewable;
}

BOOL GetWindowRect(void *hwnd, RECT *r) {
    if (!x_ready()) return 0;
    Window t = top_of(qd, (Window)hwnd), ch;
    XWindowAttributes a;
    int x, y;
    if (!t || !XGetWindowAttributes(qd, t, &a) ||
        !XTranslateCoordinates(qd, t, a.root, -a.border_width, -a.border_width, &x, &y, &ch)) return 0;
    r->l = x; r->t = y;
    r->r = x + a.width + 2 * a.border_width; r->b = y + a.height + 2 * a.border_width;
    return 1;
}

/* X cannot keep one window out of another client's screen grab. */
BOOL SetWindowDisplayAffinity(void *hwnd, unsigned affinity) { (void)hwnd; (void)affinity; return 0; }

/* No compositor to ask: E_FAIL, so Shot.ActiveWindow falls back to GetWindowRect. */
int DwmGetWindowAttribute(void *hwnd, int attr, void *v, int size) { (void)hwnd; (void)attr; (void)v; (void)size; return (int)0x80004005; }
int DwmSetWindowAttribute(void *hwnd, int attr, const void *v, int size) { (void)hwnd; (void)attr; (void)v; (void)size; return (int)0x80004005; }

/* ------------------------------------------------------------------ cursor */
typedef struct { int cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;
typedef struct { BOOL fIcon; int xHot, yHot; void *hbmMask, *hbmColor; } ICONINFO;

BOOL GetCursorInfo(CURSORINFO *ci) {
    if (!ci || ci->cbSize < (int)sizeof *ci || !x_ready()) return 0;
    Window r, ch; int x, y, wx, wy; unsigned m;
    if (!XQueryPointer(qd, DefaultRootWindow(qd), &r, &ch, &x, &y, &wx, &wy, &m)) return 0;
    XFixesCursorImage *im = XFixesGetCursorImage(qd);
    ci->flags = im ? 1 : 0;                                 /* CURSOR_SHOWING */
    ci->hCursor = (void *)(uintptr_t)(im && im->cursor_serial ? im->cursor_serial : 1);
    ci->pt.x = x; ci->pt.y = y;
    if (im) XFree(im);
    return 1;
}

BOOL GetIconInfo(void *icon, ICONINFO *ii) {
    (void)icon;
    XFixesCursorImage *im = x_ready() ? XFixesGetCursorImage(qd) : NULL;
    if (!im) return 0;
    *ii = (ICONINFO){ 0, im->xhot, im->yhot, NULL, NULL };  /* no bitmaps handed out */
    XFree(im);
    return 1;
}

BOOL DeleteObject(void *o) { return o != NULL; }

/* hdc is libgdiplus's GpGraphics (Mono's Graphics.GetHdc hands out the graphics itself). */
BOOL DrawIconEx(void *hdc, int x, int y, void *icon, int w, int h, unsigned step, void *brush, unsigned flags) {
    (void)icon; (void)w; (void)h; (void)step; (void)brush; (void)flags;
    static int (*create)(int, int, int, int, void *, void **), (*draw)(void *, void *, int, int, int, int),
               (*dispose)(void *), (*getdc)(void *, void **), (*releasedc)(void *, void *);
    if (!create) {
        void *g = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_NOLOAD);
        if (!g) g = dlopen("libgdiplus.so.0", RTLD_NOW);
        if (!g) return 0;
        getdc = dlsym(g, "GdipGetDC"); releasedc = dlsym(g, "GdipReleaseDC");
        draw = dlsym(g, "GdipDrawImageRectI"); dispose = dlsym(g, "GdipDisposeImage");
        create = dlsym(g, "GdipCreateBitmapFromScan0");
    }
    XFixesCursorImage *im = x_ready() ? XFixesGetCursorImage(qd) : NULL;
    if (!im || !create || !draw || !dispose) { if (im) XFree(im); return 0; }
    int n = im->width * im->height, ok = 0;
    uint32_t *px = malloc(n * 4 + 4);
    for (int i = 0; px && i < n; i++) px[i] = (uint32_t)im->pixels[i];  /* unsigned long → 32-bit ARGB */
    void *bmp = NULL;
    /* XFixes pixels are premultiplied: PixelFormat32bppPARGB */
    if (px && create(im->width, im->height, im->width * 4, 0x000E200B, px, &bmp) == 0) {
        int st = draw(hdc, bmp, x, y, im->width, im->height);
        if (st == 4 && getdc && releasedc) {                /* ObjectBusy: its DC is out */
            void *dc = hdc;
            releasedc(hdc, hdc);
            st = draw(hdc, bmp, x, y, im->width, im->height);
            getdc(hdc, &dc);                                /* hand the DC back to the caller */
        }
        ok = st == 0;
        dispose(bmp);
    }
    free(px);
    XFree(im);
    return ok;
}
