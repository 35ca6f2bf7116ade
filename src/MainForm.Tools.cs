/*
 * Tools, selection and camera input for the 3D view. Mouse input runs through Press, then Drag on
 * each move, then Release. Press records the down point and the button, and on a handle hit opens
 * one undo edit and snapshots the selection into grabStart. DragHandle recomputes every step from
 * that snapshot rather than accumulating changes, and Release closes the edit. Handles are rebuilt
 * from the selection, tool and camera on each call, so hit testing and drawing agree. Held
 * movement keys drive a 16 ms timer that flies the camera.
 */
namespace TeldeTec;

enum Tool { None, Place, Move, Scale, Rotate, Paint }

// Camera, picking, the toolbar and the five tools.
partial class MainForm
{
    internal Tool tool;
    internal Shape placeShape = Shape.Block;
    internal Color color = Color.FromArgb(163, 162, 165);
    internal Material material;
    internal bool ownColor;
    /// <summary>
    /// A value of 0 turns snapping off for either step.
    /// </summary>
    internal float gridStep = 1, rotStep = 15;
    readonly AltFilter altFilter = new();
    /// <summary>
    /// Keys currently down, read by Fly.
    /// </summary>
    readonly HashSet<Keys> held = [];
    readonly System.Windows.Forms.Timer fly = new() { Interval = 16 };
    /// <summary>
    /// down is where the button went down; last is the previous mouse position, used for per-move
    /// deltas.
    /// </summary>
    Point down, last;
    MouseButtons drag;
    Handle? grab;
    /// <summary>
    /// Clones of sel taken at grab time, index-aligned with sel.
    /// </summary>
    List<Part> grabStart = [];
    /// <summary>
    /// The selection centre at grab time; move and rotate measure from it.
    /// </summary>
    V3 grabCenter;
    /// <summary>
    /// The box-select rectangle in view pixels, set only while a left drag over empty space is in
    /// progress.
    /// </summary>
    Rectangle? box;
    readonly Dictionary<Tool, ToolStripButton> toolButtons = [];
    ToolStripDropDownButton ddColor, ddMat;

    static readonly (string, Color)[] Named =
    [
        ("White", Color.FromArgb(242, 243, 243)), ("Stone Grey", Color.FromArgb(163, 162, 165)), ("Dark Grey", Color.FromArgb(99, 95, 98)), ("Black", Color.FromArgb(27, 42, 53)),
        ("Red", Color.FromArgb(196, 40, 28)), ("Orange", Color.FromArgb(218, 133, 65)), ("Yellow", Color.FromArgb(245, 205, 48)), ("Lime", Color.FromArgb(164, 189, 71)),
        ("Green", Color.FromArgb(40, 127, 71)), ("Teal", Color.FromArgb(18, 138, 130)), ("Cyan", Color.FromArgb(4, 175, 236)), ("Blue", Color.FromArgb(13, 105, 172)),
        ("Navy", Color.FromArgb(0, 32, 96)), ("Purple", Color.FromArgb(107, 50, 124)), ("Pink", Color.FromArgb(255, 102, 204)), ("Brown", Color.FromArgb(124, 92, 70)),
        ("Beige", Color.FromArgb(215, 197, 154)),
    ];
    /// <summary>
    /// Returns a new 16×16 bitmap filled with the color, for use as a menu or button image.
    /// </summary>
    static Bitmap Swatch(Color c) { var b = new Bitmap(16, 16); using (var g = Graphics.FromImage(b)) g.Clear(c); return b; }

