/*
 * Tests that drive a real MainForm through the Win helpers: each opens a build of blocks, picks a
 * tool, sends presses, drags and releases at pixels projected from world points with ToScreen, and
 * checks part positions, sizes, rotations, selection, camera, undo entries and history labels.
 * Drag lengths are given in world units by projecting a one-unit step and scaling it with Unit and
 * Times. Every test closes its form.
 */
namespace TeldeTec.Tests;

public class ToolTests
{
    [Fact]
    public void PlaceRestsOnTheClickedSurface()
    {
        var f = Win.Open(Win.Block(0));
        f.SetTool(Tool.Place);
        // The expected positions are the click point rounded to whole units and pushed one unit
        // out along the clicked face: (0.3, 2, 0.4) on the top gives (0, 3, 0), the front at z 1
        // gives z 2, and the ground at y 0 gives y 1.
        f.ClickAt(new V3(0.3f, 2, 0.4f));                 // top of the block
        Win.Near(new V3(0, 3, 0), f.parts[1].Pos);
        f.ClickAt(new V3(0.2f, 1.3f, 1));                 // its front
        Win.Near(new V3(0, 1, 2), f.parts[2].Pos);
        // Only parts placed after this change get the text shape, which starts with the text
        // "Hello!".
        f.placeShape = Shape.Text;
        f.ClickAt(new V3(-4.2f, 0, 3.1f));                // the ground
        var t = f.parts[3];
        Win.Near(new V3(-4, 1, 3), t.Pos);
        Assert.Equal(("Hello!", Shape.Text), (t.Text, t.Shape));
        // Each click adds one "Place" entry after the "New build" entry that opening the build
        // creates.
        Assert.Equal(["New build", "Place", "Place", "Place"], f.history.Items.Cast<string>());
        f.Close();
    }

    /// <summary>
    /// Gives the screen vector that a one-unit world step from at along dir projects to, as the
    /// difference of two projections; because of perspective it holds only near at.
    /// </summary>
    static PointF Unit(MainForm f, V3 at, V3 dir) { var a = f.ToScreen(at); var b = f.ToScreen(at + dir); return new PointF(b.X - a.X, b.Y - a.Y); }
    static PointF Times(PointF p, float k) => new(p.X * k, p.Y * k);

    [Fact]
    public void MoveDragsAlongAnAxisOnTheGrid()
    {
        var f = Win.Open(Win.Block(0), Win.Block(3));
        f.Select([.. f.parts]);
        f.SetTool(Tool.Move);
        var h = f.Handles().Single(x => x.Axis == 2);
        var c = f.Center(f.sel);
        // Drags from the midpoint of the Z handle by 2.3 units' worth of screen; both blocks start
        // at z 0 and end at z 2, so the move snaps to whole units and the selection moves
        // together.
        f.DragBy(new PointF((h.A.X + h.B.X) / 2, (h.A.Y + h.B.Y) / 2), Times(Unit(f, c, V3.Axis(2)), 2.3f));
        Assert.Equal(new V3(0, 1, 2), f.parts[0].Pos);
        Assert.Equal(new V3(3, 1, 2), f.parts[1].Pos);
        Assert.Equal("Move", f.undo.Single().Label);
        f.Close();
    }

    /// <summary>
    /// The block is 2 wide and centred at x 0. Plain: only the +X side grows by 1, so X becomes 3
    /// and the centre shifts 0.5. Control: both sides grow, giving 4 with the centre kept. Alt: the
    /// size grows evenly to 3 in X and Y, with the centre kept.
    /// </summary>
    [Theory]
    [InlineData(Keys.None, 3, 2, 0.5f)]
    [InlineData(Keys.Control, 4, 2, 0)]
    [InlineData(Keys.Alt, 3, 3, 0)]
    public void ScaleGrowsOneSideBothSidesOrAllDirections(Keys mods, float sx, float sy, float px)
    {
        var f = Win.Open(Win.Block(0));
        f.Select([f.parts[0]]);
        f.SetTool(Tool.Scale);
        var h = f.Handles().Single(x => x.Axis == 0 && x.Sign == 1);
        // The drag vector is measured at (1, 1, 0), the centre of the block's +X face, and is 1.1
        // units long, which the expected sizes show snapping to 1.
        f.DragBy(new PointF(h.A.X, h.A.Y), Times(Unit(f, new V3(1, 1, 0), V3.Axis(0)), 1.1f), mods);
        var p = f.parts[0];
        Assert.Equal((sx, sy, px), (p.Size.X, p.Size.Y, p.Pos.X));
        f.Close();
    }

    [Fact]
    public void RotateTurnsByTheSnapStep()
    {
        var f = Win.Open(Win.Block(2, 1, 0), Win.Block(-2, 1, 0));
        // Looks almost straight down from y 25; the small z offset keeps the view from being
        // exactly vertical.
        f.LookAt(new V3(0, 25, 0.01f), new V3(0, 1, 0));
        f.Select([.. f.parts]);
        // Turns are snapped to multiples of rotStep degrees.
        f.SetTool(Tool.Rotate); f.rotStep = 45;
        var h = f.Handles().Single(x => x.Axis == 1);
        // Maps an angle to a point on the Y ring at height 1: 0° lies along +Z and 90° along +X.
        V3 Ring(float deg) => new V3(0, 1, 0) + (V3.Axis(2) * MathF.Cos(deg * MathF.PI / 180) + V3.Axis(0) * MathF.Sin(deg * MathF.PI / 180)) * h.Radius;
        // A drag from 30° to 82° is a 52° turn, which snaps to 45°.
        var a = f.ToScreen(Ring(30)); var b = f.ToScreen(Ring(82));
        f.DragBy(a, new PointF(b.X - a.X, b.Y - a.Y));
        // the ring has turned its 0° point toward 45°, and the parts around their centre
        var z = M3.Apply(f.parts[0].R, V3.Axis(2));
        Assert.Equal(MathF.Sqrt(0.5f), z.X, 3); Assert.Equal(MathF.Sqrt(0.5f), z.Z, 3);
        Assert.Equal(-f.parts[1].Pos.X, f.parts[0].Pos.X, 3);
        Assert.Equal(-MathF.Sqrt(2), f.parts[0].Pos.Z, 3);
        f.Close();
    }

