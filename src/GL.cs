/*
 * Binds the fixed-function OpenGL 1.x calls in opengl32.dll, a GLU mipmap builder, and the Win32
 * GDI and user32 calls needed to put a context on a window. Enum tokens are plain uint constants
 * holding their OpenGL header values, passed straight to the calls that take them. Context setup
 * runs in a fixed order: get a device context, choose and set a pixel format described by PFD,
 * create the rendering context and make it current. Only after that do the gl* calls act. Two
 * helpers forward a System.Drawing color and a V3 vertex to immediate-mode calls.
 */
using System.Runtime.InteropServices;

namespace TeldeTec;

// Minimal OpenGL wrapper
static class GL
{
    /// <summary>
    /// Library name shared by every gl* and wgl* import below; the GDI, user32 and GLU imports name
    /// their own DLLs.
    /// </summary>
    const string L = "opengl32.dll";

    /// <summary>
    /// Values match the OpenGL headers; each call takes them as a plain uint, so the caller must
    /// pick the right token for each parameter.
    /// </summary>
    public const uint COLOR_BUFFER_BIT = 0x4000;
    public const uint DEPTH_BUFFER_BIT = 0x0100;
    public const uint DEPTH_TEST = 0x0B71;
    public const uint LIGHTING = 0x0B50;
    /// <summary>
    /// Same value as COLOR_BUFFER_BIT: a token only has meaning within the parameter of the call
    /// that takes it.
    /// </summary>
    public const uint LIGHT0 = 0x4000;
    public const uint LIGHT1 = 0x4001;
    public const uint COLOR_MATERIAL = 0x0B57;
    public const uint NORMALIZE = 0x0BA1;
    public const uint BLEND = 0x0BE2;
    public const uint SRC_ALPHA = 0x0302;
    public const uint ONE_MINUS_SRC_ALPHA = 0x0303;
    public const uint LINES = 1;
    public const uint LINE_LOOP = 2;
    public const uint LINE_STRIP = 3;
    public const uint TRIANGLES = 4;
    public const uint QUADS = 7;
    public const uint PROJECTION = 0x1701;
    public const uint MODELVIEW = 0x1700;
    public const uint POSITION = 0x1203;
    public const uint DIFFUSE = 0x1201;
    public const uint AMBIENT = 0x1200;
    public const uint FRONT_AND_BACK = 0x0408;
    public const uint AMBIENT_AND_DIFFUSE = 0x1602;
    public const uint POLYGON_OFFSET_FILL = 0x8037;
    public const uint LINE_SMOOTH = 0x0B20;
    public const uint LEQUAL = 0x0203;
    public const uint LIGHT_MODEL_AMBIENT = 0x0B53;
    public const uint SMOOTH = 0x1D01;
    public const uint COMPILE = 0x1300;
    public const uint FOG = 0x0B60;
    public const uint FOG_MODE = 0x0B65;
    public const uint LINEAR = 0x2601;
    public const uint FOG_START = 0x0B63;
    public const uint FOG_END = 0x0B64;
    public const uint FOG_COLOR = 0x0B66;
    public const uint LINE_SMOOTH_HINT = 0x0C52;
    public const uint NICEST = 0x1102;
    public const uint SPECULAR = 0x1202;
    public const uint SHININESS = 0x1601;
    public const uint LINE = 0x1B01;
    public const uint FILL = 0x1B02;
    public const uint PACK_ALIGNMENT = 0x0D05;
    public const uint BGRA = 0x80E1;
    public const uint UNSIGNED_BYTE = 0x1401;
    public const uint TEXTURE_2D = 0x0DE1;
    public const uint TEXTURE_MIN_FILTER = 0x2801;
    public const uint TEXTURE_MAG_FILTER = 0x2800;
    public const uint TEXTURE_WRAP_S = 0x2802;
    public const uint TEXTURE_WRAP_T = 0x2803;
    public const uint LINEAR_MIPMAP_LINEAR = 0x2703;
    public const uint REPEAT = 0x2901;
    public const uint CLAMP_TO_EDGE = 0x812F;
    public const uint MAX_ANISOTROPY = 0x84FE;
    public const uint STENCIL_TEST = 0x0B90;
    public const uint STENCIL_BUFFER_BIT = 0x0400;
    public const uint EQUAL = 0x0202;
    public const uint KEEP = 0x1E00;
    public const uint INCR = 0x1E02;
    public const uint LIGHT_MODEL_COLOR_CONTROL = 0x81F8;
    public const uint SEPARATE_SPECULAR_COLOR = 0x81FA;
    public const uint MULTISAMPLE = 0x809D;

