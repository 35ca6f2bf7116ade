/*
 * Draws the build through a fixed-function OpenGL view and converts between pixels and world space
 * using the camera. Draw runs each frame in a fixed order: opaque parts, grid, shadows,
 * transparent parts from back to front without writing depth, selection outlines, and the tool. It
 * then trims the geometry cache and saves any requested screenshot. Textures and display lists are
 * made on first use and cached in tex, textTex and the mesh fields. ContextReady sets the GL state
 * and clears those caches whenever a new context appears.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace TeldeTec;

// The viewport: camera matrices, parts with their materials and text, outline, grid, fog, shadows, screenshots.
partial class MainForm
{
    /// <summary>
    /// cam is the eye position in world units.
    /// </summary>
    internal V3 cam;
    internal float yaw, pitch; // degrees; yaw 0 looks along -Z
    const float Fov = 60;
    readonly Dictionary<Material, uint> tex = [];
    readonly Dictionary<Part, (string key, uint id)> textTex = [];
    uint sphereList;
    string? shotPath;
    static readonly V3 Sun = new V3(0.45f, 1, 0.3f).Normalized;

    /// <summary>
    /// At yaw 0 and pitch 0 this is (0,0,-1); at yaw 90 it is (1,0,0); at pitch 90 it points
    /// straight up.
    /// </summary>
    internal V3 Fwd => new(MathF.Cos(pitch * MathF.PI / 180) * MathF.Sin(yaw * MathF.PI / 180), MathF.Sin(pitch * MathF.PI / 180), -MathF.Cos(pitch * MathF.PI / 180) * MathF.Cos(yaw * MathF.PI / 180));
    /// <summary>
    /// Right always lies in the ground plane; UpV completes the frame perpendicular to both.
    /// </summary>
    internal V3 Right => V3.Cross(Fwd, V3.Up).Normalized;
    internal V3 UpV => V3.Cross(Right, Fwd);
    /// <summary>
    /// TanH is the tangent of half the vertical field of view: tan 30°, about 0.577.
    /// </summary>
    float TanH => MathF.Tan(Fov * MathF.PI / 360);
    /// <summary>
    /// Both sides are kept at least 1, so a minimised view never divides by zero.
    /// </summary>
    float Aspect => Math.Max(1, view.Width) / (float)Math.Max(1, view.Height);

    /// <summary>
    /// Inverts Fwd: pitch comes from asin of the direction's Y, and yaw from atan2(X, -Z).
    /// </summary>
    internal void LookAt(V3 from, V3 to)
    {
        var d = (to - from).Normalized;
        cam = from; pitch = MathF.Asin(d.Y) * 180 / MathF.PI; yaw = MathF.Atan2(d.X, -d.Z) * 180 / MathF.PI;
        view.Invalidate();
    }
    internal void ResetCamera() => LookAt(new V3(16, 14, 26), new V3(0, 2, 0));

    /// <summary>World ray through a viewport pixel.</summary>
    internal V3 RayDir(Point m) => (Fwd + Right * ((2f * m.X / view.Width - 1) * TanH * Aspect) + UpV * ((1 - 2f * m.Y / view.Height) * TanH)).Normalized;
    /// <summary>Viewport pixel of a world point (far off-screen when behind the camera).</summary>
    internal PointF ToScreen(V3 p)
    {
        // The depth along Fwd is clamped to 0.001, so points behind the camera end up far
        // off-screen instead of dividing by zero.
        var d = p - cam; float z = MathF.Max(V3.Dot(d, Fwd), 1e-3f);
        // Screen Y grows downward; a point straight ahead maps to the centre (Width/2, Height/2).
        return new PointF((1 + V3.Dot(d, Right) / (z * TanH * Aspect)) * view.Width / 2, (1 - V3.Dot(d, UpV) / (z * TanH)) * view.Height / 2);
    }

    void InitView()
    {
        // This runs for each new GL context and sets the fixed-function state that every frame
        // relies on.
        view.ContextReady += () =>
        {
            GL.glEnable(GL.DEPTH_TEST); GL.glDepthFunc(GL.LEQUAL); GL.glShadeModel(GL.SMOOTH); GL.glEnable(GL.NORMALIZE);
            GL.glEnable(GL.LIGHT0); GL.glEnable(GL.LIGHT1);
            GL.glColorMaterial(GL.FRONT_AND_BACK, GL.AMBIENT_AND_DIFFUSE); GL.glEnable(GL.COLOR_MATERIAL);
            // A separate specular colour keeps highlights white on top of textured parts.
            GL.glLightModeli(GL.LIGHT_MODEL_COLOR_CONTROL, (int)GL.SEPARATE_SPECULAR_COLOR);
            GL.glLightModelfv(GL.LIGHT_MODEL_AMBIENT, [0.32f, 0.33f, 0.36f, 1]);
            GL.glLightfv(GL.LIGHT0, GL.DIFFUSE, [0.8f, 0.78f, 0.72f, 1]); GL.glLightfv(GL.LIGHT0, GL.SPECULAR, [1, 1, 1, 1]);
            GL.glLightfv(GL.LIGHT1, GL.DIFFUSE, [0.25f, 0.27f, 0.32f, 1]); GL.glLightfv(GL.LIGHT1, GL.SPECULAR, [0, 0, 0, 1]);
            GL.glHint(GL.LINE_SMOOTH_HINT, GL.NICEST); GL.glEnable(GL.MULTISAMPLE);
            // Fog is linear from 80 to 300 units; Draw sets its colour each frame to match the
            // background.
            GL.glFogi(GL.FOG_MODE, (int)GL.LINEAR); GL.glFogf(GL.FOG_START, 80); GL.glFogf(GL.FOG_END, 300);
            // Rows are 4-byte aligned, which matches the 32-bit rows that SaveFrame reads back.
            GL.glPixelStorei(GL.PACK_ALIGNMENT, 4);
            // lists and textures of an earlier context are gone
            tex.Clear(); textTex.Clear(); sphereList = 0; GeoCache.Forget();
            // Setting the list ids to 0 makes CallPart compile the meshes again in the new
            // context.
            foreach (var m in parts.Select(p => p.Mesh).OfType<MeshData>()) m.GlList = m.GlEdges = 0;
        };
        view.Render += Draw;
        view.Resize += (s, e) => view.Invalidate();
        view.MouseEnter += (s, e) => { if (!NoInput) view.Focus(); }; // the wheel and the fly keys reach the viewport under the pointer
    }

    /// <summary>
    /// This is the column-major view matrix: rows come from the camera axes, looking down -f, and
    /// the camera position is moved to the origin.
    /// </summary>
    static float[] Mat4(V3 r, V3 u, V3 f, V3 t) => [r.X, u.X, -f.X, 0, r.Y, u.Y, -f.Y, 0, r.Z, u.Z, -f.Z, 0, -V3.Dot(r, t), -V3.Dot(u, t), V3.Dot(f, t), 1];

    /// <summary>
    /// There is one texture per material, drawn tinted white so that glColor gives the part's
    /// colour.
    /// </summary>
    uint Texture(Material m)
    {
        if (tex.TryGetValue(m, out var id)) return id;
        using var b = Materials.Tinted(m, Color.White, 256);
        return tex[m] = Upload(b, true);
    }
    /// <summary>
    /// The bitmap is uploaded as BGRA bytes with a full mipmap chain; the caller owns the returned
    /// id.
    /// </summary>
    static uint Upload(Bitmap b, bool repeat)
    {
        var ids = new uint[1]; GL.glGenTextures(1, ids);
        GL.glBindTexture(GL.TEXTURE_2D, ids[0]);
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new byte[b.Width * b.Height * 4]; Marshal.Copy(d.Scan0, px, 0, px.Length); b.UnlockBits(d);
        // gluBuild2DMipmaps rescales images to power-of-two sizes, so sign bitmaps of any height
        // can be uploaded.
        GL.gluBuild2DMipmaps(GL.TEXTURE_2D, 4, b.Width, b.Height, GL.BGRA, GL.UNSIGNED_BYTE, px);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, (int)GL.LINEAR_MIPMAP_LINEAR);
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, (int)GL.LINEAR);
        // Material textures repeat across faces; sign text is clamped so its edges do not bleed
        // across.
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_S, (int)(repeat ? GL.REPEAT : GL.CLAMP_TO_EDGE));
        GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_T, (int)(repeat ? GL.REPEAT : GL.CLAMP_TO_EDGE));
        GL.glTexParameterf(GL.TEXTURE_2D, GL.MAX_ANISOTROPY, 8);
        return ids[0];
    }

    /// <summary>The biggest font, up to TextSize % of the sign's height a line, at which every line fits the sign.</summary>
    internal static Font SignFont(Part p, Graphics g, Size px)
    {
        // Lines are split at the two characters backslash and n, not at real line breaks.
        var lines = p.Text.Split(["\\n"], StringSplitOptions.None);
        var st = (p.Bold ? FontStyle.Bold : 0) | (p.Italic ? FontStyle.Italic : 0);
        float h = px.Height * p.TextSize / 100f;
        while (true)
        {
            var f = new Font(p.Font, Math.Max(h, 1), st, GraphicsUnit.Pixel);
            var sz = lines.Select(l => g.MeasureString(l, f)).ToList();
            // Each try shrinks by 8% until every line fits within 94% of the width and the lines
            // together fit 94% of the height: 100 px, then 92, then 84.64. Anything at 1 px is
            // accepted.
            if (h <= 1 || sz.Max(s => s.Width) <= px.Width * 0.94f && sz.Sum(s => s.Height) <= px.Height * 0.94f) return f;
            f.Dispose(); h *= 0.92f;
        }
    }
    internal static Bitmap SignBitmap(Part p)
    {
        // The width is fixed at 512 and the height follows the sign's aspect, kept within 16..512:
        // an 8 × 2 sign gets 128 px.
        int w = 512, h = Math.Max(16, Math.Min(512, (int)(512 * p.Size.Y / p.Size.X)));
        var b = new Bitmap(w, h);
        using var g = Graphics.FromImage(b);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using var f = SignFont(p, g, b.Size);
        using var br = new SolidBrush(p.TextColor);
        var lines = p.Text.Split(["\\n"], StringSplitOptions.None);
        // Each line gets the height of "Ag", and the block is centred vertically.
        float lh = g.MeasureString("Ag", f).Height, y = (h - lh * lines.Length) / 2;
        foreach (var l in lines) { var sz = g.MeasureString(l, f); g.DrawString(l, f, br, (w - sz.Width) / 2, y); y += lh; }
        return b;
    }
    uint SignTexture(Part p)
    {
        // The key holds everything that changes the picture. The aspect is rounded to two decimals
        // so tiny resizes reuse the texture.
        string key = string.Join("|", p.Text, p.Font, p.TextColor.ToArgb(), p.Bold, p.Italic, p.TextSize, MathF.Round(p.Size.Y / p.Size.X, 2));
        if (textTex.TryGetValue(p, out var t) && t.key == key) return t.id;
        // t is default with id 0 when the part has no texture yet, so nothing is deleted then.
        if (t.id != 0) GL.glDeleteTextures(1, [t.id]);
        using var b = SignBitmap(p);
        textTex[p] = (key, Upload(b, false));
        return textTex[p].id;
    }

    static float[] ScaleM(V3 s) => [s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1];
    /// <summary>
    /// A part counts as curved once any of Round, Bend, Twist or Taper is away from its neutral
    /// value.
    /// </summary>
    static bool Curved(Part p) => p.Round > 0.0001f || MathF.Abs(p.Bend) > 0.01f || MathF.Abs(p.Twist) > 0.01f || MathF.Abs(p.Taper - 100) > 0.01f;

    /// <summary>Faces (or edges) of a part in its own frame: imported meshes draw their unit mesh scaled, the rest their cached Geo.</summary>
    void CallPart(Part p, bool edges)
    {
        // Undeformed imported meshes draw their stored unit triangles scaled by Size. Curved ones
        // go through Geo like every other shape.
        if (p.Shape == Shape.Mesh && p.Mesh != null && !Curved(p))
        {
            GL.glPushMatrix(); GL.glMultMatrixf(ScaleM(p.Size));
            if (edges) { if (p.Mesh.GlEdges == 0) p.Mesh.GlEdges = Meshes.CompileLines(p.Mesh.Edges); GL.glCallList(p.Mesh.GlEdges); }
            else { if (p.Mesh.GlList == 0) p.Mesh.GlList = Meshes.Compile(p.Mesh.Tris); GL.glCallList(p.Mesh.GlList); }
            GL.glPopMatrix(); return;
        }
        var g = p.Geo;
        // Each list is compiled on first use and stays in the Geo until a new context or GeoCache
        // drops it.
        if (edges) { if (g.EdgeList == 0) g.EdgeList = Meshes.CompileLines(Meshes.FeatureEdges(g.Tris)); GL.glCallList(g.EdgeList); }
        else { if (g.List == 0) g.List = Meshes.Compile(g.Tris); GL.glCallList(g.List); }
    }

    void DrawPart(Part p)
    {
        var mi = Materials.Info[p.Material];
        GL.glPushMatrix(); GL.glMultMatrixf(p.ModelMatrix());
        // Only built-in shapes get the material texture; imported meshes draw in plain colour.
        bool tx = p.Shape != Shape.Mesh;
        if (tx) { GL.glEnable(GL.TEXTURE_2D); GL.glBindTexture(GL.TEXTURE_2D, Texture(p.Material)); }
        if (mi.Unlit) GL.glDisable(GL.LIGHTING);
        GL.glMaterialfv(GL.FRONT_AND_BACK, GL.SPECULAR, [mi.Spec, mi.Spec, mi.Spec, 1]);
        GL.glMaterialf(GL.FRONT_AND_BACK, GL.SHININESS, Math.Min(mi.Shine, 128));
        // Dim darkens the material's colour; Alpha is passed on for blending.
        GL.glColor4f(p.Color.R / 255f * mi.Dim, p.Color.G / 255f * mi.Dim, p.Color.B / 255f * mi.Dim, p.Alpha);
        CallPart(p, false);
        GL.glDisable(GL.TEXTURE_2D); GL.glEnable(GL.LIGHTING);
        if (p.Shape == Shape.Text && !string.IsNullOrEmpty(p.Text))
        {
            // the sign's text on its front face, just in front of it
            GL.glEnable(GL.TEXTURE_2D); GL.glBindTexture(GL.TEXTURE_2D, SignTexture(p)); GL.glEnable(GL.BLEND); GL.glBlendFunc(GL.SRC_ALPHA, GL.ONE_MINUS_SRC_ALPHA);
            GL.glColor4f(1, 1, 1, 1);
            // The quad lies 0.01 in front of the sign's furthest Z so it does not fight with the
            // face. The texture V runs from 1 at the bottom, because the bitmap's rows go
            // top-down.
            float x = p.Size.X / 2, y = p.Size.Y / 2, z = p.Geo.Max.Z + 0.01f;
            GL.glBegin(GL.QUADS); GL.glNormal3f(0, 0, 1);
            GL.glTexCoord2f(0, 1); GL.glVertex3f(-x, -y, z); GL.glTexCoord2f(1, 1); GL.glVertex3f(x, -y, z);
            GL.glTexCoord2f(1, 0); GL.glVertex3f(x, y, z); GL.glTexCoord2f(0, 0); GL.glVertex3f(-x, y, z);
            GL.glEnd();
            GL.glDisable(GL.TEXTURE_2D); GL.glDisable(GL.BLEND);
        }
        GL.glPopMatrix();
    }

    void Draw()
    {
        // Counts frames for GeoCache, which Trim uses at the end of this frame.
        GeoCache.Frame++;
        GL.glViewport(0, 0, view.Width, view.Height);
        var bg = Back;
        GL.glClearColor(bg.R / 255f, bg.G / 255f, bg.B / 255f, 1); GL.glClearStencil(0);
        GL.glClear(GL.COLOR_BUFFER_BIT | GL.DEPTH_BUFFER_BIT | GL.STENCIL_BUFFER_BIT);
        float n = 0.1f, fr = 2000, t = TanH;
        GL.glMatrixMode(GL.PROJECTION);
        // This is a standard perspective matrix, column-major, with near 0.1 and far 2000.
        GL.glLoadMatrixf([1 / (t * Aspect), 0, 0, 0, 0, 1 / t, 0, 0, 0, 0, -(fr + n) / (fr - n), -1, 0, 0, -2 * fr * n / (fr - n), 0]);
        GL.glMatrixMode(GL.MODELVIEW);
        GL.glLoadMatrixf(Mat4(Right, UpV, Fwd, cam));
        // w = 0 makes both lights directional. They are set after the view matrix, so their
        // directions are in world space.
        GL.glLightfv(GL.LIGHT0, GL.POSITION, [Sun.X, Sun.Y, Sun.Z, 0]);
        GL.glLightfv(GL.LIGHT1, GL.POSITION, [-0.5f, 0.3f, -0.6f, 0]);
        GL.glFogfv(GL.FOG_COLOR, [bg.R / 255f, bg.G / 255f, bg.B / 255f, 1]); GL.glEnable(GL.FOG);
        GL.glEnable(GL.LIGHTING);
        if (S.Wire) GL.glPolygonMode(GL.FRONT_AND_BACK, GL.LINE);
        // Filled faces are pushed slightly back so the outlines and lines drawn later win the
        // depth test.
        GL.glEnable(GL.POLYGON_OFFSET_FILL); GL.glPolygonOffset(1, 1);
        foreach (var p in parts.Where(p => p.Alpha >= 1)) DrawPart(p);
        GL.glPolygonMode(GL.FRONT_AND_BACK, GL.FILL);
        GL.glDisable(GL.LIGHTING);
        if (S.Grid) DrawGrid();
        if (S.Shadows) DrawShadows();
        // transparent parts last, without writing depth
        GL.glEnable(GL.LIGHTING); GL.glEnable(GL.BLEND); GL.glBlendFunc(GL.SRC_ALPHA, GL.ONE_MINUS_SRC_ALPHA); GL.glDepthMask(0);
        // Farthest parts first, measured by their Pos, so nearer glass blends over farther glass.
        foreach (var p in parts.Where(p => p.Alpha < 1).OrderByDescending(p => (p.Pos - cam).Length)) DrawPart(p);
        GL.glDepthMask(1); GL.glDisable(GL.POLYGON_OFFSET_FILL);
        GL.glDisable(GL.LIGHTING); GL.glDisable(GL.FOG);
        // selection outline
        GL.glLineWidth(2); GL.glColor4f(1, 0.62f, 0.1f, 1);
        // Outlines use the edge lists, drawn in each selected part's own frame.
        foreach (var p in sel) { GL.glPushMatrix(); GL.glMultMatrixf(p.ModelMatrix()); CallPart(p, true); GL.glPopMatrix(); }
        GL.glLineWidth(1); GL.glDisable(GL.BLEND);
        DrawTool();
        GeoCache.Trim(l => GL.glDeleteLists(l, 1));
        // The path is cleared before saving, so a failed save is not retried on every frame.
        if (shotPath != null) { var sp = shotPath; shotPath = null; SaveFrame(sp); }
    }

    /// <summary>
    /// Draws 101 lines each way, one unit apart and just above the ground, with every tenth line
    /// stronger.
    /// </summary>
    void DrawGrid()
    {
        GL.glEnable(GL.BLEND); GL.glBlendFunc(GL.SRC_ALPHA, GL.ONE_MINUS_SRC_ALPHA);
        GL.glBegin(GL.LINES);
        for (int i = -50; i <= 50; i++)
        {
            float a = i % 10 == 0 ? 0.35f : 0.15f;
            if (Light) GL.glColor4f(0, 0, 0, a); else GL.glColor4f(1, 1, 1, a);
            GL.glVertex3f(i, 0.01f, -50); GL.glVertex3f(i, 0.01f, 50); GL.glVertex3f(-50, 0.01f, i); GL.glVertex3f(50, 0.01f, i);
        }
        GL.glEnd(); GL.glDisable(GL.BLEND);
    }

    /// <summary>Every part squashed onto the ground along the sun; the stencil lets each pixel darken once.</summary>
    void DrawShadows()
    {
        // Shadows draw only where the stencil is still 0 and raise it, so overlapping shadows
        // darken a pixel only once.
        GL.glEnable(GL.STENCIL_TEST); GL.glStencilFunc(GL.EQUAL, 0, 0xFF); GL.glStencilOp(GL.KEEP, GL.KEEP, GL.INCR);
        GL.glEnable(GL.BLEND); GL.glBlendFunc(GL.SRC_ALPHA, GL.ONE_MINUS_SRC_ALPHA); GL.glDepthMask(0);
        GL.glPolygonOffset(0, -2); // a slope factor would let far shadows win over the thin parts they lie under
        GL.glColor4f(0, 0, 0, Light ? 0.22f : 0.35f);
        // This column-major matrix flattens each point along the sun onto y = 0.02: x drops by
        // y·Sun.X/Sun.Y and z by y·Sun.Z/Sun.Y. With this sun, a point at height 10 moves 4.5
        // along -X and 3 along -Z.
        float[] sh = [1, 0, 0, 0, -Sun.X / Sun.Y, 0, -Sun.Z / Sun.Y, 0, 0, 0, 1, 0, 0, 0.02f, 0, 1];
        foreach (var p in parts.Where(p => p.Pos.Y + p.HalfExtentWorld(1) > 0.05f && p.Alpha > 0.3f && p.Material != Material.Neon)) // nothing under the ground casts one
        {
            GL.glPushMatrix(); GL.glMultMatrixf(sh); GL.glMultMatrixf(p.ModelMatrix()); CallPart(p, false); GL.glPopMatrix();
        }
        // The depth offset, depth writes, blending and stencil go back to the state Draw expects.
        GL.glPolygonOffset(1, 1); GL.glDepthMask(1); GL.glDisable(GL.BLEND); GL.glDisable(GL.STENCIL_TEST);
    }

    /// <summary>The next frame is saved as a PNG of the viewport.</summary>
    public void RequestShot(string path) { shotPath = path; view.Invalidate(); }
    void SaveFrame(string path)
    {
        int w = view.Width, h = view.Height;
        using var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // This reads the frame just drawn. GL rows run from the bottom, hence the flip below.
        GL.glReadPixels(0, 0, w, h, GL.BGRA, GL.UNSIGNED_BYTE, d.Scan0);
        b.UnlockBits(d);
        b.RotateFlip(RotateFlipType.RotateNoneFlipY);
        using var o = new Bitmap(w, h, PixelFormat.Format24bppRgb); // drop alpha: GL's is not meant for the image
        using (var g = Graphics.FromImage(o)) g.DrawImage(b, 0, 0, w, h);
        // Success and failure are both reported through ShotSaved, which gets null or the
        // exception.
        try { o.Save(path, ImageFormat.Png); ShotSaved?.Invoke(path, null); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ExternalException) { ShotSaved?.Invoke(path, e); }
    }
    Action<string, Exception?>? ShotSaved;
}