    [Fact]
    public void PaintAndTheToolbarColorAndMaterial()
    {
        var f = Win.Open(Win.Block(0), Win.Block(4));
        f.SetTool(Tool.Paint);
        // A click with the Paint tool gives the clicked part the current colour and material.
        f.SetColor(Color.Red); f.SetMaterial(Material.Brick);
        Assert.Empty(f.undo);                            // nothing selected: only new parts change
        f.ClickAt(new V3(0, 2, 0));
        Assert.Equal((Color.Red, Material.Brick), (f.parts[0].Color, f.parts[0].Material));
        // The other block keeps its default Plastic material.
        Assert.Equal(Material.Plastic, f.parts[1].Material);
        f.Select([f.parts[1]]);
        // With a selection, a toolbar material change applies straight to the selected parts.
        f.SetMaterial(Material.Marble);
        Assert.Equal(Material.Marble, f.parts[1].Material);
        f.Close();
    }

    [Fact]
    public void BoxSelectSkipsLockedPartsAndClicksMissThem()
    {
        var locked = Win.Block(4); locked.Locked = true;
        var f = Win.Open(Win.Block(-4), Win.Block(0), locked);
        // Screen corners of a box that covers all three blocks; the locked one at x 4 lies inside
        // it and is still left out.
        Point a = f.Px(new V3(-6, 3, 2)), b = f.Px(new V3(6, 0, 0));
        f.Press(a, MouseButtons.Left); f.Drag(b, Keys.None); f.Release(b, Keys.None);
        Assert.Equal([f.parts[0], f.parts[1]], f.sel);
        // A click on the locked part selects nothing and clears the selection.
        f.ClickAt(new V3(4, 2, 0));
        Assert.Empty(f.sel);
        // A Control-click adds a part to the selection; a second Control-click on a selected part
        // removes it.
        f.ClickAt(new V3(0, 2, 0)); f.ClickAt(new V3(-4, 2, 0), Keys.Control);
        Assert.Equal(2, f.sel.Count);
        f.ClickAt(new V3(0, 2, 0), Keys.Control);
        Assert.Equal([f.parts[0]], f.sel);
        // SelectAll also skips the locked part.
        f.SelectAll();
        Assert.Equal(2, f.sel.Count);
        f.Close();
    }

    [Fact]
    public void CameraMovesAndViewKeysToggle()
    {
        var f = Win.Open(Win.Block(0), Win.Block(8, 1, -6));
        // Home frames both blocks from a fixed camera position.
        f.ViewKey(Keys.Home);
        Win.Near(new V3(16, 14, 26), f.cam);
        // the wheel zooms toward the part under the cursor: it stays there, 15% nearer
        var at = f.Px(new V3(0, 2, 0));
        // t0 is the hit distance along the ray through the cursor before the zoom.
        f.Pick(f.cam, f.RayDir(at), out float t0, out _, true);
        // A delta of 120 is one wheel notch.
        f.ViewWheel(null, new MouseEventArgs(MouseButtons.None, 0, at.X, at.Y, 120));
        Assert.Same(f.parts[0], f.Pick(f.cam, f.RayDir(at), out float t1, out _, true));
        Assert.Equal(t0 * 0.85f, t1, 2);
        var (cam, yaw, pitch) = (f.cam, f.yaw, f.pitch);
        // A right drag turns the view without moving the camera: 100 px across and 50 px up give
        // 30° of yaw and 15° of pitch, so 0.3° per pixel.
        f.Press(at, MouseButtons.Right); f.Drag(new Point(at.X + 100, at.Y - 50), Keys.None); f.Release(at, Keys.None);
        Assert.Equal(cam, f.cam); Assert.Equal(yaw + 30, f.yaw, 3); Assert.Equal(pitch + 15, f.pitch, 3);
        var fwd = f.Fwd; var x = f.ToScreen(f.parts[0].Pos).X;
        // A middle drag pans: the view direction stays the same while the part moves right on
        // screen.
        f.Press(at, MouseButtons.Middle); f.Drag(new Point(at.X + 60, at.Y), Keys.None); f.Release(at, Keys.None);
        Assert.Equal(fwd, f.Fwd);
        Assert.True(f.ToScreen(f.parts[0].Pos).X > x + 20);
        // F frames the selection, which puts its centre in the middle of the viewport.
        f.Select([f.parts[1]]); f.ViewKey(Keys.F);
        var c = f.ToScreen(f.parts[1].Pos);
        Assert.Equal(f.view.Width / 2f, c.X, 1); Assert.Equal(f.view.Height / 2f, c.Y, 1);
        var (grid, wire, w) = (MainForm.S.Grid, MainForm.S.Wire, f.view.Width);
        // G toggles the grid and Z the wireframe; after Tab and a pump, the viewport is more than
        // 200 px wider.
        f.ViewKey(Keys.G); f.ViewKey(Keys.Z); f.ViewKey(Keys.Tab); Win.Pump();
        Assert.Equal((!grid, !wire), (MainForm.S.Grid, MainForm.S.Wire));
        Assert.True(f.view.Width > w + 200);
        f.Close();
    }
}
