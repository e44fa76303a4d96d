/*
 * Stand-in for Windows' user32.dll over X11 (Xlib, XFixes): the functions that PocketTray and
 * ClaudeDesktopBridge import, with the signatures their DllImports declare. Mono loads it as
 * libuser32.so from the exe's folder. A window handle is an X window id. Messages reach a Mono
 * WinForms window as the ClientMessage that Mono's X11 backend reads for PostMessage.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*WindowVisitor)(intptr_t window, intptr_t parameter);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int fixes_event = -1;
static unsigned int clipboard_sequence = 1;
static int failed;
static int (*previous_handler)(Display *, XErrorEvent *);

/* An X error (a window that is gone) marks the call as failed instead of ending the process. */
static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

/* Takes the lock and this library's own connection; NULL when there is no display. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display) {
        display = XOpenDisplay(NULL);
        int error;
        if (display && XFixesQueryExtension(display, &fixes_event, &error))
            XFixesSelectSelectionInput(display, DefaultRootWindow(display), XInternAtom(display, "CLIPBOARD", False), XFixesSetSelectionOwnerNotifyMask);
    }
    if (!display) { pthread_mutex_unlock(&lock); return NULL; }
    failed = 0;
    previous_handler = XSetErrorHandler(on_error);
    return display;
}

static void end(void)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&lock);
}

static int exists(Display *d, Window window)
{
    XWindowAttributes attributes;
    return window != 0 && XGetWindowAttributes(d, window, &attributes) && !failed;
}

/* The window's name as UTF-8 (_NET_WM_NAME, else WM_NAME); the caller frees it. */
static char *window_name(Display *d, Window window)
{
    Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
    if (XGetWindowProperty(d, window, XInternAtom(d, "_NET_WM_NAME", False), 0, 4096, False, XInternAtom(d, "UTF8_STRING", False),
                           &type, &format, &count, &after, &data) == Success && data && format == 8) {
        char *name = strndup((char *)data, count);
        XFree(data);
        return name;
    }
    if (data) XFree(data);
    XTextProperty text;
    if (!XGetWMName(d, window, &text)) return NULL;
    char **list = NULL; int items = 0; char *name = NULL;
    if (Xutf8TextPropertyToTextList(d, &text, &list, &items) >= Success && items > 0) name = strdup(list[0]);
    if (list) XFreeStringList(list);
    XFree(text.value);
    return name;
}

static long property(Display *d, Window window, const char *atom, long absent)
{
    Atom type; int format; unsigned long count, after; unsigned char *data = NULL; long value = absent;
    if (XGetWindowProperty(d, window, XInternAtom(d, atom, False), 0, 1, False, AnyPropertyType, &type, &format, &count, &after, &data) == Success
        && data && count > 0 && format == 32) value = *(long *)data;
    if (data) XFree(data);
    return value;
}

static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

static Window find(Display *d, Window window, const char *title)
{
    char *name = window_name(d, window);
    int match = name && strcmp(name, title) == 0;
    free(name);
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    if (!XQueryTree(d, window, &root, &parent, &children, &count)) return 0;
    /* Mono puts a form's Text on its outer window; the form's handle is the client window in it. */
    if (match) found = count > 0 ? children[0] : window;
    for (unsigned int i = 0; !found && i < count; i++) found = find(d, children[i], title);
    if (children) XFree(children);
    return found;
}

Window FindWindow(const uint16_t *cls, const uint16_t *title)
{
    (void)cls;
    Display *d = begin();
    if (!d) return 0;
    char *wanted = utf8(title);
    Window found = find(d, DefaultRootWindow(d), wanted);
    free(wanted);
    end();
    return found;
}

Window FindWindowW(const uint16_t *cls, const uint16_t *title) { return FindWindow(cls, title); }

int PostMessage(Window window, int message, intptr_t wParam, intptr_t lParam)
{
    Display *d = begin();
    if (!d) return 0;
    int sent = 0;
    if (exists(d, window)) {
        XEvent event;
        memset(&event, 0, sizeof event);
        event.xclient.type = ClientMessage;
        event.xclient.display = d;
        event.xclient.window = window;
        event.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
        event.xclient.format = 32;
        event.xclient.data.l[0] = window;
        event.xclient.data.l[1] = message;
        event.xclient.data.l[2] = wParam;
        event.xclient.data.l[3] = lParam;
        sent = XSendEvent(d, window, False, NoEventMask, &event) && (XSync(d, False), !failed);
    }
    end();
    return sent;
}


