/*
 * winstandin: a stand-in on Linux for the few Windows calls CyveRel makes (user32, gdi32,
 * opengl32's wgl calls, kernel32's GlobalMemoryStatusEx), written over Xlib and GLX.
 * A Mono WinForms window handle is its X window id, and a DC here is that same window id.
 * Every gl* and glu* call is not defined here: this library is linked to Mesa's libGL and
 * libGLU, so Mono finds those symbols through it. The program's App.config (Mono dllmap)
 * sends user32.dll, gdi32.dll, opengl32.dll, glu32.dll and kernel32.dll to this library.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>
#include <stdio.h>
#include <string.h>
#include <sys/sysinfo.h>

/* The Win32 PIXELFORMATDESCRIPTOR, as NativeMethods.PixelFormatDescriptor lays it out. */
typedef struct
{
    unsigned short nSize, nVersion;
    unsigned int dwFlags;
    unsigned char iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift;
    unsigned char cBlueBits, cBlueShift, cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits;
    unsigned char cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits;
    unsigned char cAuxBuffers, iLayerType, bReserved;
    unsigned int dwLayerMask, dwVisibleMask, dwDamageMask;
} PIXELFORMATDESCRIPTOR;

/* The Win32 MEMORYSTATUSEX. */
typedef struct
{
    unsigned int dwLength, dwMemoryLoad;
    unsigned long long ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    unsigned long long ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

#define PFD_DOUBLEBUFFER 0x01
#define GW_CHILD 5
#define SWP_NOSIZE 0x01
#define SWP_NOMOVE 0x02
#define SWP_SHOWWINDOW 0x40

static Display *display;
static int x_failed;

/* The stand-in's own connection to the X server the WinForms windows live on. */
static Display *dpy(void)
{
    if (!display)
        display = XOpenDisplay(NULL);
    return display;
}

static int note_error(Display *d, XErrorEvent *e)
{
    x_failed = 1;
    return 0;
}

/* Reads a window's attributes; 0 when the window does not exist (no X error is raised). */
static int attributes(Window w, XWindowAttributes *a)
{
    if (!dpy() || !w)
        return 0;
    XSync(display, False);
    x_failed = 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(note_error);
    int ok = XGetWindowAttributes(display, w, a);
    XSync(display, False);
    XSetErrorHandler(old);
    return ok && !x_failed;
}

/* The window's parent, 0 for a top-level window (its parent is the root). */
static Window parent_of(Window w)
{
    Window root, parent, *children;
    unsigned int count;
    XWindowAttributes a;
    if (!attributes(w, &a) || !XQueryTree(display, w, &root, &parent, &children, &count))
        return 0;
    if (children)
        XFree(children);
    return parent == root ? 0 : parent;
}

/* A Mono control's handle is the only child of an outer X window that Mono keeps, moves and
   watches (its size reaches the control from that window's ConfigureNotify): the window calls
   reparent, move, size and raise that outer window, as Windows moves the one window it has. */
static Window outer_of(Window w)
{
    Window p = parent_of(w);
    return p ? p : w;
}

/* Formats chosen by SetPixelFormat, by window (a window's format is set once), with the size
   the window had when its context was last made current; the slot of a window that is gone is
   taken again. */
static struct { Window window; int format, width, height; } formats[256];

static int format_slot(Window w)
{
    XWindowAttributes a;
    for (int i = 0; i < 256; i++)
        if (formats[i].window == w)
            return i;
    for (int i = 0; i < 256; i++)
        if (!formats[i].window || !attributes(formats[i].window, &a))
            return i;
    return -1;
}

void *GetDC(void *hwnd)
{
    return dpy() ? hwnd : NULL;
}

int ReleaseDC(void *hwnd, void *dc)
{
    return 1;
}

/* Returns the 1-based index of the GLX frame buffer config that has the window's own visual
   (GLX draws only through a matching visual), best fitting the descriptor; 0 when none does. */
int ChoosePixelFormat(void *dc, const PIXELFORMATDESCRIPTOR *pfd)
{
    XWindowAttributes a;
    int count, best = 0, best_score = -1;
    if (!attributes((Window)dc, &a))
        return 0;
    GLXFBConfig *configs = glXGetFBConfigs(display, XScreenNumberOfScreen(a.screen), &count);
    for (int i = 0; i < count; i++)
    {
        int visual, type, dbl, depth, stencil;
        glXGetFBConfigAttrib(display, configs[i], GLX_VISUAL_ID, &visual);
        glXGetFBConfigAttrib(display, configs[i], GLX_RENDER_TYPE, &type);
        glXGetFBConfigAttrib(display, configs[i], GLX_DOUBLEBUFFER, &dbl);
        glXGetFBConfigAttrib(display, configs[i], GLX_DEPTH_SIZE, &depth);
        glXGetFBConfigAttrib(display, configs[i], GLX_STENCIL_SIZE, &stencil);
        if ((VisualID)visual != XVisualIDFromVisual(a.visual) || !(type & GLX_RGBA_BIT))
            continue;
        int score = (dbl == !!(pfd->dwFlags & PFD_DOUBLEBUFFER)) * 4
            + (stencil >= pfd->cStencilBits) * 2 + (depth >= pfd->cDepthBits);
        if (score > best_score)
        {
            best_score = score;
            best = i + 1;
        }
    }
    if (configs)
        XFree(configs);
    return best;
}

int SetPixelFormat(void *dc, int format, const PIXELFORMATDESCRIPTOR *pfd)
{
    int i = format_slot((Window)dc);
    if (i < 0 || (formats[i].window == (Window)dc && formats[i].format != format))
        return 0;
    if (formats[i].window != (Window)dc)
        formats[i].width = formats[i].height = 0;
    formats[i].window = (Window)dc;
    formats[i].format = format;
    return 1;
}

void *wglCreateContext(void *dc)
{
    XWindowAttributes a;
    int count;
    GLXContext context = NULL;
    if (!attributes((Window)dc, &a))
        return NULL;
    int i = format_slot((Window)dc);
    GLXFBConfig *configs = glXGetFBConfigs(display, XScreenNumberOfScreen(a.screen), &count);
    if (i >= 0 && formats[i].window == (Window)dc && formats[i].format <= count)
        context = glXCreateNewContext(display, configs[formats[i].format - 1], GLX_RGBA_TYPE, NULL,
            True);
    if (configs)
        XFree(configs);
    return context;
}

/* WGL draws at a window's new size at once; Mesa's software renderer takes it at the next
   swap. So when a context is made current on a window whose size has changed since the last
   time, the buffers are swapped once first (the frame shown before is shown again). */
int wglMakeCurrent(void *dc, void *context)
{
    XWindowAttributes a;
    int i;
    if (!dpy())
        return 0;
    int ok = glXMakeCurrent(display, context ? (Window)dc : None, (GLXContext)context);
    if (ok && context && attributes((Window)dc, &a) && (i = format_slot((Window)dc)) >= 0
        && formats[i].window == (Window)dc)
    {
        if (formats[i].width && (formats[i].width != a.width || formats[i].height != a.height))
            glXSwapBuffers(display, (Window)dc);
        formats[i].width = a.width;
        formats[i].height = a.height;
    }
    return ok;
}

int wglDeleteContext(void *context)
{
    if (!dpy() || !context)
        return 0;
    glXDestroyContext(display, (GLXContext)context);
    return 1;
}

int SwapBuffers(void *dc)
{
    if (!dpy())
        return 0;
    glXSwapBuffers(display, (Window)dc);
    return 1;
}

void *SetParent(void *child, void *parent)
{
    XWindowAttributes a;
    Window outer = outer_of((Window)child);
    Window old = parent_of(outer);
    Window to = parent ? (Window)parent : DefaultRootWindow(display);
    if (!attributes(outer, &a))
        return NULL;
    XReparentWindow(display, outer, to, 0, 0);
    XSync(display, False);
    return (void *)(old ? old : DefaultRootWindow(display));
}

void *GetParent(void *hwnd)
{
    return (void *)parent_of(outer_of((Window)hwnd));
}

/* Only GW_CHILD is asked for: the topmost child (XQueryTree lists children bottom to top), as
   the handle inside its outer window. */
void *GetWindow(void *hwnd, unsigned int command)
{
    Window root, parent, *children, top = 0;
    unsigned int count;
    XWindowAttributes a;
    if (command != GW_CHILD || !attributes((Window)hwnd, &a)
        || !XQueryTree(display, (Window)hwnd, &root, &parent, &children, &count))
        return NULL;
    if (count)
        top = children[count - 1];
    if (children)
        XFree(children);
    if (top && XQueryTree(display, top, &root, &parent, &children, &count))
    {
        if (count == 1)
            top = children[0];
        if (children)
            XFree(children);
    }
    return (void *)top;
}

int IsWindow(void *hwnd)
{
    XWindowAttributes a;
    return attributes((Window)hwnd, &a);
}

int IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    return attributes((Window)hwnd, &a) && a.map_state == IsViewable;
}