    /// <summary>
    /// Takes an OR of the *_BUFFER_BIT masks, e.g. COLOR_BUFFER_BIT | DEPTH_BUFFER_BIT = 0x4100.
    /// </summary>
    [DllImport(L)] public static extern void glClear(uint m);
    [DllImport(L)] public static extern void glClearColor(float r, float g, float b, float a);
    [DllImport(L)] public static extern void glEnable(uint c);
    [DllImport(L)] public static extern void glDisable(uint c);

    [DllImport(L)] public static extern void glViewport(int x, int y, int w, int h);
    [DllImport(L)] public static extern void glMatrixMode(uint m);
    [DllImport(L)] public static extern void glLoadIdentity();
    /// <summary>
    /// Both matrix loads read 16 floats in column-major order, the layout that Part.ModelMatrix
    /// produces.
    /// </summary>
    [DllImport(L)] public static extern void glLoadMatrixf(float[] m);
    [DllImport(L)] public static extern void glMultMatrixf(float[] m);
    [DllImport(L)] public static extern void glPushMatrix();
    [DllImport(L)] public static extern void glPopMatrix();

    /// <summary>
    /// Every glBegin needs a matching glEnd; between them only vertex, normal, color and
    /// texture-coordinate calls are valid.
    /// </summary>
    [DllImport(L)] public static extern void glBegin(uint m);
    [DllImport(L)] public static extern void glEnd();
    [DllImport(L)] public static extern void glVertex3f(float x, float y, float z);
    [DllImport(L)] public static extern void glVertex2f(float x, float y);
    [DllImport(L)] public static extern void glNormal3f(float x, float y, float z);
    [DllImport(L)] public static extern void glColor4f(float r, float g, float b, float a);
    [DllImport(L)] public static extern void glLineWidth(float w);

    [DllImport(L)] public static extern void glLightfv(uint light, uint p, float[] v);
    [DllImport(L)] public static extern void glLightModelfv(uint p, float[] v);
    [DllImport(L)] public static extern void glColorMaterial(uint face, uint mode);
    [DllImport(L)] public static extern void glBlendFunc(uint s, uint d);
    /// <summary>
    /// GLboolean is one byte, so pass 0 to freeze depth writes and 1 to restore them.
    /// </summary>
    [DllImport(L)] public static extern void glDepthMask(byte flag);
    [DllImport(L)] public static extern void glDepthFunc(uint f);
    [DllImport(L)] public static extern void glPolygonOffset(float f, float u);

    /// <summary>
    /// Returns the first of n consecutive list names, or 0 if they could not be allocated;
    /// glDeleteLists frees the same range by base and count.
    /// </summary>
    [DllImport(L)] public static extern uint glGenLists(int n);
    [DllImport(L)] public static extern void glNewList(uint l, uint mode);
    [DllImport(L)] public static extern void glEndList();
    [DllImport(L)] public static extern void glCallList(uint l);

    [DllImport(L)] public static extern void glFogi(uint p, int v);
    [DllImport(L)] public static extern void glFogf(uint p, float v);
    [DllImport(L)] public static extern void glFogfv(uint p, float[] v);

