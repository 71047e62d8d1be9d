/* Stand-in for Windows' user32.dll under Mono on X11: Mono loads it as libuser32.so from beside
 * ScrollShot.exe. Window geometry answers from the X window tree (Mono's controls are X windows);
 * hotkeys are key grabs on the root window delivered as WM_HOTKEY; a posted WM_MOUSEWHEEL becomes
 * X wheel button presses. The pointer-shape calls are a plain stand-in: they succeed and change nothing. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef void *HWND;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef BOOL (*ENUMPROC)(HWND, void *);

#define WM_HOTKEY 0x0312
#define WM_MOUSEWHEEL 0x020A
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int grab_failed;

typedef struct { Window window; int id; unsigned modifiers, vk; KeyCode code; unsigned mask; } Hotkey;
static Hotkey keys[64];
static int key_count;

static int on_error(Display *d, XErrorEvent *e) { (void)d; if (e->error_code == BadAccess) grab_failed = 1; return 0; }

/* Sends a message to a Mono window the way Mono posts to itself: a ClientMessage of type
 * _SWF_PostMessageAtom to the whole window, the X parent of the control's client window. */
static void post(Window window, long message, long wparam, long lparam) {
  Window root, parent, *children; unsigned n;
  if (!XQueryTree(dpy, window, &root, &parent, &children, &n)) return;
  if (children) XFree(children);
  XEvent e; memset(&e, 0, sizeof e);
  e.xclient.type = ClientMessage; e.xclient.window = parent == root ? window : parent;
  e.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False); e.xclient.format = 32;
  e.xclient.data.l[0] = (long)window; e.xclient.data.l[1] = message; e.xclient.data.l[2] = wparam; e.xclient.data.l[3] = lparam;
  XSendEvent(dpy, e.xclient.window, False, NoEventMask, &e); XFlush(dpy);
}

static void *events(void *unused) {
  (void)unused;
  for (;;) {
    struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
    poll(&fd, 1, 100);
    pthread_mutex_lock(&lock);
    while (XPending(dpy)) {
      XEvent e; XNextEvent(dpy, &e);
      if (e.type != KeyPress) continue;
      unsigned state = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
      for (int i = 0; i < key_count; i++)
        if (keys[i].code == e.xkey.keycode && keys[i].mask == state)
          post(keys[i].window, WM_HOTKEY, keys[i].id, (long)((keys[i].modifiers & 0xF) | (keys[i].vk << 16)));
    }
    pthread_mutex_unlock(&lock);
  }
  return NULL;
}

/* Opens the stand-in's own X connection once, with its event thread. The caller holds the lock. */
static int ready(void) {
  static int started;
  if (!dpy) {
    if (!(dpy = XOpenDisplay(NULL))) return 0;
    XSetErrorHandler(on_error);
  }
  if (!started) { pthread_t t; started = pthread_create(&t, NULL, events, NULL) == 0; if (started) pthread_detach(t); }
  return 1;
}

static KeySym keysym(unsigned vk) {
  if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
  if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
  if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
  if (vk == 0x1B) return XK_Escape;
  if (vk == 0x2C) return XK_Print;
  return NoSymbol;
}

/* The key is grabbed with and without Caps Lock and Num Lock, so those never hide a press. */
static void grab(KeyCode code, unsigned mask, int on) {
  unsigned extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
  Window root = DefaultRootWindow(dpy);
  for (int i = 0; i < 4; i++) {
    if (on) XGrabKey(dpy, code, mask | extra[i], root, False, GrabModeAsync, GrabModeAsync);
    else XUngrabKey(dpy, code, mask | extra[i], root);
  }
}

BOOL SetProcessDPIAware(void) { return 1; }

/* MOD_NOREPEAT (0x4000) changes nothing here. A combination that is already registered is refused. */
BOOL RegisterHotKey(HWND hwnd, int id, unsigned modifiers, unsigned vk) {
  BOOL ok = 0;
  pthread_mutex_lock(&lock);
  KeySym sym = keysym(vk);
  if (ready() && sym != NoSymbol && key_count < 64) {
    unsigned mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) |
      (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0);
    KeyCode code = XKeysymToKeycode(dpy, sym);
    ok = code != 0;
    for (int i = 0; i < key_count && ok; i++)
      if ((keys[i].code == code && keys[i].mask == mask) || (keys[i].window == (Window)hwnd && keys[i].id == id)) ok = 0;
    if (ok) {
      grab_failed = 0; grab(code, mask, 1); XSync(dpy, False);
      if (grab_failed) { grab(code, mask, 0); XSync(dpy, False); ok = 0; }
      else keys[key_count++] = (Hotkey){ (Window)hwnd, id, modifiers, vk, code, mask };
    }
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

BOOL UnregisterHotKey(HWND hwnd, int id) {
  BOOL found = 0;
  pthread_mutex_lock(&lock);
  for (int i = 0; i < key_count; i++)
    if (keys[i].window == (Window)hwnd && keys[i].id == id) {
      grab(keys[i].code, keys[i].mask, 0); XSync(dpy, False);
      keys[i] = keys[--key_count]; found = 1; break;
    }
  pthread_mutex_unlock(&lock);
  return found;
}

/* The top-level window holding the input focus. */
HWND GetForegroundWindow(void) {
  Window focus = 0, root, parent, *children; unsigned n; int revert;
  pthread_mutex_lock(&lock);
  if (ready()) {
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == PointerRoot) focus = 0;
    while (focus && XQueryTree(dpy, focus, &root, &parent, &children, &n)) {
      if (children) XFree(children);
      if (parent == root || !parent) break;
      focus = parent;
    }
  }
  pthread_mutex_unlock(&lock);
  return (HWND)focus;
}

