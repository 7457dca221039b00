/* Stand-in for Windows' user32.dll on X11, for running the Fahrer-App under Mono. Mono loads a
 * P/Invoke of "user32.dll" from libuser32.so beside the exe; stubs/start.sh builds it there:
 *   gcc -shared -fPIC -o libuser32.so user32.c -lX11
 * It exports exactly the functions the program imports. Window handles are X window ids (a Mono
 * Form's Handle is its X window). The foreground window is the one last given to
 * SetForegroundWindow while it is shown, else the game's window (a window whose _NET_WM_PID names
 * a process called eurotrucks2 or amtrucks), else 0. Hotkeys are X key grabs on the root window;
 * a background thread posts WM_HOTKEY to the registering window through Mono's
 * _SWF_PostMessageAtom client message. There is no raw mouse input, and key names are left to the
 * program's own fallback. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef unsigned long HWND;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { int size, flags; void *cursor; POINT pos; } CURSORINFO;

/* One connection for every call and the hotkey thread; the lock keeps them apart. */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HWND foreground;
static int x_error;
static int (*old_handler)(Display *, XErrorEvent *);

static struct { HWND hwnd; int id; KeyCode code; unsigned mods; } hotkeys[16];
static int hotkey_count;
static struct { HWND hwnd; int index, value; } longs[64];
static int long_count;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy) return old_handler ? old_handler(d, e) : 0;
    x_error = e->error_code;
    return 0;
}

/* Errors on a vanished window must not reach Xlib's default handler, which ends the process. */
static void trap(void) { x_error = 0; old_handler = XSetErrorHandler(on_error); }
static int untrap(void) { XSync(dpy, False); XSetErrorHandler(old_handler); return x_error; }

static int open_display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy != NULL;
}

static int attributes(HWND w, XWindowAttributes *a)
{
    trap();
    Status ok = XGetWindowAttributes(dpy, w, a);
    return !untrap() && ok;
}

static unsigned long cardinal(HWND w, const char *name)
{
    Atom type; int format; unsigned long n, rest, value = 0; unsigned char *data = NULL;
    trap();
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, AnyPropertyType,
            &type, &format, &n, &rest, &data) == Success && data && n == 1 && format == 32)
        value = *(unsigned long *)data;
    if (data) XFree(data);
    untrap();
    return value;
}

/* The window's parent, or 0 when the window is gone or its parent is the root. */
static Window parent_of(Window w)
{
    Window root, parent, *children = NULL; unsigned n;
    trap();
    Status ok = XQueryTree(dpy, w, &root, &parent, &children, &n);
    if (untrap() || !ok) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : parent;
}

/* The nearest _NET_WM_PID up the tree, as a window manager may frame the client window. */
static unsigned long window_pid(HWND w)
{
    for (; w; w = parent_of(w)) {
        unsigned long pid = cardinal(w, "_NET_WM_PID");
        if (pid) return pid;
    }
    return 0;
}

static int is_game_pid(unsigned long pid)
{
    char path[64], name[64] = "";
    snprintf(path, sizeof path, "/proc/%lu/comm", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (!fgets(name, sizeof name, f)) name[0] = 0;
    fclose(f);
    name[strcspn(name, "\n")] = 0;
    return !strcmp(name, "eurotrucks2") || !strcmp(name, "amtrucks");
}

/* Searches two levels below the root, enough for top-level windows with or without a frame. */
static HWND find_game(Window w, int depth)
{
    Window root, parent, *children = NULL; unsigned n; HWND found = 0;
    trap();
    Status ok = XQueryTree(dpy, w, &root, &parent, &children, &n);
    if (untrap() || !ok) return 0;
    for (unsigned i = n; i-- > 0 && !found;) {
        XWindowAttributes a;
        if (!attributes(children[i], &a) || a.map_state != IsViewable) continue;
        unsigned long pid = cardinal(children[i], "_NET_WM_PID");
        if (pid && is_game_pid(pid)) found = children[i];
        else if (depth > 1) found = find_game(children[i], depth - 1);
    }
    if (children) XFree(children);
    return found;
}

HWND GetForegroundWindow(void)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    XWindowAttributes a;
    if (foreground && !(attributes(foreground, &a) && a.map_state == IsViewable)) foreground = 0;
    HWND result = foreground ? foreground : find_game(DefaultRootWindow(dpy), 2);
    pthread_mutex_unlock(&lock);
    return result;
}