    [DllImport(L)] public static extern void glHint(uint t, uint m);
    [DllImport(L)] public static extern void glShadeModel(uint m);
    [DllImport(L)] public static extern void glMaterialfv(uint face, uint p, float[] v);
    [DllImport(L)] public static extern void glMaterialf(uint face, uint p, float v);
    [DllImport(L)] public static extern void glPolygonMode(uint face, uint mode);
    [DllImport(L)] public static extern void glPixelStorei(uint p, int v);
    /// <summary>
    /// Writes w*h pixels into unmanaged memory at data; with BGRA and UNSIGNED_BYTE the buffer
    /// needs w*h*4 bytes.
    /// </summary>
    [DllImport(L)] public static extern void glReadPixels(int x, int y, int w, int h, uint fmt, uint type, nint data);
    [DllImport(L)] public static extern void glDeleteLists(uint l, int n);

    // textures
    [DllImport(L)] public static extern void glGenTextures(int n, uint[] t);
    [DllImport(L)] public static extern void glDeleteTextures(int n, uint[] t);
    [DllImport(L)] public static extern void glBindTexture(uint target, uint t);
    [DllImport(L)] public static extern void glTexParameteri(uint target, uint p, int v);
    [DllImport(L)] public static extern void glTexParameterf(uint target, uint p, float v);
    [DllImport(L)] public static extern void glTexCoord2f(float s, float t);
    /// <summary>
    /// GLU lives in glu32.dll. It returns 0 on success and builds the whole mipmap chain from one
    /// image, rescaling it when its sides are not powers of two.
    /// </summary>
    [DllImport("glu32.dll")] public static extern int gluBuild2DMipmaps(uint target, int comps, int w, int h, uint fmt, uint type, byte[] data);

    // stencil and light model
    [DllImport(L)] public static extern void glStencilFunc(uint f, int r, uint m);
    [DllImport(L)] public static extern void glStencilOp(uint f, uint zf, uint zp);
    [DllImport(L)] public static extern void glClearStencil(int s);
    [DllImport(L)] public static extern void glLightModeli(uint p, int v);

    // Context
    [DllImport(L)] public static extern nint wglGetProcAddress(string name);
    [DllImport(L)] public static extern bool wglDeleteContext(nint rc);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
    /// <summary>
    /// Fails unless SetPixelFormat has already been called on this device context.
    /// </summary>
    [DllImport(L)] public static extern nint wglCreateContext(nint dc);
    [DllImport(L)] public static extern bool wglMakeCurrent(nint dc, nint rc);

    /// <summary>
    /// Returns the 1-based index of the closest matching format, or 0 on failure; the struct goes
    /// by reference because Win32 takes a pointer.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(nint dc, ref PFD pfd);
    [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(nint dc, int f, ref PFD pfd);
    [DllImport("gdi32.dll")] public static extern bool SwapBuffers(nint dc);

    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);

    /// <summary>
    /// Scales 0-255 channels to 0..1, so 163,162,165 becomes about 0.639, 0.635, 0.647. Alpha is
    /// passed separately because the color's own A is not read.
    /// </summary>
    public static void Color(System.Drawing.Color c, float a = 1) => glColor4f(c.R / 255f, c.G / 255f, c.B / 255f, a);

    public static void V(V3 v) => glVertex3f(v.X, v.Y, v.Z);
}

/// <summary>
/// Field order and widths follow the Win32 PIXELFORMATDESCRIPTOR, and sequential layout keeps that
/// order when marshalling; nSize must hold Marshal.SizeOf&lt;PFD&gt;().
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PFD
{
    public ushort nSize, nVersion;
    public uint dwFlags;
    /// <summary>
    /// Fields left at 0 by an initializer stay 0, which for iPixelType and iLayerType selects the
    /// RGBA type and the main plane.
    /// </summary>
    public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift, cAlphaBits, cAlphaShift,
        cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits, cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
    public uint dwLayerMask, dwVisibleMask, dwDamageMask;
}