static BOOL geometry(HWND hwnd, RECT *r, int screen) {
  XWindowAttributes a; Window child; int x = 0, y = 0; BOOL ok = 0;
  pthread_mutex_lock(&lock);
  if (ready() && hwnd && XGetWindowAttributes(dpy, (Window)hwnd, &a)) {
    if (screen) XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height; ok = 1;
  }
  pthread_mutex_unlock(&lock);
  return ok;
}
BOOL GetWindowRect(HWND hwnd, RECT *r) { return geometry(hwnd, r, 1); }
BOOL GetClientRect(HWND hwnd, RECT *r) { return geometry(hwnd, r, 0); }
BOOL ClientToScreen(HWND hwnd, POINT *p) {
  RECT r; if (!GetWindowRect(hwnd, &r)) return 0;
  p->x += r.left; p->y += r.top; return 1;
}

BOOL IsWindowVisible(HWND hwnd) {
  XWindowAttributes a; BOOL visible = 0;
  pthread_mutex_lock(&lock);
  if (ready() && hwnd && XGetWindowAttributes(dpy, (Window)hwnd, &a)) visible = a.map_state == IsViewable;
  pthread_mutex_unlock(&lock);
  return visible;
}

static void descendants(Window w, Window **list, int *count, int *size) {
  Window root, parent, *children; unsigned n;
  if (!XQueryTree(dpy, w, &root, &parent, &children, &n)) return;
  for (unsigned i = 0; i < n; i++) {
    if (*count == *size) *list = realloc(*list, sizeof(Window) * (*size = *size * 2 + 16));
    (*list)[(*count)++] = children[i];
    descendants(children[i], list, count, size);
  }
  if (children) XFree(children);
}
/* Every descendant, as Windows does; the callback runs without the lock, since it calls back in. */
BOOL EnumChildWindows(HWND parent, ENUMPROC callback, void *parameter) {
  Window *list = NULL; int count = 0, size = 0;
  pthread_mutex_lock(&lock);
  if (ready() && parent) descendants((Window)parent, &list, &count, &size);
  pthread_mutex_unlock(&lock);
  for (int i = 0; i < count; i++) if (!callback((HWND)list[i], parameter)) break;
  free(list);
  return count > 0;
}

/* The deepest window under the screen point. */
HWND WindowFromPoint(POINT p) {
  Window w = 0, root, child; int x, y;
  pthread_mutex_lock(&lock);
  if (ready()) {
    root = w = DefaultRootWindow(dpy);
    while (XTranslateCoordinates(dpy, root, w, p.x, p.y, &x, &y, &child) && child) w = child;
  }
  pthread_mutex_unlock(&lock);
  return (HWND)w;
}

/* WM_MOUSEWHEEL becomes one X wheel press and release per notch of 120 (button 5 down, 4 up),
 * sent to the window at the point given in lParam. Other messages are posted to the Mono window. */
BOOL PostMessageW(HWND hwnd, unsigned message, long wparam, long lparam) {
  pthread_mutex_lock(&lock);
  BOOL ok = ready() && hwnd;
  if (ok && message == WM_MOUSEWHEEL) {
    int delta = (short)((wparam >> 16) & 0xFFFF), sx = (short)(lparam & 0xFFFF), sy = (short)((lparam >> 16) & 0xFFFF), x, y;
    Window child, root = DefaultRootWindow(dpy);
    XTranslateCoordinates(dpy, root, (Window)hwnd, sx, sy, &x, &y, &child);
    for (int i = 0; i < abs(delta) / 120; i++)
      for (int press = 1; press >= 0; press--) {
        XEvent e; memset(&e, 0, sizeof e);
        e.xbutton.type = press ? ButtonPress : ButtonRelease; e.xbutton.window = (Window)hwnd; e.xbutton.root = root;
        e.xbutton.x = x; e.xbutton.y = y; e.xbutton.x_root = sx; e.xbutton.y_root = sy; e.xbutton.same_screen = True;
        e.xbutton.button = delta < 0 ? Button5 : Button4;
        XSendEvent(dpy, (Window)hwnd, True, press ? ButtonPressMask : ButtonReleaseMask, &e);
      }
    XFlush(dpy);
  } else if (ok) post((Window)hwnd, message, wparam, lparam);
  pthread_mutex_unlock(&lock);
  return ok;
}
BOOL PostMessage(HWND hwnd, unsigned message, long wparam, long lparam) { return PostMessageW(hwnd, message, wparam, lparam); }

/* Pointer shapes: a plain stand-in that succeeds and changes nothing. */
static long next_handle = 0x10000;
BOOL SystemParametersInfo(unsigned action, unsigned param, void *data, unsigned flags) { (void)action; (void)param; (void)data; (void)flags; return 1; }
BOOL SystemParametersInfoW(unsigned action, unsigned param, void *data, unsigned flags) { return SystemParametersInfo(action, param, data, flags); }
void *CreateCursor(void *instance, int hx, int hy, int w, int h, const void *and_plane, const void *xor_plane) {
  (void)instance; (void)hx; (void)hy; (void)w; (void)h; (void)and_plane; (void)xor_plane; return (void *)__sync_add_and_fetch(&next_handle, 1);
}
BOOL SetSystemCursor(void *cursor, unsigned id) { (void)cursor; (void)id; return 1; }
BOOL DestroyCursor(void *cursor) { (void)cursor; return 1; }
void *LoadCursor(void *instance, void *name) { (void)instance; return name; }
void *LoadCursorW(void *instance, void *name) { return LoadCursor(instance, name); }
BOOL DrawIconEx(void *hdc, int x, int y, void *icon, int w, int h, unsigned step, void *brush, unsigned flags) {
  (void)hdc; (void)x; (void)y; (void)icon; (void)w; (void)h; (void)step; (void)brush; (void)flags; return 1;
}