    void BuildToolbar()
    {
        foreach (var (t, name, tip) in new[] { (Tool.None, "Select", "No tool / unequip  [Esc, or press the tool key again]"), (Tool.Place, "Place", "Place parts"), (Tool.Move, "Move", "Move"),
            (Tool.Scale, "Scale", "Ctrl = both sides   ·   Alt = all directions"), (Tool.Rotate, "Rotate", "Rotate"), (Tool.Paint, "Paint", "Paint parts with the current color & material") })
        {
            // Every tool except None shows its enum number, which is the digit key ViewKey maps to
            // it.
            var b = new ToolStripButton($"{(t == Tool.None ? "" : (int)t + " ")}{L.T(name)}") { ToolTipText = L.T(tip) };
            b.Click += (s, e) => SetTool(t);
            bar.Items.Add(toolButtons[t] = b);
        }
        bar.Items.Add(new ToolStripSeparator());
        var shapes = new ToolStripDropDownButton(L.Name(placeShape)) { ToolTipText = L.T("equips Place") };
        foreach (Shape s in Enum.GetValues(typeof(Shape)))
            if (s != Shape.Mesh) shapes.DropDownItems.Add(L.Name(s), null, (o, e) => { placeShape = s; shapes.Text = L.Name(s); SetTool(Tool.Place); });
        ddColor = new ToolStripDropDownButton(L.T("Color"), Swatch(color)) { ToolTipText = L.T("Color for new parts (also paints the selection)") };
        foreach (var (n, c) in Named) ddColor.DropDownItems.Add(L.T(n), Swatch(c), (o, e) => SetColor(c));
        ddColor.DropDownItems.Add(L.T("Custom..."), null, (o, e) => { using var d = new ColorDialog { Color = color, FullOpen = true }; if (d.ShowDialog(this) == DialogResult.OK) SetColor(d.Color); });
        ddMat = new ToolStripDropDownButton(L.T("Material")) { ToolTipText = L.T("Material for new parts (also applies to the selection)") };
        foreach (var g in Materials.Info.GroupBy(kv => kv.Value.Group).OrderBy(g => g.Key))
        {
            // Ampersands are doubled so that a group name containing "&" shows it rather than an
            // underline.
            var sub = new ToolStripMenuItem(L.Name(g.Key).Replace("&", "&&"));
            foreach (var kv in g.OrderBy(kv => kv.Key)) sub.DropDownItems.Add(L.Name(kv.Key), Swatch(kv.Value.Natural), (o, e) => SetMaterial(kv.Key));
            ddMat.DropDownItems.Add(sub);
        }
        var own = new ToolStripMenuItem(L.T("Use the material's own color")) { CheckOnClick = true };
        own.CheckedChanged += (s, e) => ownColor = own.Checked;
        ddMat.DropDownItems.AddRange([new ToolStripSeparator(), own]);
        var grid = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = L.T("Snap step for place / move / scale"), AutoSize = false, Width = 90 };
        float[] gs = [0, 0.25f, 0.5f, 1, 2, 4], rs = [0, 5, 15, 45, 90];
        // Index 3 here is 1 and the rotation combo's index 2 is 15, matching the initial gridStep
        // and rotStep.
        grid.Items.AddRange([.. gs.Select(v => v == 0 ? L.T("Off (free)") : v.ToString(L.Culture))]); grid.SelectedIndex = 3;
        grid.SelectedIndexChanged += (s, e) => gridStep = gs[grid.SelectedIndex];
        var rot = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = L.T("Rotation snap step"), AutoSize = false, Width = 70 };
        rot.Items.AddRange([.. rs.Select(v => v == 0 ? L.T("Off") : v + "°")]); rot.SelectedIndex = 2;
        rot.SelectedIndexChanged += (s, e) => rotStep = rs[rot.SelectedIndex];
        bar.Items.AddRange([shapes, ddColor, ddMat, new ToolStripSeparator(), new ToolStripLabel(L.T("Grid")), grid, new ToolStripLabel(L.T("Rot")), rot]);

        Application.AddMessageFilter(altFilter);
        view.MouseDown += (s, e) => { view.Focus(); Press(e.Location, e.Button); };
        view.MouseMove += (s, e) => Drag(e.Location, ModifierKeys); view.MouseUp += (s, e) => Release(e.Location, ModifierKeys); view.MouseWheel += ViewWheel;
        // The fly timer starts only when a movement key is held.
        view.KeyDown += (s, e) => { held.Add(e.KeyCode); if (ViewKey(e.KeyData)) e.Handled = true; if (Fly != V3.Zero) fly.Start(); };
        view.KeyUp += (s, e) => held.Remove(e.KeyCode);
        // Cleared on focus loss so a key released elsewhere cannot keep the camera flying.
        view.LostFocus += (s, e) => held.Clear();
        // Moves 0.35 units per tick, or 0.08 with Shift held. The timer stops itself once no
        // movement key is down.
        fly.Tick += (s, e) => { var v = Fly; if (v == V3.Zero) fly.Stop(); else { cam += v * (held.Contains(Keys.ShiftKey) ? 0.08f : 0.35f); view.Invalidate(); } };
        SetTool(Tool.None);
    }
    /// <summary>
    /// Opposite keys cancel each other. Combined keys add, so a diagonal moves along both vectors
    /// at once.
    /// </summary>
    V3 Fly => (held.Contains(Keys.W) ? Fwd : V3.Zero) - (held.Contains(Keys.S) ? Fwd : V3.Zero) + (held.Contains(Keys.D) ? Right : V3.Zero) - (held.Contains(Keys.A) ? Right : V3.Zero)
        + (held.Contains(Keys.E) ? V3.Up : V3.Zero) - (held.Contains(Keys.Q) ? V3.Up : V3.Zero);

    internal void SetTool(Tool t)
    {
        tool = t;
        foreach (var kv in toolButtons) kv.Value.Checked = kv.Key == t;
        // The hint names the tool and its usage; ampersands are doubled so they display in the
        // status label.
        stHint.Text = L.T(t == Tool.None ? "No tool" : t.ToString()) + "   ·   " + L.T(t switch
        {
            Tool.Place => "Click to place  ·  pick a shape in the toolbar  ·  press 1 again to unequip",
            Tool.Move => "Drag the arrows to move along an axis  ·  drag empty space to box-select",
            Tool.Scale => "Drag a ball to resize  ·  hold Ctrl = both sides  ·  hold Alt = all directions",
            Tool.Rotate => "Drag a ring to rotate",
            Tool.Paint => "Click parts to paint them with the current color & material",
            _ => "Click to select  ·  drag to box-select  ·  RMB look  ·  WASD fly  ·  Wheel zoom  ·  F1 help",
        }).Replace("&", "&&");
        view.Invalidate();
    }
    internal void SetColor(Color c)
    {
        color = c; ddColor.Image = Swatch(c);
        // A color choice also repaints the selection, as one Paint undo step.
        if (sel.Count > 0) { BeginEdit("Paint"); foreach (var p in sel) p.Color = c; AfterEdit(); }
    }
    internal void SetMaterial(Material m)
    {
        material = m; ddMat.Text = L.Name(m);
        // With ownColor set, the material's natural color also replaces each part's color.
        if (sel.Count > 0) { BeginEdit("Paint"); foreach (var p in sel) { p.Material = m; if (ownColor) p.Color = Materials.Info[m].Natural; } AfterEdit(); }
    }

    /// <summary>Keys of the viewport; true when one was used.</summary>
    internal bool ViewKey(Keys k)
    {
        switch (k)
        {
            // KeyData carries modifiers, so only the plain digits 1–5 match. Subtracting D0 gives
            // Tool 1–5, and pressing the current tool's key again unequips it.
            case >= Keys.D1 and <= Keys.D5: var t = (Tool)(k - Keys.D0); SetTool(tool == t ? Tool.None : t); return true;
            case Keys.Escape: SetTool(Tool.None); return true;
            case Keys.F: FocusSelection(); return true;
            case Keys.Home: ResetCamera(); return true;
            case Keys.G: Toggle(ref S.Grid, miGrid); return true;
            case Keys.Z: Toggle(ref S.Wire, miWire); return true;
            case Keys.Tab: ToggleSide(); return true;
            case Keys.Delete: Delete(); return true;
            case Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown:
                // along the ground as the camera faces it
                var f = MathF.Abs(Fwd.X) > MathF.Abs(Fwd.Z) ? new V3(MathF.Sign(Fwd.X), 0, 0) : new V3(0, 0, MathF.Sign(Fwd.Z));
                // f is the camera's forward snapped to its closest ground axis: Fwd (0.3, -0.5,
                // -0.8) gives f (0, 0, -1). r lies crosswise to f on the ground, so arrow keys
                // move relative to the view while staying on grid axes.
                var r = V3.Cross(f, V3.Up);
                Nudge(k switch { Keys.Left => -r, Keys.Right => r, Keys.Up => f, Keys.Down => -f, Keys.PageUp => V3.Up, _ => -V3.Up });
                return true;
        }
        return false;
    }

    internal Part? Pick(Point m, bool locked = false) => Pick(cam, RayDir(m), out _, out _, locked);
    internal Part? Pick(V3 o, V3 d, out float t, out V3 nrm, bool locked)
    {
        Part? best = null; t = float.MaxValue; nrm = V3.Up;
        foreach (var p in parts)
            if ((locked || !p.Locked) && p.Raycast(o, d, out float pt, out V3 pn) && pt < t) { t = pt; nrm = pn; best = p; }
        return best;
    }
    internal V3 Center(List<Part> ps) => ps.Count == 0 ? V3.Zero : ps.Aggregate(V3.Zero, (a, p) => a + p.Pos) / ps.Count;
    /// <summary>
    /// Rounds to the nearest multiple of the step: Snap(1.3, 0.5) = 1.5. MathF.Round rounds halves
    /// to even, so Snap(1.25, 0.5) = 1.
    /// </summary>
    float Snap(float v, float step) => step > 0 ? MathF.Round(v / step) * step : v;
    /// <summary>A point on the ground in front of the camera.</summary>
    internal V3 Ahead() { var d = Fwd; var g = d.Y < -0.05f ? cam + d * (-cam.Y / d.Y) : cam + d * 20; return (g - cam).Length > 60 ? new V3(cam.X, 0, cam.Z) + new V3(d.X, 0, d.Z).Normalized * 20 : g; }

    internal void Press(Point m, MouseButtons b)
    {
        down = last = m; drag = b;
        // Right and middle presses only record state for Drag.
        if (b != MouseButtons.Left) return;
        grab = Handles().FirstOrDefault(h => Hit(h, m));
        // A handle hit opens the undo edit that Release closes.
        if (grab != null) { BeginEdit(tool.ToString()); grabStart = [.. sel.Select(p => p.Clone())]; grabCenter = Center(sel); return; }
        // Place and Paint act on the press and clear drag, so Drag and Release ignore this click.
        if (tool == Tool.Place) { PlaceAt(m); drag = MouseButtons.None; return; }
        if (tool == Tool.Paint) { if (Pick(m) is { } pp) { BeginEdit("Paint"); pp.Color = color; pp.Material = material; AfterEdit(); } drag = MouseButtons.None; return; }
    }

    internal void Drag(Point e, Keys mods)
    {
        // A middle drag pans by a step that grows with the distance to the build centre, counting
        // at least 2. At 10 units away, each pixel moves the camera 0.015.
        int dx = e.X - last.X, dy = e.Y - last.Y; last = e;
        // Right drag turns 0.3 degrees per pixel. Pitch is held within ±89 so the view never flips
        // over the pole.
        if (drag == MouseButtons.Right) { yaw += dx * 0.3f; pitch = Math.Clamp(pitch - dy * 0.3f, -89, 89); view.Invalidate(); }
        else if (drag == MouseButtons.Middle) { float k = MathF.Max(2, (Center(parts) - cam).Length) * 0.0015f; cam += (UpV * dy - Right * dx) * k; view.Invalidate(); }
        else if (drag == MouseButtons.Left && grab != null) DragHandle(e, mods);
        else if (drag == MouseButtons.Left && (Math.Abs(e.X - down.X) > 4 || Math.Abs(e.Y - down.Y) > 4))
        {
            // A left drag over empty space becomes a box only after moving more than 4 pixels, so
            // a slightly shaky click still selects.
            box = Rectangle.FromLTRB(Math.Min(down.X, e.X), Math.Min(down.Y, e.Y), Math.Max(down.X, e.X), Math.Max(down.Y, e.Y));
            stHint.Text = L.T("Box select"); view.Invalidate();
        }
    }

    internal void Release(Point e, Keys mods)
    {
        bool ctrl = (mods & Keys.Control) != 0;
        // A plain click selects the hit part, or clears the selection on a miss. Ctrl toggles the
        // hit part in or out and keeps the selection when nothing is hit.
        if (drag == MouseButtons.Left)
        {
            // Closes the edit opened by Press. SetTool restores the hint text that dragging
            // replaced.
            if (grab != null) { if ((mods & Keys.Alt) != 0) altFilter.Eat = true; grab = null; AfterEdit(); SetTool(tool); }
            else if (box is { } r) { BoxSelect(r, ctrl); box = null; SetTool(tool); }
            else if (Pick(e) is { } p) Select(ctrl ? sel.Contains(p) ? [.. sel.Where(x => x != p)] : [.. sel, p] : [p]);
            else if (!ctrl) Select([]);
        }
        drag = MouseButtons.None;
    }
    /// <summary>
    /// Selects only unlocked parts that are in front of the camera and whose centre projects inside
    /// the rectangle. With add, they join the current selection without duplicates.
    /// </summary>
    internal void BoxSelect(Rectangle r, bool add) =>
        Select([.. (add ? sel : []).Union(parts.Where(p => !p.Locked && V3.Dot(p.Pos - cam, Fwd) > 0 && r.Contains(Point.Round(ToScreen(p.Pos)))))]);

    internal void ViewWheel(object? s, MouseEventArgs e)
    {
        var d = RayDir(e.Location);
        // Zooms by 15% of the distance to whatever is under the cursor, locked parts included, or
        // of 30 over empty space. Example: a hit 20 away moves the camera 3 units per notch.
        float dist = Pick(cam, d, out float t, out _, true) != null ? t : 30;
        cam += d * (dist * 0.15f * Math.Sign(e.Delta));
        view.Invalidate();
    }

    internal void FocusSelection()
    {
        var ps = sel.Count > 0 ? sel : parts;
        if (ps.Count == 0) { ResetCamera(); return; }
        var c = Center(ps);
        // The bounding radius is the farthest part centre plus half of that part's size diagonal.
        float r = ps.Max(p => (p.Pos - c).Length + p.Size.Length / 2);
        // Backs off 2.2 radii, and at least 4, along the current view direction.
        LookAt(c - Fwd * MathF.Max(4, r * 2.2f), c);
    }

    /// <summary>Place tool: a new part resting on the clicked face, or on the ground.</summary>
    internal void PlaceAt(Point m)
    {
        var d = RayDir(m);
        V3 hit, n;
        // Clicked faces include locked parts. On a miss, the ground is used only when the ray
        // points down.
        if (Pick(cam, d, out float t, out n, true) != null) hit = cam + d * t;
        else if (d.Y < -1e-3f) { hit = cam + d * (-cam.Y / d.Y); n = V3.Up; }
        else return;
        var p = new Part { Shape = placeShape, Size = Meshes.DefaultSize(placeShape), Color = ownColor ? Materials.Info[material].Natural : color, Material = material, Name = L.Name(placeShape) };
        if (placeShape == Shape.Text) p.Text = L.T("Hello!");
        // push out along the face's main axis by half the part, snap the other two axes to the grid
        int ax = MathF.Abs(n.X) > MathF.Abs(n.Y) && MathF.Abs(n.X) > MathF.Abs(n.Z) ? 0 : MathF.Abs(n.Y) > MathF.Abs(n.Z) ? 1 : 2;
        // The face axis is the normal's largest component. Example with grid 1: a ground hit at
        // (2.3, 0, -1.7) with an upward normal and height 1 gives (2, 0.5, -2).
        var pos = hit;
        for (int i = 0; i < 3; i++) pos[i] = i == ax ? hit[i] + MathF.Sign(n[i]) * p.Size[i] / 2 : Snap(hit[i], gridStep);
        p.Pos = pos;
        BeginEdit("Place");
        parts.Add(p); sel = [p]; AfterEdit(); SelChanged();
    }

    // ---- handles ----
    internal List<Handle> Handles()
    {
        var hs = new List<Handle>();
        // Only move, scale and rotate have handles, and only when something is selected.
        if (sel.Count == 0 || tool is not (Tool.Move or Tool.Scale or Tool.Rotate)) return hs;
        var c = Center(sel); var p0 = sel[0];
        // Arrow length and ring radius are 12% of the camera distance, so they keep a similar size
        // on screen.
        float len = (c - cam).Length * 0.12f;
        for (int a = 0; a < 3; a++)
            if (tool == Tool.Move) { var dir = V3.Axis(a); hs.Add(new Handle { Axis = a, Sign = 1, Dir = dir, A = V(ToScreen(c)), B = V(ToScreen(c + dir * len)), Radius = len }); }
            else if (tool == Tool.Rotate) { var dir = V3.Axis(a); hs.Add(new Handle { Axis = a, Sign = 0, Dir = dir, A = V(ToScreen(c)), Radius = len }); }
            else for (int sg = -1; sg <= 1; sg += 2)
                {
                    // Scale balls sit on the faces of the first selected part, along its own
                    // rotated axes. A and B both hold the ball's screen point.
                    var dir = M3.Col(p0.R, a) * sg; var at = V(ToScreen(p0.Pos + dir * (p0.Size[a] / 2)));
                    hs.Add(new Handle { Axis = a, Sign = sg, Dir = dir, A = at, B = at, Radius = 9 });
                }
        return hs;
    }
    /// <summary>
    /// Turns a screen point into a V3 with z 0, so V3 math can be done in pixels.
    /// </summary>
    static V3 V(PointF p) => new(p.X, p.Y, 0);
    /// <summary>Point i of 48 on a rotate ring around c.</summary>
    static V3 RingPt(Handle h, V3 c, int i) => c + (V3.Axis((h.Axis + 1) % 3) * MathF.Cos(i * MathF.PI / 24) + V3.Axis((h.Axis + 2) % 3) * MathF.Sin(i * MathF.PI / 24)) * h.Radius;
    /// <summary>
    /// 49 points, so the last segment closes back onto the first.
    /// </summary>
    List<PointF> Ring(Handle h, V3 c) => [.. Enumerable.Range(0, 49).Select(i => ToScreen(RingPt(h, c, i)))];
    /// <summary>
    /// Gives the distance from p to segment ab. A segment shorter than 1e-3 counts as the point a.
    /// </summary>
    static float SegDist(V3 p, V3 a, V3 b) { var ab = b - a; float t = ab.Length < 1e-3f ? 0 : Math.Clamp(V3.Dot(p - a, ab) / V3.Dot(ab, ab), 0, 1); return (p - (a + ab * t)).Length; }
    internal bool Hit(Handle h, Point m)
    {
        var p = new V3(m.X, m.Y, 0);
        if (tool == Tool.Rotate) { var r = Ring(h, Center(sel)); return Enumerable.Range(0, r.Count - 1).Any(i => SegDist(p, V(r[i]), V(r[i + 1])) < 6); }
        // Pixel tolerances: 6 from a ring segment, the radius plus 2 from a ball centre, and 7
        // from an arrow.
        return tool == Tool.Scale ? (p - h.A).Length <= h.Radius + 2 : SegDist(p, h.A, h.B) < 7;
    }

    /// <summary>World distance along the handle's direction that the mouse moved since the drag began.</summary>
    float Along(Handle h, V3 from, Point m)
    {
        // sd is the screen image of one world unit along the handle. Projecting the mouse offset
        // since the press onto it gives world units: if a unit spans 50 pixels and the mouse moved
        // 100 along it, the result is 2. An axis pointing at the camera yields 0.
        var a = V(ToScreen(from)); var sd = V(ToScreen(from + h.Dir)) - a;
        float l2 = V3.Dot(sd, sd);
        return l2 < 1e-4f ? 0 : V3.Dot(new V3(m.X - down.X, m.Y - down.Y, 0), sd) / l2;
    }

    void DragHandle(Point m, Keys mods)
    {
        bool ctrl = (mods & Keys.Control) != 0, alt = (mods & Keys.Alt) != 0;
        var h = grab;
        if (tool == Tool.Move)
        {
            // The offset is applied to the grab-time positions, so snapping applies to the whole
            // move.
            float d = Snap(Along(h, grabCenter, m), gridStep);
            for (int i = 0; i < sel.Count; i++) sel[i].Pos = grabStart[i].Pos + h.Dir * d;
        }
        else if (tool == Tool.Scale)
        {
            var s0 = grabStart[0];
            // Measured from the grabbed ball of the first part. Ctrl doubles the growth because
            // both faces move, unless Alt is also held.
            float d = Along(h, s0.Pos + h.Dir * (s0.Size[h.Axis] / 2), m), grow = ctrl && !alt ? 2 * d : d;
            // The new size is snapped and kept at least one grid step, or 0.05 when the grid is
            // off. f is its ratio to the start size and applies to every selected part. Example:
            // size 2 dragged by 1 becomes 3, so f is 1.5.
            float size = Math.Max(gridStep > 0 ? gridStep : 0.05f, Snap(s0.Size[h.Axis] + grow, gridStep)), f = size / s0.Size[h.Axis];
            for (int i = 0; i < sel.Count; i++)
            {
                var (p, st) = (sel[i], grabStart[i]);
                // Alt scales all directions and keeps the centre. Otherwise only the handle's axis
                // grows, and the centre shifts by half the growth along the handle so the opposite
                // face stays put (0.5 in the example above); with Ctrl the centre stays.
                if (alt) { p.Size = st.Size * f; p.Pos = st.Pos; }
                else { var sz = st.Size; sz[h.Axis] *= f; p.Size = sz; p.Pos = ctrl ? st.Pos : st.Pos + h.Dir * ((sz[h.Axis] - st.Size[h.Axis]) / 2); }
            }
            stHint.Text = L.T("Scaling") + (alt ? " · " + L.T("all directions") : ctrl ? " · " + L.T("both sides") : "");
        }
        else
        {
            var c = V(ToScreen(grabCenter));
            // These are the angles of the press point and the current mouse point around the
            // projected grab centre.
            float a0 = MathF.Atan2(down.Y - c.Y, down.X - c.X), a1 = MathF.Atan2(m.Y - c.Y, m.X - c.X);
            // screen angles turn the other way when the axis points at the camera
            float deg = (a1 - a0) * 180 / MathF.PI * (V3.Dot(h.Dir, Fwd) > 0 ? 1 : -1);
            // Wraps the angle into -180..180 before snapping: 270 becomes -90.
            deg = Snap((deg + 540) % 360 - 180, rotStep);
            var r = M3.Rot(h.Axis, deg * MathF.PI / 180);
            // Every part turns from its grab-time state about the grab centre, as in Turn.
            for (int i = 0; i < sel.Count; i++) { sel[i].R = M3.Clean(M3.Mul(r, grabStart[i].R)); sel[i].Pos = grabCenter + M3.Apply(r, grabStart[i].Pos - grabCenter); }
            stHint.Text = $"{L.T("Rotating")} {deg:0}°";
        }
        // Refreshes the status bar with the new positions and sizes.
        StatusSel(); view.Invalidate();
    }

    void DrawTool()
    {
        // Handles draw over the parts; depth testing is switched back on at the end.
        GL.glDisable(GL.DEPTH_TEST);
        var c = Center(sel);
        foreach (var h in Handles())
        {
            // Axis 0 is red, axis 1 green and axis 2 blue.
            GL.glColor4f(h.Axis == 0 ? 0.95f : 0.2f, h.Axis == 1 ? 0.85f : 0.25f, h.Axis == 2 ? 0.95f : 0.2f, 1);
            // The grabbed handle is drawn thicker.
            GL.glLineWidth(grab?.Same(h) == true ? 4 : 3);
            if (tool == Tool.Move)
            {
                float len = h.Radius;
                GL.glBegin(GL.LINES); GL.V(c); GL.V(c + h.Dir * len); GL.glEnd();
                // The arrow head runs from len to 1.2 len and is widened across the view.
                var side = V3.Cross(h.Dir, Fwd).Normalized * (len * 0.08f);
                GL.glBegin(GL.TRIANGLES); GL.V(c + h.Dir * (len * 1.2f)); GL.V(c + h.Dir * len + side); GL.V(c + h.Dir * len - side); GL.glEnd();
            }
            else if (tool == Tool.Rotate)
            {
                GL.glBegin(GL.LINE_LOOP);
                for (int i = 0; i < 48; i++) GL.V(RingPt(h, c, i));
                GL.glEnd();
            }
            else
            {
                var p0 = sel[0]; var at = p0.Pos + h.Dir * (p0.Size[h.Axis] / 2);
                // The sphere display list is compiled once, on first use.
                if (sphereList == 0) sphereList = Meshes.Compile(Meshes.Get(Shape.Sphere));
                // A radius of 2.5% of the camera distance keeps the balls at a steady screen size.
                // The matrix scales by r and moves the sphere to at.
                float r = (at - cam).Length * 0.025f;
                GL.glPushMatrix(); GL.glMultMatrixf([r, 0, 0, 0, 0, r, 0, 0, 0, 0, r, 0, at.X, at.Y, at.Z, 1]); GL.glCallList(sphereList); GL.glPopMatrix();
            }
        }
        GL.glLineWidth(1);
        if (box is { } bx)
        {
            // the box-select rectangle, in pixels
            GL.glMatrixMode(GL.PROJECTION); GL.glPushMatrix(); GL.glLoadMatrixf([2f / view.Width, 0, 0, 0, 0, -2f / view.Height, 0, 0, 0, 0, 1, 0, -1, 1, 0, 1]);
            // The projection set above maps x from 0..Width to -1..1 and y from 0..Height to
            // 1..-1, so the rectangle is drawn in pixel coordinates with y pointing down. Both
            // matrices are pushed and popped, which leaves the 3D view unchanged.
            GL.glMatrixMode(GL.MODELVIEW); GL.glPushMatrix(); GL.glLoadIdentity();
            GL.glColor4f(1, 0.62f, 0.1f, 1);
            GL.glBegin(GL.LINE_LOOP); GL.glVertex2f(bx.Left, bx.Top); GL.glVertex2f(bx.Right, bx.Top); GL.glVertex2f(bx.Right, bx.Bottom); GL.glVertex2f(bx.Left, bx.Bottom); GL.glEnd();
            GL.glPopMatrix(); GL.glMatrixMode(GL.PROJECTION); GL.glPopMatrix(); GL.glMatrixMode(GL.MODELVIEW);
        }
        GL.glEnable(GL.DEPTH_TEST);
    }

    void StatusSel()
    {
        if (sel.Count == 0) { stSel.Text = ""; return; }
        // Takes the union of each part's world-space box from its half extents. Size shows this
        // overall extent, while Pos is the mean of the part centres.
        var mn = sel.Select(p => p.Pos - new V3(p.HalfExtentWorld(0), p.HalfExtentWorld(1), p.HalfExtentWorld(2))).Aggregate(V3.Min);
        var mx = sel.Select(p => p.Pos + new V3(p.HalfExtentWorld(0), p.HalfExtentWorld(1), p.HalfExtentWorld(2))).Aggregate(V3.Max);
        string F3(V3 v) => string.Format(L.Culture, "{0:0.##}, {1:0.##}, {2:0.##}", v.X, v.Y, v.Z);
        stSel.Text = $"{L.F("{0} selected", sel.Count)}   {L.T("Pos")} {F3(Center(sel))}   {L.T("Size")} {F3(mx - mn)}";
    }
}