/* Only recorded: Mono never moves the X input focus itself, so setting it here would keep the
 * keyboard from its windows; under Xvfb the keyboard follows the pointer. */
int SetForegroundWindow(HWND hwnd)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    XWindowAttributes a;
    int ok = attributes(hwnd, &a);
    if (ok) foreground = hwnd;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The thread id is not needed by the program; the pid is returned for it too. */
unsigned GetWindowThreadProcessId(HWND hwnd, unsigned *pid)
{
    *pid = 0;
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    XWindowAttributes a;
    if (attributes(hwnd, &a)) {
        unsigned long owner = window_pid(hwnd);
        *pid = owner ? (unsigned)owner : (unsigned)getpid();
    }
    pthread_mutex_unlock(&lock);
    return *pid;
}

static int map_state(HWND hwnd)
{
    if (!open_display()) return -1;
    pthread_mutex_lock(&lock);
    XWindowAttributes a;
    int state = attributes(hwnd, &a) ? a.map_state : -1;
    pthread_mutex_unlock(&lock);
    return state;
}

int IsWindow(HWND hwnd) { return map_state(hwnd) >= 0; }
int IsWindowVisible(HWND hwnd) { return map_state(hwnd) == IsViewable; }

/* Minimised means the window manager set WM_STATE to IconicState (3). */
int IsIconic(HWND hwnd)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    int iconic = cardinal(hwnd, "WM_STATE") == 3;
    pthread_mutex_unlock(&lock);
    return iconic;
}

int IsChild(HWND parent, HWND child)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    int found = 0;
    for (Window w = parent_of(child); w && !found; w = parent_of(w)) found = w == parent;
    pthread_mutex_unlock(&lock);
    return found;
}

int GetClientRect(HWND hwnd, RECT *rect)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    XWindowAttributes a;
    int ok = attributes(hwnd, &a);
    *rect = (RECT){ 0, 0, ok ? a.width : 0, ok ? a.height : 0 };
    pthread_mutex_unlock(&lock);
    return ok;
}

int ClientToScreen(HWND hwnd, POINT *point)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    int x, y; Window child;
    trap();
    Bool ok = XTranslateCoordinates(dpy, hwnd, DefaultRootWindow(dpy), point->x, point->y, &x, &y, &child);
    if (!untrap() && ok) { point->x = x; point->y = y; } else ok = False;
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned GetDpiForWindow(HWND hwnd) { (void)hwnd; return 96; }

/* Window styles mean nothing to X; each value is just kept so a read returns the last write. */
int GetWindowLongW(HWND hwnd, int index)
{
    for (int i = 0; i < long_count; i++)
        if (longs[i].hwnd == hwnd && longs[i].index == index) return longs[i].value;
    return 0;
}

int SetWindowLongW(HWND hwnd, int index, int value)
{
    int i = 0;
    while (i < long_count && !(longs[i].hwnd == hwnd && longs[i].index == index)) i++;
    if (i == 64) i = 0; /* a full table reuses the oldest slot */
    if (i == long_count) long_count++;
    int old = longs[i].hwnd == hwnd ? longs[i].value : 0;
    longs[i].hwnd = hwnd; longs[i].index = index; longs[i].value = value;
    return old;
}

int SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

