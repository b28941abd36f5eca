/* Stand-in for the parts of Windows' user32 that the project calls (there is no user32 here),
   built into libuser32.so beside the assemblies:
   - RegisterClipboardFormat (the shell extension): the same name gives the same id, new names get
     ids from 0xC000 on.
   - FindWindow and PostMessage (WinClientSendWindowEvent) over the X display of DISPLAY: a window
     is a top-level X window found by its WM_CLASS name or class, and WM_QUIT asks it to close as
     a window manager does (WM_PROTOCOLS / WM_DELETE_WINDOW). */
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static char *names[0x3FFF];
static unsigned int count = 0;

unsigned int RegisterClipboardFormat(const char *name)
{
	unsigned int i;
	for (i = 0; i < count; i++) {
		if (strcmp(names[i], name) == 0) return 0xC000 + i;
	}
	if (count == sizeof(names) / sizeof(names[0])) return 0;
	names[count] = strdup(name);
	return 0xC000 + count++;
}

static Display *display = NULL;
static int failed = 0;

/* A window that is gone fails the call, as a stale handle does on Windows, instead of ending
   the process (Xlib's default). */
static int ignoreError(Display *d, XErrorEvent *error)
{
	failed = 1;
	return 0;
}

static Display *openDisplay(void)
{
	if (display == NULL && (display = XOpenDisplay(NULL)) != NULL) XSetErrorHandler(ignoreError);
	return display;
}

int FindWindow(const char *className, const char *windowName)
{
	Display *d = openDisplay();
	Window root, parent, *children = NULL;
	unsigned int n, i;
	int found = 0;
	if (d == NULL || className == NULL) return 0;
	if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
	for (i = 0; i < n && found == 0; i++) {
		XClassHint hint;
		char *name = NULL;
		if (!XGetClassHint(d, children[i], &hint)) continue;
		if ((strcmp(hint.res_name, className) == 0 || strcmp(hint.res_class, className) == 0)
		    && (windowName == NULL || (XFetchName(d, children[i], &name) && strcmp(name, windowName) == 0)))
			found = (int) children[i];
		XFree(hint.res_name);
		XFree(hint.res_class);
		if (name != NULL) XFree(name);
	}
	if (children != NULL) XFree(children);
	return found;
}

int PostMessage(int hWnd, int msg, int wParam, int lParam)
{
	Display *d = openDisplay();
	XEvent event;
	if (d == NULL || hWnd == 0 || msg != 0x12) return 0; /* only WM_QUIT */
	memset(&event, 0, sizeof(event));
	event.xclient.type = ClientMessage;
	event.xclient.window = hWnd;
	event.xclient.message_type = XInternAtom(d, "WM_PROTOCOLS", False);
	event.xclient.format = 32;
	event.xclient.data.l[0] = XInternAtom(d, "WM_DELETE_WINDOW", False);
	event.xclient.data.l[1] = CurrentTime;
	failed = 0;
	XSendEvent(d, hWnd, False, NoEventMask, &event);
	XSync(d, False);
	return !failed;
}
