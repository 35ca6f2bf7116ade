/*
 * Hosts an OpenGL context in a WinForms control. When the window handle is created, it picks a
 * pixel format (preferring a 4x multisampled one), creates a context and raises ContextReady. Each
 * paint makes the context current, raises Render and swaps buffers, so subscribers do their
 * drawing inside those events.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TeldeTec;

/// <summary>Legacy-OpenGL viewport control.</summary>
partial class GLView : Control
{
    nint hdc, hrc;

    public event Action? ContextReady;
    public event Action? Render;
    /// <summary>True when a multisampled pixel format was chosen.</summary>
    public static bool Multisampled;

    public GLView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.Opaque, true);
    }

    protected override CreateParams CreateParams
    {
        // CS_OWNDC gives the window a private device context, so the one saved in hdc stays valid
        // for later paints.
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x20; return cp; } // CS_OWNDC
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        hdc = GL.GetDC(Handle);
        var pfd = new PFD
        {
            nSize = (ushort)Marshal.SizeOf<PFD>(), nVersion = 1,
            dwFlags = 0x25, cColorBits = 32, cDepthBits = 24, cStencilBits = 8,
        };
        int fmt = 0;
        // Any failure while probing the extension counts as having no multisample format.
        try { fmt = MultisampleFormat(hdc); } catch { fmt = 0; }
        Multisampled = fmt != 0;
        if (fmt == 0) fmt = GL.ChoosePixelFormat(hdc, ref pfd);
        // The format must be set before wglCreateContext; with an ARB-chosen index, pfd only
        // supplies the struct the call expects.
        GL.SetPixelFormat(hdc, fmt, ref pfd);
        hrc = GL.wglCreateContext(hdc);
        GL.wglMakeCurrent(hdc, hrc);
        ContextReady?.Invoke();
    }

    /// <summary>
    /// Background erase is skipped to avoid flicker; the GL frame replaces the background.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Paints that arrive before the handle exists have no context to draw with.
        if (hrc == 0) return;
        GL.wglMakeCurrent(hdc, hrc);
        Render?.Invoke();
        GL.SwapBuffers(hdc);
    }

    /// <summary>
    /// Treats every key as input, so arrow and Tab keys reach the key events instead of moving
    /// focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate bool ChooseFormatARB(nint hdc, int[] iAttribs, float[] fAttribs, uint max, int[] formats, out uint count);

    /// <summary>A 4x multisampled format through wglChoosePixelFormatARB, or 0 where the driver has none.</summary>
    static int MultisampleFormat(nint dc)
    {
        var fp = GL.wglGetProcAddress("wglChoosePixelFormatARB");
        if (fp == 0) return 0;
        var choose = Marshal.GetDelegateForFunctionPointer<ChooseFormatARB>(fp);
        // DRAW_TO_WINDOW, SUPPORT_OPENGL, DOUBLE_BUFFER, COLOR/DEPTH/STENCIL bits, SAMPLE_BUFFERS, SAMPLES
        int[] a = [0x2001, 1, 0x2010, 1, 0x2011, 1, 0x2014, 32, 0x2022, 24, 0x2023, 8, 0x2041, 1, 0x2042, 4, 0];
        var f = new int[1];
        // The attribute list ends in 0. With one slot, only the best match comes back, and 0 means
        // no format.
        return choose(dc, a, [0], 1, f, out uint n) && n > 0 ? f[0] : 0;
    }
}