/* Windows virtual-key code to X keysym for the keys a hotkey can use. */
static KeySym keysym(unsigned vk)
{
    static const struct { unsigned vk; KeySym sym; } table[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock},
        {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End},
        {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down},
        {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x6A, XK_KP_Multiply},
        {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide},
        {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xBA, XK_semicolon}, {0xBB, XK_plus},
        {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave},
        {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
    };
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof table / sizeof *table; i++)
        if (table[i].vk == vk) return table[i].sym;
    return NoSymbol;
}

/* A grab also holds with Caps Lock or Num Lock on, as a Windows hotkey does. */
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void *pump(void *unused)
{
    Atom post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) {
            XEvent e;
            XNextEvent(dpy, &e);
            if (e.type != KeyPress) continue;
            unsigned mods = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < hotkey_count; i++) {
                if (hotkeys[i].code != e.xkey.keycode || hotkeys[i].mods != mods) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = hotkeys[i].hwnd;
                m.xclient.message_type = post;
                m.xclient.format = 32;
                m.xclient.data.l[0] = (long)hotkeys[i].hwnd;
                m.xclient.data.l[1] = 0x0312; /* WM_HOTKEY */
                m.xclient.data.l[2] = hotkeys[i].id;
                trap();
                XSendEvent(dpy, hotkeys[i].hwnd, False, NoEventMask, &m);
                untrap();
            }
        }
        pthread_mutex_unlock(&lock);
        struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
        poll(&p, 1, 100);
    }
    return unused;
}

int RegisterHotKey(HWND hwnd, int id, unsigned mods, unsigned vk)
{
    static pthread_t thread;
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    if (!thread) pthread_create(&thread, NULL, pump, NULL);
    KeySym sym = keysym(vk);
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN. MOD_NOREPEAT is not honoured: a held key repeats. */
    unsigned xmods = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) |
                     (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    int ok = code && hotkey_count < 16;
    for (int i = 0; ok && i < hotkey_count; i++)
        if ((hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) ||
            (hotkeys[i].code == code && hotkeys[i].mods == xmods)) ok = 0;
    if (ok) {
        Window root = DefaultRootWindow(dpy);
        trap();
        for (int i = 0; i < 4; i++) XGrabKey(dpy, code, xmods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        /* Another client holding the key makes the grab fail with BadAccess. */
        if (untrap()) {
            for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, xmods | locks[i], root);
            XFlush(dpy);
            ok = 0;
        } else {
            hotkeys[hotkey_count].hwnd = hwnd; hotkeys[hotkey_count].id = id;
            hotkeys[hotkey_count].code = code; hotkeys[hotkey_count].mods = xmods;
            hotkey_count++;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(HWND hwnd, int id)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    int found = 0;
    for (int i = 0; i < hotkey_count && !found; i++) {
        if (hotkeys[i].hwnd != hwnd || hotkeys[i].id != id) continue;
        for (int j = 0; j < 4; j++) XUngrabKey(dpy, hotkeys[i].code, hotkeys[i].mods | locks[j], DefaultRootWindow(dpy));
        XFlush(dpy);
        hotkeys[i] = hotkeys[--hotkey_count];
        found = 1;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int RegisterRawInputDevices(void *devices, unsigned count, unsigned size) { return 0; }
unsigned GetRawInputData(void *input, unsigned command, void *data, unsigned *size, unsigned header) { return (unsigned)-1; }

int GetCursorInfo(CURSORINFO *info)
{
    if (!open_display()) return 0;
    pthread_mutex_lock(&lock);
    Window root, child; int x, y, wx, wy; unsigned mask;
    XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &x, &y, &wx, &wy, &mask);
    info->flags = 1; /* CURSOR_SHOWING */
    info->cursor = NULL;
    info->pos = (POINT){ x, y };
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Nothing confines the pointer here, so the clip is the whole screen. */
int GetClipCursor(RECT *rect)
{
    if (!open_display()) return 0;
    *rect = (RECT){ 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
    return 1;
}

unsigned MapVirtualKeyW(unsigned key, unsigned type) { return 0; }
int GetKeyNameTextW(int key, void *text, int size) { return 0; }
short GetKeyState(int key) { return 0; }
