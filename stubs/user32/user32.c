/*
 * Stand-in for the Windows user32.dll that TorlaVel calls (InputHook, GameWindow, PerMonitorDpi),
 * backed by the X display, so the same P/Invokes work under Mono on Linux. Mono maps "user32.dll"
 * to this library through src/App.config.
 *
 *   cc -shared -fPIC -O2 -o libuser32.so user32.c -lX11 -lXtst -lpthread   (Debian: libx11-dev libxtst-dev)
 *
 * Low-level hooks: the XRecord extension reports every key and button event on its own display
 * connection; each event is queued for the threads that installed a hook of its kind and handed to
 * the hook procedure inside that thread's GetMessageW, as Windows does. A thread's id is what Mono's
 * AppDomain.GetCurrentThreadId returns: pthread_self() cut to 32 bits.
 * Windows: an HWND is an X window id; the foreground window is the titled window holding the input
 * focus (under focus-follows-pointer, the top-level window under the pointer).
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t WBOOL;
typedef uint32_t DWORD;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; DWORD time; POINT pt; DWORD lPrivate; } MSG;
typedef struct { DWORD vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; DWORD mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_QUIT = 0x12 };

typedef struct Hook { int kind; HOOKPROC proc; int32_t thread; struct Hook *next; } Hook;
/* A queued hook call (hook set) or posted message (hook NULL) for one thread. */
typedef struct Item {
    int32_t thread; Hook *hook; uint32_t message; uintptr_t wParam; intptr_t lParam;
    union { KBDLLHOOKSTRUCT kb; MSLLHOOKSTRUCT ms; } data;
    struct Item *next;
} Item;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;   /* hooks, queue, recording */
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static Hook *hooks;
static Item *queue;
static int recording;
static Display *record_data;
static XRecordContext record_context;
static unsigned char vk_of[256];

static pthread_mutex_t xmu = PTHREAD_MUTEX_INITIALIZER;  /* the query connection */
static Display *xq;
static XErrorHandler previous_handler;

static int32_t this_thread(void) { return (int32_t)(uintptr_t)pthread_self(); }

static void push(Item *it)
{
    Item **end = &queue;
    while (*end) end = &(*end)->next;
    it->next = NULL;
    *end = it;
}

static void deliver(int kind, uintptr_t wParam, const void *data, size_t size)
{
    pthread_mutex_lock(&mu);
    for (Hook *h = hooks; h; h = h->next) {
        if (h->kind != kind) continue;
        Item *it = calloc(1, sizeof *it);
        it->thread = h->thread; it->hook = h; it->wParam = wParam;
        memcpy(&it->data, data, size);
        push(it);
    }
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
}

/* X keysym -> Windows virtual key, for the keys Keybind knows plus the modifiers. */
static unsigned char vk_for(KeySym ks, KeySym shifted)
{
    static const struct { KeySym ks; unsigned char vk; } table[] = {
        {XK_space, 0x20}, {XK_Tab, 0x09}, {XK_Return, 0x0D}, {XK_KP_Enter, 0x0D}, {XK_BackSpace, 0x08},
        {XK_Escape, 0x1B}, {XK_Insert, 0x2D}, {XK_Delete, 0x2E}, {XK_Home, 0x24}, {XK_End, 0x23},
        {XK_Prior, 0x21}, {XK_Next, 0x22}, {XK_Up, 0x26}, {XK_Down, 0x28}, {XK_Left, 0x25}, {XK_Right, 0x27},
        {XK_Caps_Lock, 0x14}, {XK_Pause, 0x13}, {XK_Scroll_Lock, 0x91}, {XK_Print, 0x2C}, {XK_Num_Lock, 0x90},
        {XK_KP_Add, 0x6B}, {XK_KP_Subtract, 0x6D}, {XK_KP_Multiply, 0x6A}, {XK_KP_Divide, 0x6F},
        {XK_semicolon, 0xBA}, {XK_equal, 0xBB}, {XK_comma, 0xBC}, {XK_minus, 0xBD}, {XK_period, 0xBE},
        {XK_slash, 0xBF}, {XK_grave, 0xC0}, {XK_bracketleft, 0xDB}, {XK_backslash, 0xDC},
        {XK_bracketright, 0xDD}, {XK_apostrophe, 0xDE},
        {XK_Shift_L, 0xA0}, {XK_Shift_R, 0xA1}, {XK_Control_L, 0xA2}, {XK_Control_R, 0xA3},
        {XK_Alt_L, 0xA4}, {XK_Alt_R, 0xA5}, {XK_ISO_Level3_Shift, 0xA5},
    };
    /* Keypad digits are the keypad keys' second level (the first is KP_Home and the like). */
    if (shifted >= XK_KP_0 && shifted <= XK_KP_9) return 0x60 + (shifted - XK_KP_0);
    if (shifted == XK_KP_Decimal) return 0x6E;
    if (ks >= XK_a && ks <= XK_z) return 'A' + (ks - XK_a);
    if (ks >= XK_0 && ks <= XK_9) return '0' + (ks - XK_0);
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + (ks - XK_F1);
    for (size_t i = 0; i < sizeof table / sizeof *table; i++)
        if (table[i].ks == ks) return table[i].vk;
    return 0;
}

