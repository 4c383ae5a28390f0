/*
 * Stand-in for coredll.dll, the Windows CE system library: FindWindow and SetForegroundWindow
 * over Xlib. Windows CE handles leave the low bit free (Program.Main ORs 1 into them), so a
 * handle is the X window id shifted left by one.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

static Window FindByName(Display *display, Window window, const char *windowName)
{
    Window root, parent, found = 0;
    Window *children = NULL;
    unsigned int count = 0, i;
    char *name = NULL;

    if (XFetchName(display, window, &name) && name != NULL)
    {
        if (strcmp(name, windowName) == 0)
        {
            found = window;
        }
        XFree(name);
    }
    if (found == 0 && XQueryTree(display, window, &root, &parent, &children, &count))
    {
        for (i = 0; i < count && found == 0; i++)
        {
            found = FindByName(display, children[i], windowName);
        }
        if (children != NULL)
        {
            XFree(children);
        }
    }
    return found;
}

/* className is null in the program and is ignored. */
intptr_t FindWindow(const char *className, const char *windowName)
{
    Display *display = XOpenDisplay(NULL);
    Window found;

    if (display == NULL)
    {
        return 0;
    }
    found = FindByName(display, DefaultRootWindow(display), windowName);
    XCloseDisplay(display);
    return (intptr_t)found << 1;
}

int SetForegroundWindow(intptr_t hWnd)
{
    Display *display = XOpenDisplay(NULL);

    if (display == NULL)
    {
        return 0;
    }
    XRaiseWindow(display, (Window)(hWnd >> 1));
    XCloseDisplay(display);
    return 1;
}
