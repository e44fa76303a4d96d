/*
 * Stand-in for the Claude desktop app's main window: an X11 top-level window named "Claude"
 * carrying _NET_WM_PID, mapped, running until it is closed or killed. What the app shows inside
 * it is read and worked through UI Automation, whose stand-in is stubs/UIAutomationClient.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) { fprintf(stderr, "claude: cannot open display\n"); return 1; }
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1000, 700, 0, 0, WhitePixel(display, DefaultScreen(display)));
    const char *title = "Claude";
    XStoreName(display, window, title);
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_NAME", False), XInternAtom(display, "UTF8_STRING", False), 8, PropModeReplace, (const unsigned char *)title, strlen(title));
    long pid = getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    Atom close = XInternAtom(display, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(display, window, &close, 1);
    XMapWindow(display, window);
    XFlush(display);
    for (;;) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == close) break;
    }
    XCloseDisplay(display);
    return 0;
}
