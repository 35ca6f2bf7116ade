/* Stand-in for the Windows OpenGL context calls of src/GL.cs (gdi32, user32, opengl32 wgl*) on GLX,
   for running TeldeTec under Mono on X11. Not the Windows API: a DC here is the X window itself
   (Control.Handle under Mono), a rendering context a GLX context on the window's own visual.
   Every gl and glu call goes straight to Mesa through -lGL -lGLU. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>
#include <string.h>

static Display *dpy;
static Display *D(void) { if (!dpy) dpy = XOpenDisplay(NULL); return dpy; }

void *GetDC(void *hwnd) { return hwnd; }
int ReleaseDC(void *hwnd, void *dc) { return 1; }
int ChoosePixelFormat(void *dc, void *pfd) { return 1; }
int SetPixelFormat(void *dc, int f, void *pfd) { return 1; }

void *wglCreateContext(void *dc)
{
    XWindowAttributes a; XVisualInfo t, *vi; int n;
    if (!D() || !XGetWindowAttributes(dpy, (Window)dc, &a)) return NULL;
    t.visualid = XVisualIDFromVisual(a.visual);
    vi = XGetVisualInfo(dpy, VisualIDMask, &t, &n);
    if (!vi) return NULL;
    GLXContext c = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return c;
}
int wglMakeCurrent(void *dc, void *rc) { return D() && glXMakeCurrent(dpy, rc ? (Window)dc : None, (GLXContext)rc); }
int wglDeleteContext(void *rc) { if (D()) glXDestroyContext(dpy, (GLXContext)rc); return 1; }
int SwapBuffers(void *dc) { if (!D()) return 0; glXSwapBuffers(dpy, (Window)dc); return 1; }
/* no WGL extensions on GLX: the program falls back to its plain pixel format */
void *wglGetProcAddress(const char *name) { return strncmp(name, "wgl", 3) ? (void *)glXGetProcAddress((const GLubyte *)name) : NULL; }