int MoveWindow(void *hwnd, int x, int y, int width, int height, int repaint)
{
    XWindowAttributes a;
    if (!attributes((Window)hwnd, &a))
        return 0;
    XMoveResizeWindow(display, outer_of((Window)hwnd), x, y, width, height);
    XSync(display, False);
    return 1;
}

/* Honours the z-order (raised to the top), SWP_NOMOVE, SWP_NOSIZE and SWP_SHOWWINDOW. */
int SetWindowPos(void *hwnd, void *after, int x, int y, int width, int height, unsigned int flags)
{
    XWindowAttributes a;
    Window outer = outer_of((Window)hwnd);
    if (!attributes(outer, &a))
        return 0;
    if (!(flags & SWP_NOMOVE))
        XMoveWindow(display, outer, x, y);
    if (!(flags & SWP_NOSIZE))
        XResizeWindow(display, outer, width, height);
    if (flags & SWP_SHOWWINDOW)
        XMapWindow(display, outer);
    XRaiseWindow(display, outer);
    XSync(display, False);
    return 1;
}

/* Physical memory from sysinfo; "available" is MemAvailable of /proc/meminfo (free memory plus
   what the kernel can reclaim), as Windows counts standby memory as available. */
int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    char line[128];
    unsigned long long available = 0;
    if (sysinfo(&info) != 0)
        return 0;
    FILE *file = fopen("/proc/meminfo", "r");
    while (file && fgets(line, sizeof line, file))
        if (sscanf(line, "MemAvailable: %llu kB", &available) == 1)
        {
            available *= 1024;
            break;
        }
    if (file)
        fclose(file);
    if (!available)
        available = (unsigned long long)info.freeram * info.mem_unit;
    memset((char *)status + 4, 0, sizeof *status - 4);
    status->ullTotalPhys = (unsigned long long)info.totalram * info.mem_unit;
    status->ullAvailPhys = available;
    status->dwMemoryLoad = (unsigned int)(100 - available * 100 / status->ullTotalPhys);
    return 1;
}