static void on_record(XPointer unused, XRecordInterceptData *d)
{
    (void)unused;
    if (d->category == XRecordFromServer && d->data_len * 4 >= sizeof(xEvent)) {
        xEvent *ev = (xEvent *)d->data;
        int type = ev->u.u.type & 0x7f, detail = ev->u.u.detail;
        DWORD time = ev->u.keyButtonPointer.time;
        if (type == KeyPress || type == KeyRelease) {
            KBDLLHOOKSTRUCT k = { vk_of[detail & 0xff], detail > 8 ? detail - 8 : 0, 0, time, 0 };
            /* Keys pressed with Alt held (and Alt itself) are system keys: WM_SYSKEY*, LLKHF_ALTDOWN. */
            int alt = (ev->u.keyButtonPointer.state & Mod1Mask) || k.vkCode == 0xA4 || k.vkCode == 0xA5;
            if (alt) k.flags |= 0x20;
            if (type == KeyRelease) k.flags |= 0x80;
            if (k.vkCode)
                deliver(WH_KEYBOARD_LL, type == KeyPress ? (alt ? 0x104 : 0x100) : (alt ? 0x105 : 0x101), &k, sizeof k);
        } else if (type == ButtonPress || type == ButtonRelease) {
            int down = type == ButtonPress;
            MSLLHOOKSTRUCT m = { { ev->u.keyButtonPointer.rootX, ev->u.keyButtonPointer.rootY }, 0, 0, time, 0 };
            uintptr_t message = 0;
            switch (detail) {
            case 1: message = down ? 0x201 : 0x202; break;                      /* left */
            case 2: message = down ? 0x207 : 0x208; break;                      /* middle */
            case 3: message = down ? 0x204 : 0x205; break;                      /* right */
            case 4: case 5:                                                      /* wheel, 120 a notch */
                if (down) { message = 0x20A; m.mouseData = (DWORD)(detail == 4 ? 120 : -120) << 16; }
                break;
            case 8: case 9:                                                      /* XBUTTON1, XBUTTON2 */
                message = down ? 0x20B : 0x20C; m.mouseData = (DWORD)(detail - 7) << 16;
                break;
            }
            if (message) deliver(WH_MOUSE_LL, message, &m, sizeof m);
        }
    }
    XRecordFreeData(d);
}

static void *record_main(void *unused)
{
    (void)unused;
    XRecordEnableContext(record_data, record_context, on_record, NULL);
    return NULL;
}