unsigned int GetWindowThreadProcessId(Window window, unsigned int *process)
{
    Display *d = begin();
    long pid = 0;
    if (d) {
        /* The pid is on the outer window of Mono's forms, so parents are asked too. */
        while (window && exists(d, window) && (pid = property(d, window, "_NET_WM_PID", 0)) == 0) {
            Window root, parent, *children = NULL;
            unsigned int count;
            if (!XQueryTree(d, window, &root, &parent, &children, &count)) break;
            if (children) XFree(children);
            window = parent == root ? 0 : parent;
        }
        end();
    }
    if (process) *process = (unsigned int)pid;
    return pid ? 1 : 0;
}

int AllowSetForegroundWindow(unsigned int process) { (void)process; return 1; }

int EnumWindows(WindowVisitor visitor, intptr_t parameter)
{
    Display *d = begin();
    if (!d) return 0;
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count);
    end();
    /* The lock is not held while the caller's code runs, since it calls back into this library. */
    for (unsigned int i = 0; i < count; i++)
        if (!visitor((intptr_t)children[i], parameter)) break;
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(Window window)
{
    Display *d = begin();
    if (!d) return 0;
    XWindowAttributes attributes;
    int visible = XGetWindowAttributes(d, window, &attributes) && !failed && attributes.map_state == IsViewable;
    end();
    return visible;
}

int GetWindowText(Window window, uint16_t *text, int count)
{
    Display *d = begin();
    if (!d || count <= 0) { if (d) end(); return 0; }
    char *name = exists(d, window) ? window_name(d, window) : NULL;
    end();
    int length = 0;
    for (unsigned char *p = (unsigned char *)name; p && *p && length < count - 1;) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (length + 2 > count - 1) break;
            text[length++] = 0xD800 + ((c - 0x10000) >> 10);
            text[length++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else text[length++] = c;
    }
    text[length] = 0;
    free(name);
    return length;
}

int GetWindowTextW(Window window, uint16_t *text, int count) { return GetWindowText(window, text, count); }

/* Iconic is the ICCCM WM_STATE of the window (3), which ShowWindowAsync sets; it stays mapped. */
int IsIconic(Window window)
{
    Display *d = begin();
    if (!d) return 0;
    int iconic = exists(d, window) && property(d, window, "WM_STATE", 1) == IconicState;
    end();
    return iconic;
}

int ShowWindowAsync(Window window, int command)
{
    Display *d = begin();
    if (!d) return 0;
    int done = 0;
    if (exists(d, window) && (command == 4 || command == 6 || command == 9)) {
        Atom state = XInternAtom(d, "WM_STATE", False);
        long value[2] = { command == 6 ? IconicState : NormalState, None };
        XChangeProperty(d, window, state, state, 32, PropModeReplace, (unsigned char *)value, 2);
        if (command == 6) XIconifyWindow(d, window, DefaultScreen(d));
        else XMapRaised(d, window);
        done = 1;
    }
    end();
    return done;
}

int SetWindowPos(Window window, intptr_t after, int x, int y, int width, int height, unsigned int flags)
{
    (void)after; (void)x; (void)y; (void)width; (void)height; (void)flags;
    Display *d = begin();
    if (!d) return 0;
    int done = exists(d, window);
    if (done) XRaiseWindow(d, window);
    end();
    return done;
}

/* Counts the CLIPBOARD selection's owner changes that XFixes has reported to this connection. */
unsigned int GetClipboardSequenceNumber(void)
{
    Display *d = begin();
    if (!d) return 0;
    XSync(d, False);
    while (XPending(d)) {
        XEvent event;
        XNextEvent(d, &event);
        if (fixes_event >= 0 && event.type == fixes_event + XFixesSelectionNotify) clipboard_sequence++;
    }
    unsigned int sequence = clipboard_sequence;
    end();
    return sequence;
}