/* Called under mu. Starts the one XRecord client of the process; it runs until the process ends. */
static int start_recording(void)
{
    if (recording) return 1;
    Display *control = XOpenDisplay(NULL);
    record_data = XOpenDisplay(NULL);
    int major, minor;
    if (!control || !record_data || !XRecordQueryVersion(control, &major, &minor)) return 0;
    for (int code = 8; code < 256; code++)
        vk_of[code] = vk_for(XkbKeycodeToKeysym(control, code, 0, 0), XkbKeycodeToKeysym(control, code, 0, 1));
    XRecordRange *range = XRecordAllocRange();
    range->device_events.first = KeyPress;
    range->device_events.last = ButtonRelease;
    XRecordClientSpec clients = XRecordAllClients;
    record_context = XRecordCreateContext(control, 0, &clients, 1, &range, 1);
    XFree(range);
    if (!record_context) return 0;
    XSync(control, False);
    pthread_t thread;
    if (pthread_create(&thread, NULL, record_main, NULL) != 0) return 0;
    pthread_detach(thread);
    return recording = 1;
}

void *SetWindowsHookExW(int kind, HOOKPROC proc, void *module, DWORD thread)
{
    (void)module; (void)thread;
    if ((kind != WH_KEYBOARD_LL && kind != WH_MOUSE_LL) || !proc) return NULL;
    pthread_mutex_lock(&mu);
    Hook *h = NULL;
    if (start_recording()) {
        h = calloc(1, sizeof *h);
        h->kind = kind; h->proc = proc; h->thread = this_thread(); h->next = hooks;
        hooks = h;
    }
    pthread_mutex_unlock(&mu);
    return h;
}

WBOOL UnhookWindowsHookEx(void *hook)
{
    WBOOL found = 0;
    pthread_mutex_lock(&mu);
    for (Hook **p = &hooks; *p; p = &(*p)->next)
        if (*p == hook) { *p = ((Hook *)hook)->next; found = 1; break; }
    if (found) {
        for (Item **p = &queue; *p;) {   /* calls still queued for it are dropped */
            Item *it = *p;
            if (it->hook == hook) { *p = it->next; free(it); } else p = &it->next;
        }
        free(hook);
    }
    pthread_mutex_unlock(&mu);
    return found;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;   /* every hook of the process is called anyway; there is no chain */
}

/* Waits for a posted message, calling the thread's hook procedures for input that arrives meanwhile. */
WBOOL GetMessageW(MSG *msg, void *window, uint32_t min, uint32_t max)
{
    (void)window; (void)min; (void)max;
    int32_t me = this_thread();
    pthread_mutex_lock(&mu);
    for (;;) {
        Item **p = &queue;
        while (*p && (*p)->thread != me) p = &(*p)->next;
        if (!*p) { pthread_cond_wait(&cv, &mu); continue; }
        Item *it = *p;
        *p = it->next;
        if (it->hook) {
            HOOKPROC proc = it->hook->proc;
            pthread_mutex_unlock(&mu);
            proc(0, it->wParam, (intptr_t)&it->data);   /* HC_ACTION */
            free(it);
            pthread_mutex_lock(&mu);
            continue;
        }
        pthread_mutex_unlock(&mu);
        memset(msg, 0, sizeof *msg);
        msg->message = it->message; msg->wParam = it->wParam; msg->lParam = it->lParam;
        free(it);
        return msg->message != WM_QUIT;
    }
}

WBOOL PostThreadMessageW(DWORD thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    Item *it = calloc(1, sizeof *it);
    it->thread = (int32_t)thread; it->message = message; it->wParam = wParam; it->lParam = lParam;
    pthread_mutex_lock(&mu);
    push(it);
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    return 1;
}

/* Errors on the query connection (a window closed between two calls) fail that call, nothing more. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    return d == xq ? 0 : previous_handler ? previous_handler(d, e) : 0;
}

/* Takes xmu; NULL (and xmu released) when there is no display. */
static Display *query(void)
{
    pthread_mutex_lock(&xmu);
    if (!xq && (xq = XOpenDisplay(NULL))) previous_handler = XSetErrorHandler(on_x_error);
    if (!xq) pthread_mutex_unlock(&xmu);
    return xq;
}

/* The window's title as UTF-8 (_NET_WM_NAME, else WM_NAME); 0 when it has none. */
static int title_of(Display *d, Window w, char *out, size_t size)
{
    Atom type; int format; unsigned long count, after; unsigned char *text = NULL;
    out[0] = 0;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 256, False,
                           XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &after, &text) != Success
        || !text || !count) {
        if (text) XFree(text);
        text = NULL;
        if (!XFetchName(d, w, (char **)&text) || !text) return 0;
    }
    strncpy(out, (char *)text, size - 1);
    out[size - 1] = 0;
    XFree(text);
    return out[0] != 0;
}

/* The titled window at or above w (the focus may sit on a child of the top-level window). */
static Window titled(Display *d, Window w)
{
    char title[8];
    Window root, parent, *children;
    unsigned int n;
    for (; w; w = parent) {
        if (title_of(d, w, title, sizeof title)) return w;
        if (!XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == root) return 0;
    }
    return 0;
}

void *GetForegroundWindow(void)
{
    Display *d = query();
    if (!d) return NULL;
    Window focus, root = DefaultRootWindow(d), child = 0, r;
    int revert, rx, ry, x, y;
    unsigned int mask;
    XGetInputFocus(d, &focus, &revert);
    if (focus == PointerRoot || focus == None || focus == root)
        focus = XQueryPointer(d, root, &r, &child, &rx, &ry, &x, &y, &mask) ? child : 0;
    Window w = focus ? titled(d, focus) : 0;
    pthread_mutex_unlock(&xmu);
    return (void *)(uintptr_t)w;
}

int GetWindowTextW(void *window, uint16_t *out, int max)
{
    if (max <= 0) return 0;
    char text[1024];
    int n = 0;
    Display *d = query();
    if (d) {
        title_of(d, (Window)(uintptr_t)window, text, sizeof text);
        pthread_mutex_unlock(&xmu);
        /* UTF-8 to UTF-16. */
        for (const unsigned char *p = (const unsigned char *)text; *p && n < max - 1;) {
            uint32_t c = *p++;
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            if (more) c &= 0x3F >> more;
            while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
            if (c >= 0x10000) {
                if (n + 2 > max - 1) break;
                c -= 0x10000;
                out[n++] = 0xD800 | (c >> 10);
                c = 0xDC00 | (c & 0x3FF);
            }
            out[n++] = (uint16_t)c;
        }
    }
    out[n] = 0;
    return n;
}

WBOOL GetClientRect(void *window, RECT *rect)
{
    Display *d = query();
    if (!d) return 0;
    XWindowAttributes a;
    WBOOL ok = XGetWindowAttributes(d, (Window)(uintptr_t)window, &a) != 0;
    pthread_mutex_unlock(&xmu);
    if (ok) { rect->left = rect->top = 0; rect->right = a.width; rect->bottom = a.height; }
    return ok;
}

WBOOL ClientToScreen(void *window, POINT *point)
{
    Display *d = query();
    if (!d) return 0;
    int x, y;
    Window child;
    WBOOL ok = XTranslateCoordinates(d, (Window)(uintptr_t)window, DefaultRootWindow(d), point->x, point->y, &x, &y, &child);
    pthread_mutex_unlock(&xmu);
    if (ok) { point->x = x; point->y = y; }
    return ok;
}

WBOOL GetCursorPos(POINT *point)
{
    Display *d = query();
    if (!d) return 0;
    Window root, child;
    int x, y, wx, wy;
    unsigned int mask;
    WBOOL ok = XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask);
    pthread_mutex_unlock(&xmu);
    if (ok) { point->x = x; point->y = y; }
    return ok;
}

/* X draws in physical pixels already; the context is only remembered per thread. */
void *SetThreadDpiAwarenessContext(void *context)
{
    static __thread intptr_t current = -1;   /* DPI_AWARENESS_CONTEXT_UNAWARE */
    void *previous = (void *)current;
    current = (intptr_t)context;
    return previous;
}
